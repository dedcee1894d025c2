/*
 * Lets the user pick either a whole monitor or a rectangular region of it, drawn as a translucent
 * rectangle on a canvas in this window. A mouse press records where the drag starts. Each move
 * redraws the rectangle and centers RecordGrid on the drag. Release clips the region, converts it
 * to fractions of the window size and stores it through MonitorMemoryAreaPreferences, and
 * Window_Loaded reads it back to restore the last region. The record button raises RegionSelected
 * with the held rectangle, or MonitorSelected when there is none; Space also picks the whole
 * monitor, holding Shift locks the drag to 16:9, and any other key or the cancel button raises
 * Dismissed.
 */
using CommonHelpers.ServiceLocator;
using CommonHelpers.UserPreferences;
using Qualanix.Common.Helpers;
using System;
using System.Windows;
using CommonHelpers.LoggingService;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Windows.Media;

namespace TorviTro
{
    /// <summary>
    /// Carries the monitor the picker belongs to; RegionSelectedEventArgs adds the chosen
    /// rectangle.
    /// </summary>
    public class MonitorSelectedEventArgs : EventArgs
    {
        public MonitorInfo Monitor { get; set; }
    }

    public class RegionSelectedEventArgs : MonitorSelectedEventArgs
    {
        /// <summary>
        /// Filled from selectionRectangle, which after a mouse-up or a restore holds fractions of
        /// the window size between 0 and 1, not pixels.
        /// </summary>
        public Rect SelectedRectangle { get; set; }
    }

    public partial class MonitorRegionPicker
    {

        /// <summary>
        /// Raised by the record button when a region is held.
        /// </summary>
        public event RegionSelectedEventHandler RegionSelected;
               
        /// <summary>
        /// Raised for a whole-monitor choice: a click without dragging when no region is held,
        /// Space, or the record button when no region is held.
        /// </summary>
        public event MonitorSelectedEventHandler MonitorSelected;
                     
        /// <summary>
        /// Raised on every mouse move while a drag is in progress, not once per drag.
        /// </summary>
        public event DragStartedEventHandler DragStarted;
                
        public event EventHandler Dismissed;
        public MonitorInfo monitor;
        /// <summary>
        /// Drag anchor in window coordinates; null when no drag is in progress, so Window_MouseMove
        /// ignores movement until the next press.
        /// </summary>
        private Point? selectionStart;
        /// <summary>
        /// Set by the first move of a drag; Window_MouseUp builds a region only when it is true.
        /// </summary>
        private bool selectingRegion;
        /// <summary>
        /// Latest pointer position of the drag, also saved as the selection end.
        /// </summary>
        private Point? selectionCurrent;
        /// <summary>
        /// Holds a pixel rectangle while dragging, and after a mouse-up or restore the fractional
        /// rectangle that RegionSelected hands out. Null means no region is held, so clicks select
        /// the whole monitor.
        /// </summary>
        private Rect? selectionRectangle;
        private Brush selectionBrush;
        /// <summary>
        /// True only while a Shift key is down, between Window_KeyDown and Window_KeyUp.
        /// </summary>
        private bool constraintSelection;
        private MonitorMemoryAreaPreferences monitorMemoryAreaPreferences;

        public MonitorRegionPicker(MonitorInfo monitor)
        {
            ServiceLocator.Instance.GetService<ILoggingService>().LogMessage("Initialize MonitorRegionPicker");
            this.monitor = monitor;
            selectingRegion = false;
            constraintSelection = false;
            // White at 60% opacity keeps the screen visible beneath the drawn region.
            selectionBrush = new SolidColorBrush(Colors.White);

            selectionBrush.Opacity = 0.6;

            InitializeComponent();
            // Created after InitializeComponent; Window_Loaded relies on it to restore the saved
            // area.
            monitorMemoryAreaPreferences = new MonitorMemoryAreaPreferences();
            ServiceLocator.Instance.GetService<ILoggingService>().LogMessage("MonitorRegionPicker initialized");
        }

        /// <summary>
        /// Shrinks every Rectangle on the canvas to zero size and hides RecordGrid, but leaves
        /// selectionRectangle set, so the record button still sends the held region.
        /// </summary>
        public void ClearDrawnRegion()
        {
            foreach (var child in MainCanvas.Children)
            {
                if (child is Rectangle rectangle)
                {
                    rectangle.Width = 0;
                    rectangle.Height = 0;
                    RecordGrid.Visibility = Visibility.Hidden;
                }
            }
        }

        private void InitializeRegionFromMemory()
        {
            // Restores only when a saved area exists for this monitor; its nullable fields are
            // read with .Value, so a stored entry missing any of them throws here.
            ScreenRecordingPreferencesInfo preference = monitorMemoryAreaPreferences.Load(monitor);
            if (preference != null)
            {
                Rectangle selectionArea = new Rectangle();
                MainCanvas.Children.Add(selectionArea);

                selectionArea.Width = preference.Width.Value;
                selectionArea.Height = preference.Height.Value;

                Canvas.SetLeft(selectionArea, preference.Left.Value);
                Canvas.SetTop(selectionArea, preference.Top.Value);

                // Pixel size and position are used for drawing, while the stored fractional
                // rectangle becomes the held selection.
                selectionRectangle = preference.SelectedRectangle;              
                selectionArea.Fill = selectionBrush;

                // Centers RecordGrid on the midpoint of the saved drag. For example, start X 100,
                // end X 500 and a grid 80 wide give 100 - 40 + 200 = 260, so the grid spans 260 to
                // 340 around 300.
                Canvas.SetLeft(RecordGrid, preference.SelectionStart.Value.X - RecordGrid.ActualWidth / 2 + (preference.SelectionEnd.Value.X - preference.SelectionStart.Value.X) / 2);
                Canvas.SetTop(RecordGrid, preference.SelectionStart.Value.Y - RecordGrid.ActualHeight / 2 + (preference.SelectionEnd.Value.Y - preference.SelectionStart.Value.Y) / 2);

                Panel.SetZIndex(RecordGrid, 1);
                RecordGrid.Visibility = Visibility.Visible;
                BorderPrompt.Visibility = Visibility.Hidden;

                // Cleared so later mouse moves don't extend the restored region until a new press.
                selectionStart = null;
                selectionCurrent = null;
            }
        }

        /// <summary>
        /// Builds a rectangle with non-negative width and height from selectionStart to
        /// selectionCurrent, forcing 16:9 while Shift is held. If either point is null, .Value
        /// throws, the exception is logged and a zero-size Rect is returned, which Window_MouseUp
        /// treats as no region.
        /// </summary>
        private Rect getCurrentSelectionRectangle()
        {
            try
            {
                ServiceLocator.Instance.GetService<ILoggingService>().LogMessage("initialize getCurrentSelectionRectangle");
                Point start = selectionStart.Value;
                Point end = selectionCurrent.Value;

                double aspectRatio = 1280.0 / 720.0;


                if (constraintSelection)
                {
                    // Constraint the selection to 16:9
                    double diffX = end.X - start.X;
                    double diffY = end.Y - start.Y;

                    // Example: start (0,0) and end (320,90) give both signs 1, and 320 > 1.778 ×
                    // 90 = 160, so end Y becomes 0 + (int)(320 / 1.778) = 180, giving 320 × 180.
                    // Dragging from (400,400) to (200,380) gives both signs -1; -200 < -35.6, so
                    // end Y becomes 400 + (int)(-112.5) = 288. The int casts truncate toward zero.
                    int signX = diffX > 0 ? 1 : -1;
                    int signY = diffY > 0 ? 1 : -1;

                    // Multiplying the ratio by the product of the signs makes it negative for
                    // up-right and down-left drags, so dividing or multiplying a diff by it gives
                    // a correction with the right sign; a diff of exactly zero counts as negative.
                    int xy = signX * signY;

                    aspectRatio *= xy;

                    // For leftward drags the comparison flips, because both sides are then
                    // negative.
                    Func<double, double, bool> evalDiff = (a, b) => signX > 0 ? a > b : a < b;

                    // Check weather X or Y is larger
                    if (evalDiff(diffX, aspectRatio * diffY))
                    {
                        // X is off by larging - make Y larger to compensate
                        end.Y = start.Y + (int)(diffX / aspectRatio);
                    }
                    else
                    {
                        // Y is off by larging - make X larger to compensate
                        end.X = start.X + (int)(diffY * aspectRatio);
                    }
                }
                ServiceLocator.Instance.GetService<ILoggingService>().LogMessage("getCurrentSelectionRectangle initialized");
                // Taking the smaller corner and the absolute differences makes the rectangle valid
                // for a drag in any direction.
                return new Rect(new Point(Math.Min(start.X, end.X), Math.Min(start.Y, end.Y)), new Size(Math.Abs(end.X - start.X), Math.Abs(end.Y - start.Y)));
            }
            catch (Exception ex)
            {
                ServiceLocator.Instance.GetService<ILoggingService>().CaptureException(ex);
            }
            return new Rect();
        }

        /// <summary>
        /// Only the start point is recorded here; the rectangle appears on the first move.
        /// </summary>
        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            selectionStart = e.GetPosition(this);
            BorderPrompt.Visibility = Visibility.Hidden;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Running on Loaded means layout has happened, so RecordGrid's ActualWidth and
            // ActualHeight are measured when it is centered.
            InitializeRegionFromMemory();
        }

        private void Window_MouseMove(object sender, MouseEventArgs e)
        {
            try
            {
                ServiceLocator.Instance.GetService<ILoggingService>().LogMessage("initialize Window_MouseMove");
                if (selectionStart.HasValue)
                {
                    DragStarted?.Invoke(this, new MonitorSelectedEventArgs() { Monitor = monitor });
                    selectionCurrent = e.GetPosition(this);
                    selectionRectangle = getCurrentSelectionRectangle();

                    selectingRegion = true;

                    // The canvas child at index 2 is treated as the selection rectangle. A new one
                    // is created and added only when the canvas holds exactly two children; any
                    // other count reuses index 2.
                    bool firstTime = MainCanvas.Children.Count == 2;
                    Rectangle selectionArea = firstTime ? new Rectangle() : MainCanvas.Children[2] as Rectangle;
                    if (firstTime)
                    {
                        selectionArea.Fill = selectionBrush;
                        MainCanvas.Children.Add(selectionArea);
                    }
                    selectionArea.Width = selectionRectangle.Value.Width;
                    selectionArea.Height = selectionRectangle.Value.Height;

                    Canvas.SetLeft(selectionArea, selectionRectangle.Value.Left);
                    Canvas.SetTop(selectionArea, selectionRectangle.Value.Top);
                    // Keeps the rectangle under RecordGrid, which gets z-index 1 below.
                    Panel.SetZIndex(selectionArea, 0);

                    // Uses the same midpoint centering as InitializeRegionFromMemory, based on the
                    // raw pointer rather than the 16:9-corrected corner.
                    Canvas.SetLeft(RecordGrid, selectionStart.Value.X - RecordGrid.ActualWidth / 2 + (selectionCurrent.Value.X - selectionStart.Value.X) / 2);
                    Canvas.SetTop(RecordGrid, selectionStart.Value.Y - RecordGrid.ActualHeight / 2 + (selectionCurrent.Value.Y - selectionStart.Value.Y) / 2);

                    Panel.SetZIndex(RecordGrid, 1);
                    RecordGrid.Visibility = Visibility.Visible;
                    Console.WriteLine(selectionRectangle.Value.Left.ToString() + " " + selectionRectangle.Value.Right.ToString() + " " + selectionRectangle.Value.Top.ToString() + " " + selectionRectangle.Value.Bottom.ToString());
                    ServiceLocator.Instance.GetService<ILoggingService>().LogMessage("Window_MouseMove initialized");
                }
            }
            catch (Exception ex)
            {
                ServiceLocator.Instance.GetService<ILoggingService>().CaptureException(ex);
            }
        }

        private void Window_MouseUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                ServiceLocator.Instance.GetService<ILoggingService>().LogMessage("initialize Window_MouseUp");

                Rect? result = null;

                // A press and release without movement leaves selectingRegion unset, so it falls
                // through to the branches below.
                if (selectingRegion)
                {
                    selectionCurrent = e.GetPosition(this);
                    Rect rectangle = getCurrentSelectionRectangle();
                    // A zero width or height, including the zero-size Rect from a failed
                    // computation, counts as no region.
                    if (rectangle.Width > 0 && rectangle.Height > 0)
                        result = rectangle;
                }

                if (result.HasValue)
                {
                   
                    Rect screenRectangle = result.Value;
                    // Clips the region to the window's bounds.
                    screenRectangle = Rect.Intersect(screenRectangle,
                        new Rect(0, 0, this.Width, this.Height));
                    // Rounds each size down to an even number of pixels, so 101 becomes 100.
                    screenRectangle.Width = screenRectangle.Width - (int)screenRectangle.Width % 2;
                    screenRectangle.Height = screenRectangle.Height - (int)screenRectangle.Height % 2;

                    // Example with a 1920 × 1080 window and region (100, 900, 150, 101): the
                    // height becomes 100 and then 200. The bottom edge, 1100, exceeds 1080, so Y
                    // moves up by 20 to 880. The width 150 becomes 200 with its right edge at 300,
                    // so X stays 100.
                    if (screenRectangle.Height < 200)
                    {
                        screenRectangle.Height = 200;

                        if (screenRectangle.Y + screenRectangle.Height > this.Height)
                        {
                            screenRectangle.Y -= (screenRectangle.Y + screenRectangle.Height - this.Height);
                        }
                    }

                    if (screenRectangle.Width < 200)
                    {
                        screenRectangle.Width = 200;

                        if (screenRectangle.X + screenRectangle.Width > this.Width)
                        {
                            screenRectangle.X -= (screenRectangle.X + screenRectangle.Width - this.Width);
                        }
                    }

                    // Converts to fractions of the window: the example gives X 100/1920 ≈ 0.052, Y
                    // 880/1080 ≈ 0.815, width ≈ 0.104 and height ≈ 0.185.
                    screenRectangle.X = Math.Abs(screenRectangle.X / this.Width);
                    screenRectangle.Y = Math.Abs(screenRectangle.Y / this.Height);
                    screenRectangle.Width = screenRectangle.Width / this.Width;
                    screenRectangle.Height = screenRectangle.Height / this.Height;

                    // On a window smaller than 200 pixels the 200 minimum is larger than the
                    // window, so the fractions are capped at 1.
                    if (screenRectangle.Width > 1) screenRectangle.Width = 1;
                    if (screenRectangle.Height > 1) screenRectangle.Height = 1;

                    selectionRectangle = screenRectangle;

                    monitorMemoryAreaPreferences.SaveMonitorInfo(monitor);

                    // Left, Top, Width and Height keep the pixel rectangle from before clipping
                    // and the minimum size, and InitializeRegionFromMemory redraws from them;
                    // SelectedRectangle is the fractional one.
                    monitorMemoryAreaPreferences.SaveScreenAreaInfo(new ScreenRecordingPreferencesInfo
                    {
                        Height = result?.Height,
                        Left = result?.Left,
                        Width = result?.Width,
                        Top = result?.Top,
                        SelectionStart = selectionStart,
                        SelectionEnd = selectionCurrent,
                        SelectedRectangle = screenRectangle
                    });
                    // Ends the drag; selectionCurrent keeps the value saved as the end point.
                    selectionStart = null;
                }
                else if (!selectionRectangle.HasValue)
                {
                    // A plain click with no held region selects the whole monitor.
                    MonitorSelected?.Invoke(this, new MonitorSelectedEventArgs() { Monitor = monitor });
                }
                else
                {
                    // A plain click while a region is held keeps the region and only resets the
                    // drag points.
                    selectionStart = null;
                    selectionCurrent = null;
                }
                ServiceLocator.Instance.GetService<ILoggingService>().LogMessage("Window_MouseUp initialized");
            }
            catch (Exception ex)
            {
                ServiceLocator.Instance.GetService<ILoggingService>().CaptureException(ex);
            }
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                ServiceLocator.Instance.GetService<ILoggingService>().LogMessage("initialize Window_KeyDown");
                // Any key other than Shift clears the 16:9 constraint before the switch handles
                // it.
                constraintSelection = e.Key == Key.LeftShift || e.Key == Key.RightShift;

                switch (e.Key)
                {
                    case Key.Space:
                        MonitorSelected?.Invoke(this, new MonitorSelectedEventArgs() { Monitor = monitor });
                        break;

                    case Key.LeftShift:
                    case Key.RightShift:
                        break;

                    default:
                        // Every key other than Space and Shift, Escape included, dismisses the
                        // picker.
                        Dismissed?.Invoke(this, new EventArgs());
                        break;
                }
                ServiceLocator.Instance.GetService<ILoggingService>().LogMessage("Window_KeyDown initialized");
            }
            catch (Exception ex)
            {
                ServiceLocator.Instance.GetService<ILoggingService>().CaptureException(ex);
            }
        }

        private void Window_KeyUp(object sender, KeyEventArgs e)
        {
            // Any key release turns the constraint off, even a non-Shift key released while Shift
            // is still held.
            constraintSelection = false;
        }

        private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            try
            {
                ServiceLocator.Instance.GetService<ILoggingService>().LogMessage("initialize Window_SizeChanged");
                // Re-centers BorderPrompt in the window each time its size changes.
                Canvas.SetLeft(BorderPrompt, (ActualWidth - BorderPrompt.ActualWidth) / 2);
                Canvas.SetTop(BorderPrompt, (ActualHeight - BorderPrompt.ActualHeight) / 2);
                ServiceLocator.Instance.GetService<ILoggingService>().LogMessage("Window_SizeChanged initialized");
            }
            catch (Exception ex)
            {
                ServiceLocator.Instance.GetService<ILoggingService>().CaptureException(ex);
            }
        }

        private void Window_MouseEnter(object sender, MouseEventArgs e)
        {
            // Activating on hover gives the window keyboard focus, so Space, Shift and the
            // dismissal keys reach Window_KeyDown without a click.
            this.Activate();
        }

        private void RecordButton_Click(object sender, RoutedEventArgs e)
        {
            if (selectionRectangle.HasValue)
            {
                RegionSelected?.Invoke(this, new RegionSelectedEventArgs() { Monitor = monitor, SelectedRectangle = selectionRectangle.Value });
            }
            else
            {
                MonitorSelected?.Invoke(this, new MonitorSelectedEventArgs() { Monitor = monitor });
            }
            // Hidden after either event has been raised.
            RecordGrid.Visibility = Visibility.Hidden;
        }

        private async void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            Dismissed?.Invoke(this, new EventArgs());
        }
    }
}
