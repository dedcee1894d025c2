/*
 * Declares the delegate for monitor-selection events, with MonitorSelectedEventArgs as arguments.
 */
using Qualanix.Common.Helpers;
using System.Windows;

namespace TorviTro
{
    public delegate void MonitorSelectedEventHandler(object sender, MonitorSelectedEventArgs args);
}
