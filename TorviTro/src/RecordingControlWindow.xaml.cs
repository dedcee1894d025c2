/*
 * Hosts a RecordingControl in a window the user can drag by pressing the left mouse button
 * anywhere on it. It also asks Windows to leave the window out of screen captures, so it doesn't
 * appear in the recording.
 */
using CommonHelpers.ServiceLocator;
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;

namespace TorviTro
{
    public partial class RecordingControlWindow : Window
    {       
        public RecordingControl Control => RecordingControl;

        public RecordingControlWindow()
        {
            InitializeComponent();
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);           
            var hwnd = new WindowInteropHelper(this);
            // WDA_EXCLUDEFROMCAPTURE needs the native window handle, which exists only from
            // OnSourceInitialized onward.
            User32.SetWindowDisplayAffinity(hwnd.Handle, User32.DisplayAffinity.WDA_EXCLUDEFROMCAPTURE);           
        }

        private void ControlWindow_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                DragMove();
            }
        }
    }
}
