/*
 * Keeps one process-wide registry that maps each service interface to a single shared
 * implementation. The static instance builds all seven services at once when the class is first
 * used. GetService returns the object stored under typeof(T).
 */
using System;
using System.Collections.Generic;
using CommonHelpers.AudioService;
using CommonHelpers.CameraService;
using CommonHelpers.LoggingService;
using CommonHelpers.SystemInfoService;

namespace CommonHelpers.ServiceLocator
{
    public class ServiceLocator
    {
        #region Ctor

        IDictionary<Type, object> services;

        /// <summary>
        /// Created by the static initializer, so a failure in the constructor reaches callers as a
        /// TypeInitializationException on first access to Instance.
        /// </summary>
        private static ServiceLocator instance = new ServiceLocator();

        /// <summary>
        /// Services are built one after another, and any exception stops the whole registry,
        /// rethrown with the inner message only. Dictionary.Add throws if the same type is
        /// registered twice.
        /// </summary>
        private ServiceLocator()
        {
            try
            {
                services = new Dictionary<Type, object>();

                services.Add(typeof(ILoggingService), new LoggingService.LoggingService());

                services.Add(typeof(ISystemInfoService), new SystemInfoService.SystemInfoService());

                services.Add(typeof(ICameraRecordingInterface), new MSFTCameraRecording());

                services.Add(typeof(IMicrophoneRecordingInterface), new MSFTMicrophoneRecording());

                services.Add(typeof(IScreenRecordingService), new ScreenRecordService());

                services.Add(typeof(IEnnumeratorService), new DeviceEnnummeratorService());

                services.Add(typeof(ILoopbackAudioRecordingInterface), new NAudioLoopback());
            }
            catch (Exception error)
            {
                throw new Exception("Service Loading Failed " + error.Message);
            }
        }

        #endregion

        #region Public Properties

        public static ServiceLocator Instance
        {
            get { return instance; }
        }

        /// <summary>
        /// Callers must request the exact interface type used as the key. An unregistered type
        /// raises ApplicationException instead of KeyNotFoundException.
        /// </summary>
        public T GetService<T>()
        {
            try
            {
                return (T)services[typeof(T)];
            }
            catch (KeyNotFoundException)
            {
                throw new ApplicationException("The requested service is not registered");
            }
        }

        #endregion
    }
}
