/*
 * Shows a live camera preview in a window whose size follows the source aspect ratio and is capped
 * at a fraction of the monitor. The constructor picks that fraction. When the camera is
 * accessible, it also creates a timer that shows the failure label if it runs out after
 * SetPreview. SetPreview starts the feed and calls SetWindowSize, which stores the source size and
 * monitor so that a double-click can restore the same size and position after maximizing.
 * Window_SizeChanged keeps the height tied to the width.
 */
using CommonHelpers;
using CommonHelpers.ServiceLocator;
using TorviTro.Properties;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Adapters = Qualanix.Common.Helpers.Adapters;

namespace TorviTro
{
	/// <summary>
	/// Interaction logic for CameraPreviewWindow.xaml
	/// </summary>
	public partial class CameraPreviewWindow : Window, IPreviewWindow
	{
		private double sourceWidth;
		private double sourceHeight;
		private Qualanix.Common.Helpers.MonitorInfo initialMonitor;
		/// <summary>
		/// Holds a fraction of the monitor, not a whole percentage.
		/// </summary>
		private double _cameraPreviewSizePercentage;
		private DispatcherTimer sourceSetTimer;
		/// <summary>
		/// Zero until SetWindowSize runs, which turns off the aspect lock in Window_SizeChanged.
		/// </summary>
		private double aspect;

		public RecordingControl RecordingControl { get => recordingControl; }
		public event EventHandler Dismissed;
		public bool Mirrored {
			set {
				if (value)
					PreviewImage.RenderTransform = new ScaleTransform(-1, 1);
				else
					PreviewImage.RenderTransform = Transform.Identity;
			}
		}

		public void SetVisibility(bool visiblity = true)
		{
			Visibility = visiblity ? Visibility.Visible : Visibility.Hidden;
		}

		public CameraPreviewWindow(bool cameraAccessible = true, uint? cameraPreviewSizePercentage = 0)
		{
			InitializeComponent();
			// Null or 0 uses the CameraPreviewMaxPercentageOfScreen setting as it is; any other
			// value is a whole percent, so 30 becomes 0.3.
			_cameraPreviewSizePercentage = (cameraPreviewSizePercentage ?? 0) == 0 ? Settings.Default.CameraPreviewMaxPercentageOfScreen : cameraPreviewSizePercentage.Value / 100d;
			// Hide messages
			lblCameraFailed.Visibility = Visibility.Hidden;
			if (!cameraAccessible)
			{
				FailureReason.Text = "Insufficient Permissions";
				lblCameraFailed.Visibility = Visibility.Visible;
				lblInitializing.Visibility = Visibility.Hidden;
			}
			else
			{
				// MaximizedWarning stays hidden until a maximize plays its fade animation.
				MaximizedWarning.Visibility = Visibility.Hidden;
				sourceSetTimer = new DispatcherTimer();
				sourceSetTimer.Interval = TimeSpan.FromSeconds(Settings.Default.CameraFailureTimeout);
				sourceSetTimer.Tick += (source, args) => SourceSet();
			}
		}

		public void Reset()
		{
			sourceSetTimer?.Stop();
			lblCameraFailed.Visibility = Visibility.Hidden;
			lblInitializing.Visibility = Visibility.Visible;
		}

		private void SourceSet()
		{
			lblCameraFailed.Visibility = Visibility.Visible;
			lblInitializing.Visibility = Visibility.Hidden;
			sourceSetTimer?.Stop();
		}

		/// <summary>
		/// This window offers no canvas to callers.
		/// </summary>
		public Canvas PreviewCanvas => null;

		public async System.Threading.Tasks.Task SetPreview(string deviceId, double width, double height, Qualanix.Common.Helpers.MonitorInfo monitor)
		{
			D3DImage PreviewSource = new D3DImage();
			await ServiceLocator.Instance.GetService<ICameraRecordingInterface>().StartPreview(PreviewSource, deviceId);

			PreviewImage.Source = PreviewSource;
			SetWindowSize(width, height, monitor);
			sourceSetTimer?.Start();
		}

		private void SetWindowSize(double width, double height, Qualanix.Common.Helpers.MonitorInfo monitor)
		{
			aspect = width / height;
			sourceWidth = width;
			sourceHeight = height;
			initialMonitor = monitor;

			// Divides the monitor area by its scale factor so it matches the window's units; for
			// example, 3840x2160 at factor 2 gives 1920x1080.
			Rect scaledMonitorArea = Adapters.Scale(Adapters.ToRect(monitor.MonitorArea), 1 / monitor.ScaleFactor);
			double ratio = _cameraPreviewSizePercentage;
			// Caps the size only when the source exceeds the fraction in either dimension, and the
			// capped height follows from the aspect; with ratio 0.3 on 1920x1080, a 1280x720
			// source becomes 576x324.
			if (width > ratio * scaledMonitorArea.Width || height > ratio * scaledMonitorArea.Height)
			{
				Width = ratio * scaledMonitorArea.Width;
				Height = Width / aspect;
			}
			else
			{
				Width = width;
				Height = height;
			}
			// Places the window left of center and below the middle; for the 576x324 case on
			// 1920x1080, Left = (1920-1008)/4 = 228 and Top = (1080-81)/2 = 499.5.
			Left = scaledMonitorArea.Left + (scaledMonitorArea.Width - Width * 1.75) / 4;
			Top = scaledMonitorArea.Top + (scaledMonitorArea.Height - Height * 0.25) / 2;
		}

		private void Window_MouseDown(object sender, MouseButtonEventArgs e)
		{
			if (e.ChangedButton == MouseButton.Left)
				DragMove();
		}

		private void Window_MouseUp(object sender, MouseButtonEventArgs e)
		{

		}

		private void Window_MouseMove(object sender, MouseEventArgs e)
		{

		}

		private void Window_MouseLeave(object sender, MouseEventArgs e)
		{
			// The close control shows only while the pointer is over the window.
			CloseControl.Visibility = Visibility.Hidden;
		}

		private void Window_MouseEnter(object sender, MouseEventArgs e)
		{
			CloseControl.Visibility = Visibility.Visible;
		}

		private void btnClose_Click(object sender, RoutedEventArgs e)
		{
			Dismissed?.Invoke(this, new EventArgs());
			Hide();
		}

		private void Window_SourceInitialized(object sender, EventArgs e)
		{

		}

		private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			// Height follows width whenever the window is resized, which keeps the source aspect
			// ratio.
			if (aspect > 0.0)
				Height = Width / aspect;
		}

		private void Window_StateChanged(object sender, EventArgs e)
		{
			if (WindowState == WindowState.Maximized)
			{
				System.Windows.Media.Animation.Storyboard FadeInOut = (System.Windows.Media.Animation.Storyboard)FindResource("FadeInOut");
				FadeInOut.Begin(MaximizedWarning);
			}
		}

		private void Window_MouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
			// Acts only when maximized: it restores the normal state and reapplies the sizing and
			// placement from the last SetPreview.
			if (WindowState == WindowState.Maximized)
			{
				WindowState = WindowState.Normal;
				SetWindowSize(sourceWidth, sourceHeight, initialMonitor);
			}
		}
	}
}
