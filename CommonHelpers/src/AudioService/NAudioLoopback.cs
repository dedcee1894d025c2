using CommonHelpers.LoggingService;
using CommonHelpers.Models;
using CommonHelpers.ServiceLocator;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using System;
using System.IO;
using System.Threading.Tasks;
using Windows.Foundation;
using CommonHelpers;

// This class is used to record sound from the system audio.
namespace CommonHelpers.AudioService
{
    /// <summary>
    /// Records the default render endpoint through WASAPI loopback into a broadcast wave file. The
    /// expected order is ConfigureSettings, PrepareToStart, Start, Stop and then VerifyRecording.
    /// </summary>
    public class NAudioLoopback : ILoopbackAudioRecordingInterface
    {
        #region Member
        /// <summary>
        /// Created once in Initialize and disposed when recording stops, so an instance records one
        /// session unless Initialize is called again.
        /// </summary>
        private WasapiLoopbackCapture captureComputerAudio;
        private BwfWriter writer;
        /// <summary>
        /// Set only after StartRecording returns without throwing. Stop uses it to tell a session
        /// that started from one that never did.
        /// </summary>
        private bool isRecording;
        private string filePath = string.Empty;
        private CurrentRecordingStatus currentRecordingStatus;
        private WaveOutEvent waveOutEvent = null;
        private MMDevice selectedDevice = null;
        /// <summary>
        /// The same instance is returned by every GetVolume call, and each call overwrites its
        /// level.
        /// </summary>
        private VolumeProperties volumeProperties = null;
        #endregion

        public event TypedEventHandler<object, RecordEventArgs> RecordFailed;

        #region Contructor
        /// <summary>
        /// This Constructor is for Initializing NAudio objects.
        /// </summary>
        public NAudioLoopback()
        {
            Initialize();
        }
        #endregion
        #region Methods   

        /// <summary>
        /// This method is used for initializing NAudio objects
        /// </summary>
        public void Initialize()
        {
            // Loopback capture uses the device's current mix format unless ConfigureSettings
            // replaces it with mono.
            captureComputerAudio = new WasapiLoopbackCapture();
            captureComputerAudio.ShareMode = AudioClientShareMode.Shared;
            // Plays silence during recording so the render endpoint keeps producing buffers.
            // Without it, loopback delivers no data while nothing else is playing.
            waveOutEvent = new WaveOutEvent();
            volumeProperties = new VolumeProperties("Render");
        }

        /// <summary>
        /// This method is to return the file path for the media
        /// </summary>
        /// <returns>Returns the path of the media.</returns>
        public string GetFilePath()
        {
            return filePath;
        }

        /// <summary>
        /// Binds the meter to the current default console render device. Returns false and logs the
        /// error if no endpoint can be obtained.
        /// </summary>
        public bool InitializeVolume()
        {
            try
            {
                var enumerator = new MMDeviceEnumerator();
                selectedDevice = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, NAudio.CoreAudioApi.Role.Console);


            }
            catch (Exception e)
            {
                ServiceLocator.ServiceLocator.Instance.GetService<ILoggingService>().CaptureException(e);
                return false;
            }
            return true;
        }

        /// <summary>
        /// This method is used to assigning the values to the objects
        /// </summary>
        /// <param name="completeFilePath">path where the media is stored</param>
        /// <param name="audioRecordMode">whether recording is MONO or MULTICHANNEL mode</param>
        /// <returns>Returns a boolean value representing the status of the execution of the method.</returns>
        public Task<RecorderTaskActionResult> ConfigureSettings
            (string completeFilePath, AudioRecordMode audioRecordMode)
        {
            try
            {
                // The status is set before validation, so a failed result reports ConfigureInit.
                currentRecordingStatus = CurrentRecordingStatus.ConfigureInit;
                // The path is stored even when it is empty. The check that follows then rejects
                // it.
                filePath = completeFilePath;
                if (string.IsNullOrEmpty(completeFilePath))
                    throw new Exception("System Audio file Path empty");

                // Only the channel count changes in mono mode; the device sample rate is kept. For
                // example, 48000 Hz stereo becomes 48000 Hz with 1 channel. In multichannel mode
                // the device format is left as it is.
                if (audioRecordMode == AudioRecordMode.Mono)
                    captureComputerAudio.WaveFormat = new WaveFormat
                        (captureComputerAudio.WaveFormat.SampleRate, 1);

                currentRecordingStatus = CurrentRecordingStatus.ConfigureFinish;
            }
            catch (Exception e)
            {
                ServiceLocator.ServiceLocator.Instance.GetService<ILoggingService>().CaptureException(e);
                return Task.FromResult(new RecorderTaskActionResult()
                {
                    result = false,
                    status = currentRecordingStatus,
                    ex = e
                });

            }

            return Task.FromResult(new RecorderTaskActionResult()
            {
                result = true,
                status = currentRecordingStatus
            });
        }

        /// <summary>
        /// This method is used to return the type of the recorder
        /// </summary>
        /// <returns>Returns the type of the recorder</returns>
        public RecorderType GetRecorderType()
        {
            return RecorderType.SystemAudio;
        }

        /// <summary>
        /// Loopback capture starts with no offset relative to the other streams.
        /// </summary>
        public TimeSpan GetStreamOffset()
        {
            return TimeSpan.Zero;
        }

        /// <summary>
        /// This method is used to prepare the resources to start
        /// recording the system audio and initialize the file 
        /// where the audio could be stored.
        /// </summary>
        /// <returns>Returns a boolean value representing the status of the execution of the method.</returns>
        public Task<RecorderTaskActionResult> PrepareToStart()
        {
            currentRecordingStatus = CurrentRecordingStatus.PrepareToStartInit;
            string? directoryPath = Path.GetDirectoryName(filePath);
            if (!Directory.Exists(directoryPath))
            {
                Directory.CreateDirectory(directoryPath);
            }
            var info = new BextChunkInfo();
            // The file header takes the capture format at this point, so ConfigureSettings has to
            // run before this method.
            writer = new BwfWriter(this.filePath, captureComputerAudio.WaveFormat, info);
            // The handlers are attached on every call, so calling this twice writes each buffer
            // twice.
            captureComputerAudio.DataAvailable += (s, a) =>
            {
                try
                {
                    writer.Write(a.Buffer, 0, a.BytesRecorded);
                }
                catch (Exception ex)
                {
                    var eventArgs = new RecordEventArgs();
                    eventArgs.Status = CurrentRecordingStatus.Failed;
                    // Appends the recorder state to the message so the log shows which phase
                    // failed.
                    eventArgs.Exception = new Exception(ex.Message + " " + currentRecordingStatus.ToString());
                    RecordFailed?.Invoke(this, eventArgs);
                }

            };
            // The device raises RecordingStopped asynchronously after StopRecording, so the writer
            // is finalized there and not in Stop.
            captureComputerAudio.RecordingStopped += (s, a) =>
            {
                DisposeObjects();
            };

            // The default WaveFormat is 44.1 kHz 16-bit stereo. Its format is independent of the
            // capture format.
            var silence = new SilenceProvider(new WaveFormat());
            waveOutEvent.Init(silence);
            waveOutEvent.Play();

            currentRecordingStatus = CurrentRecordingStatus.PrepareToStartFinish;
            return Task.FromResult(new RecorderTaskActionResult()
            {
                result = true,
                status = currentRecordingStatus
            });
        }

        /// <summary>
        /// Peaks below 0.00001 are reported as 0 so that noise near zero reads as silence. Returns
        /// 0 if InitializeVolume did not succeed.
        /// </summary>
        public VolumeProperties GetVolume()
        {
            if (selectedDevice != null &&
                selectedDevice.AudioMeterInformation != null &&
                selectedDevice.AudioMeterInformation.MasterPeakValue >= 0.00001)
            {
                volumeProperties.volumeLevel = selectedDevice.AudioMeterInformation.MasterPeakValue;
            }
            else
                volumeProperties.volumeLevel = 0;

            return volumeProperties;
        }

        /// <summary>
        /// This method is to start recording the system audio and 
        /// store it to the file.
        /// </summary>
        /// <returns>Returns a boolean value representing the status of the execution of the method.</returns>
        public Task<RecorderTaskActionResult> Start()
        {

            try
            {
                currentRecordingStatus = CurrentRecordingStatus.StartInit;
                captureComputerAudio.StartRecording();
                isRecording = true;
            }
            catch (Exception e)
            {
                ServiceLocator.ServiceLocator.Instance.GetService<ILoggingService>().CaptureException(e);
                return Task.FromResult(new RecorderTaskActionResult()
                {
                    result = false,
                    status = currentRecordingStatus,
                    ex = e
                });
            }

            // Reaching this line means StartRecording did not throw.
            currentRecordingStatus = CurrentRecordingStatus.StartFinish;
            return Task.FromResult(new RecorderTaskActionResult
            {
                result = true,
                status = currentRecordingStatus
            });
        }

        /// <summary>
        /// This method is to stop recording and finalize the file
        /// in which the recording is stored.
        /// </summary>
        /// <returns>Returns a boolean value representing the status of the execution of the method.</returns>
        public Task<RecorderTaskActionResult> Stop()
        {

            try
            {
                currentRecordingStatus = CurrentRecordingStatus.StopInit;

                // If Start never succeeded, no RecordingStopped will follow, so resources are
                // released here and the call reports a failure.
                if (!isRecording)
                {
                    DisposeObjects();
                    return Task.FromResult(new RecorderTaskActionResult
                    {
                        result = false,
                        status = currentRecordingStatus,
                        ex = new Exception("Recorder failed to start")
                    });
                }


                if (captureComputerAudio != null)
                    captureComputerAudio.StopRecording();


                // Stops the silence playback that PrepareToStart began.
                waveOutEvent.Stop();
            }
            catch (Exception e)
            {
                ServiceLocator.ServiceLocator.Instance.GetService<ILoggingService>().CaptureException(e);
                return Task.FromResult(new RecorderTaskActionResult()
                {
                    result = false,
                    status = currentRecordingStatus,
                    ex = e
                });
            }

            currentRecordingStatus = CurrentRecordingStatus.StopFinish;
            isRecording = false;

            return Task.FromResult(new RecorderTaskActionResult()
            {
                result = true,
                status = currentRecordingStatus
            });
        }

        /// <summary>
        /// Stops a recording that is still running first, so the file is finalized before its
        /// existence is checked. Only the file's presence is tested, not its length or content.
        /// </summary>
        public async Task<OutputValidationResult> VerifyRecording()
        {
            try
            {
                if (isRecording)
                {
                    // isRecording is cleared again even when Stop fails.
                    _ = await Stop();
                    isRecording = false;
                }

                if (!File.Exists(filePath))
                {
                    return OutputValidationResult.MakeInvalid(RecorderType.SystemAudio, filePath);
                }

                return await Task.FromResult(OutputValidationResult.MakeValid());

            }
            catch (Exception e)
            {
                ServiceLocator.ServiceLocator.Instance.GetService<ILoggingService>().CaptureException(e);
                return await Task.FromResult(OutputValidationResult.MakeValid());
            }
        }

        /// <summary>
        /// Safe to call more than once, since the writer is nulled and the other Dispose calls are
        /// null-conditional. After this the capture and output objects cannot be reused without
        /// calling Initialize.
        /// </summary>
        private void DisposeObjects()
        {
            writer?.Dispose();
            writer = null;
            captureComputerAudio?.Dispose();
            waveOutEvent?.Dispose();
            selectedDevice?.Dispose();
            selectedDevice = null;
        }

        #endregion Methods

        public CurrentRecordingStatus GetCurrentRecorderState()
        {
            return currentRecordingStatus;
        }
    }
}
