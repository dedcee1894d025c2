/*
 * Lists the two output channel layouts, mono and stereo.
 */
namespace TorviTro
{
    public enum OutputChannels
    {
        Mono,
        Stereo,
    }
}
