/*
 * Enumerates cameras, microphones, audio render endpoints and monitors through Windows device
 * APIs, and returns each set as a dictionary of CaptureDevice entries keyed by device Id, or by
 * device name for monitors. Each method builds its own dictionary and queries the system afresh on
 * every call, so no state is shared between calls. Most failures are caught and logged through the
 * logging service found by the service locator, and the caller gets back whatever was collected,
 * often an empty dictionary. Microphone enumeration combines the Windows capture device list with
 * NAudio endpoints from GetMMDevicesNAudio to read channel counts from each endpoint's mix format.
 */
using CommonHelpers.LoggingService;
using CommonHelpers.Models;
using CommonHelpers.ServiceLocator;
using Windows.Devices.Enumeration;
using Windows.Foundation.Metadata;
using Windows.Foundation;
using Qualanix.Common.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.Media.Devices;
using NAudio.CoreAudioApi;

namespace CommonHelpers
{
    /// <summary>
    /// Provides the set of capture devices available on the system.
    /// </summary>
    public class DeviceEnnummeratorService : IEnnumeratorService
    {
        /// <summary>
        /// Provides the list of webcam devices.
        /// </summary>
        /// <returns>Dictionary of device Id as key and webcam properties as value.</returns>
        public async Task<IDictionary<string, IDCCaptureDevice>> GetCameraDevices()
        {
            // Created before the try so that an early exit or a caught exception still returns
            // this dictionary, which is either empty or holds the entries added before the
            // failure.
            IDictionary<string, IDCCaptureDevice> devices = new Dictionary<string, IDCCaptureDevice>();
            ServiceLocator.ServiceLocator.Instance.GetService<ILoggingService>().LogMessage("Call GetVideoCaptureDevices");
            try
            {
                // When the camera is not accessible, no enumeration happens and the caller
                // receives an empty dictionary.
                if (!await ServiceLocator.ServiceLocator.Instance.GetService<ICameraRecordingInterface>().IsCameraAccessible())
                {
                    return devices;
                }
                DeviceInformationCollection deviceInformationCollection = await DeviceInformation.FindAllAsync(DeviceClass.VideoCapture);
                foreach (DeviceInformation device in deviceInformationCollection)
                {
                    // Devices with an empty Id or Name are left out but are still logged below; a
                    // repeated Id would make Add throw, and the catch then returns only the
                    // entries added before it.
                    if (!string.IsNullOrEmpty(device.Id) && !string.IsNullOrEmpty(device.Name))
                    {
                        // Cameras are never flagged as default here.
                        devices.Add(device.Id, new CaptureDevice() { Id = device.Id, Name = device.Name, IsDefault = false });
                    }
                    ServiceLocator.ServiceLocator.Instance.GetService<ILoggingService>().LogMessage(" GetVideoCaptureDevices device " + device.Name);
                }
            }
            catch(Exception ex)
            {
                // The exception is logged and not rethrown.
                ServiceLocator.ServiceLocator.Instance.GetService<ILoggingService>().CaptureException(ex);
            }
            ServiceLocator.ServiceLocator.Instance.GetService<ILoggingService>().LogMessage("Exit GetVideoCaptureDevices");
            return devices;
        }

        /// <summary>
        /// Provides the list of microphone devices.
        /// </summary>
        /// <returns>Dictionary of device Id as key and microphone properties as value.</returns>
        public async Task<IDictionary<string, IDCCaptureDevice>> GetMicrophoneDevices()
        {
            ServiceLocator.ServiceLocator.Instance.GetService<ILoggingService>().LogMessage("Getting AudioCaptureDevices ");
            string defaultId = string.Empty;
            try
            {
                // If this throws, defaultId stays empty and the fallback below picks a default
                // from the enumerated devices instead.
                defaultId = MediaDevice.GetDefaultAudioCaptureId(AudioDeviceRole.Default);
                ServiceLocator.ServiceLocator.Instance.GetService<ILoggingService>().LogMessage("Default AudioCaptureDevice set as " + defaultId);
            }
            catch (Exception ex)
            {
                ServiceLocator.ServiceLocator.Instance.GetService<ILoggingService>().LogMessage("Audio Capture devices not found from GetDefaultAudioCaptureId. Trying backup " + ex.Message + ex.InnerException?.Message);
            }
            IDictionary <string, IDCCaptureDevice> audioInputDevices = new Dictionary<string, IDCCaptureDevice>();
            DeviceInformationCollection deviceInformationCollection = null;
            try
            {
                deviceInformationCollection = await DeviceInformation.FindAllAsync(DeviceClass.AudioCapture);
            }
            catch (Exception ex)
            {
                ServiceLocator.ServiceLocator.Instance.GetService<ILoggingService>().CaptureException(ex);

                return audioInputDevices;
            }
            // A null or empty device collection yields an empty dictionary.
            if (deviceInformationCollection == null || !deviceInformationCollection.Any())
            {
                ServiceLocator.ServiceLocator.Instance.GetService<ILoggingService>().LogMessage("No Audio devices available");
                return audioInputDevices;
            }
            else
            {
                // Fallback when the system default could not be read: use the first device
                // reporting IsDefault; if none does, defaultId stays empty and the loop below
                // promotes the first device.
                if (defaultId == string.Empty)
                {
                    DeviceInformation defaultDevice = deviceInformationCollection.FirstOrDefault(x => x.IsDefault == true);
                    defaultId = defaultDevice?.Id ?? string.Empty;
                }
                // Only active capture endpoints are returned; a null result (enumeration failed)
                // or an empty one sends control to the single-channel branch below.
                MMDeviceCollection devices = GetMMDevicesNAudio(DataFlow.Capture, DeviceState.Active);
                if (devices != null && devices.Count > 0)
                {
                    foreach (DeviceInformation device in deviceInformationCollection)
                    {
                        // With devices A then B and no default found so far, A is set here and
                        // becomes the only device with IsDefault true.
                        if (defaultId == string.Empty)
                        {
                            defaultId = device.Id;
                        }
                        foreach (MMDevice mmDevice in devices)
                        {
                            // Ids are matched by containment in either direction rather than by
                            // equality; a Windows device with no matching NAudio endpoint is left
                            // out of the result but is still logged below.
                            if (mmDevice.ID.Contains(device.Id) || device.Id.Contains(mmDevice.ID))
                            {
                                // The using declaration disposes the audio client at the end of
                                // this block, after the channel count has been read from its mix
                                // format.
                                using var audioClient = mmDevice.AudioClient;
                                var tempDevice = new CaptureDevice()
                                {
                                    Id = device.Id,
                                    Name = device.Name,
                                    IsDefault = device.Id == defaultId,
                                    NumChannels = audioClient.MixFormat.Channels,
                                    ChannelNames = new List<string>()
                                };
                                ServiceLocator.ServiceLocator.Instance.GetService<ILoggingService>().LogMessage("Number of channels: " + tempDevice.NumChannels);
                                // Channel names are 1-based: a mix format with 2 channels gives
                                // "Channel 1" and "Channel 2".
                                for (int channel = 0; channel < tempDevice.NumChannels; channel++)
                                {
                                    tempDevice.ChannelNames.Add("Channel " + (channel + 1));
                                }
                                audioInputDevices.Add(device.Id, tempDevice);
                            }
                        }
                        ServiceLocator.ServiceLocator.Instance.GetService<ILoggingService>().LogMessage("Audio Device found " + device.Id + " " + device.Name);
                    }

                }
                else
                {
                    // Default to internal microphone
                    foreach (DeviceInformation device in deviceInformationCollection)
                    {
                        // Same first-device fallback as in the NAudio branch.
                        if(defaultId == string.Empty)
                        {
                            defaultId = device.Id;
                        }
                        // Without NAudio endpoints every enumerated device is included and assumed
                        // to be mono.
                        CaptureDevice tempDevice = new CaptureDevice()
                        {
                            Id = device.Id, 
                            Name = device.Name, 
                            IsDefault = device.Id == defaultId, 
                            NumChannels = 1,
                            ChannelNames = new List<string>()
                        };
                        ServiceLocator.ServiceLocator.Instance.GetService<ILoggingService>().LogMessage("Number of channels default to " + tempDevice.NumChannels);
                        for (int i = 0; i < tempDevice.NumChannels; i++)
                        {
                            tempDevice.ChannelNames.Add("Channel " + (i + 1));
                        }
                        audioInputDevices.Add(device.Id, tempDevice);
                    }
                }
            }

            return audioInputDevices;
        }

        /// <summary>
        /// Provides the list of audio render devices usable for loopback capture.
        /// </summary>
        /// <returns>Dictionary of device Id as key and speaker properties as value.</returns>
        public async Task<IDictionary<string, IDCCaptureDevice>> GetAudioLoopbackDevices()
        {
            Dictionary<string, IDCCaptureDevice> speakerDevices = new Dictionary<string, IDCCaptureDevice>();
            try
            {
                // If reading the default render Id throws, the catch below returns an empty
                // dictionary before any device is enumerated.
                string defaultRenderId = MediaDevice.GetDefaultAudioRenderId(AudioDeviceRole.Default);
                ServiceLocator.ServiceLocator.Instance.GetService<ILoggingService>().LogMessage("DefaultAudioRenderId is set as " + defaultRenderId);
                // Every render device is listed without filtering; IsDefault marks the one whose
                // Id equals the system default render Id.
                DeviceInformationCollection deviceInfoCollectionLoopback = await DeviceInformation.FindAllAsync(DeviceClass.AudioRender);
                foreach (DeviceInformation device in deviceInfoCollectionLoopback)
                {
                    speakerDevices.Add(device.Id, new CaptureDevice()
                    {
                        Id = device.Id,
                        Name = device.Name,
                        IsDefault = device.Id == defaultRenderId
                    });
                    ServiceLocator.ServiceLocator.Instance.GetService<ILoggingService>().LogMessage("Audio Loopback Device found " + device.Id + " " + device.Name);

                }
            }
            catch(Exception ex)
            {
                ServiceLocator.ServiceLocator.Instance.GetService<ILoggingService>().CaptureException(ex);
            }
            return speakerDevices;
        }


        /// <summary>
        /// Provides the list of screens connected to the host device.
        /// </summary>
        /// <returns>Dictionary of device name as key and screen properties as value.</returns>
        public IDictionary<string, IDCCaptureDevice> GetScreenDevices()
        {
            Dictionary<string, IDCCaptureDevice> screens = new Dictionary<string, IDCCaptureDevice>();
            try
            {
                // Using ApiInformation.IsApiContractPresent to determine if the current device supports Multiple Monitors.
                bool isMultiMonitorSupported = ApiInformation.IsApiContractPresent(typeof(Windows.Foundation.UniversalApiContract).FullName, 8);
                // Without version 8 of the contract, the monitor list is empty and so is the
                // result.
                IEnumerable<MonitorInfo> monitors = isMultiMonitorSupported ? MonitorEnumerationHelper.GetMonitors() : Enumerable.Empty<MonitorInfo>();
                foreach (var item in monitors)
                {
                    // The monitor's device name serves as both key and display name, and the
                    // primary monitor is flagged as default; a repeated name would make Add throw,
                    // and the catch keeps the screens added before it.
                    screens.Add(item.DeviceName, new CaptureDevice() { Id = item.DeviceName, Name = item.DeviceName, IsDefault = item.IsPrimary });
                }
            }
            catch(Exception ex)
            {
                ServiceLocator.ServiceLocator.Instance.GetService<ILoggingService>().CaptureException(ex);

            }
            return screens;
        }

        /// <summary>
        /// Returns NAudio's endpoints for the given flow and state, or null when enumeration
        /// throws, so callers must check for null. The enumerator is disposed once enumeration
        /// finishes, and GetMicrophoneDevices goes on to use the returned collection after that.
        /// </summary>
        public MMDeviceCollection GetMMDevicesNAudio(DataFlow dataFlow, DeviceState deviceState)
        {
            MMDeviceCollection devicesCollection;

            try
            {
                using (var enumerator = new MMDeviceEnumerator())
                {
                    devicesCollection = enumerator.EnumerateAudioEndPoints(dataFlow, deviceState);
                }
            }
            catch (Exception ex)
            {
                ServiceLocator.ServiceLocator.Instance.GetService<ILoggingService>().LogMessage("GetMMDevicesNAudio failed " + ex.Message + " " + ex.InnerException?.Message);

                return null;
            }

            return devicesCollection;
        }

    }

}
