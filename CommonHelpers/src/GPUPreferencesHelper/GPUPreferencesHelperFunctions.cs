using Microsoft.Win32;
using System;
using System.Reflection;

namespace CommonHelpers.GPUPreferencesHelper
{
    public class GPUPreferencesHelperFunctions
    {
        /// <summary>
        /// GPUPreferencesHelperFunctions Class leverages UserGpu preferences available in the OS
        /// to enable or disable GPU encoding for video streaming etc.
        /// </summary>
        public static void DeleteGpuPreference()
        {
            try
            {
                using var key = GetGpuPreferenceRegistryKey(true);
                // The value name is the full path of the running executable; DeleteValue throws
                // ArgumentException when no such value exists, which is ignored.
                key.DeleteValue(Environment.ProcessPath);
            }
            catch (ArgumentException)
            {

            }
        }

        /// <summary>
        /// Sets the GPU Preference based on the preference passed.
        /// </summary>
        /// <param name="preference"></param>
        public static void SetGpuPreference(GpuPreference preference)
        {
            using var key = GetGpuPreferenceRegistryKey(true);
            // Stored as "GpuPreference=N" with N the integer of the enum, under the executable
            // path as value name.
            key.SetValue(Environment.ProcessPath, $"GpuPreference={(int)preference}");
        }

        /// <summary>
        /// Returns the GPU Preference Registry Key if exists else adds key
        /// </summary>
        /// <param name="forWrite"></param>
        /// <returns></returns>
        public static RegistryKey GetGpuPreferenceRegistryKey(bool forWrite = false)
        {
            // Opened read-only; writable handles are opened separately only when a subkey must be
            // created.
            using var softwareKey = Registry.CurrentUser.OpenSubKey("Software");
            Func<RegistryKey, string, string, bool, RegistryKey> openSubKey = (grandParent, parentName, keyName, write) =>
            {
                using var parentKey = grandParent.OpenSubKey(parentName);
                // Create key if doesn't exist to ensure OpenSubKey doesn't return null
                if (Array.Find(parentKey.GetSubKeyNames(), k => k == keyName) == null)
                {
                    using var writableParent = grandParent.OpenSubKey(parentName, true);
                    writableParent.CreateSubKey(keyName).Dispose();
                }

                // Reopened from the read-only parent, with write access only when requested.
                return parentKey.OpenSubKey(keyName, write);
            };
            using var microsoftKey = softwareKey.OpenSubKey("Microsoft");
            // Ensures DirectX exists first, otherwise the next call would get null from
            // OpenSubKey("DirectX").
            openSubKey(softwareKey, "Microsoft", "DirectX", false)?.Dispose();
            // HKCU\Software\Microsoft\DirectX\UserGpuPreferences
            return openSubKey(microsoftKey, "DirectX", "UserGpuPreferences", forWrite);
        }

        public static string GetGpuPreference()
        {
            try
            {
                using var key = GetGpuPreferenceRegistryKey(false);
                // Returns null when no preference is set for this executable; any exception yields
                // an empty string instead.
                return key.GetValue(Environment.ProcessPath) as string;
            }
            catch (Exception)
            {
                return String.Empty;
            }
        }
    }
}
