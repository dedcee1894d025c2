/*
 * Holds a process-wide reset flag that MonitorMemoryAreaPreferences checks, and the nullable
 * geometry of a remembered recording area, where any null field marks it as incomplete.
 */
using System.Windows;

namespace CommonHelpers.UserPreferences
{
    public class UserPreferencesGlobalInfo
    {

        public static bool  Reset { get; set; }
    }



    public class ScreenRecordingPreferencesInfo
    {

        public double? Width { get; set; }
        public double? Height { get; set; }
        public double? Left { get; set; }
        public double? Top { get; set; }
        public Point? SelectionStart { get; set; }
        public Point? SelectionEnd { get; set; }
        public Rect? SelectedRectangle { get; set; }

    }
}
