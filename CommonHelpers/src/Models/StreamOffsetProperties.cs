/*
 * Holds one numeric offset for each of four recorded sources; each starts at zero.
 */
namespace CommonHelpers.Models
{
    public class StreamOffsetProperties
    {
        public double systemAudio { get; set; }

        public double microphone { get; set; }

        public double camera { get; set; }

        public double screen { get; set; }
    }
}
