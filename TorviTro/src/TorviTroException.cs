/*
 * Exceptions tagged with the RecorderType they concern, where getMediaTypeString gives the
 * lowercased enum name; ExceptionInfo holds a shared label string.
 */
using CommonHelpers;
using System;

namespace TorviTro
{

    public static class ExceptionInfo
    {
        public static string ExtraInfo = "Extra Info";
    }

    public class TorviTroException : Exception
    {
        protected RecorderType MediaType { get; set; }

        public string getMediaTypeString()
        {
            return this.MediaType.ToString().ToLower();
        }

        public TorviTroException(string message, RecorderType mediaType) :
      base(message)
        {
            this.MediaType = mediaType;
        }

        /// <summary>
        /// Only e.Message is kept, and the given exception is not attached as InnerException.
        /// </summary>
        public TorviTroException(Exception e, RecorderType mediaType) :
      this(e.Message, mediaType)
        {
        }
    }
}
