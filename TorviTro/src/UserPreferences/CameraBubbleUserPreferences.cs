/*
 * Keeps the camera bubble's shape and size, defaulting to Circle and 200, and persists them in the
 * user settings. Construction clears all stored settings when the global reset flag is set. Load
 * replaces the defaults only when the stored size is nonzero.
 */
using CommonHelpers.UserPreferences;
using TorviTro.Properties;

namespace TorviTro.UserPreferences
{
    public class CameraBubbleUserPreferences
    {
        private CameraBubbleUserPreferencesInfo info = new CameraBubbleUserPreferencesInfo();
        public CameraBubbleUserPreferences() 
        {
            info.Shape = CameraBubbleShape.Circle;
            info.Size = 200;
            if(UserPreferencesGlobalInfo.Reset)
            {
                Properties.Settings.Default.Reset();  
            }
        }

        public void SaveCameraBubbleSettings(CameraBubbleUserPreferencesInfo info)
        {
            if(info.SaveSettings)
            {
                // Shape is saved as its integer value and cast back in Load, so the enum's member
                // order fixes what each stored number means.
                Properties.Settings.Default.CameraBubbleShape = (int)info.Shape;
                Properties.Settings.Default.CameraBubbleSize = info.Size;
                Properties.Settings.Default.Save();
            }
        }

        public CameraBubbleUserPreferencesInfo Load()
        {
            if (Properties.Settings.Default.CameraBubbleSize != 0)
            {
                info.Shape = (CameraBubbleShape)Properties.Settings.Default.CameraBubbleShape;
                info.Size = Properties.Settings.Default.CameraBubbleSize;
            }

            return info;
        }

    
    }
}
