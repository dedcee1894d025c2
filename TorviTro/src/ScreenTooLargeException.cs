/*
 * Exception whose message embeds the requested width and height beside a fixed 3840x2160 limit.
 */
using System;

namespace TorviTro
{
  public class ScreenTooLargeException : Exception
  {
    public ScreenTooLargeException(uint width, uint height):base(
      $"The requested recording size ({width}x{height}) is too large. The max supported is 4K (3840x2160)")
    {
    }
  }
}
