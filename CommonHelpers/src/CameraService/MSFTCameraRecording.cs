/*
 * Records camera video to an MP4 file with Windows MediaCapture, and can show a live preview
 * through a native sink drawn onto a WPF D3DImage. Preview and recording share one MediaCapture
 * instance. Refresh recreates that instance whenever the requested device id differs from the
 * stored one. A recording runs in order: ConfigureSettings stores the path, device and quality;
 * PrepareToStart subscribes to capture events and prepares a low-lag recording into a new file;
 * Start begins it; Stop finishes it, records the stream offset and disposes the capture object.
 * Each step logs its exceptions and reports failure through a RecorderTaskActionResult, while
 * capture events become RecordFailed notifications.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Interop;
using Windows.Foundation;
using Windows.Media.Capture;
using Windows.Media.MediaProperties;

using CommonHelpers.LoggingService;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Foundation.Metadata;
using CommonHelpers.ServiceLocator;
using CommonHelpers.Models;

namespace CommonHelpers.CameraService
{
    public class MSFTCameraRecording : ICameraRecordingInterface, IMediaRecordingInterface
    {
        /// <summary>
        /// Raised by the MediaCapture event handlers with Status Failed and a message. Those
        /// handlers are attached to mediaCapture in PrepareToStart.
        /// </summary>
        public event TypedEventHandler<object, RecordEventArgs> RecordFailed;

        /// <summary>
        /// Created and initialized by Refresh, and disposed by Stop, Refresh and the finalizer. It
        /// is null before the first Refresh and after Stop.
        /// </summary>
        private MediaCapture mediaCapture;
        /// <summary>
        /// Set by PrepareToStart. Start and Stop both work on this object.
        /// </summary>
        private LowLagMediaRecording mediaRecording;
        private string completeFilePath = string.Empty;
        /// <summary>
        /// Id of the device mediaCapture was initialized for. Refresh clears it first and sets it
        /// only after InitializeAsync succeeds, so it is empty whenever no successful
        /// initialization stands behind it.
        /// </summary>
        private string deviceId = string.Empty;

        /// <summary>
        /// Requested output height in pixels, which ApplyQuality maps to an encoding preset. Zero
        /// means automatic quality.
        /// </summary>
        private uint quality;
        private CapturePreview.Native.CapturePreviewNative _previewNative;

        /// <summary>
        /// Last recording stage reached. A step that throws leaves it at that step's Init value,
        /// and that value is returned in the failure result.
        /// </summary>
        private CurrentRecordingStatus currentRecordingStatus;
        /// <summary>
        /// Cached outcome of IsCameraAccessible. The test initialization runs only while this is
        /// NotInitialized.
        /// </summary>
        private CameraPermissionState currentCameraPermissionState = CameraPermissionState.NotInitialized;

        private bool isPreviewing;
        private bool isRecording;

        /// <summary>
        /// One settings object reused across Refresh calls. Each call overwrites only the streaming
        /// mode and the device id.
        /// </summary>
        private MediaCaptureInitializationSettings mediaInitializationSettings;

        /// <summary>
        /// Stays zero until a Stop call gets a last frame that carries a system-relative time.
        /// </summary>
        private TimeSpan streamOffset = TimeSpan.Zero;

        public MSFTCameraRecording()
        {
            mediaInitializationSettings = new MediaCaptureInitializationSettings();
        }

        /// <summary>
        /// Releases the native preview sink, but only while a preview is marked active. It then
        /// releases the capture object and clears both activity flags.
        /// </summary>
        ~MSFTCameraRecording()
        {
            if (_previewNative != null && isPreviewing)
            {
                _previewNative.Dispose();
            }

            if (mediaCapture != null)
            {
                mediaCapture.Dispose();
                mediaCapture = null;
            }

            isPreviewing = false;
            isRecording = false;
        }

        public MediaCapture GetMediaCaptureObject()
        {
            return mediaCapture;
        }

        public string GetFilePath()
        {
            return completeFilePath;
        }

        public CurrentRecordingStatus GetCurrentRecorderState()
        {
            return currentRecordingStatus;
        }

        /// <summary>
        /// Stops any running preview and reinitializes the capture object if deviceId differs. It
        /// then streams into a new native sink bound to canvas. Failures are logged and not thrown,
        /// so isPreviewing stays false when the preview could not start.
        /// </summary>
        public async Task StartPreview(D3DImage canvas, String deviceId)
        {
            if (isPreviewing)
            {
                await StopPreview();
            }

            if (this.deviceId != deviceId)
            {
                await Refresh(deviceId);
            }

            try
            {
                const uint width = 1280;
                const uint height = 720;

                _previewNative = new CapturePreview.Native.CapturePreviewNative(canvas, width, height);

                // The smaller side, 720 here, is used for both dimensions of the uncompressed
                // RGB32 stream, so the stream is requested as 720 x 720.
                uint minSize = width < height ? width : height;

                MediaEncodingProfile settings = new MediaEncodingProfile()
                {
                    Audio = null,
                    Video = VideoEncodingProperties.CreateUncompressed(MediaEncodingSubtypes.Rgb32, minSize, minSize),
                    Container = null
                };

                await mediaCapture.StartPreviewToCustomSinkAsync(settings, _previewNative.MediaSink);
                isPreviewing = true;
            }
            catch (Exception e)
            {
                ServiceLocator.ServiceLocator.Instance.GetService<ILoggingService>().CaptureException(e);
            }
        }

        /// <summary>
        /// Clears the cached result so the next IsCameraAccessible call runs the test
        /// initialization again.
        /// </summary>
        public void ResetCameraAccessibiltyPermission()
        {
            currentCameraPermissionState = CameraPermissionState.NotInitialized;
        }

        /// <summary>
        /// Tests access once by initializing a throwaway video-only MediaCapture, which the using
        /// declaration disposes. The outcome stays cached until ResetCameraAccessibiltyPermission
        /// clears it. The state is logged on every call, whether cached or fresh.
        /// </summary>
        public async Task<bool> IsCameraAccessible()
        {
            if (currentCameraPermissionState == CameraPermissionState.NotInitialized)
            {
                // Set before the test and replaced with the exception message if initialization
                // fails.
                CameraStatus.Message = "Success";

                try
                {
                    using MediaCapture testCapture = new MediaCapture();
                    MediaCaptureInitializationSettings settings = new MediaCaptureInitializationSettings()
                    {
                        StreamingCaptureMode = StreamingCaptureMode.Video
                    };

                    await testCapture.InitializeAsync(settings);
                    currentCameraPermissionState = CameraPermissionState.Success;
                }
                catch (Exception e)
                {
                    CameraStatus.Message = e.Message;
                    currentCameraPermissionState = CameraPermissionState.NotAccessible;
                }
            }
            
            ServiceLocator.ServiceLocator.Instance.GetService<ILoggingService>().LogMessage("IsCameraAccessible currentCameraPermissionState " + currentCameraPermissionState.ToString());
            return currentCameraPermissionState == CameraPermissionState.Success;
        }

        /// <summary>
        /// Acts only when a preview is marked active and the camera is actually streaming;
        /// otherwise it does nothing. Errors are logged, not thrown.
        /// </summary>
        public async Task StopPreview()
        {
            try
            {
                if (isPreviewing && mediaCapture != null &&
                    mediaCapture.CameraStreamState == Windows.Media.Devices.CameraStreamState.Streaming)
                {

                    // The native sink is disposed only after StopPreviewAsync, once no frame can
                    // reach it.
                    await mediaCapture.StopPreviewAsync();
                    _previewNative.Dispose();
                    isPreviewing = false;
                }
            }
            catch (Exception e)
            {
                ServiceLocator.ServiceLocator.Instance.GetService<ILoggingService>().CaptureException(e);
            }
        }
        
        /// <summary>
        /// Disposes any existing capture object and initializes a new video-only one for deviceId.
        /// Because the id is stored only after InitializeAsync succeeds, a failure leaves it empty,
        /// and the next call with the same id tries again. A failure returns result false with the
        /// exception attached.
        /// </summary>
        public async Task<RecorderTaskActionResult> Refresh(String deviceId)
        {
            try
            {
                this.deviceId = string.Empty;

                if (mediaCapture != null)
                {
                    mediaCapture.Dispose();
                    mediaCapture = null;
                }

                mediaCapture = new MediaCapture();

                mediaInitializationSettings.StreamingCaptureMode = StreamingCaptureMode.Video;
                mediaInitializationSettings.VideoDeviceId = deviceId;

                await mediaCapture.InitializeAsync(mediaInitializationSettings);
                this.deviceId = deviceId;
            }
            catch (Exception e)
            {
                ServiceLocator.ServiceLocator.Instance.GetService<ILoggingService>().CaptureException(e);
                return new RecorderTaskActionResult
                {
                    result = false,
                    status = CurrentRecordingStatus.Refresh,
                    ex = e,
                    recorderType = RecorderType.Camera
                };
            }

            return new RecorderTaskActionResult
            {
                result = true,
                status = CurrentRecordingStatus.Refresh
            };
        }

        /// <summary>
        /// Reinitializes the camera when the device differs, then validates and stores the output
        /// path and quality. A Refresh failure is rethrown into the local catch, so the returned
        /// result carries status ConfigureInit.
        /// </summary>
        public async Task<RecorderTaskActionResult> ConfigureSettings(String completeFilePath, string deviceId, uint quality = 0 )
        {
            try
            {
                currentRecordingStatus = CurrentRecordingStatus.ConfigureInit;

                // This runs before the empty check, so an empty deviceId that differs from the
                // stored id reaches Refresh first.
                if (this.deviceId != deviceId)
                {
                    RecorderTaskActionResult actionResult = await Refresh(deviceId);
                    if (!actionResult.result)
                    {
                        throw actionResult.ex;
                    }
                }

                if (string.IsNullOrEmpty(deviceId) || string.IsNullOrEmpty(completeFilePath))
                {
                    throw new Exception("Camera deviceId or file Path empty");
                }

                this.completeFilePath = completeFilePath;

                this.quality = quality;

                currentRecordingStatus = CurrentRecordingStatus.ConfigureFinish;
            }
            catch (Exception e)
            {
                ServiceLocator.ServiceLocator.Instance.GetService<ILoggingService>().CaptureException(e);
                return new RecorderTaskActionResult
                {
                    result = false,
                    status = currentRecordingStatus,
                    ex = e,
                    recorderType = RecorderType.Camera
                };
            }

            return new RecorderTaskActionResult
            {
                result = true,
                status = currentRecordingStatus
            };
        }

        public RecorderType GetRecorderType()
        {
            return RecorderType.Camera;
        }

        public TimeSpan GetStreamOffset()
        {
            return streamOffset;
        }

        /// <summary>
        /// Maps a requested frame height to the highest preset not above it. For example, 1440
        /// fails the 4320 and 2160 checks and gives HD1080p. 2160 gives Uhd2160p when the running
        /// system defines that value, otherwise HD1080p. Any nonzero height below 1080 gives
        /// HD720p.
        /// </summary>
        private VideoEncodingQuality ApplyQuality(uint qualityHeight)
        {
            VideoEncodingQuality encodingQuality = VideoEncodingQuality.Auto;

            if (qualityHeight == 0)
            {
                return VideoEncodingQuality.Auto;
            }

            // ApiInformation checks at run time that the enum value exists, so the UHD presets are
            // chosen only where the system defines them.
            if (qualityHeight >= 4320 && ApiInformation.IsEnumNamedValuePresent(
                    "Windows.Media.MediaProperties.VideoEncodingQuality", nameof(VideoEncodingQuality.Uhd4320p)))
            {
                encodingQuality = VideoEncodingQuality.Uhd4320p;
            }
            else if (qualityHeight >= 2160 && ApiInformation.IsEnumNamedValuePresent(
                    "Windows.Media.MediaProperties.VideoEncodingQuality", nameof(VideoEncodingQuality.Uhd2160p)))
            {
                encodingQuality = VideoEncodingQuality.Uhd2160p;
            }
            else if (qualityHeight >= 1080)
            {
                encodingQuality = VideoEncodingQuality.HD1080p;
            }
            else
            {
                encodingQuality = VideoEncodingQuality.HD720p;
            }

            return encodingQuality;
        }

        /// <summary>
        /// Needs mediaCapture to exist, normally from ConfigureSettings. If it is null, the first
        /// unsubscribe throws, and the catch returns a failure result with status
        /// PrepareToStartInit.
        /// </summary>
        public async Task<RecorderTaskActionResult> PrepareToStart()
        {
            try
            {
                currentRecordingStatus = CurrentRecordingStatus.PrepareToStartInit;

                // Handlers are removed before they are added, so repeated calls on the same
                // MediaCapture raise RecordFailed once for each event.
                mediaCapture.Failed -= MediaCapture_Failed;
                mediaCapture.RecordLimitationExceeded -= MediaCapture_RecordLimitationExceeded;
                mediaCapture.ThermalStatusChanged -= MediaCapture_ThermalStatusChanged;
                mediaCapture.CaptureDeviceExclusiveControlStatusChanged -= MediaCapture_CaptureDeviceExclusiveControlStatusChanged;
                mediaCapture.Failed += MediaCapture_Failed;
                mediaCapture.RecordLimitationExceeded += MediaCapture_RecordLimitationExceeded;
                mediaCapture.ThermalStatusChanged += MediaCapture_ThermalStatusChanged;
                mediaCapture.CaptureDeviceExclusiveControlStatusChanged += MediaCapture_CaptureDeviceExclusiveControlStatusChanged;

                string directoryPath = Path.GetDirectoryName(completeFilePath);
                string fileName = Path.GetFileName(completeFilePath);

                // The directory is created on demand because StorageFolder.GetFolderFromPathAsync
                // opens only an existing folder.
                if (!Directory.Exists(directoryPath))
                {
                    Directory.CreateDirectory(directoryPath);
                }

                var folder = await Windows.Storage.StorageFolder.GetFolderFromPathAsync(directoryPath);
                // Builds an MP4 profile from the preset ApplyQuality picks, then removes audio so
                // the file holds video only.
                var encodingProfile = MediaEncodingProfile.CreateMp4(ApplyQuality(quality));
                encodingProfile.Audio = null;
                // ReplaceExisting overwrites any file already at the same path.
                var file = await folder.CreateFileAsync(fileName, Windows.Storage.CreationCollisionOption.ReplaceExisting);

                // Nothing is written to the file until Start calls StartAsync on this prepared
                // recording.
                mediaRecording = await mediaCapture.PrepareLowLagRecordToStorageFileAsync(encodingProfile, file);

                currentRecordingStatus = CurrentRecordingStatus.PrepareToStartFinish;
            }
            catch (Exception e)
            {
                ServiceLocator.ServiceLocator.Instance.GetService<ILoggingService>().CaptureException(e);
                return new RecorderTaskActionResult
                {
                    result = false,
                    status = currentRecordingStatus,
                    ex = e,
                    recorderType = RecorderType.Camera
                };
            }

            return new RecorderTaskActionResult
            {
                result = true,
                status = currentRecordingStatus
            };
        }
        /// <summary>
        /// Needs mediaRecording from PrepareToStart. Status moves to StartFinish only after
        /// StartAsync completes, and isRecording tells Stop that there is a recording to finish.
        /// </summary>
        public async Task<RecorderTaskActionResult> Start()
        {
            try
            {
                currentRecordingStatus = CurrentRecordingStatus.StartInit;

                await mediaRecording.StartAsync();
                isRecording = true;
            }
            catch (Exception e)
            {
                ServiceLocator.ServiceLocator.Instance.GetService<ILoggingService>().CaptureException(e);

                return new RecorderTaskActionResult
                {
                    result = false,
                    status = currentRecordingStatus,
                    ex = e,
                    recorderType = RecorderType.Camera
                };
            }

            currentRecordingStatus = CurrentRecordingStatus.StartFinish;
            return new RecorderTaskActionResult
            {
                result = true,
                status = currentRecordingStatus
            };
        }

        /// <summary>
        /// Finishes an active recording, then tears down the preview and the capture object. When
        /// no recording is active it still disposes mediaCapture, so Stop also works as a full
        /// release of the camera.
        /// </summary>
        public async Task<RecorderTaskActionResult> Stop()
        {
            try
            {
                currentRecordingStatus = CurrentRecordingStatus.StopInit;

                if (isRecording && mediaRecording != null)
                {
                    var stopResponse = await mediaRecording.StopWithResultAsync();
                    // The offset is the system-relative time of the first recorded frame: the last
                    // frame's system time minus the recording length. For example, a last frame at
                    // 95 s with a duration of 90 s gives 5 s. Without a last frame or its
                    // system-relative time the offset stays zero.
                    if (stopResponse.LastFrame?.SystemRelativeTime != null)
                    {
                        streamOffset = stopResponse.LastFrame.SystemRelativeTime.Value - stopResponse.RecordDuration;
                    }

                    // FinishAsync releases the prepared recording after it stops, so
                    // PrepareToStart must run again before the next Start.
                    await mediaRecording.FinishAsync();
                    isRecording = false;
                }

                if (mediaCapture != null)
                {
                    if (isPreviewing)
                    {
                        // Preview is stopped before the capture object is disposed. Stop also
                        // releases the camera and clears the device id, so the next
                        // ConfigureSettings or StartPreview runs Refresh again.
                        await StopPreview();
                    }

                    mediaCapture.Dispose();
                    mediaCapture = null;
                    deviceId = string.Empty;
                }
            }
            catch (Exception e)
            {
                ServiceLocator.ServiceLocator.Instance.GetService<ILoggingService>().CaptureException(e);

                return new RecorderTaskActionResult
                {
                    result = false,
                    status = currentRecordingStatus,
                    ex = e,
                    recorderType = RecorderType.Camera
                };
            }

            currentRecordingStatus = CurrentRecordingStatus.StopFinish;
            return new RecorderTaskActionResult
            {
                result = true,
                status = currentRecordingStatus
            };
        }

        /// <summary>
        /// Any change of exclusive-control status is reported as a failure; the new status in args
        /// is not checked.
        /// </summary>
        private void MediaCapture_CaptureDeviceExclusiveControlStatusChanged(MediaCapture sender, MediaCaptureDeviceExclusiveControlStatusChangedEventArgs args)
        {
            var recordEventArgs = new RecordEventArgs
            {
                Status = CurrentRecordingStatus.Failed,
                Message = "Lost camera control"
            };

            ILoggingService loggingService = ServiceLocator.ServiceLocator.Instance.GetService<ILoggingService>();
            loggingService.LogMessage(recordEventArgs.Message, Sentry.BreadcrumbLevel.Error, "camera");
            RecordFailed.Invoke(this, recordEventArgs);
        }

        /// <summary>
        /// A Normal thermal status is ignored, and every other status is reported as a failure.
        /// </summary>
        private void MediaCapture_ThermalStatusChanged(MediaCapture sender, object args)
        {
            if (sender.ThermalStatus == MediaCaptureThermalStatus.Normal)
            {
                return;
            }

            var recordEventArgs = new RecordEventArgs
            {
                Status = CurrentRecordingStatus.Failed,
                Message = "Camera overheated"
            };

            ILoggingService loggingService = ServiceLocator.ServiceLocator.Instance.GetService<ILoggingService>();
            loggingService.LogMessage(recordEventArgs.Message, Sentry.BreadcrumbLevel.Error, "camera");
            RecordFailed.Invoke(this, recordEventArgs);
        }

        private void MediaCapture_RecordLimitationExceeded(MediaCapture sender)
        {
            var recordEventArgs = new RecordEventArgs
            {
                Status = CurrentRecordingStatus.Failed,
                Message = "Record Limitation exceeded"
            };

            ILoggingService loggingService = ServiceLocator.ServiceLocator.Instance.GetService<ILoggingService>();
            loggingService.LogMessage(recordEventArgs.Message, Sentry.BreadcrumbLevel.Error, "camera");
            RecordFailed.Invoke(this, recordEventArgs);
        }

        /// <summary>
        /// Builds an exception message from the capture error message, its code and the stage
        /// recorded at failure time, such as StartFinish during recording. Message copies that
        /// text, so listeners reading either field see the same value.
        /// </summary>
        private void MediaCapture_Failed(MediaCapture sender, MediaCaptureFailedEventArgs errorEventArgs)
        {
            var recordEventArgs = new RecordEventArgs
            {
                Status = CurrentRecordingStatus.Failed,
                Exception = new Exception(errorEventArgs.Message + " " + errorEventArgs.Code + " " + currentRecordingStatus)
            };
            recordEventArgs.Message = recordEventArgs.Exception.Message;

            ILoggingService loggingService = ServiceLocator.ServiceLocator.Instance.GetService<ILoggingService>();
            loggingService.LogMessage(recordEventArgs.Message, Sentry.BreadcrumbLevel.Error, "camera");
            RecordFailed.Invoke(this, recordEventArgs);
        }

        /// <summary>
        /// Reports invalid when no file exists at completeFilePath, and valid otherwise. It does
        /// not inspect the file's contents.
        /// </summary>
        public async Task<OutputValidationResult> VerifyRecording()
        {
            try
            {
                if (!File.Exists(completeFilePath))
                {
                    return OutputValidationResult.MakeInvalid(RecorderType.Camera, completeFilePath);
                }
                return await System.Threading.Tasks.Task.FromResult(OutputValidationResult.MakeValid());
            }
            catch (Exception)
            {
                return await System.Threading.Tasks.Task.FromResult(OutputValidationResult.MakeValid());
            }
        }
    }
}
