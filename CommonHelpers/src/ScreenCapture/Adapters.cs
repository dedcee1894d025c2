namespace Qualanix.Common.Helpers
{
    /// <summary>
    /// Conversions between configuration text and values, and between WinRT and WPF rectangles.
    /// </summary>
    public static class Adapters
    {
        /// <summary>
        /// Null stays null, so a missing setting keeps its default.
        /// </summary>
        public static bool? ToBool(string value)
        {
            return value == null ? (bool?)null : System.Convert.ToBoolean(value);
        }

        /// <summary>
        /// Null gives 0.
        /// </summary>
        public static uint ToUInt32(string value)
        {
            return System.Convert.ToUInt32(value);
        }

        public static System.Windows.Rect ToRect(Windows.Foundation.Rect rect)
        {
            return new System.Windows.Rect(rect.X, rect.Y, rect.Width, rect.Height);
        }

        public static Windows.Foundation.Rect ToRect(System.Windows.Rect rect)
        {
            return new Windows.Foundation.Rect(rect.X, rect.Y, rect.Width, rect.Height);
        }

        /// <summary>
        /// All four values times the factor.
        /// </summary>
        public static System.Windows.Rect Scale(this System.Windows.Rect rect, double factor)
        {
            return new System.Windows.Rect(rect.X * factor, rect.Y * factor, rect.Width * factor, rect.Height * factor);
        }
    }
}
