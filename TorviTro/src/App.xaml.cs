/*
 * Runs one recording session in WPF, driven by commands from a Controller on its own thread.
 * Configure commands pick a record mode (screen, video or audio) and devices, start commands begin
 * recording, and stop commands end it, after which the app shuts down. A private AppState value
 * moves from Idle through Ready and Commited to Starting, Started, Stopping and Stopped, and most
 * handlers check it before acting. Screen mode shows a region picker on each monitor, then an
 * overlay, a camera bubble and a floating control window, while video mode uses a camera preview
 * window with its own controls. Device removal, power suspend, recorder failures and unhandled
 * exceptions all lead to StopRecordingAsync and Quit, and the errored, canceled and
 * recorderException fields decide what AboutToExit reports.
 */
using Qualanix.Common.Helpers;
using CommonHelpers;
using CommonHelpers.LoggingService;
using CommonHelpers.ServiceLocator;
using CommonHelpers.SystemInfoService;
using CommonHelpers.UserPreferences;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Windows.Graphics.Capture;
using Exception = System.Exception;

namespace TorviTro
{
    public partial class App : Application
    {
        /// <summary>
        /// Mouse hook helper that MoveVideoPreview sets up with the camera bubble's screen
        /// position, only for the editor-mode bubble.
        /// </summary>
        private MouseTracker tracker = new MouseTracker();
        /// <summary>
        /// Set by RecordingFailed, UnhandledException and an invalid output in StopRecordingAsync.
        /// Once true, StopRecordingAsync skips output verification and AboutToExit rethrows
        /// recorderException.
        /// </summary>
        private bool errored;
        private IEnumerable<MonitorInfo> monitors;
        private MonitorInfo primaryMonitor;
        private MonitorInfo selectedMonitor;
        private Controller controller;
        private Thread controllerThread;
        private Logger logger;
        /// <summary>
        /// Starts as Idle, the enum's default value, until a configure command moves it to Ready
        /// through SetState.
        /// </summary>
        private AppState currentState;
        private Configuration currentConfiguration;
        /// <summary>
        /// Created once in StartApp. It is then configured per command and used for start, stop,
        /// elapsed time and output verification.
        /// </summary>
        private CompositeRecorder recorder;
        /// <summary>
        /// Holds only the first failure's exception; AboutToExit rethrows it.
        /// </summary>
        private Exception recorderException;
        private RecordOptions options;
        /// <summary>
        /// Guards StartApp, which both OnStartup and Application_Startup call, so the recorder and
        /// controller are built once.
        /// </summary>
        private bool applicationStarted;
        /// <summary>
        /// Marks a session that ended without a result to report: dismissed before start, too
        /// short, or video mode without a camera. AboutToExit then skips the done action.
        /// </summary>
        private bool canceled;
        private ManagementEventWatcher deviceWatcher;
        private IPreviewWindow cameraBubbleWindow;
        private CameraPreviewWindow cameraPreviewWindow;
        private List<MonitorRegionPicker> monitorRegionPickers;
        private OverlayWindow overlayWindow;
        private RecordingControlWindow recordingControlWindow;
        private RecordingControl recordingControl;
        /// <summary>
        /// Recreated on each SetupRecordingTimer call; it ticks every 250 ms to refresh the
        /// control's elapsed-time text.
        /// </summary>
        private System.Timers.Timer recordTimer;

        /// <summary>
        /// Wires global hooks before any command arrives: unhandled dispatcher exceptions, a WMI
        /// device-change watcher and power-mode events. The recorder and controller are built
        /// later, in StartApp.
        /// </summary>
        public App(RecordOptions options)
        {   if (options.ResetSettings) { UserPreferencesGlobalInfo.Reset = true; }
            // Closing the picker, preview or control windows does not end the process; the app
            // ends only when Quit calls Shutdown.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            InitializeComponent();
            Current.DispatcherUnhandledException += UnhandledException;

            // Structured log entries go to standard output as JSON; SetState also writes system
            // info to the same stream.
            logger = new Logger(Console.Out, new JsonFormatter());

            // The watcher raises DeviceWatcher_EventArrived for each event that matches the WQL
            // query below, starting as soon as Start is called, even before any configuration
            // exists.
            deviceWatcher = new ManagementEventWatcher();
            WqlEventQuery query = new WqlEventQuery("SELECT * FROM Win32_DeviceChangeEvent WHERE EventType = 3");
            deviceWatcher.EventArrived += DeviceWatcher_EventArrived;
            deviceWatcher.Query = query;
            deviceWatcher.Start();
            // A suspend while Starting or Started stops the recording and quits; all other power
            // changes are ignored.
            SystemEvents.PowerModeChanged += SystemEvents_PowerModeChanged;

            this.options = options;
        }

        /// <summary>
        /// Acts only on Suspend during recording. The stop and quit run inside Dispatcher.Invoke,
        /// so recorder and window state are touched on the UI thread.
        /// </summary>
        private void SystemEvents_PowerModeChanged(object sender, PowerModeChangedEventArgs e)
        {
            if (IsRecording() && e.Mode == PowerModes.Suspend)
            {
                this.Dispatcher.Invoke(async () =>
                {
                    ServiceLocator.Instance.GetService<ILoggingService>().LogMessage("Stopping recording because of power event");
                    await StopRecordingAsync();
                    logger.Error("System Power Event", "System Power Event", false);
                    Quit();
                });
            }
        }

        /// <summary>
        /// Returns true only when a microphone is configured and its DeviceId is no longer a key in
        /// the freshly enumerated microphones. No configured microphone, or any exception, yields
        /// false, so a failed check never stops the recording.
        /// </summary>
        private async Task<bool> CheckCurrentMicrophoneStatusChange()
        {
            try
            {
                if(string.IsNullOrEmpty(currentConfiguration.DeviceAudio?.DeviceId)) { return false; }
                var microphoneDevices = await ServiceLocator.Instance.GetService<IEnnumeratorService>().GetMicrophoneDevices();
                if(!microphoneDevices.ContainsKey(currentConfiguration.DeviceAudio?.DeviceId)) { return true; }
                return false;
            } catch (Exception e) { ServiceLocator.Instance.GetService<ILoggingService>().CaptureException(e); return false; }
        }

        /// <summary>
        /// Same pattern for the camera: false when no camera is configured or it is disabled. The
        /// cached camera permission is reset before enumerating devices.
        /// </summary>
        private async Task<bool> CheckCurrentWebcamStatusChange()
        {
            try
            {
                if (currentConfiguration?.Camera == null || currentConfiguration.Camera?.Enabled == false) { return false; }
                ServiceLocator.Instance.GetService<ICameraRecordingInterface>().ResetCameraAccessibiltyPermission();
                var videoDevices = await ServiceLocator.Instance.GetService<IEnnumeratorService>().GetCameraDevices();
                if (!videoDevices.ContainsKey(currentConfiguration.Camera?.DeviceId)) { return true; }
                return false;
            } catch (Exception e) { 
                ServiceLocator.Instance.GetService<ILoggingService>().CaptureException(e);
                return false;
            }
        }

        /// <summary>
        /// Returns false as soon as any current monitor's Hmon equals the selected monitor's, and
        /// true when none does. Exceptions are logged and count as no change.
        /// </summary>
        private bool CheckCurrentMonitorStatusChange()
        {
            try
            {
                // Only screen recordings set selectedMonitor, so monitor removal cannot affect the
                // others.
                if (currentConfiguration.RecordMode != RecordMode.Screen) { return false; } // Won't have any monitor info
                var monitors = MonitorEnumerationHelper.GetMonitors();
                foreach (MonitorInfo mon in monitors)
                {
                    if(mon.Hmon == selectedMonitor?.Hmon) { return false; } 
                }
                return true;

            } catch (Exception e)
            {
                ServiceLocator.Instance.GetService<ILoggingService>().CaptureException(e);
                return false;
            }
        }

        /// <summary>
        /// Runs for every matching device event. Because &amp; does not short-circuit, the monitor
        /// check and the awaited webcam and microphone checks run even when not recording, while ||
        /// stops at the first check that reports a missing device. A removed in-use device stops
        /// the recording and quits on the Dispatcher.
        /// </summary>
        private async void DeviceWatcher_EventArrived(object sender, EventArrivedEventArgs e)
        {
            ServiceLocator.Instance.GetService<ILoggingService>().LogMessage("A device was removed while recording.");
            // Before the first configure command there is no configuration to compare against, so
            // the event is ignored.
            if (currentConfiguration == null) { return; }
            bool isRecording = IsRecording();
            if (isRecording & (CheckCurrentMonitorStatusChange() || await CheckCurrentWebcamStatusChange() || await CheckCurrentMicrophoneStatusChange()))
            {
                ServiceLocator.Instance.GetService<ILoggingService>().LogMessage("Stopping recording because in use audio or video device was removed.");
                logger.Error("Device change", "A device was removed", true);
                this.Dispatcher.Invoke(async () =>
                {
                    ServiceLocator.Instance.GetService<ILoggingService>().LogMessage("Stopping recording because of device change");
                    await StopRecordingAsync();
                    Quit();
                });
            }
        }

        /// <summary>
        /// Builds the recorder and controller and hands both SynchronizationContext.Current of the
        /// calling UI thread. On an exception it is only logged and applicationStarted stays false,
        /// so a later call tries again.
        /// </summary>
        private void StartApp()
        {
            if(applicationStarted) { return; }
            ServiceLocator.Instance.GetService<ILoggingService>().LogMessage("StartApp called");
            try
            {
                recorder = new CompositeRecorder(SynchronizationContext.Current, options, logger);
                recorder.RecordFailed += RecordingFailed;
                monitors = MonitorEnumerationHelper.GetMonitors();
                // Every window placement below divides physical pixels by this monitor's
                // ScaleFactor to get WPF units.
                primaryMonitor = monitors.Where((MonitorInfo m) => m.IsPrimary).FirstOrDefault();
                // The controller loop starts on its own thread, and HookController then subscribes
                // the command handlers.
                StartController();
                HookController();
                applicationStarted = true;
                ServiceLocator.Instance.GetService<ILoggingService>().LogMessage("StartApp successful");
            } catch (Exception e)
            {
                ServiceLocator.Instance.GetService<ILoggingService>().CaptureException(e);
            }
        }

        /// <summary>
        /// Runs Controller.Run on a dedicated named thread. StopController and Quit call Stop on
        /// the controller, and StopController waits up to one second for this thread to end.
        /// </summary>
        private void StartController()
        {
            logger.Log("Starting controller");
            controller = new Controller(SynchronizationContext.Current);
            controllerThread = new Thread(controller.Run);
            controllerThread.Name = "Controller Thread";
            controllerThread.Start();
        }

        /// <summary>
        /// Session lifecycle. Configure commands are accepted only in Idle or Ready, and Start
        /// moves Ready to Commited while the mode is set up. Starting and Started count as
        /// recording in IsRecording, and Stopping and Stopped are set by StopRecordingAsync.
        /// </summary>
        private enum AppState
        {
            Idle,
            Ready,
            Commited,
            Starting,
            Started,
            Stopping,
            Stopped
        }

        /// <summary>
        /// Both this override and the Startup event handler call StartApp; the applicationStarted
        /// guard makes the second call return early.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            StartApp();
        }

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            StartApp();
        }

        #region Screen Recording

        /// <summary>
        /// Places an overlay window over the whole monitor and gives it the selected region. Bounds
        /// are physical pixels divided by the primary scale factor. For example, a monitor at Left
        /// 3840 with Width 3840 and a primary ScaleFactor of 2.0 gives Left 1920 and Width 1920.
        /// RecordingArea keeps boundsRatio as fractions of the monitor.
        /// </summary>
        private void ShowRecordingOverlay(MonitorInfo monitor, Rect boundsRatio)
        {
            overlayWindow = new OverlayWindow
            {
                WindowStartupLocation = WindowStartupLocation.Manual,
                WindowState = WindowState.Normal,
                Left = monitor.MonitorArea.Left / primaryMonitor.ScaleFactor,
                Top = monitor.MonitorArea.Top / primaryMonitor.ScaleFactor,
                Width = monitor.MonitorArea.Width / primaryMonitor.ScaleFactor,
                Height = monitor.MonitorArea.Height / primaryMonitor.ScaleFactor,
                RecordingArea = new Rect(boundsRatio.X, boundsRatio.Y, boundsRatio.Width, boundsRatio.Height)
            };
            overlayWindow.Show();
        }

        /// <summary>
        /// Opens one MonitorRegionPicker over each current monitor and routes its events: a
        /// whole-monitor pick goes to RecordMonitor, a region to RecordRegion, a dismissal to
        /// AbortMonitorSelection and a drag start to MonitorDragStarted. The list lets
        /// MonitorDragStarted and HideMonitorSelection reach every picker. Exceptions are logged,
        /// and pickers already shown stay open.
        /// </summary>
        private void ShowMonitorSelection()
        {
            try { 
                IEnumerable<MonitorInfo> monitors = MonitorEnumerationHelper.GetMonitors();
                monitorRegionPickers = new List<MonitorRegionPicker>();

                // All pickers use the primary monitor's scale factor, not their own, matching the
                // other placement code.
                double scale = primaryMonitor.ScaleFactor;

                Window windowToFocus = null;
                foreach (MonitorInfo monitor in monitors)
                {
                    MonitorRegionPicker monitorRegionPicker = new MonitorRegionPicker(monitor);
                    monitorRegionPicker.WindowStartupLocation = WindowStartupLocation.Manual;
                    monitorRegionPicker.WindowState = WindowState.Normal;

                    var monitorArea = monitor.MonitorArea;

                    monitorRegionPicker.Left = monitorArea.Left / scale;
                    monitorRegionPicker.Top = monitorArea.Top / scale;
                    monitorRegionPicker.Width = monitorArea.Width / scale;
                    monitorRegionPicker.Height = monitorArea.Height / scale;
                    monitorRegionPickers.Add(monitorRegionPicker);
                    monitorRegionPicker.MonitorSelected += RecordMonitor;
                    monitorRegionPicker.RegionSelected += RecordRegion;
                    monitorRegionPicker.Dismissed += AbortMonitorSelection;
                    monitorRegionPicker.DragStarted += MonitorDragStarted;

                    monitorRegionPicker.Show();

                    // The picker on the primary monitor is the one focused after the loop.
                    if (monitor.IsPrimary) windowToFocus = monitorRegionPicker;
                }

                // Workaround for keyboard events not getting bound to the correct window.
                windowToFocus.Focusable = true;
                // After WPF focus, User32.ActivateWindow brings the primary picker forward so it
                // receives keyboard input.
                windowToFocus.Focus();
                User32.ActivateWindow(windowToFocus);
            }
            catch (Exception e)
            {
                ServiceLocator.Instance.GetService<ILoggingService>().CaptureException(e);
            }
        }

        /// <summary>
        /// Keeps one selection across monitors: when a drag begins on one picker, every picker
        /// whose monitor differs from the event's monitor clears its drawn region.
        /// </summary>
        private void MonitorDragStarted(object sender, MonitorSelectedEventArgs args)
        {
            foreach (MonitorRegionPicker monitorRegionPicker in monitorRegionPickers)
            {
                if (monitorRegionPicker.monitor != args.Monitor)
                {
                    monitorRegionPicker.ClearDrawnRegion();
                }
            }
        }

        /// <summary>
        /// Null-conditional, so it is harmless before any picker list exists; closed pickers remain
        /// in the list.
        /// </summary>
        private void HideMonitorSelection()
        {
            monitorRegionPickers?.ForEach(mrp => mrp.Close());
        }

        /// <summary>
        /// Places the control window beside the selection, centered vertically on it. It goes on
        /// the right if it fits, else on the left, else against the monitor's right edge, centered
        /// on the monitor. Example at scale 1: selection Left 100, Right 900, window Width 200 and
        /// monitor Right 1920 give 900 + 200 = 1100 &lt; 1920, so Left = 900.
        /// </summary>
        private void ShowRecordingControl(MonitorInfo monitor, Rect selectionRectangle)
        {
            recordingControlWindow = new RecordingControlWindow();
            // Selection fractions become physical pixels, then WPF units through the primary scale
            // factor, the same units as screenPosition.
            Rect physicalSelected = SelectedRectToAbsolute(monitor, selectionRectangle);
            physicalSelected = physicalSelected.Scale(1.0 / primaryMonitor.ScaleFactor);

            Rect screenPosition = Adapters.ToRect(monitor.MonitorArea).Scale(1.0 / primaryMonitor.ScaleFactor);


            recordingControlWindow.Top = physicalSelected.Top + (physicalSelected.Height / 2) - (recordingControlWindow.Height / 2);

            bool fitsOnRight = physicalSelected.Right + recordingControlWindow.Width < screenPosition.Right;
            bool fitsOnLeft = physicalSelected.Left - recordingControlWindow.Width > screenPosition.Left;

            if (fitsOnRight)
            {
                recordingControlWindow.Left = physicalSelected.Right;
            }
            else if (fitsOnLeft )
            {
                recordingControlWindow.Left = physicalSelected.Left - recordingControlWindow.Width;
            }
            else
            {
                recordingControlWindow.Left = screenPosition.Right - recordingControlWindow.Width;
                recordingControlWindow.Top = screenPosition.Top + (screenPosition.Height/ 2) - (recordingControlWindow.Height / 2); 
            }


            recordingControl = recordingControlWindow.Control;
            // The handler is attached to the control of the window just created, so each call adds
            // exactly one stop handler to a fresh control.
            recordingControl.Stopped += async (object sender, EventArgs args) => {
                ServiceLocator.Instance.GetService<ILoggingService>().LogMessage("Stopping recording because user clicked stop button from recording control");
                await StopRecordingAsync();
                Quit();
            };

            SetupRecordingTimer();
            recordingControlWindow.Show();
        }

        /// <summary>
        /// Captures the current synchronization context so the timer's thread-pool callbacks post
        /// UI updates back to it; call this from the UI thread. The text uses the minutes and
        /// seconds components, so 125 s elapsed shows 02:05. The timer is only created here, and
        /// callers start it.
        /// </summary>
        private void SetupRecordingTimer()
        {
            var syncContext = SynchronizationContext.Current;
            recordTimer = new System.Timers.Timer(250);
            recordingControl.Time = "00:00";
            recordTimer.Elapsed += (object sender, System.Timers.ElapsedEventArgs args) =>
            {
                syncContext.Post((object o) =>
                {
                    TimeSpan elapsed = recorder.Elapsed;
                    recordingControl.Time = $"{elapsed.Minutes.ToString("D2")}:{elapsed.Seconds.ToString("D2")}";
                }, null);
            };
        }
        #endregion

        #region Video
        /// <summary>
        /// Shows the camera preview for newMode: a bubble window for Screen, or a
        /// CameraPreviewWindow with record controls for any other mode. A mode change first hides
        /// the preview kind used by oldMode. If the right window exists and the device id is
        /// unchanged, it returns untouched; otherwise the window is created or reset and bound to
        /// newDeviceId at 1280x720 once recorderConfigureTask finishes.
        /// </summary>
        private async Task ShowVideoPreviewAsync(string oldDeviceId, string newDeviceId, RecordMode? oldMode, RecordMode newMode, Task recorderConfigureTask)
        {
            // UpdateConfigurationAsync resets the permission cache before this path, so this reads
            // the current access state.
            bool isAccessible = await ServiceLocator.Instance.GetService<ICameraRecordingInterface>().IsCameraAccessible();

            if (oldMode.HasValue && oldMode.Value != newMode)
            {
                switch (oldMode.Value)
                {
                    case RecordMode.Screen: HidePreviewBubble(); break;
                    default: HidePreviewWindow(); break;
                }
            }

            IPreviewWindow targetWindow = null;
            switch (newMode)
            {
                case RecordMode.Screen:
                    bool bubbleExists = cameraBubbleWindow != null;
                    // An existing bubble with the same camera needs nothing rebuilt.
                    if (bubbleExists && oldDeviceId == newDeviceId) { return; }

                    if (!bubbleExists)
                    {
                        var cameraBubbleProperties = new CameraBubbleProperties();
                        cameraBubbleProperties.isCameraAccessible = isAccessible;
                        // The bubble kind is fixed when it is created; a change of
                        // EditorModeScreenRecording applies only after HidePreviewBubble has
                        // cleared it.
                        if (currentConfiguration?.Camera?.EditorModeScreenRecording == true)
                        {
                            cameraBubbleWindow = new EditorCameraPreviewBubble(cameraBubbleProperties);
                        }
                        else {
                            cameraBubbleWindow = new CameraPreviewBubble(cameraBubbleProperties);
                        }                                
                    }

                    ((Window)cameraBubbleWindow).Show();
                    // With no camera access the bubble stays visible in its no-access state, with
                    // no reset, placement or preview binding.
                    if (!isAccessible) { return; }

                    cameraBubbleWindow.Reset();

                    if (!bubbleExists)
                    {
                        // A new bubble starts at the primary monitor's bottom-left, since the
                        // whole-monitor rect (0,0,1,1) drives MoveVideoPreview.
                        // StartScreenRecording moves it again to the chosen area.
                        MoveVideoPreview(primaryMonitor, new Rect(0, 0, 1, 1));
                    }

                    targetWindow = cameraBubbleWindow;

                    // Attach dismiss events only when creating new camera preview window
                    if (!bubbleExists)
                    {
                        // Only the plain bubble gets a Dismissed handler, hence the cast; the
                        // editor bubble is left without one.
                        if (currentConfiguration?.Camera?.EditorModeScreenRecording != true)
                        {
                            ((CameraPreviewBubble)cameraBubbleWindow).Dismissed += DismissPreviewCanvas;
                        }
                    }
                    break;
                default:
                    bool previewWindowExists = cameraPreviewWindow != null;
                    // An existing window with the same camera needs nothing rebuilt.
                    if (previewWindowExists && oldDeviceId == newDeviceId) { return; }

                    if (!previewWindowExists)
                    { 
                        // The size percentage is taken from the configuration only when the window
                        // is created.
                        cameraPreviewWindow = new CameraPreviewWindow(isAccessible, currentConfiguration?.Camera?.CameraPreviewSizePercentage); 
                    }

                    // With no camera access the window is shown without a preview and without
                    // control wiring.
                    if (!isAccessible)
                    {
                        cameraPreviewWindow.Show();
                        return;
                    }

                    cameraPreviewWindow.Reset();
                    targetWindow = cameraPreviewWindow;
                    // From here recordingControl refers to the preview window's control, which the
                    // start and stop handlers and the timer use in video mode.
                    recordingControl = cameraPreviewWindow.RecordingControl;

                    // Attach event handlers for the recording controls only when creating the new camera preview window
                    if (!previewWindowExists)
                    {
                        // Handlers are added only for a new window, so reconfiguring the same
                        // window does not stack duplicate handlers.
                        recordingControl.Started += PreviewControls_RecordingStarted_Event;
                        recordingControl.Stopped += PreviewControls_RecordingStopped_Event;
                        cameraPreviewWindow.Dismissed += CameraPreviewWindow_Dismissed;
                    }

                    // A new timer is created for this control; StartWebcamRecordingAsync starts
                    // it.
                    SetupRecordingTimer();
                    recordingControl.Mode = RecordingControlMode.Start;
                    break;
            }

            await recorderConfigureTask;  // ensure CameraTask has been created; can't preview until then

            // The preview is bound on whichever monitor from the StartApp list currently holds the
            // target window.
            await targetWindow.SetPreview(newDeviceId, 1280, 720, User32.FindMonitorForWindow((Window)targetWindow, monitors));
            targetWindow.Mirrored = true;
            // The bubble was already shown above; this shows the video-mode window, which until
            // now was only constructed, once its preview is bound.
            cameraPreviewWindow?.Show();
        }

        /// <summary>
        /// Hiding also clears the reference, so the next Screen-mode preview builds a fresh bubble
        /// and attaches its handler again.
        /// </summary>
        private void HidePreviewBubble()
        {
            if (cameraBubbleWindow == null) { return; }
            ((Window)cameraBubbleWindow).Hide();
            cameraBubbleWindow = null;
        }

        /// <summary>
        /// Hiding also clears the reference, so the next video-mode preview builds a fresh window
        /// and attaches its handlers again.
        /// </summary>
        private void HidePreviewWindow()
        {
            if (cameraPreviewWindow == null) { return; }
            cameraPreviewWindow.Hide();
            cameraPreviewWindow = null;
        }

        private void HideVideoPreview()
        {
            HidePreviewWindow();
            HidePreviewBubble();
        }

        /// <summary>
        /// Anchors the camera bubble to the bottom-left of the selected area. Example: monitor
        /// ScaleFactor 1.5, primary 1.0 and bubble Height 200 give a resizeRatio of 1.5, so Top is
        /// the selection bottom minus 300. Editor-mode bubbles are then raised by 15 plus the
        /// taskbar height and moved right by 15, and the mouse tracker is hooked to the canvas's
        /// physical screen position.
        /// </summary>
        private void MoveVideoPreview(MonitorInfo monitor, Rect selectedRectangle)
        {

            // Without a bubble, as with the camera off or in video mode, there is nothing to
            // place.
            if (cameraBubbleWindow == null) { return; }

            Rect selectedRect = SelectedRectToAbsolute(monitor, selectedRectangle);
            selectedRect = selectedRect.Scale(1.0 / primaryMonitor.ScaleFactor);
            double resizeRatio = monitor.ScaleFactor / primaryMonitor.ScaleFactor;

            ((Window)cameraBubbleWindow).Top = selectedRect.Bottom - (((Window)cameraBubbleWindow).Height * resizeRatio);
            ((Window)cameraBubbleWindow).Left = selectedRect.Left;

            if (currentConfiguration?.Camera?.EditorModeScreenRecording == true)
            {
                // Read before the window is shifted below, so the same offsets are added to this
                // point by hand.
                System.Windows.Point position = cameraBubbleWindow.PreviewCanvas.PointToScreen(new System.Windows.Point(0.0, 0.0));

                // Fallback taskbar height in WPF units, also used when the query below throws.
                double taskBarSize = 48.0;

                try
                {
                    User32.APPBARDATA data = new User32.APPBARDATA();
                    User32.SHAppBarMessage(5, ref data);
                    // Height of the rectangle that SHAppBarMessage fills in, converted with this
                    // monitor's scale; for example, 72 physical pixels at ScaleFactor 1.5 gives
                    // 48.
                    taskBarSize = (data.rc.bottom - data.rc.top) / monitor.ScaleFactor;
                }
                catch (Exception)
                {
                    // Catch All Errors
                    taskBarSize = 48.0;
                }

                // With a 48-unit taskbar the bubble rises 63 units and moves right 15.
                double heightOffset = 15.0 + taskBarSize;
                double widthOffset = 15.0;

                // move rectangle based on taskbar
                ((Window)cameraBubbleWindow).Top -= heightOffset;
                ((Window)cameraBubbleWindow).Left += widthOffset;

                // set position offset based on taskbar
                position.X += widthOffset * primaryMonitor.ScaleFactor;
                position.Y -= heightOffset * primaryMonitor.ScaleFactor; //physical offset

                // StartScreenRecording calls this after setting Starting, so that call takes this
                // branch and shifts the hooked X left by the canvas width in physical pixels.
                // Placement during configuration uses the unshifted point.
                if (currentState == AppState.Starting)
                {
                    tracker.SetHook((Window)cameraBubbleWindow, position.X - ((cameraBubbleWindow.PreviewCanvas.ActualWidth) * primaryMonitor.ScaleFactor), cameraBubbleWindow.PreviewCanvas.ActualWidth, position.Y, cameraBubbleWindow.PreviewCanvas.ActualHeight, primaryMonitor.ScaleFactor);
                }
                else
                {
                    tracker.SetHook((Window)cameraBubbleWindow, position.X, cameraBubbleWindow.PreviewCanvas.ActualWidth, position.Y, cameraBubbleWindow.PreviewCanvas.ActualHeight, primaryMonitor.ScaleFactor);
                }
            }
        }
        #endregion

        /// <summary>
        /// Shared failure path for recorder events, start exceptions and controller exits. It sets
        /// errored, adds this failure's recorder type, status and message as one line of the kept
        /// exception's ExtraInfo data, then stops and quits. Because errored is set first,
        /// StopRecordingAsync skips output verification.
        /// </summary>
        private async void RecordingFailed(object sender, RecordEventArgs e)
        {
            errored = true;
            // Only the first failure's exception is kept. Later failures add a line to its
            // extra-info text.
            if (recorderException == null) { recorderException = e.Exception; }
            // Null when no exception has been reported. Then only the stop and quit follow, and
            // AboutToExit throws its generic exception instead.
            if (recorderException != null)
            {
                if (recorderException.Data.Contains(ExceptionInfo.ExtraInfo))
                {
                    // The second failure turns an entry of one line into two, separated by a
                    // newline, each line being type, status and message.
                    recorderException.Data[ExceptionInfo.ExtraInfo] += "\n" + 
                                                                        e.recorderType.ToString() +
                                                                        " " +
                                                                        e.Status.ToString() +
                                                                        " " + e.Message; 
                }
                else
                {
                    recorderException.Data.Add(ExceptionInfo.ExtraInfo, e.recorderType.ToString() +
                                                                        " " +
                                                                        e.Status.ToString() +
                                                                        " " +
                                                                        e.Message);
                }
            }
           
            // Make sure recording is stopped, since the app won't know when it has actually failed
            ServiceLocator.Instance.GetService<ILoggingService>().LogMessage("Stopping recording because recording failed");
            ServiceLocator.Instance.GetService<ILoggingService>().LogMessage($"{e.Message} {e.Status}", Sentry.BreadcrumbLevel.Error);
            await StopRecordingAsync();
            Quit();
        }

        #region Events
        /// <summary>
        /// Called once from StartApp, after the controller thread has started.
        /// </summary>
        private void HookController()
        {
            controller.Stopped += ControllerStopped;
            controller.Started += ControllerStarted;
            controller.Configured += ControllerConfigured;
            controller.Exited += ControllerExited;
        }

        /// <summary>
        /// Start is async void, so this try block sees only what it throws before its first await;
        /// later errors are handled inside Start. A caught exception cancels the command and is
        /// rethrown.
        /// </summary>
        private void ControllerStarted(object sender, CommandEventArgs args)
        {
            try
            {
                Start(sender, args);
            }
            catch (Exception e)
            {
                ServiceLocator.Instance.GetService<ILoggingService>().CaptureException(e);
                args.CommandCancelled();
                throw;
            }
        }

        /// <summary>
        /// Stop is async void, so only exceptions thrown before its first await reach this block;
        /// they cancel the command and are rethrown.
        /// </summary>
        private void ControllerStopped(object sender, CommandEventArgs args)
        {
            try
            {
                Stop(sender, args);
            }
            catch (Exception e)
            {
                ServiceLocator.Instance.GetService<ILoggingService>().CaptureException(e);
                args.CommandCancelled();
                throw;
            }
        }

        /// <summary>
        /// Awaiting the configuration brings its exceptions here. The command is cancelled and the
        /// exception is rethrown from this async void handler onto the synchronization context it
        /// captured.
        /// </summary>
        private async void ControllerConfigured(object sender, ConfigureCommandEventArgs args)
        {
            try
            {
                await UpdateConfigurationAsync(sender, args);
            }
            catch (Exception e)
            {
                ServiceLocator.Instance.GetService<ILoggingService>().CaptureException(e);
                args.CommandCancelled();
                throw;
            }
        }
        #endregion

        /// <summary>
        /// Reports a controller exit with an exception as a recording failure only when nothing has
        /// failed yet and the state is Idle, Starting or Started. Exits in other states, or without
        /// an exception, are ignored.
        /// </summary>
        private void ControllerExited(object sender, Exception e)
        {
            if (!errored && e != null && currentState != AppState.Stopping && currentState != AppState.Stopped && currentState != AppState.Ready && currentState != AppState.Commited)
            {
                RecordingFailed(
                    sender,
                    new RecordEventArgs
                    {
                        Message = "Controller failed " + e?.ToString(),
                        Status = CurrentRecordingStatus.Failed,
                        Exception = e
                    }
                );
            }
        }

        /// <summary>
        /// Logs and swallows any error, so UnhandledException goes on to stop the recorder. The
        /// one-second Join limits how long a stuck controller thread can block.
        /// </summary>
        private void StopController()
        {

            ServiceLocator.Instance.GetService<ILoggingService>().LogMessage("Calling StopController ");
            try
            {

                logger.Log("Stopping controller");
                controller?.Stop();
                controllerThread?.Join(new TimeSpan(0, 0, 1));
                logger.Log("Controller stopped");
            }
            catch (Exception e)
            {
                ServiceLocator.Instance.GetService<ILoggingService>().CaptureException(e);
            }
            ServiceLocator.Instance.GetService<ILoggingService>().LogMessage("StopController called successfully ");

        }

        /// <summary>
        /// Every state change is logged as a breadcrumb; entering Starting also prints system info
        /// to standard output before capture begins.
        /// </summary>
        private void SetState(AppState newState)
        {
            currentState = newState;
            ServiceLocator.Instance.GetService<ILoggingService>().LogMessage($"Changed to state {newState}", Sentry.BreadcrumbLevel.Info, "recording-state-change");
            if (newState == AppState.Starting)
            {
                // Log this at the beginning of the recording in case of application crashes
                Console.Out.WriteLine(
                        ServiceLocator.Instance.GetService<ISystemInfoService>().GetSystemInfoForLogging()
                    );
            }
        }

        /// <summary>
        /// Starting counts as recording, so the stop, device and power handlers act even while the
        /// recorder is still starting.
        /// </summary>
        private bool IsRecording()
        {
            return currentState == AppState.Starting || currentState == AppState.Started;
        }

        /// <summary>
        /// Handles a start command by state. Idle fails with RecorderNotConfiguredException, Ready
        /// commits and starts the configured mode, and the other states log a warning and return
        /// without completing or failing the command. Screen and video starts catch their own
        /// errors and send them to RecordingFailed, so the command still completes; audio start
        /// errors fail the command here.
        /// </summary>
        private async void Start(object sender, CommandEventArgs e)
        {
            logger.Log("Received start recording message");
            ServiceLocator.Instance.GetService<ILoggingService>().LogMessage("Received start recording message");
            try
            {
                switch (currentState)
                {
                    case AppState.Idle:
                        throw new RecorderNotConfiguredException(e.Name);
                    case AppState.Ready:
                        // Once Commited, reconfiguration is refused, and a dismissal during
                        // monitor selection still counts as cancelled.
                        SetState(AppState.Commited);
                        switch (currentConfiguration.RecordMode)
                        {
                            case RecordMode.Screen:
                                MonitorInfo monitor = null;

                                // A configured monitor is matched by DeviceName against the
                                // monitors listed in StartApp. With no name or no match the picker
                                // opens, and recording then starts from the picker's event.
                                if (!string.IsNullOrEmpty(currentConfiguration?.Screen?.Monitor))
                                {
                                    foreach (var iterMonitor in monitors)
                                    {
                                        if (iterMonitor.DeviceName == currentConfiguration.Screen.Monitor)
                                        {
                                            monitor = iterMonitor;
                                            break;
                                        }
                                    }
                                }
                                if(monitor == null)
                                {
                                    // In this case the command completes as soon as the pickers
                                    // are shown, before any recording starts.
                                    ShowMonitorSelection();
                                }
                                else
                                {
                                    await StartScreenRecording(monitor, null);
                                }
                                break;
                            case RecordMode.Video:
                                await StartWebcamRecordingAsync();
                                break;
                            case RecordMode.Audio:
                                await StartAudioRecordingAsync();
                                break;
                        }
                        break;
                    case AppState.Started:
                    case AppState.Starting:
                        logger.Warning("Recording already starting/started, ignoring");
                        return;
                    case AppState.Stopped:
                    case AppState.Stopping:
                        logger.Warning("Recording stopping/stopped, ignoring");
                        return;
                    default:
                        return;
                }
                e.CommandCompleted();
            }
            catch (Exception ex)
            {
                ServiceLocator.Instance.GetService<ILoggingService>().CaptureException(ex);
                e.CommandFailed(ex);
            }
        }

        /// <summary>
        /// Stops only if recording, and completes the command before quitting. A stop outside
        /// recording is handled as a dismissal, which marks the session cancelled when it never
        /// started.
        /// </summary>
        private async void Stop(object sender, CommandEventArgs args)
        {
            logger.Log("Received stop recording message");
            bool wasRecording = IsRecording();
            if (wasRecording)
            {
                ServiceLocator.Instance.GetService<ILoggingService>().LogMessage("Stopping recording because received stop recording message");
                await StopRecordingAsync();
            }
            args.CommandCompleted();
            if (wasRecording)
            {
                Quit();
            }
            else
            {
                Dismissed();
            }
        }

        /// <summary>
        /// Picker dismissed: closes every picker and ends the session as a dismissal.
        /// </summary>
        private void AbortMonitorSelection(object sender, EventArgs e)
        {
            HideMonitorSelection();
            Dismissed();
        }

        /// <summary>
        /// Closes the video preview window and dismisses; CameraPreviewWindow_Dismissed calls this.
        /// </summary>
        private void AbortCameraRecording(object sender, EventArgs e)
        {
            HidePreviewWindow();
            Dismissed();
        }

        /// <summary>
        /// Bubble dismissed: stops the camera preview if the recorder exists and logs a remember
        /// entry with the camera disabled. The recording itself is not stopped here.
        /// </summary>
        private async void DismissPreviewCanvas(object sender, EventArgs args)
        {
            if (recorder != null)
            {
                await ServiceLocator.Instance.GetService<ICameraRecordingInterface>().StopPreview();
            }
            logger.LogEntry(new RememberLogEntry() { Action = "remember", Camera = new RememberCamera() { State = RememberCamera.CameraState.Disabled } });
        }

        /// <summary>
        /// The control is disabled while starting; StartWebcamRecordingAsync switches it to Stop on
        /// success.
        /// </summary>
        private async void PreviewControls_RecordingStarted_Event(object sender, EventArgs args)
        {
            recordingControl.Mode = RecordingControlMode.Disabled;
            await StartWebcamRecordingAsync();
        }

        /// <summary>
        /// The control is disabled first so it cannot be pressed again while the recording stops
        /// and the app quits.
        /// </summary>
        private async void PreviewControls_RecordingStopped_Event(object sender, EventArgs args)
        {
            ServiceLocator.Instance.GetService<ILoggingService>().LogMessage("Stopping recording because user clicked stop button from camera preview");
            recordingControl.Mode = RecordingControlMode.Disabled;
            await StopRecordingAsync();
            Quit();
        }

        /// <summary>
        /// Closing the preview window stops any recording, since StopRecordingAsync returns at once
        /// when none is running. It then stops the camera preview, closes the window and dismisses.
        /// </summary>
        private async void CameraPreviewWindow_Dismissed(object sender, EventArgs args)
        {
            // StopPreview only required if preview is initialized
            if (recorder != null)
            {
                ServiceLocator.Instance.GetService<ILoggingService>().LogMessage("Stopping recording because closed cameraPreviewWindow.");
                await StopRecordingAsync();
                await ServiceLocator.Instance.GetService<ICameraRecordingInterface>().StopPreview();
            }
            AbortCameraRecording(sender, args);
        }

        /// <summary>
        /// Ends the session. Only states before recording count as a cancel; in later states the
        /// errored and canceled flags stay as they were for AboutToExit. Quits after stopping the
        /// camera preview.
        /// </summary>
        private async void Dismissed()
        {
            if (currentState == AppState.Ready || currentState == AppState.Idle || currentState == AppState.Commited)
            {
                canceled = true;
                logger.Cancel("Dismissing");
            }
            await ServiceLocator.Instance.GetService<ICameraRecordingInterface>().StopPreview();
            Quit();
        }

        /// <summary>
        /// A whole-monitor pick passes no rectangle, which StartScreenRecording reads as the full
        /// monitor.
        /// </summary>
        private async void RecordMonitor(object sender, MonitorSelectedEventArgs args)
        {
            await StartScreenRecording(args.Monitor, null);
        }

        /// <summary>
        /// The picked rectangle is in fractions of the monitor, as SelectedRectToAbsolute expects.
        /// </summary>
        private async void RecordRegion(object sender, RegionSelectedEventArgs args)
        {
            await StartScreenRecording(args.Monitor, args.SelectedRectangle);
        }

        /// <summary>
        /// Order matters. selectedMonitor is set before recording so device-removal checks can find
        /// it, the recorder gets the area before StartAsync, and the bubble is moved while the
        /// state is Starting. The control window and timer appear only after StartAsync returns.
        /// </summary>
        private async Task StartScreenRecording(MonitorInfo monitor, Rect? selectedRectangle)
        {
            try {
                SetState(AppState.Starting);
                selectedMonitor = monitor;

                // (0,0,1,1) is the whole monitor in fractional coordinates.
                Rect trueSelectedRectangle = selectedRectangle.HasValue ? selectedRectangle.Value : new Rect(0, 0, 1, 1);

                HideMonitorSelection();
                ConfigureScreenRecording(monitor, trueSelectedRectangle);
                MoveVideoPreview(monitor, trueSelectedRectangle);

                // The overlay is shown only for a region, not for a whole monitor.
                if (selectedRectangle.HasValue)
                {
                    ShowRecordingOverlay(monitor, selectedRectangle.Value);
                }
                EmitRecordingStarting();

                // Started is set only after the recorder start returns. An exception here is
                // reported as a recording failure, which stops the recording and quits.
                await recorder.StartAsync();
                SetState(AppState.Started);

                ShowRecordingControl(monitor, trueSelectedRectangle);

                recordingControl.Mode = RecordingControlMode.Stop;
                recordTimer?.Start();
                EmitRecordingStarted();
            } catch (Exception e) {
                ServiceLocator.Instance.GetService<ILoggingService>().CaptureException(e);
                RecordingFailed(this, new RecordEventArgs { Message = e.Message, Status = CurrentRecordingStatus.Failed, Exception = e });
            }
        }

        /// <summary>
        /// The timer starts before the recorder, so the clock runs from startup. Failures go to
        /// RecordingFailed, which stops and quits.
        /// </summary>
        private async Task StartWebcamRecordingAsync()
        {
            try
            {
                SetState(AppState.Starting);
                EmitRecordingStarting();
                recordTimer?.Start();
                await recorder?.StartAsync();
                recordingControl.Mode = RecordingControlMode.Stop;
                SetState(AppState.Started);
                EmitRecordingStarted();
            } catch (Exception e) {
                ServiceLocator.Instance.GetService<ILoggingService>().CaptureException(e);
                RecordingFailed(this, new RecordEventArgs { Message = e.Message, Status = CurrentRecordingStatus.Failed, Exception = e });
            }
        }

        /// <summary>
        /// This path has no catch of its own; exceptions reach the catch in Start and fail the
        /// command.
        /// </summary>
        private async Task StartAudioRecordingAsync()
        {
            SetState(AppState.Starting);
            EmitRecordingStarting();
            recordTimer?.Start();
            await recorder.StartAsync();
            SetState(AppState.Started);
            EmitRecordingStarted();
        }

        /// <summary>
        /// Logs a capture-info entry with an empty rectangle for Starting or Started; other states
        /// log nothing.
        /// </summary>
        private void EmitRecordingStartStates(AppState state)
        {
            Rect emptyRect = new Rect(0, 0, 0, 0);
            if (state == AppState.Starting)
            {
                logger.LogEntry(CaptureInfoLogEntry.FromContents("recording-starting", emptyRect));
            }
            else if (state == AppState.Started)
            {
                logger.LogEntry(CaptureInfoLogEntry.FromContents("recording-started", emptyRect));
            }
        }

        private void EmitRecordingStarted()
        {
            EmitRecordingStartStates(AppState.Started);
        }

        private void EmitRecordingStarting()
        {
            EmitRecordingStartStates(AppState.Starting);
        }

        /// <summary>
        /// Returns at once when already stopping or not recording, so the many stop paths can all
        /// call it. A failure flagged earlier skips output verification. The state ends as Stopped,
        /// including for cancelled or invalid recordings.
        /// </summary>
        private async Task StopRecordingAsync()
        {
            // If we're already stopping, don't do anything else.
            if (currentState == AppState.Stopping) { return; }

            if (!IsRecording()) { return; }
            SetState(AppState.Stopping);
            logger.Log("Stopping recorder");
            logger.Action("recording-stopping");
            recordTimer?.Stop();
            await recorder.StopAsync();
            if (!errored)
            {
                // First, check to see if the recording is missing or less than 5 seconds long
                var elapsedTime = recorder.Elapsed;
                var results = await recorder.VerifyRecording();
                // An invalid output under 5 seconds counts as a cancellation rather than an error.
                // For example, 4.9 s cancels, while 5.0 s or more reports a TorviTroException
                // through AboutToExit.
                if (!results.Valid && elapsedTime.TotalSeconds >= 5.0)
                {
                    errored = true;
                    recorderException = new TorviTroException("Recording output " + results.Path + " is missing or invalid", results.FileType);
                }
                else if (!results.Valid && elapsedTime.TotalSeconds < 5.0 )
                {
                    ServiceLocator.Instance.GetService<ILoggingService>().LogMessage("Recording of less than 5 seconds");
                    canceled = true;
                    logger.Cancel("Recording of less than 5 seconds, cancelling action");
                }
                else
                {
                    logger.Log("All output media files exist and are valid");
                }
            }
            SetState(AppState.Stopped);
        }

        /// <summary>
        /// Video mode without a camera marks the session cancelled. The method returns true in
        /// every case, and its caller ignores the result.
        /// </summary>
        private bool CameraCheck(Configuration newConfig)
        {
            if(newConfig?.Camera == null && newConfig.RecordMode == RecordMode.Video) { 
                canceled = true;
                logger.Cancel("Camera not found");
            }
            return true;
        }


        /// <summary>
        /// Records the incoming configuration as a breadcrumb. Each absent value becomes "(not
        /// set)", so every key is present, and CameraCheck runs before the breadcrumb is logged.
        /// </summary>
        private void AddConfigurationBreadcrumb(Configuration newConfig)
        {
            Dictionary<string, string> data = new Dictionary<string, string>();

            data.Add("ChunkLength",             newConfig.ChunkLength?.ToString() ?? "(not set)");
            data.Add("RecordMode",              newConfig.RecordMode.ToString());

            data.Add("DeviceAudio.DeviceId",    newConfig.DeviceAudio?.DeviceId ?? "(not set)");
            data.Add("DeviceAudio.OutputFile",  newConfig.DeviceAudio?.OutputFile ?? "(not set)");

            data.Add("SystemAudio.DeviceId",    newConfig.SystemAudio?.DeviceId ?? "(not set)");
            data.Add("SystemAudio.OutputFile",  newConfig.SystemAudio?.OutputFile ?? "(not set)");

            data.Add("Video.MaxWidth",          newConfig.Screen?.MaxWidth?.ToString() ?? "(not set)");
            data.Add("Video.MaxHeight",         newConfig.Screen?.MaxHeight?.ToString() ?? "(not set)");
            data.Add("Video.OutputFile",        newConfig.Screen?.OutputFile ?? "(not set)");

            data.Add("Camera.DeviceId",         newConfig.Camera?.DeviceId ?? "(not set)");

            CameraCheck(newConfig);
            ServiceLocator.Instance.GetService<ILoggingService>().LogMessage("updated-configuration", Sentry.BreadcrumbLevel.Info, "recording-configuration", "info", data);
        }

        /// <summary>
        /// Accepted only in Idle or Ready. In order, it refreshes camera permission, hides previews
        /// the new config cannot use, swaps currentConfiguration, starts recorder configuration,
        /// then shows or hides the camera preview. The state becomes Ready before the configuration
        /// task is awaited at the end, and the command completes only after that task finishes.
        /// </summary>
        private async Task UpdateConfigurationAsync(object sender, ConfigureCommandEventArgs args)
        {
            logger.Log("Got new configuration");

            // Clear camera permission cache
            ServiceLocator.Instance.GetService<ICameraRecordingInterface>().ResetCameraAccessibiltyPermission();
            // The result is discarded here; ShowVideoPreviewAsync checks accessibility again.
            await ServiceLocator.Instance.GetService<ICameraRecordingInterface>().IsCameraAccessible();

            ServiceLocator.Instance.GetService<ILoggingService>().LogMessage("Got new configuration");
            // Note: If CameraTask is already in preview mode, and reconfigure destroys
            // and recreates it, preview will momentarily fail, then fix itself. This
            // may impact useability. If so, try fixing it. If it works, though, don't worry.

            Func<Configuration, bool> configHasVideoPreview = (Configuration c) => (c != null && c.Camera != null && c.Camera.Enabled == true);

            // Any state from Commited onward rejects reconfiguration; ControllerConfigured then
            // cancels the command.
            if (currentState != AppState.Idle && currentState != AppState.Ready)
            {
                throw new Exception($"Tried to reconfigure on an invalid state ({currentState})");
            }
            var newConfig = args.Configuration;
            // No camera, or audio mode: both preview kinds are hidden first.
            if(newConfig.Camera == null || newConfig.RecordMode == RecordMode.Audio)
            {
                HideCameraPreviews();
            }

            AddConfigurationBreadcrumb(newConfig);
            var oldConfig = currentConfiguration;
            currentConfiguration = newConfig;

            // Started without awaiting, so the hide path can run while configuring. Awaiting the
            // same task again later returns at once once it has finished, and rethrows its
            // exception if it failed.
            Task recorderConfigureTask = recorder.ConfigureAsync(newConfig);
            if (configHasVideoPreview(newConfig))
            {
                await recorderConfigureTask; // ensure CameraTask has been created; can't preview until then
                await ShowVideoPreviewAsync(oldConfig?.Camera?.DeviceId, newConfig?.Camera?.DeviceId, oldConfig?.RecordMode, newConfig.RecordMode, recorderConfigureTask);
            }
            else if (configHasVideoPreview(oldConfig))
            {
                // Camera turned off: remove the preview the old configuration showed.
                HideVideoPreview();
            }

            SetState(AppState.Ready);

            await recorderConfigureTask;
            args.CommandCompleted();
        }

        /// <summary>
        /// Gives the recorder the monitor and fractional area; StartScreenRecording calls this
        /// before StartAsync.
        /// </summary>
        private void ConfigureScreenRecording(MonitorInfo monitor, Rect selectedRectangle)
        {
            recorder.SetScreenRecorder(currentConfiguration, monitor, selectedRectangle);
        }

        /// <summary>
        /// Runs on the Dispatcher whichever thread calls it, stopping the device watcher and the
        /// controller before shutting the application down.
        /// </summary>
        private void Quit()
        {
            Dispatcher.Invoke(() =>
            {
                logger.Log("Exiting");
                deviceWatcher?.Stop();
                controller?.Stop();
                Current?.Shutdown();
            });
        }

        /// <summary>
        /// Hides both preview kinds; UpdateConfigurationAsync uses it when the new configuration
        /// has no camera or is audio-only.
        /// </summary>
        private void HideCameraPreviews()
        {
            HidePreviewBubble();
            HidePreviewWindow();
        }

        /// <summary>
        /// Last-resort handler. It stores the exception as the failure to report, stops the
        /// controller, then blocks up to 5000 ms for the recorder to stop. Leaving Handled false
        /// lets the exception end the process.
        /// </summary>
        private void UnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            logger.Log("Unhandled exception");
            ServiceLocator.Instance.GetService<ILoggingService>().LogMessage("Unhandled app exception " + e.Exception?.Message + " " + e.Exception?.InnerException?.ToString(), Sentry.BreadcrumbLevel.Error);
            errored = true;
            ServiceLocator.Instance.GetService<ILoggingService>().CaptureException(e.Exception);
            recorderException = e.Exception;
            StopController();
            if (!StopRecordingAsync().Wait(5000))
            {
                logger.Log("Timeout waiting for recorder to stop cleanly");
            }
            e.Handled = false;  // crash, so we get a crash dump
        }

        /// <summary>
        /// Reports the session outcome at exit. With errored set it rethrows recorderException with
        /// its original stack through ExceptionDispatchInfo, or a generic exception when none was
        /// stored. Otherwise it returns for sessions that never started recording, and logs the
        /// done action with the recorder's offset properties unless the session was cancelled.
        /// </summary>
        private void AboutToExit(object sender, EventArgs e){
            logger.Log($"About to exit in state {currentState} (exception pending: {recorderException != null})");
            if (errored)
            {
                if (recorderException != null)
                {
                    ServiceLocator.Instance.GetService<ILoggingService>().CaptureException(recorderException);
                    ExceptionDispatchInfo.Capture(recorderException).Throw();
                }
                else
                {
                    throw new Exception("Recorder failed with no registered exception"); // shouldn't happen
                }
            }
            else
            {
                if (currentState == AppState.Idle || currentState == AppState.Ready || currentState == AppState.Commited)
                {
                    // Exited without starting recorder.
                    return;
                }
                if (!canceled)
                {
                    logger.Action("done", null, recorder.offsetProperties);
                }
            }
        }

        /// <summary>
        /// Converts fractional coordinates to physical pixels on the monitor. Example: monitor area
        /// Left 1920, Top 0, 1920x1080 and selection (0.25, 0.5, 0.5, 0.25) give Left 1920 + 480 =
        /// 2400, Top 540, Width 960 and Height 270.
        /// </summary>
        private Rect SelectedRectToAbsolute(MonitorInfo monitor, Rect selectedRectangle)
        {
            var monitorArea = monitor.MonitorArea;
            return new Rect(monitorArea.Left + (monitorArea.Width * selectedRectangle.X), monitorArea.Top + (monitorArea.Height * selectedRectangle.Y), monitorArea.Width * selectedRectangle.Width, monitorArea.Height * selectedRectangle.Height);
        }
    }
}
