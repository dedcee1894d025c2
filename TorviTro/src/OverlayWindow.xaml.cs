/*
 * Holds a recording area that raises PropertyChanged on every set, so anything bound to it can
 * follow the change. Once the native handle exists, it adds WS_EX_TRANSPARENT to the window's
 * extended style, so mouse input passes through to the windows beneath.
 */
using CommonHelpers.ServiceLocator;
using System;
using System.Windows;
using System.Windows.Interop;
using System.ComponentModel;
using CommonHelpers.LoggingService;

namespace TorviTro
{
    public partial class OverlayWindow : Window, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        private Rect recordingArea;
        public Rect RecordingArea { get => recordingArea; set { recordingArea = value; RaisePropertyChanged(); } }

        public OverlayWindow()
        {
            InitializeComponent();
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);

            // The style bits are read, OR-ed and written back, which keeps the window's existing
            // extended styles.
            var hwnd = new WindowInteropHelper(this);
            var exStyle = User32.GetWindowLong(hwnd.Handle, User32.GWL_EXSTYLE);
            User32.SetWindowLong(hwnd.Handle, User32.GWL_EXSTYLE, (uint)(exStyle | User32.WS_EX_TRANSPARENT));
        }

        protected void RaisePropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
