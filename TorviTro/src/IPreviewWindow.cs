/*
 * Declares a preview window contract: show a device's preview sized for a monitor, set mirroring
 * (write-only), expose its canvas, and reset.
 */
using System.Threading.Tasks;
using System.Windows.Controls;
using Qualanix.Common.Helpers;

namespace TorviTro
{
    interface IPreviewWindow
    {
        bool Mirrored { set; }

        Task SetPreview(string deviceId, double width, double height, MonitorInfo monitor);

        Canvas PreviewCanvas { get; }

        void Reset();
    }
}
