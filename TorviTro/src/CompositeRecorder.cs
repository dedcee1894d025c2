/*
 * Drives the microphone, camera, system-audio loopback and screen recorders, all taken from
 * ServiceLocator, through one shared lifecycle. ConfigureAsync picks the active recorders and
 * awaits their setup, and SetScreenRecorder configures the screen recorder apart from it.
 * StartAsync prepares and then starts every active recorder, and StopAsync stops them and rebases
 * their stream offsets. Each phase judges its tasks through CheckForTaskCompletion with a
 * five-second limit, and every failure reaches callers through the single RecordFailed event.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using CommonHelpers;
using CommonHelpers.LoggingService;
using CommonHelpers.Models;
using CommonHelpers.ServiceLocator;
using Qualanix.Common.Helpers;
using System.Media;

namespace TorviTro
{
    class CompositeRecorder
    {
        IMicrophoneRecordingInterface microphoneRecordingObject;
        ICameraRecordingInterface cameraRecordingObject;
        IScreenRecordingService screenRecordingObject;
        ILoopbackAudioRecordingInterface loopbackRecordingObject;
        /// <summary>
        /// Recorders chosen by the latest ConfigureAsync, in the order microphone, camera, system
        /// audio, screen; every later phase walks this list in that order.
        /// </summary>
        private List<IMediaRecordingInterface> activeRecorderObjectList;
        /// <summary>
        /// Tasks of the current phase. ConfigureAsync and StartAsync clear it first, while
        /// StopAsync appends its stop tasks after the start tasks still held here.
        /// </summary>
        private List<Task<RecorderTaskActionResult>> recorderTaskList = new List<Task<RecorderTaskActionResult>>();
        private RecordOptions options;
        private Logger logger;
        /// <summary>
        /// Null until StartAsync gets past the prepare phase, which keeps Elapsed at zero before
        /// then.
        /// </summary>
        private DateTime? startTime;
        /// <summary>
        /// A Windows Forms timer raises Tick on the thread that started it, and only while that
        /// thread runs a message loop.
        /// </summary>
        private System.Windows.Forms.Timer volumeTimer;
        /// <summary>
        /// Per-recorder stream offsets in milliseconds, rewritten by UpdateOffsetProperties at the
        /// end of every StopAsync.
        /// </summary>
        public StreamOffsetProperties offsetProperties = new StreamOffsetProperties();


        /// <summary>
        /// Resolves all four recorder services now, whatever the configuration later enables; their
        /// failure handlers are attached only in StartAsync.
        /// </summary>
        public CompositeRecorder(SynchronizationContext syncContext, RecordOptions options, Logger logger)
        {
            this.options = options;
            this.logger = logger;
            this.microphoneRecordingObject = ServiceLocator.Instance.GetService<IMicrophoneRecordingInterface>();
            this.cameraRecordingObject = ServiceLocator.Instance.GetService<ICameraRecordingInterface>();
            this.screenRecordingObject = ServiceLocator.Instance.GetService<IScreenRecordingService>();
            this.activeRecorderObjectList = new List<IMediaRecordingInterface>();
            this.loopbackRecordingObject = ServiceLocator.Instance.GetService<ILoopbackAudioRecordingInterface>();
            this.recorderTaskList = new List<Task<RecorderTaskActionResult>>();
            this.volumeTimer = new System.Windows.Forms.Timer();

        }

        public TimeSpan Elapsed => !this.startTime.HasValue ? TimeSpan.Zero : DateTime.Now - this.startTime.Value;

        private void MicrophoneRecordingObject_RecordFailed(object sender, RecordEventArgs args)
        {
            this.RecordFailed(this, args);
        }

        private void CameraRecordingObject_RecordFailed(object sender, RecordEventArgs args)
        {
            this.RecordFailed(this, args);
        }

        /// <summary>
        /// Exceptions are logged and swallowed, so callers never see this throw; a recorder that
        /// fails to configure is reported only through RecordFailed.
        /// </summary>
        public async Task ConfigureAsync(Configuration config)
        {
            ServiceLocator.Instance.GetService<ILoggingService>().LogMessage("ConfigureAsync Started");

            try
            {
                activeRecorderObjectList.Clear();
                recorderTaskList.Clear();

                // A microphone section counts as active even without a device_id; Enabled is
                // checked only for the volume timer below.
                if(config.DeviceAudio != null)
                {
                    activeRecorderObjectList.Add(microphoneRecordingObject);
                    recorderTaskList.Add(microphoneRecordingObject.ConfigureSettings(config.DeviceAudio.OutputFile, config.DeviceAudio.DeviceId, config.DeviceAudio.AudioRecordType));
                }

                // A camera section without an output file is skipped entirely, unlike the audio
                // sections.
                if (config.Camera != null && !String.IsNullOrEmpty(config.Camera.OutputFile))
                {
                    activeRecorderObjectList.Add(cameraRecordingObject);
                    recorderTaskList.Add(cameraRecordingObject.ConfigureSettings(config.Camera.OutputFile, config.Camera.DeviceId));
                }

                if (config.SystemAudio != null)
                {
                    activeRecorderObjectList.Add(loopbackRecordingObject);
                    recorderTaskList.Add(loopbackRecordingObject.ConfigureSettings(config.SystemAudio.OutputFile, config.SystemAudio.AudioRecordType));
                }

                // The screen recorder gets no settings task here and joins only in Screen mode.
                if (config.Screen != null && config.RecordMode == RecordMode.Screen)
                {
                    activeRecorderObjectList.Add(screenRecordingObject);
                }

                // The returned flag is not checked, so the volume timer below can still start
                // after a configuration failure was reported.
                await CheckForTaskCompletion(recorderTaskList);

                // Volume polling needs a nonzero interval, a microphone device id and a successful
                // InitializeVolume.
                if((config.VolumeConfig?.Interval ?? 0) != 0 && (config.DeviceAudio != null))
                {
                    if((config.DeviceAudio?.Enabled ?? false) && microphoneRecordingObject.InitializeVolume())
                    {
                        // The interval is in milliseconds, so 250 gives four volume lines a
                        // second.
                        volumeTimer.Interval = (int)config.VolumeConfig?.Interval;
                        // Removing before adding keeps a single handler when ConfigureAsync runs
                        // again.
                        volumeTimer.Tick -= VolumeTimer_Tick;
                        volumeTimer.Tick += VolumeTimer_Tick;
                        volumeTimer.Start();
                    }
                }
            }
            catch (Exception e)
            {
                ServiceLocator.Instance.GetService<ILoggingService>().LogMessage("ConfigureAsync Exception " + e.Message + " " + e.InnerException, Sentry.BreadcrumbLevel.Error);
            }

            ServiceLocator.Instance.GetService<ILoggingService>().LogMessage("ConfigureAsync Completed");


        }

        private void VolumeTimer_Tick(object sender, EventArgs e)
        {
            // Each tick writes one JSON line with the microphone volume to standard output.
            Console.Out.WriteLine(System.Text.Json.JsonSerializer.Serialize(microphoneRecordingObject.GetVolume()));
        }

        /// <summary>
        /// Raised without a null check, so a handler must be subscribed before any phase reports a
        /// failure.
        /// </summary>
        public event RecordFailedEventHandler RecordFailed;

        /// <summary>
        /// Waits for all tasks or five seconds, whichever comes first, then walks the list in
        /// order. It reports only the first unfinished or unsuccessful task and returns false at
        /// that point. An empty list returns true at once. A faulted task counts as completed, so
        /// reading its Result rethrows its exception to the caller.
        /// </summary>
        public async Task<bool> CheckForTaskCompletion(List<Task<RecorderTaskActionResult>> recorderTaskList)
        {
            // Example: if the camera needs 7 seconds, this returns after 5 and the camera task is
            // reported as a timeout.
            await Task.WhenAny(Task.WhenAll(recorderTaskList), Task.Delay(new TimeSpan(0, 0, 0, 5)));

            //  After the awaited 5 seconds, check if all the task in the list are completed
            foreach (Task<RecorderTaskActionResult> recorderTask in recorderTaskList)
            {
                if (recorderTask.IsCompleted == false)
                {
                    this.RecordFailed(
                        this,
                        new RecordEventArgs()
                        {
                            Message = "Timed out",
                            Status = CurrentRecordingStatus.Timeout,
                        }
                    );
                    return false;
                }
                else if (recorderTask.Result.result == false)
                {
                    this.RecordFailed(
                        this,
                        new RecordEventArgs()
                        {
                            Message = recorderTask.Result.status.ToString(),
                            Exception = recorderTask.Result.ex,
                            Status = recorderTask.Result.status,
                            recorderType = recorderTask.Result.recorderType
                        }
                    );
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Runs two checked phases. First PrepareToStart runs on every active recorder. Only if all
        /// succeed in time do the optional beep and Start on every recorder follow. Any exception
        /// is captured and raised as a Failed RecordFailed event instead of escaping.
        /// </summary>
        public async Task StartAsync()
        {

            try
            {
                recorderTaskList.Clear();

                // Handlers are removed before they are added, so calling StartAsync more than once
                // raises RecordFailed once for each failure.
                this.cameraRecordingObject.RecordFailed -= CameraRecordingObject_RecordFailed;
                this.microphoneRecordingObject.RecordFailed -= MicrophoneRecordingObject_RecordFailed;
                this.screenRecordingObject.RecordFailed -= ScreenRecordingObject_RecordFailed;
                this.loopbackRecordingObject.RecordFailed -= LoopbackRecordingObject_RecordFailed;
                this.cameraRecordingObject.RecordFailed += CameraRecordingObject_RecordFailed;
                this.microphoneRecordingObject.RecordFailed += MicrophoneRecordingObject_RecordFailed;
                this.screenRecordingObject.RecordFailed += ScreenRecordingObject_RecordFailed;
                this.loopbackRecordingObject.RecordFailed += LoopbackRecordingObject_RecordFailed;

                // Without a prior ConfigureAsync this list is empty, so nothing starts, yet
                // startTime is still set.
                foreach(var recorder in activeRecorderObjectList)
                {
                    recorderTaskList.Add(recorder.PrepareToStart());
                }

                if(!(await CheckForTaskCompletion(recorderTaskList)))
                {
                    // Returning here leaves startTime unchanged, which is null on a first run, so
                    // Elapsed stays zero.
                    return;
                }

                recorderTaskList.Clear();
                // With --beep, PlaySync blocks until the sound ends, so the sound is not part of the
                // recording, and startTime is taken after it.
                if (options.Beep)
                {
                    PlayBeep();
                }
                this.startTime = DateTime.Now;

                foreach (var recorder in activeRecorderObjectList)
                {
                    recorderTaskList.Add(recorder.Start());
                }


                await CheckForTaskCompletion(recorderTaskList);
            } catch(Exception e)
            {
                ServiceLocator.Instance.GetService<ILoggingService>().CaptureException(e);
                this.RecordFailed(this, new RecordEventArgs() { Message = e.Message, Exception = e, Status = CurrentRecordingStatus.Failed });
            }


        }

        private void LoopbackRecordingObject_RecordFailed(object sender, RecordEventArgs args)
        {
            this.RecordFailed(this, args);
        }

        private void ScreenRecordingObject_RecordFailed(object sender, RecordEventArgs args)
        {
            this.RecordFailed(this, args);
        }

        /// <summary>
        /// Needs non-null config and config.Screen, since OutputFile is read without checks.
        /// Hardware acceleration defaults to on. Height defaults to the monitor height unless
        /// max_height overrides it; for example, a 1440-pixel monitor with max_height 1080 gives
        /// 1080.
        /// </summary>
        public void SetScreenRecorder(Configuration config, MonitorInfo monitor, Rect recordBoundsRatio)
        {

            bool hwAccel = true;
            if(config?.Screen?.HardwareAcceleration != null)
            {
                hwAccel = (bool)config?.Screen?.HardwareAcceleration;
            }

            uint height = (uint)monitor.MonitorArea.Height;

            if (config?.Screen?.MaxHeight != null)
            {
                height = (uint)config?.Screen?.MaxHeight;
            }


            // The result of this call is not checked, so any error it reports does not reach this
            // method.
            screenRecordingObject.Configure(
                monitor,
                Adapters.ToRect(recordBoundsRatio),
                config.Screen.OutputFile,
                height,
                hwAccel,
                System.Diagnostics.Stopwatch.GetTimestamp());
        }

        /// <summary>
        /// Stops every active recorder and waits at most five seconds without checking results, so
        /// stop failures and timeouts are not reported. Exceptions are captured, not thrown, and
        /// offsets are rebased in finally even after a failure.
        /// </summary>
        public async Task StopAsync()
        {
            try
            {
                foreach (var recorder in activeRecorderObjectList)
                {
                    this.recorderTaskList.Add(recorder.Stop());
                }

                await Task.WhenAny(Task.WhenAll(this.recorderTaskList), Task.Delay(new TimeSpan(0, 0, 0, 5)));

                if(this.volumeTimer != null)
                {
                    this.volumeTimer.Stop();
                    this.volumeTimer.Dispose();
                }

                // The camera preview is stopped through a fresh lookup whether or not the camera
                // was active.
                await ServiceLocator.Instance.GetService<ICameraRecordingInterface>().StopPreview();

                ServiceLocator.Instance.GetService<ILoggingService>().LogMessage("Stopped All Devices Completed");

            }
            catch (Exception e)
            {
                ServiceLocator.Instance.GetService<ILoggingService>().CaptureException(e);
            }
            finally
            {
                this.UpdateOffsetProperties();
            }
        }

        /// <summary>
        /// Reads each active recorder's offset in milliseconds and rebases every nonzero field on
        /// the smallest nonzero one; zero stays zero. For example, camera 120, microphone 80 and
        /// screen 0 become camera 40, microphone 0 and screen 0. Fields of inactive recorders keep
        /// earlier values but are still rebased when nonzero.
        /// </summary>
        private void UpdateOffsetProperties()
        {
            double minOffset = double.MaxValue;
            foreach (var recorder in this.activeRecorderObjectList)
            {
                if (recorder.GetRecorderType() == RecorderType.Camera)
                {
                    offsetProperties.camera = recorder.GetStreamOffset().TotalMilliseconds;

                    if (offsetProperties.camera < minOffset && offsetProperties.camera != 0d)
                    {
                        minOffset = offsetProperties.camera;
                    }
                }
                else if(recorder.GetRecorderType() == RecorderType.Microphone)
                {
                    offsetProperties.microphone = recorder.GetStreamOffset().TotalMilliseconds;

                    if (offsetProperties.microphone < minOffset && offsetProperties.microphone != 0d)
                    {
                        minOffset = offsetProperties.microphone;
                    }
                }
                else if(recorder.GetRecorderType() == RecorderType.Screen)
                {
                    offsetProperties.screen = recorder.GetStreamOffset().TotalMilliseconds;

                    if (offsetProperties.screen < minOffset && offsetProperties.screen != 0d)
                    {
                        minOffset = offsetProperties.screen;
                    }
                }
                else if (recorder.GetRecorderType() == RecorderType.SystemAudio)
                {
                    offsetProperties.systemAudio = recorder.GetStreamOffset().TotalMilliseconds;

                    if (offsetProperties.systemAudio < minOffset && offsetProperties.systemAudio != 0d)
                    {
                        minOffset = offsetProperties.systemAudio;
                    }
                }
            }

            
            // Still MaxValue when every offset was zero or no recorder was active, and then
            // nothing is rebased.
            if(minOffset != double.MaxValue)
            {
                offsetProperties.camera = offsetProperties.camera == 0 ? 0 : (offsetProperties.camera - minOffset);
                offsetProperties.systemAudio = offsetProperties.systemAudio == 0 ? 0  : (offsetProperties.systemAudio - minOffset);
                offsetProperties.screen = offsetProperties.screen == 0 ? 0 : (offsetProperties.screen - minOffset);
                offsetProperties.microphone = offsetProperties.microphone == 0 ? 0 : (offsetProperties.microphone - minOffset);
            }
        }

        /// <summary>
        /// Checks recorders one at a time in list order and returns the first invalid result
        /// without checking the rest; an empty list is valid.
        /// </summary>
        public async Task<OutputValidationResult> VerifyRecording()
        {
            ServiceLocator.Instance.GetService<ILoggingService>().LogMessage("Call VerifyRecording");

            foreach (var recorder in this.activeRecorderObjectList)
            {
                var validationResult = await recorder.VerifyRecording();
                if(!validationResult.Valid)
                {
                    return validationResult;
                }
            }

            return OutputValidationResult.MakeValid();
        }

        /// <summary>
        /// PlaySync blocks the calling thread, and a missing sound file makes it throw, which
        /// StartAsync reports as Failed before any recorder starts.
        /// </summary>
        private void PlayBeep()
        {
            // The file is looked up beside the executable, whatever the working directory.
            using (SoundPlayer player = new SoundPlayer(System.IO.Path.Combine(AppContext.BaseDirectory, "recording-started.wav")))
            {
                player.PlaySync();
            }
        }
    }


}
