/*
 * Shows a live camera preview in a square window that is masked to a circle, a rounded square or a
 * rectangle, and stores its size and shape through CameraBubbleUserPreferences. The constructor
 * loads the stored preferences. When the camera is accessible, it also creates two timers: one
 * hides the resize control after the mouse leaves, and the other shows the failure label if it
 * runs out after SetPreview starts the feed. SetPreview crops the feed to a centered square and
 * reapplies the stored shape. Resizing and shape changes save the preferences again and raise
 * GeometryChanged.
 */
using CommonHelpers;
using CommonHelpers.ServiceLocator;
using CommonHelpers.UserPreferences;
using TorviTro.UserPreferences;
using Sentry;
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
	/// Interaction logic for CameraPreviewBubble.xaml
	/// </summary>
	public partial class CameraPreviewBubble : Window, IPreviewWindow
	{
		/// <summary>
		/// Hides SizeControl 700 ms after it starts; it is started at construction and on mouse
		/// leave, and stopped on mouse move.
		/// </summary>
		private DispatcherTimer hideGUITimer;
		/// <summary>
		/// Started by SetPreview; unless Reset or SourceSet stops it first, its tick after
		/// CameraFailureTimeout seconds calls SourceSet, which shows the failure label.
		/// </summary>
		private DispatcherTimer sourceSetTimer;
		private CameraBubbleUserPreferences cameraBubbleUserPreferences = new CameraBubbleUserPreferences();
		/// <summary>
		/// False until the first SizeChanged, which applies the stored size instead of saving the
		/// current one.
		/// </summary>
		private bool isBubbleInitialized = false;
		/// <summary>
		/// Cached preference values that ChangeShape and Window_SizeChanged update before saving;
		/// the Shape getter reads a fresh Load instead.
		/// </summary>
		private CameraBubbleUserPreferencesInfo cameraBubbleUserPreferencesInfo;
		private CameraBubbleProperties bubbleProperties;

		public double Size
		{
			get { return Width; }
			// Setting both dimensions keeps the bubble square.
			set { Width = Height = value; }
		}

		public Canvas PreviewCanvas { get => Preview; }

		public CommonHelpers.UserPreferences.CameraBubbleShape Shape 
		{
			// Loads the stored preferences on each read, so it reports the last saved shape rather
			// than the cached field.
			get { return cameraBubbleUserPreferences.Load().Shape; }
			set { ChangeShape(value); }
		}

		public bool Mirrored {
			set {
				if (value)
				{
					// Flipping about the center mirrors the preview in place; about the default
					// origin, an x scale of -1 would flip it around the left edge.
					Preview.RenderTransformOrigin = new Point(0.5, 0.5);
					Preview.RenderTransform = new ScaleTransform(-1, 1);
				}
				else
				{
					Preview.RenderTransform = Transform.Identity;
				}
			}
		}

		/// <summary>
		/// When the camera is not accessible, neither timer is created; Reset, SourceSet and
		/// SetPreview then skip the timer.
		/// </summary>
		public CameraPreviewBubble(CameraBubbleProperties cameraBubbleProperties)
		{
			InitializeComponent();
			lblCameraFailed.Visibility = Visibility.Hidden;
			bubbleProperties = cameraBubbleProperties;
			cameraBubbleUserPreferencesInfo = cameraBubbleUserPreferences.Load();
			if (!cameraBubbleProperties.isCameraAccessible)
			{
				FailureReason.Text = "Insufficient Permissions";
				lblInitializing.Visibility = Visibility.Hidden;
				lblCameraFailed.Visibility = Visibility.Visible;
			}
			else
			{
				hideGUITimer = new DispatcherTimer();
				hideGUITimer.Interval = TimeSpan.FromMilliseconds(700);
				hideGUITimer.Tick += HideGUI;

				sourceSetTimer = new DispatcherTimer();
				sourceSetTimer.Interval = TimeSpan.FromSeconds(TorviTro.Properties.Settings.Default.CameraFailureTimeout);
				sourceSetTimer.Tick += (source, args) => SourceSet();

				// Set only when the camera is accessible.
				cameraBubbleUserPreferencesInfo.SaveSettings = true;
				// Starts the countdown, so the resize control disappears shortly after the window
				// opens.
				hideGUITimer?.Start();
			}
		}

		public void Reset()
		{
			sourceSetTimer?.Stop();
			lblInitializing.Visibility = Visibility.Visible;
			lblCameraFailed.Visibility = Visibility.Hidden;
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

		public async System.Threading.Tasks.Task SetPreview(string deviceId, double width, double height, Qualanix.Common.Helpers.MonitorInfo monitor)
		{
			ImageBrush previewBrush = new ImageBrush();
			D3DImage PreviewSource = new D3DImage();
			// The preview service renders into this D3DImage, which the brush then uses as its
			// image source.
			await ServiceLocator.Instance.GetService<ICameraRecordingInterface>().StartPreview(PreviewSource, deviceId);
			previewBrush.ImageSource = PreviewSource;
			previewBrush.Stretch = Stretch.UniformToFill;
			previewBrush.ViewboxUnits = BrushMappingMode.RelativeToBoundingBox;
			// Reapplies the stored mask, which replaces the ellipse set in
			// Window_SourceInitialized.
			ChangeShape(cameraBubbleUserPreferencesInfo.Shape);
			// The Viewbox crops the longer side to a centered square; for a 1280x720 feed, x =
			// (1280-720)/2/1280 = 0.21875 and width = 720/1280 = 0.5625, which leaves equal
			// 0.21875 margins on both sides.
			if (width > height)
				previewBrush.Viewbox = new Rect((width - height) / 2 / width, 0, height / width, 1);
			else
				previewBrush.Viewbox = new Rect(0, (height - width) / 2 / height, 1, width / height);
			Preview.Background = previewBrush;
			// Starts the failure countdown; Reset or SourceSet stops it.
			sourceSetTimer?.Start();
		}

		private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			GeometryChanged?.Invoke(this, new EventArgs());
			// On the first event, the stored Size replaces both dimensions instead of the initial
			// size being saved.
			if (isBubbleInitialized == false)
			{
				Width = cameraBubbleUserPreferencesInfo.Size;
				Height = cameraBubbleUserPreferencesInfo.Size;
				isBubbleInitialized = true;
			}
			else
			{
				// Copies the changed dimension onto the other so the window stays square, then
				// saves the new size.
				if (e.WidthChanged)
				{
					Height = Width;
					cameraBubbleUserPreferencesInfo.Size = Width;
				}
				else if (e.HeightChanged)
				{
					Width = Height;
					cameraBubbleUserPreferencesInfo.Size = Height;
				}
				cameraBubbleUserPreferences.SaveCameraBubbleSettings(cameraBubbleUserPreferencesInfo);
			}
		}

		private void HideGUI(object sender, EventArgs e)
		{
			// hide the SizeControl
			hideGUITimer?.Stop();
			SizeControl.Visibility = Visibility.Hidden;
		}

		public event EventHandler Dismissed;
		public event System.EventHandler GeometryChanged;
		private void Window_MouseDown(object sender, MouseButtonEventArgs e)
		{
			if (e.ChangedButton == MouseButton.Left)
				DragMove();
		}

		private void ChangeShape(CommonHelpers.UserPreferences.CameraBubbleShape shape)
		{
			Geometry geometry = null;
			switch (shape)
			{
				case CommonHelpers.UserPreferences.CameraBubbleShape.Circle:
					// The geometry uses the current Width and Height, so the mask fits the window
					// size at the time of the call.
					geometry = new EllipseGeometry(new Point(Width / 2, Height / 2), Width / 2, Height / 2);
					break;
				case CommonHelpers.UserPreferences.CameraBubbleShape.Square:
					// Square differs from Rectangle only by its 10-unit corner radii.
					geometry = new RectangleGeometry(new Rect(0, 0, Width, Height), 10, 10);
					break;
				case CommonHelpers.UserPreferences.CameraBubbleShape.Rectangle:
					geometry = new RectangleGeometry(new Rect(0, 0, Width, Height));
					break;
			}
			// The shape is saved on every call, including the button clicks and SetPreview.
			cameraBubbleUserPreferencesInfo.Shape = shape;
			Preview.OpacityMask = new DrawingBrush(new GeometryDrawing(Brushes.Black, null, geometry));
			GeometryChanged?.Invoke(this, new EventArgs());
			cameraBubbleUserPreferences.SaveCameraBubbleSettings(cameraBubbleUserPreferencesInfo);
		}

		private void btnCircle_Click(object sender, RoutedEventArgs e)
		{
			ChangeShape(CommonHelpers.UserPreferences.CameraBubbleShape.Circle);
		}

		private void btnSquare_Click(object sender, RoutedEventArgs e)
		{
			ChangeShape(CommonHelpers.UserPreferences.CameraBubbleShape.Square);
		}

		private void btnClose_Click(object sender, RoutedEventArgs e)
		{
			// Listeners are notified before the window hides; Hide keeps the window object, so it
			// can be shown again.
			Dismissed?.Invoke(this, new EventArgs());
			Hide();
		}

		private void Window_MouseMove(object sender, MouseEventArgs e)
		{
			// Mouse movement shows the resize control and cancels a pending hide; leaving restarts
			// the 700 ms countdown.
			hideGUITimer?.Stop();
			SizeControl.Visibility = Visibility.Visible;
		}

		private void Window_MouseLeave(object sender, MouseEventArgs e)
		{
			hideGUITimer?.Start();
		}

		private void Window_SourceInitialized(object sender, EventArgs e)
		{
			// clip preview, the Labels (initializing/failure) to match ellipse shape
			EllipseGeometry Clip = new EllipseGeometry(new Point(Width / 2, Height / 2), Width / 2, Height / 2);
			// One ellipse mask is shared by the preview and both labels; ChangeShape later
			// replaces only the preview's mask.
			Brush brushOpacityMask = new DrawingBrush(new GeometryDrawing(Brushes.Black, null, Clip));
			Preview.OpacityMask = lblCameraFailed.OpacityMask = lblInitializing.OpacityMask = brushOpacityMask;
		}

		private void Window_Activated(object sender, EventArgs e)
		{
			// ThumbBorderGrid is visible only while the window is active.
			ThumbBorderGrid.Visibility = Visibility.Visible;
		}

		private void Window_Deactivated(object sender, EventArgs e)
		{
			ThumbBorderGrid.Visibility = Visibility.Hidden;
		}
	}
}
