/*
 * Remembers a recorded screen area for one monitor in application settings. SaveMonitorInfo stores
 * the monitor as JSON, SaveScreenAreaInfo stores the area as JSON, and Load returns the area only
 * when the passed monitor matches the stored one and every area field is set; in any other case it
 * returns null. While the global reset flag is on, each new instance wipes the stored values
 * before anything is read. Errors while loading or saving the monitor are logged and swallowed,
 * but SaveScreenAreaInfo lets them reach the caller.
 */
using CommonHelpers.LoggingService;
using Qualanix.Common.Helpers;
using TorviTro.Properties;
using Newtonsoft.Json;
using System;

namespace CommonHelpers.UserPreferences
{
    public class MonitorMemoryAreaPreferences
    {
        public MonitorMemoryAreaPreferences()
        {
            // Settings.Default.Reset restores every setting to its default, not just the monitor
            // and area values, and it runs again for each instance made while the flag stays true.
            if (UserPreferencesGlobalInfo.Reset)
            {
                Settings.Default.Reset(); 
            }
        }

        public ScreenRecordingPreferencesInfo Load(MonitorInfo monitor)
        {
            try
            {
                string fetchedMonitorProperty = Settings.Default.Monitor;
                if (fetchedMonitorProperty != null)
                {
                    MonitorInfo toCompare = JsonConvert.DeserializeObject<MonitorInfo>(fetchedMonitorProperty);
                    // A different monitor, or a saved monitor with no area yet, falls through to
                    // the final return null.
                    if (monitor.IsEqualTo(toCompare) && Settings.Default.MonitorAreaMemory != null)
                    {
                        ScreenRecordingPreferencesInfo preferencesInfo = JsonConvert.DeserializeObject<ScreenRecordingPreferencesInfo>(Settings.Default.MonitorAreaMemory);
                        // An area with any null field counts as absent, so callers never get a
                        // partly filled area.
                        if (IsDataValid(preferencesInfo))
                            return preferencesInfo;
                        else
                            return null;
                    }
                }

            }
            catch (Exception e)
            {
                // Malformed JSON or a failing comparison ends here, and the caller gets null just
                // as for a missing value.
                ServiceLocator.ServiceLocator.Instance.GetService<ILoggingService>().CaptureException(e);
                return null;
            }
            return null;
        }
        private bool IsDataValid(ScreenRecordingPreferencesInfo info)
        {
            return (info.Height != null && info.Left != null && info.SelectedRectangle != null && info.SelectionEnd != null && info.SelectionStart != null && info.Top != null && info.Width != null);
        }


        public void SaveMonitorInfo(MonitorInfo monitor)
        {
            try
            {
                Settings.Default.Monitor = JsonConvert.SerializeObject(monitor);
                Settings.Default.Save();
            }
            catch (Exception e)
            {
                ServiceLocator.ServiceLocator.Instance.GetService<ILoggingService>().CaptureException(e);
            }
        }

        public void SaveScreenAreaInfo(ScreenRecordingPreferencesInfo preferencesInfo)
        {
            // This method has no try block, so serialization or save errors reach the caller.
            Settings.Default.MonitorAreaMemory = JsonConvert.SerializeObject(preferencesInfo);
            Settings.Default.Save();
        }
    }
}
