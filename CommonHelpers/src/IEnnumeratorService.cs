/*
 * Declares lookups for capture devices, with cameras, microphones and loopback audio asynchronous
 * and screens synchronous, each returned as a dictionary keyed by string.
 */
using NAudio.CoreAudioApi;
using System.Collections.Generic;
using System.Threading.Tasks;
using CommonHelpers.Models;
namespace CommonHelpers
{
    public interface IEnnumeratorService
    {
        Task<IDictionary<string, IDCCaptureDevice>> GetCameraDevices();
        Task<IDictionary<string, IDCCaptureDevice>> GetMicrophoneDevices();
        Task<IDictionary<string, IDCCaptureDevice>> GetAudioLoopbackDevices();
        IDictionary<string, IDCCaptureDevice> GetScreenDevices();
        /// <summary>
        /// Returns NAudio's own device collection for a given flow and state instead of the
        /// dictionary form.
        /// </summary>
        MMDeviceCollection GetMMDevicesNAudio(DataFlow dataFlow, DeviceState deviceState);
    }
}
