/*
 * Records one monitor to an MP4 file and reports each stage of the recording. Configure creates
 * the capture item and Direct3D device, picks the encoding quality and makes sure the target
 * folder exists. PrepareToStart creates the output file. Start opens that file as a stream and
 * runs an Encoder on it. Stop and Dispose release the encoder and the stream. Every stage writes
 * currentRecordingStatus, so a failed result reports the stage that was reached. Encoder failures
 * and exceptions in Start both go through OnRecordFailed to the RecordFailed event.
 */
namespace CommonHelpers
{
    using System;
    using System.IO;
    using System.Threading.Tasks;
    using Windows.Foundation;
    using Windows.Foundation.Metadata;
    using Windows.Graphics.DirectX.Direct3D11;
    using Windows.Media.MediaProperties;
    using Windows.Storage;
    using Windows.Storage.Streams;
    using Windows.UI.Core;
    using CommonHelpers.Models;
    using Qualanix.Common.Helpers;
    using CommonHelpers.LoggingService;
    using Windows.Graphics.Capture;
    using CommonHelpers.ServiceLocator;
    using Sentry;
    using NAudio.Wave;

    /// <summary>
    /// Recorder for one monitor that writes an MP4 file through Encoder. Callers are expected to
    /// run Configure, PrepareToStart, Start and Stop in that order, and each call records its
    /// stage in currentRecordingStatus.
    /// </summary>
    public class ScreenRecordService : IScreenRecordingService, IMediaRecordingInterface
    {
        /// <summary>
        /// Raised only by OnRecordFailed, which receives the encoder's EncodeFailed events and also
        /// exceptions thrown inside Start.
        /// </summary>
        public event TypedEventHandler<object, RecordEventArgs> RecordFailed;
        private GraphicsCaptureItem _item;
        private CurrentRecordingStatus currentRecordingStatus;
        private IDirect3DDevice _device;
        private StorageFolder _captureFolder;
        private string folderPath;
        private Encoder _encoder;
        /// <summary>
        /// Stays Rect.Empty until Configure sets it, and is passed unchanged to the Encoder in
        /// Start.
        /// </summary>
        private Windows.Foundation.Rect _bounds = Windows.Foundation.Rect.Empty;
        private IRandomAccessStream _stream;
        private StorageFile videoFile;
        private MediaEncodingProfile mediaProfile;
        private bool hwAccelaration;
        /// <summary>
        /// Taken from Configure and handed unchanged to the Encoder constructor; this class does no
        /// arithmetic with it.
        /// </summary>
        private long startTime;
        private string fileName;
        /// <summary>
        /// Holds the full path given to Configure, while fileName holds only its last part, which
        /// PrepareToStart uses.
        /// </summary>
        private string completeFilePath;
        public ScreenRecordService()
        {

        }

        public string GetFilePath()
        {
            // Returns null before Configure runs, and returns the path given even when Configure
            // failed on it.
            return completeFilePath;
        }
        public RecorderType GetRecorderType()
        {
            return RecorderType.Screen;
        }

        /// <summary>
        /// Runs synchronously. On failure the returned status is the stage
        /// reached, which is ConfigureInit here, and the exception is logged instead of thrown.
        /// </summary>
        public RecorderTaskActionResult Configure(MonitorInfo monitor, Windows.Foundation.Rect bounds, string fileName, uint height, bool hwAccelaration, long startTime)
        {
            try
            {
                currentRecordingStatus = CurrentRecordingStatus.ConfigureInit;
                _item = CaptureHelper.CreateItemForMonitor(monitor.Hmon);
                _device = Direct3D11Helper.CreateDevice();
                _bounds = bounds;
                // The path is stored before the empty check, so a failed Configure still leaves
                // the null or empty value in completeFilePath.
                completeFilePath = fileName;
                if (String.IsNullOrEmpty(completeFilePath))
                {
                    throw new Exception("Screen file Path empty");
                }
                // For example, "C:\rec\a.mp4" gives folderPath "C:\rec" and fileName "a.mp4". A
                // bare name such as "a.mp4" gives an empty folder, which Directory.CreateDirectory
                // rejects with an exception, so Configure returns false.
                folderPath = Path.GetDirectoryName(fileName);
                mediaProfile = MediaEncodingProfile.CreateMp4(ApplyQuality(height));
                this.hwAccelaration = hwAccelaration;
                this.startTime = startTime;
                this.fileName = Path.GetFileName(fileName);
                if (!Directory.Exists(folderPath))
                {
                    Directory.CreateDirectory(folderPath);
                }
            }
            catch (Exception ex)
            {
                // Any failure in the try block leaves the status at ConfigureInit, because it is
                // only advanced to ConfigureFinish after the block completes.
                ServiceLocator.ServiceLocator.Instance.GetService<ILoggingService>().CaptureException(ex);
                return new RecorderTaskActionResult()
                {
                    result = false,
                    status = currentRecordingStatus,
                    ex = ex,
                    recorderType = RecorderType.Screen
                };
            }
            currentRecordingStatus = CurrentRecordingStatus.ConfigureFinish;
            return new RecorderTaskActionResult()
            {
                result = true,
                status = currentRecordingStatus
            };
        }

        /// <summary>
        /// Needs Configure to have set completeFilePath and fileName. It produces the videoFile
        /// that Start opens, so Start fails if this step was skipped or failed.
        /// </summary>
        public async Task<RecorderTaskActionResult> PrepareToStart()
        {
            try
            {
                currentRecordingStatus = CurrentRecordingStatus.PrepareToStartInit;

                // Rebuilds the folder from the full path when Configure did not reach the line
                // that sets folderPath.
                if (String.IsNullOrEmpty(folderPath))
                {
                    folderPath = Path.GetDirectoryName(completeFilePath);
                }
                _captureFolder = await StorageFolder.GetFolderFromPathAsync(folderPath);
                // ReplaceExisting means an earlier file with the same name is overwritten rather
                // than causing a failure.
                videoFile = await _captureFolder.CreateFileAsync(fileName, CreationCollisionOption.ReplaceExisting);
            }
            catch (Exception ex)
            {
                ServiceLocator.ServiceLocator.Instance.GetService<ILoggingService>().CaptureException(ex);
                return new RecorderTaskActionResult()
                {
                    result = false,
                    status = currentRecordingStatus,
                    ex = ex,
                    recorderType = RecorderType.Screen
                };
            }
            currentRecordingStatus = CurrentRecordingStatus.PrepareToStartFinish;
            return new RecorderTaskActionResult()
            {
                result = true,
                status = currentRecordingStatus
            };
        }

        public void Dispose()
        {
            ServiceLocator.ServiceLocator.Instance.GetService<ILoggingService>().LogMessage("ScreenCaptureRecord Dispose");
            try
            {
                // Each field is set to null after release, so a second Dispose, or a Stop after
                // Dispose, finds nothing to release and returns normally.
                if (_encoder != null)
                {
                    _encoder.Dispose();
                    _encoder = null;
                }
                _stream?.Dispose();
                _stream = null;
            }
            catch (Exception ex)
            {
                ServiceLocator.ServiceLocator.Instance.GetService<ILoggingService>().CaptureException(ex);
            }
            ServiceLocator.ServiceLocator.Instance.GetService<ILoggingService>().LogMessage("ScreenCaptureRecord Dispose Successful");

        }

        /// <summary>
        /// Always zero; no offset is measured for screen recordings.
        /// </summary>
        public TimeSpan GetStreamOffset()
        {
            return TimeSpan.Zero;
        }
        /// <summary>
        /// Uses videoFile, _device, _item, _bounds, startTime, mediaProfile and hwAccelaration, all
        /// set by Configure and PrepareToStart. StartFinish is set only after the task from
        /// EncodeAsync has completed.
        /// </summary>
        public async Task<RecorderTaskActionResult> Start()
        {
            ServiceLocator.ServiceLocator.Instance.GetService<ILoggingService>().LogMessage("ScreenCaptureRecord StartCaptureAsync Called ");
            currentRecordingStatus = CurrentRecordingStatus.StartInit;
            try
            {
                _stream = await videoFile.OpenAsync(FileAccessMode.ReadWrite);
                _encoder = new Encoder(_device, _item, _bounds, startTime);
                // The handler is attached before encoding begins, so failures reported during
                // EncodeAsync reach RecordFailed.
                _encoder.EncodeFailed += OnRecordFailed;
                await _encoder.EncodeAsync(_stream, mediaProfile, hwAccelaration);
            }
            catch (Exception ex)
            {
                // Thrown exceptions raise RecordFailed too, so listeners hear of them in addition
                // to the caller receiving a false result.
                OnRecordFailed(this, new EncoderEventArgs(EncoderEventStatus.Failed,$"ScreenCaptureRecord: {ex.Message}"));
                ServiceLocator.ServiceLocator.Instance.GetService<ILoggingService>().CaptureException(ex);
                return new RecorderTaskActionResult()
                {
                    result = false,
                    status = currentRecordingStatus,
                    ex = ex,
                    recorderType = RecorderType.Screen
                };
            }
            ServiceLocator.ServiceLocator.Instance.GetService<ILoggingService>().LogMessage("ScreenCaptureRecord StartCaptureAsync Successful ");
            currentRecordingStatus = CurrentRecordingStatus.StartFinish;
            return new RecorderTaskActionResult()
            {
                result = true,
                status = currentRecordingStatus
            };
        }

        public async Task<RecorderTaskActionResult> Stop()
        {
            ServiceLocator.ServiceLocator.Instance.GetService<ILoggingService>().LogMessage("ScreenCaptureRecord StopRecord Called ");
            currentRecordingStatus = CurrentRecordingStatus.StopInit;

            try
            {
                // The encoder is stopped and disposed before the stream it was given in Start is
                // closed. When Start never ran, both fields are null and Stop still reports
                // success.
                if (_encoder != null)
                {
                    _encoder.Stop();
                    _encoder.Dispose();
                    _encoder = null;
                }
                _stream?.Dispose();
                _stream = null;
            }
            catch (Exception ex)
            {
                ServiceLocator.ServiceLocator.Instance.GetService<ILoggingService>().CaptureException(ex);
                return new RecorderTaskActionResult()
                {
                    result = false,
                    status = currentRecordingStatus,
                    ex = ex,
                    recorderType = RecorderType.Screen
                };
            }
            ServiceLocator.ServiceLocator.Instance.GetService<ILoggingService>().LogMessage("ScreenCaptureRecord StopRecord Successful ");
            currentRecordingStatus = CurrentRecordingStatus.StopFinish;
            return await Task.FromResult(new RecorderTaskActionResult()
            {
                result = true,
                status = currentRecordingStatus
            });
        }

        /// <summary>
        /// Builds the message from the encoder's text plus the current stage, for example
        /// "ScreenCaptureRecord: X StartInit". It marks the event arguments as Failed but leaves
        /// currentRecordingStatus unchanged. Subscribers are notified before the error is logged.
        /// </summary>
        protected void OnRecordFailed(object sender, EncoderEventArgs e)
        {
            var args = new RecordEventArgs();
            args.Status = CurrentRecordingStatus.Failed;

            args.Exception = new Exception(e.Message + " " + currentRecordingStatus.ToString());
            args.Message = args.Exception.Message;
            RecordFailed?.Invoke(this, args);
            ServiceLocator.ServiceLocator.Instance.GetService<ILoggingService>()
            .LogMessage(args.Message, BreadcrumbLevel.Error, "screen");
        }

        public CurrentRecordingStatus GetCurrentRecorderState()
        {
            return currentRecordingStatus;
        }
        /// <summary>
        /// Checks only that the file exists at completeFilePath. Its size and contents are not
        /// examined.
        /// </summary>
        public async Task<OutputValidationResult> VerifyRecording()
        {
            try
            {
                if (!System.IO.File.Exists(completeFilePath))
                {
                    return OutputValidationResult.MakeInvalid(RecorderType.Screen, completeFilePath);
                }
                return await Task.FromResult(OutputValidationResult.MakeValid());

            }
            catch (Exception)
            {
                return await Task.FromResult(OutputValidationResult.MakeValid());

            }
        }


        /// <summary>
        /// Maps the requested height to a preset. For example, 0 gives Auto, 1440 gives HD1080p and
        /// 480 gives HD720p.
        /// </summary>
        private VideoEncodingQuality ApplyQuality(uint qualityHeight)
        {
            VideoEncodingQuality quality = VideoEncodingQuality.Auto;

            if (qualityHeight == 0)
            {
                return VideoEncodingQuality.Auto;
            }

            // The UHD presets are used only if the running system defines them. For example, 4320
            // on a system without Uhd4320p falls through to the 2160 check and gets Uhd2160p when
            // that preset exists.
            if (qualityHeight >= 4320 && ApiInformation.IsEnumNamedValuePresent("Windows.Media.MediaProperties.VideoEncodingQuality", nameof(VideoEncodingQuality.Uhd4320p)))
            {
                quality = VideoEncodingQuality.Uhd4320p;
            }
            else if (qualityHeight >= 2160 && ApiInformation.IsEnumNamedValuePresent("Windows.Media.MediaProperties.VideoEncodingQuality", nameof(VideoEncodingQuality.Uhd2160p)))
            {
                quality = VideoEncodingQuality.Uhd2160p;
            }
            else if (qualityHeight >= 1080)
            {
                quality = VideoEncodingQuality.HD1080p;
            }
            else
            {
                quality = VideoEncodingQuality.HD720p;
            }

            return quality;
        }
    }
}
