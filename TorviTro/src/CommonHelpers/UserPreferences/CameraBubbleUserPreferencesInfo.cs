/*
 * Plain data holder for a camera bubble's shape, size and save flag.
 */
namespace CommonHelpers.UserPreferences
{
    public class CameraBubbleUserPreferencesInfo
    {
        public CameraBubbleShape Shape { get; set; }

        public double Size { get; set; }

        public bool SaveSettings { get; set; }


    }



}
