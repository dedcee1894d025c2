/*
 * A window that shows a live camera preview on a canvas, clipped to a rectangle and excluded from
 * screen capture. The constructor either shows a permission failure and stops, or sets the width
 * to 400, scales the height by the primary screen's aspect, and creates a one-shot GUI timer and a
 * failure timer. SetPreview starts the camera preview into a D3DImage brush and arms the failure
 * timer. When that timer fires, SourceSet swaps the initializing label for the failure label.
 * Reset stops the timer and brings the initializing label back.
 */
using System;
using System.Windows;
using System.Windows.Media;
using Color = System.Windows.Media.Color;
using System.Windows.Interop;
using CommonHelpers;
using CommonHelpers.UserPreferences;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Threading.Tasks;
using CommonHelpers.LoggingService;
using CommonHelpers.ServiceLocator;
using static User32;
using System.Windows.Threading;
using TorviTro.Properties;
using Qualanix.Common.Helpers;
using TorviTro;

namespace TorviTro
{
	public partial class EditorCameraPreviewBubble : Window, IPreviewWindow
	{
		private DispatcherTimer hideGUITimer;
		private DispatcherTimer sourceSetTimer;

		public event EventHandler Dismissed;

		public event EventHandler GeometryChanged;

		/// <summary>
		/// Setting Size makes the window square because both dimensions take the same value.
		/// </summary>
		public double Size { get { return Width; } set { Height = Width = value; } }

		public Canvas PreviewCanvas { get { return Preview; } }

		/// <summary>
		/// Write-only. A scale of -1,1 around origin 0.5,0.5 reverses left and right while keeping
		/// the image in place.
		/// </summary>
		public bool Mirrored { set {

				if (value)
				{
					Preview.RenderTransformOrigin = new Point(0.5, 0.5);
					Preview.RenderTransform = new ScaleTransform(-1, 1);
				}
				else
					Preview.RenderTransform = System.Windows.Media.Transform.Identity;
			} }

		public EditorCameraPreviewBubble(CameraBubbleProperties cameraBubbleProperties)
		{
			InitializeComponent();
			lblCameraFailed.Visibility = Visibility.Hidden;

			// Without camera access the window shows the failure text and returns early, so the
			// timers stay null and Reset, SourceSet and SetPreview skip them.
			if (!cameraBubbleProperties.isCameraAccessible)
			{
				FailureReason.Text = "Insufficient Permissions";
				lblInitializing.Visibility = Visibility.Hidden;
				lblCameraFailed.Visibility = Visibility.Visible;
				return;
			}

			hideGUITimer = new DispatcherTimer();
			hideGUITimer.Interval = TimeSpan.FromMilliseconds(700);
			// HideGUI stops this timer, so the tick runs once.
			hideGUITimer.Tick += HideGUI;

			sourceSetTimer = new DispatcherTimer();
			// The timeout is in seconds and comes from settings. Once SetPreview starts this
			// timer, the failure label appears unless Reset stops it first.
			sourceSetTimer.Interval = System.TimeSpan.FromSeconds(Settings.Default.CameraFailureTimeout);
			sourceSetTimer.Tick += (source, args) => SourceSet();

			PreviewWindow.ResizeMode = ResizeMode.NoResize;
			Visibility = System.Windows.Visibility.Hidden;

			// For example, a 1920x1080 primary screen gives a ratio of about 1.78.
			double widthToHeightRatio = (double)System.Windows.Forms.Screen.PrimaryScreen.Bounds.Width / System.Windows.Forms.Screen.PrimaryScreen.Bounds.Height;

			Width = 400;
			Height /= widthToHeightRatio;
			// The mask is sized from the Width and Height set just above, so it has to come after
			// them.
			ChangeShape(CameraBubbleShape.Rectangle);

			hideGUITimer?.Start();
		}

		public void Reset()
		{
			sourceSetTimer?.Stop();
			lblInitializing.Visibility = Visibility.Visible;
			lblCameraFailed.Visibility = Visibility.Hidden;
		}

		protected override void OnSourceInitialized(EventArgs e)
		{
			base.OnSourceInitialized(e);
			try
			{
				IntPtr mainWindowHandle = new WindowInteropHelper(this).Handle;
				// Excluding the window from capture keeps the bubble out of screenshots and
				// recordings. A failure here is only logged and the window still opens.
				SetWindowDisplayAffinity(mainWindowHandle, DisplayAffinity.WDA_EXCLUDEFROMCAPTURE);
			}
			catch (Exception e1)
			{
				ServiceLocator.Instance.GetService<ILoggingService>().CaptureException(e1);
			}
		}

		public void SourceSet()
		{
			lblInitializing.Visibility = Visibility.Hidden;
			lblCameraFailed.Visibility = Visibility.Visible;
			sourceSetTimer?.Stop();
		}

		public void SetVisibility(bool visiblity = true)
		{
			Visibility = visiblity ? Visibility.Visible : Visibility.Hidden;
		}
		public async Task SetPreview(String deviceId, double width, double height, MonitorInfo monitor)
		{
			var previewBrush = new ImageBrush();

			D3DImage PreviewSource = new D3DImage();
			// The await finishes before the brush takes the image, so the preview source is
			// started before it is shown.
			await ServiceLocator.Instance.GetService<ICameraRecordingInterface>().StartPreview(PreviewSource, deviceId);
			previewBrush.ImageSource = PreviewSource;
			previewBrush.Stretch = Stretch.UniformToFill;
			previewBrush.ViewboxUnits = BrushMappingMode.RelativeToBoundingBox;

			// Rebuilds the rectangular mask from the window's current size.
			ChangeShape(CameraBubbleShape.Rectangle);

			Preview.Background = previewBrush;
			// Starts the failure countdown. If nothing stops it within the configured seconds,
			// SourceSet shows the failure label.
			sourceSetTimer?.Start();
		}
		private void HideGUI(object sender, EventArgs e)
		{
			hideGUITimer?.Stop();
		}

		private void ChangeShape(CameraBubbleShape shape)
		{
			System.Windows.Media.Geometry geometry = new RectangleGeometry(new Rect(0, 0, Width, Height), 0, 0);

			// Only the black area of the mask lets the canvas show, and that area matches the
			// window's full Width by Height rectangle.
			Preview.OpacityMask = new DrawingBrush(new GeometryDrawing(Brushes.Black, null, geometry));
		}

		private void Window_SourceInitialized(object sender, EventArgs e)
		{
			// Applies one rectangle mask to both labels and the preview, sized from Width and
			// Height at the moment the window handle exists.
			lblCameraFailed.OpacityMask = lblInitializing.OpacityMask = Preview.OpacityMask = new DrawingBrush(new GeometryDrawing(Brushes.Black, null, new RectangleGeometry(new Rect(0, 0, Width, Height), 0, 0)));
		}
	}
}
