/*
 * Defines the camera bubble's shape choices and a struct holding whether the camera is accessible.
 */
using System.Windows.Forms;

namespace CommonHelpers.UserPreferences
{
    public enum CameraBubbleShape
    {
        Circle,
        Square,
        Rectangle,
    }

    public struct CameraBubbleProperties 
    {
        public bool isCameraAccessible;

    }
    
}
