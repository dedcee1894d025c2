/*
 * Lists the three recording modes: screen, video and audio.
 */
namespace TorviTro
{
    public enum RecordMode
    {
        Screen,
        Video,
        Audio,
    }
}
