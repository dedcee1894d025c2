/*
 * Records a chosen audio capture device to a WAV file through Windows MediaCapture low-lag
 * recording, while NAudio's WaveInEvent separately samples the input peak level for a volume
 * meter. The calls are meant to run in order: ConfigureSettings stores the path and mode and
 * rebuilds the capture through Refresh when the device changes; PrepareToStart hooks the capture
 * events, creates the file and prepares the recording; Start begins recording; Stop finishes the
 * file and releases the capture. An optional audio frame reader only keeps a system-relative
 * timestamp, which Stop turns into the offset used to align this audio with other streams. Each
 * step catches its own exceptions, logs them and returns a RecorderTaskActionResult instead of
 * throwing.
 */
namespace CommonHelpers.AudioService
{
    using CommonHelpers.LoggingService;
    using CommonHelpers.Models;
    using CommonHelpers.ServiceLocator;
    using Newtonsoft.Json;
    using NAudio.CoreAudioApi;
    using NAudio.Wave;
    using System;
    using System.IO;
    using System.Linq;
    using System.Threading.Tasks;
    using System.Windows;
    using Windows.Foundation;
    using Windows.Media;
    using Windows.Media.Capture;
    using Windows.Media.Capture.Frames;
    using Windows.Media.MediaProperties;
    using Windows.Storage;

    public class MSFTMicrophoneRecording : IMicrophoneRecordingInterface, IMediaRecordingInterface
    {
        /// <summary>
        /// Raised by the MediaCapture event handlers below when capture reports a failure, lost
        /// device control, overheating or an exceeded record limit.
        /// </summary>
        public event TypedEventHandler<object, RecordEventArgs> RecordFailed;
        private MediaCapture mediaCapture;
        private LowLagMediaRecording _mediaRecording;

        private string completeFilePath = string.Empty;
        /// <summary>
        /// Id of the device that mediaCapture was last initialized for; empty means no usable
        /// capture exists, and ConfigureSettings then calls Refresh.
        /// </summary>
        private string deviceId = string.Empty;

        private bool isRecording = false;
        private MediaCaptureInitializationSettings mediaInitializationSettings;
        private MMDevice selectedDevice;

        /// <summary>
        /// Each step sets an Init value on entry and its Finish value only on success, so after a
        /// failure this shows which step stopped; MediaCapture_Failed appends it to its message.
        /// </summary>
        private CurrentRecordingStatus currentRecordingStatus;

        private VolumeProperties volumeProperties;
        private WaveInEvent volumeEvent;

        private MediaFrameReader mediaFrameReader;
        private MediaFrameSource frameSource;
        /// <summary>
        /// True only while the capture exposes an audio frame source delivering float samples and
        /// the reader starts; when false, no frame reader is created and streamOffset stays zero.
        /// </summary>
        private bool audioReaderAvailable = true;

        /// <summary>
        /// Holds the SystemRelativeTime of the most recent audio frame while recording; Stop
        /// converts it into the time of the first sample.
        /// </summary>
        TimeSpan streamOffset = TimeSpan.Zero;
        /// <summary>
        /// Only Mono changes the encoding profile in PrepareToStart; every other mode keeps the
        /// default WAV profile.
        /// </summary>
        AudioRecordMode audioRecordMode = AudioRecordMode.Multichannel;

        public MSFTMicrophoneRecording()
        {
            this.mediaInitializationSettings = new MediaCaptureInitializationSettings();
            volumeProperties = new VolumeProperties("Capture");
        }

        /// <summary>
        /// Releases the capture if the object is collected without Stop having disposed it.
        /// </summary>
        ~MSFTMicrophoneRecording()
        {
            if (this.mediaCapture != null)
            {
                this.mediaCapture.Dispose();
                this.mediaCapture = null;
            }
        }

        /// <summary>
        /// Rebuilds mediaCapture for the given device in shared, audio-only mode and checks whether
        /// a float audio frame source is available for timestamping.
        /// </summary>
        public async Task<RecorderTaskActionResult> Refresh(string deviceId)
        {
            try
            {
                // Cleared first so that if initialization throws, deviceId stays empty and the
                // next ConfigureSettings retries Refresh.
                this.deviceId = string.Empty;
                audioReaderAvailable = true;
                if (mediaCapture != null)
                {
                    mediaCapture.Dispose();
                    mediaCapture = null;
                }
                this.mediaCapture = new MediaCapture();
                this.mediaInitializationSettings.StreamingCaptureMode = StreamingCaptureMode.Audio;
                // SharedReadOnly lets other applications keep using the microphone while this one
                // records.
                this.mediaInitializationSettings.SharingMode = MediaCaptureSharingMode.SharedReadOnly;
                this.mediaInitializationSettings.AudioDeviceId = deviceId;

                await this.mediaCapture.InitializeAsync(this.mediaInitializationSettings);

                var frameSources = mediaCapture.FrameSources.Where(x => x.Value.Info.MediaStreamType == MediaStreamType.Audio);
                if (frameSources.Count() == 0)
                {
                    audioReaderAvailable = false;
                }
                // With no audio source, FirstOrDefault returns a default pair whose Value is null,
                // so frameSource becomes null and the check below also clears the flag.
                var selectedSource = frameSources.FirstOrDefault();
                frameSource = selectedSource.Value;

                // The frame reader is used only when the source delivers Float samples; any other
                // format leaves recording intact but disables timestamping.
                if (frameSource == null || frameSource.CurrentFormat.Subtype != MediaEncodingSubtypes.Float)
                {
                    audioReaderAvailable = false;
                }
            }
            catch (Exception ex)
            {
                ServiceLocator.Instance.GetService<ILoggingService>().CaptureException(ex);
                return new RecorderTaskActionResult()
                {
                    result = false,
                    status = CurrentRecordingStatus.Refresh,
                    ex = ex,
                    recorderType = RecorderType.Microphone
                };
            }

            // Set only after initialization succeeded, so deviceId always names a working capture.
            this.deviceId = deviceId;

            return new RecorderTaskActionResult()
            {
                result = true,
                status = CurrentRecordingStatus.Refresh
            };
        }

        public string GetFilePath()
        {
            return this.completeFilePath;
        }

        public RecorderType GetRecorderType()
        {
            return RecorderType.Microphone;
        }

        /// <summary>
        /// Stores the output path and record mode, and refreshes the capture only when deviceId
        /// differs from the one it was built for.
        /// </summary>
        public async Task<RecorderTaskActionResult> ConfigureSettings(string completeFilePath, string deviceId, AudioRecordMode audioRecordMode)
        {

            try
            {
                currentRecordingStatus = CurrentRecordingStatus.ConfigureInit;
                this.completeFilePath = completeFilePath;
                // After Stop clears deviceId, this comparison is always true for a non-empty id,
                // so a new capture is created before the next PrepareToStart.
                if (this.deviceId != deviceId)
                {
                    var res = await Refresh(deviceId);
                    if (!res.result)
                    {
                        // Rethrowing sends the Refresh failure to the catch below, which reports
                        // it with status ConfigureInit.
                        throw res.ex;
                    }
                }
                // Checked after Refresh, so an empty deviceId that differs from the stored one
                // still triggers a Refresh before being rejected.
                if (string.IsNullOrEmpty(deviceId) || string.IsNullOrEmpty(completeFilePath))
                {
                    throw new Exception("Microphone deviceId or file Path empty");
                }
            }
            catch (Exception ex)
            {
                ServiceLocator.Instance.GetService<ILoggingService>().CaptureException(ex);
                return new RecorderTaskActionResult()
                {
                    result = false,
                    status = currentRecordingStatus,
                    ex = ex,
                    recorderType = RecorderType.Microphone
                };
            }

            // The mode is stored only on success; a failed configuration keeps the previous mode.
            this.audioRecordMode = audioRecordMode;
            currentRecordingStatus = CurrentRecordingStatus.ConfigureFinish;
            return new RecorderTaskActionResult()
            {
                result = true,
                status = currentRecordingStatus
            };
        }

        /// <summary>
        /// Computes the loudest positive 16-bit sample in each NAudio buffer and stores it as a
        /// fraction of short.MaxValue in volumeProperties.
        /// </summary>
        private void VolumeEvent_DataAvailable(object sender, WaveInEventArgs e)
        {
            try
            {
                float maxValue = 0;

                var max = 0;
                // NAudio's default WaveFormat is 16-bit PCM, so each sample takes two bytes;
                // interleaved channels are scanned together.
                var bytesPerSample = 2;
                for (var offset = 0; offset < e.BytesRecorded; offset += bytesPerSample)
                {
                    var value = BitConverter.ToInt16(e.Buffer, offset);
                    // max starts at zero, so a buffer of silence or only negative samples yields a
                    // level of 0.
                    max = Math.Max(max, value);
                }

                maxValue = short.MaxValue;

                if (maxValue != 0)
                {
                    // Integer max is promoted to float here; for example a peak of 16384 gives
                    // 16384 / 32767, about 0.5.
                    volumeProperties.volumeLevel = max / maxValue;
                }
            }
            catch (Exception ex)
            {
                ServiceLocator.Instance.GetService<ILoggingService>().CaptureException(ex);
            }
        }

        /// <summary>
        /// Starts a separate NAudio WaveInEvent on the configured device only to drive the volume
        /// meter; returns false when no active capture device exists or setup throws.
        /// </summary>
        public bool InitializeVolume()
        {
            try
            {
                //get a selected device with default, in order to create selected device object.
                var list = ServiceLocator.Instance.GetService<IEnnumeratorService>().GetMMDevicesNAudio(DataFlow.Capture, DeviceState.Active);
                if (list == null || list.Count < 1)
                {
                    return false;
                }

                var index = 0;
                for (var i = 0; i < list.Count; i++)
                {
                    // Ids are matched by substring in both directions because the MediaCapture id
                    // and the NAudio id can differ in form; if several match, the last one wins.
                    if (list[i].ID.Contains(this.deviceId) || this.deviceId.Contains(list[i].ID))
                    {
                        MMDeviceEnumerator enumerator = new MMDeviceEnumerator();
                        selectedDevice = enumerator.GetDevice(list[i].ID);
                        index = i;
                    }
                }

                // The position in the enumerated list is used as the WaveIn device number; with no
                // match it stays 0, the first device. A 250 ms buffer gives about four level
                // updates per second.
                volumeEvent = new WaveInEvent()
                {
                    DeviceNumber = index,
                    WaveFormat = new WaveFormat(),
                    BufferMilliseconds = 250
                };

                this.volumeEvent.DataAvailable += VolumeEvent_DataAvailable;
                this.volumeEvent.StartRecording();
            }
            catch (Exception ex)
            {
                ServiceLocator.Instance.GetService<ILoggingService>().CaptureException(ex);
                return false;
            }


            return true;
        }

        public VolumeProperties GetVolume()
        {
            return volumeProperties;
        }

        public async Task<RecorderTaskActionResult> PrepareToStart()
        {

            try
            {
                currentRecordingStatus = CurrentRecordingStatus.PrepareToStartInit;
                // Needs the MediaCapture from Refresh. Stop disposes it and sets it to null.
                // Removed first, so a repeated call does not subscribe the handlers twice.
                mediaCapture.Failed -= this.MediaCapture_Failed;
                mediaCapture.RecordLimitationExceeded -= this.MediaCapture_RecordLimitationExceeded;
                mediaCapture.ThermalStatusChanged -= this.MediaCapture_ThermalStatusChanged;
                mediaCapture.CaptureDeviceExclusiveControlStatusChanged -= this.MediaCapture_CaptureDeviceExclusiveControlStatusChanged;
                mediaCapture.Failed += this.MediaCapture_Failed;
                mediaCapture.RecordLimitationExceeded += this.MediaCapture_RecordLimitationExceeded;
                mediaCapture.ThermalStatusChanged += this.MediaCapture_ThermalStatusChanged;
                mediaCapture.CaptureDeviceExclusiveControlStatusChanged += this.MediaCapture_CaptureDeviceExclusiveControlStatusChanged;

                // The folder is created if needed because StorageFolder.GetFolderFromPathAsync
                // requires an existing path.
                var filePath = Path.GetDirectoryName(completeFilePath);
                var fileName = Path.GetFileName(completeFilePath);
                if (!Directory.Exists(filePath))
                {
                    Directory.CreateDirectory(filePath);
                }
                var tempFolder = await StorageFolder.GetFolderFromPathAsync(filePath);

                if (this.audioReaderAvailable)
                {
                    // The reader is created before recording is prepared but only started in
                    // Start; Buffered mode queues frames instead of dropping them.
                    mediaFrameReader = await mediaCapture.CreateFrameReaderAsync(frameSource);
                    mediaFrameReader.AcquisitionMode = MediaFrameReaderAcquisitionMode.Buffered;
                    mediaFrameReader.FrameArrived += MediaFrameReader_AudioFrameArrived;
                }

                // ReplaceExisting overwrites any earlier file at the same path.
                var tempfile = await tempFolder.CreateFileAsync(fileName, CreationCollisionOption.ReplaceExisting);

                var mediaEncodingProfile = MediaEncodingProfile.CreateWav(AudioEncodingQuality.High);

                if (audioRecordMode == AudioRecordMode.Mono)
                {
                    // Mono keeps the WAV profile's sample rate but forces one channel at 16 bits
                    // per sample.
                    mediaEncodingProfile.Audio = AudioEncodingProperties.CreatePcm(mediaEncodingProfile.Audio.SampleRate, 1, 16);
                }
                
                // Preparing here makes Start only trigger an already set-up recording, keeping
                // startup latency low.
                _mediaRecording = await mediaCapture.PrepareLowLagRecordToStorageFileAsync(mediaEncodingProfile, tempfile);

                fileName = null;
                tempFolder = null;
                
            }
            catch (Exception ex)
            {
                ServiceLocator.Instance.GetService<ILoggingService>().CaptureException(ex);
                return new RecorderTaskActionResult()
                {
                    result = false,
                    status = currentRecordingStatus,
                    ex = ex,
                    recorderType = RecorderType.Microphone
                };
            }
            currentRecordingStatus = CurrentRecordingStatus.PrepareToStartFinish;
            return new RecorderTaskActionResult()
            {
                result = true,
                status = currentRecordingStatus
            };

        }

        /// <summary>
        /// Handles AudioFrameArrived events of the MediaFrameReader.
        /// </summary>
        void MediaFrameReader_AudioFrameArrived(MediaFrameReader sender, MediaFrameArrivedEventArgs args)
        {
            // TryAcquireLatestFrame can return null when no frame is ready, so such events are
            // skipped.
            using (var frame = sender.TryAcquireLatestFrame())
            {
                if (frame != null)
                {
                    ProcessAudioFrame(frame.AudioMediaFrame);
                }
            }
        }

        /// <summary>
        /// Keeps only the timestamp of frames that carry audio; the samples themselves are not
        /// used, since the file is written by the low-lag recording.
        /// </summary>
        void ProcessAudioFrame(AudioMediaFrame audioMediaFrame)
        {
            using (var frame = audioMediaFrame.GetAudioFrame())
            {
                if (frame.Duration > TimeSpan.Zero)
                {
                    // Get the offset of the first sample to sync up with other streams
                    if(frame.SystemRelativeTime > TimeSpan.Zero)
                    {
                        streamOffset = frame.SystemRelativeTime.Value;
                    }
                }
               
            }
        }

        /// <summary>
        /// Starts the prepared recording, then the frame reader if one exists; PrepareToStart must
        /// have succeeded or _mediaRecording is missing.
        /// </summary>
        public async Task<RecorderTaskActionResult> Start()
        {

            try
            {
                currentRecordingStatus = CurrentRecordingStatus.StartInit;
                // Reset so a timestamp from an earlier session is never subtracted in Stop.
                streamOffset = TimeSpan.Zero;
                await this._mediaRecording.StartAsync();
                if (this.audioReaderAvailable && mediaFrameReader != null)
                {
                    // If the reader cannot start, recording continues without timestamps and
                    // streamOffset stays zero.
                    if (await mediaFrameReader.StartAsync() != MediaFrameReaderStartStatus.Success)
                    {
                        audioReaderAvailable = false;
                    }
                }
                // Set only after StartAsync succeeds, so Stop skips finishing a recording that
                // never began.
                this.isRecording = true;
            }

            catch (Exception ex)
            {
                ServiceLocator.Instance.GetService<ILoggingService>().CaptureException(ex);
                return new RecorderTaskActionResult()
                {
                    result = false,
                    status = currentRecordingStatus,
                    ex = ex,
                    recorderType = RecorderType.Microphone
                };
            }
            currentRecordingStatus = CurrentRecordingStatus.StartFinish;
            return new RecorderTaskActionResult()
            {
                result = true,
                status = currentRecordingStatus
            };
        }

        public TimeSpan GetStreamOffset()
        {
            return streamOffset;
        }

        public async Task<RecorderTaskActionResult> Stop()
        {
            try
            {
                currentRecordingStatus = CurrentRecordingStatus.StopInit;
                // StopWithResultAsync supplies the recorded length needed for the offset, and
                // FinishAsync then completes the file.
                if (isRecording && this._mediaRecording != null)
                {
                    var recordResult = await _mediaRecording.StopWithResultAsync();
                    // Until now streamOffset held the time of the most recent frame. Subtracting
                    // the recorded length moves it back toward the start. For example, a last
                    // frame at 310 s with a 10 s RecordDuration gives 300 s. With no frame it
                    // stays zero.
                    if (streamOffset > TimeSpan.Zero)
                    {
                        streamOffset = streamOffset - recordResult.RecordDuration;
                    }
                    await this._mediaRecording.FinishAsync();
                    this.isRecording = false;
                }

                // The reader is stopped and unhooked before being disposed so no frame events
                // arrive during teardown.
                if (mediaFrameReader != null)
                {
                    await mediaFrameReader.StopAsync();
                    mediaFrameReader.FrameArrived -= MediaFrameReader_AudioFrameArrived;
                    mediaFrameReader.Dispose();
                    mediaFrameReader = null;
                }

                // The device id is cleared with the capture, so the next ConfigureSettings runs
                // Refresh again before the recorder is prepared.
                if (mediaCapture != null)
                {
                    this.mediaCapture.Dispose();
                    this.mediaCapture = null;
                    this.deviceId = string.Empty;
                }


                // Stops the level sampler started by InitializeVolume, if any.
                if (volumeEvent != null)
                {

                    this.volumeEvent.StopRecording();
                    this.volumeEvent.Dispose();
                }
            }

            catch (Exception ex)
            {
                ServiceLocator.Instance.GetService<ILoggingService>().CaptureException(ex);
                return new RecorderTaskActionResult()
                {
                    result = false,
                    status = currentRecordingStatus,
                    ex = ex,
                    recorderType = RecorderType.Microphone
                };
            }
            currentRecordingStatus = CurrentRecordingStatus.StopFinish;
            return new RecorderTaskActionResult()
            {
                result = true,
                status = currentRecordingStatus
            };
        }

        /// <summary>
        /// Treats losing exclusive control of the device as a failure of the recording.
        /// </summary>
        void MediaCapture_CaptureDeviceExclusiveControlStatusChanged(MediaCapture sender, MediaCaptureDeviceExclusiveControlStatusChangedEventArgs args)
        {
            RecordEventArgs recordEventArgs = new RecordEventArgs();
            recordEventArgs.Status = CurrentRecordingStatus.Failed;
            recordEventArgs.Message = "Lost microphone control";
            ServiceLocator.Instance.GetService<ILoggingService>().LogMessage(recordEventArgs.Message, Sentry.BreadcrumbLevel.Error, "microphone");
            // RecordFailed is invoked without a null check, so it needs a subscriber whenever
            // these handlers can fire.
            RecordFailed(this, recordEventArgs);
        }

        void MediaCapture_ThermalStatusChanged(MediaCapture sender, object args)
        {
            // Only non-normal thermal states are reported; a return to Normal is ignored.
            if(sender.ThermalStatus == MediaCaptureThermalStatus.Normal)
            {
                // not overheaed... no need to continue
                return;
            }
            RecordEventArgs recordEventArgs = new RecordEventArgs();
            recordEventArgs.Status = CurrentRecordingStatus.Failed;
            recordEventArgs.Message = "Microphone overheated";
            ServiceLocator.Instance.GetService<ILoggingService>().LogMessage(recordEventArgs.Message, Sentry.BreadcrumbLevel.Error, "microphone");
            RecordFailed(this, recordEventArgs);
        }

        /// <summary>
        /// Raised by MediaCapture when the recording hits its record limit; reported as a failure
        /// like the others.
        /// </summary>
        void MediaCapture_RecordLimitationExceeded(MediaCapture sender)
        {
            RecordEventArgs recordEventArgs = new RecordEventArgs();
            recordEventArgs.Status = CurrentRecordingStatus.Failed;
            recordEventArgs.Message = "Record Limitation exceeded";
            ServiceLocator.Instance.GetService<ILoggingService>().LogMessage(recordEventArgs.Message, Sentry.BreadcrumbLevel.Error, "microphone");
            RecordFailed(this, recordEventArgs);
        }

        void MediaCapture_Failed(MediaCapture sender, MediaCaptureFailedEventArgs errorEventArgs)
        {
            RecordEventArgs recordEventArgs = new RecordEventArgs();
            recordEventArgs.Status = CurrentRecordingStatus.Failed;
            // The recorder status is appended so the message shows which step was active when
            // capture failed.
            recordEventArgs.Exception = new Exception(errorEventArgs.Message + " " + currentRecordingStatus.ToString());
            recordEventArgs.Message = recordEventArgs.Exception.Message;
            ServiceLocator.Instance.GetService<ILoggingService>().LogMessage(recordEventArgs.Message, Sentry.BreadcrumbLevel.Error, "microphone");
            RecordFailed(this, recordEventArgs);
        }


        public CurrentRecordingStatus GetCurrentRecorderState()
        {
            return currentRecordingStatus;
        }

        /// <summary>
        /// Checks only that the output file exists at the configured path, not its length or
        /// content.
        /// </summary>
        public async Task<OutputValidationResult> VerifyRecording()
        {
            try
            {
                if (!File.Exists(completeFilePath))
                {
                    return OutputValidationResult.MakeInvalid(RecorderType.Microphone, this.completeFilePath);
                }

                return await Task.FromResult(OutputValidationResult.MakeValid());
            }
            catch (Exception)
            {
                return await Task.FromResult(OutputValidationResult.MakeValid());
            }
        }
    }
}
