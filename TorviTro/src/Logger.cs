/*
 * Writes one formatted line per log event to the TextWriter given at construction, using the
 * injected formatter to turn each built entry into text. Each method fills the matching entry type
 * with either a fixed Action (log, warning, canceled, error) or one the caller gives. Log and
 * Cancel also pass the message to the ILoggingService from the service locator. Both Exception
 * overloads append any extra info stored in the exception's Data, and only the TorviTroException
 * overload also records a media type.
 */
using CommonHelpers.LoggingService;
using CommonHelpers.ServiceLocator;
using CommonHelpers.Models;
using System;
using System.Windows;
using System.IO;

namespace TorviTro
{
	// simple loger for non-fatal errors
	public class Logger
	{
		private IFormatter formatter;
		private TextWriter outputWriter;
		public Logger(TextWriter outputWriter, IFormatter formatter)
		{
			this.formatter = formatter;
			this.outputWriter = outputWriter;
		}

		public void LogEntry<LogEntryT>(LogEntryT entry) where LogEntryT : LogEntryBase
		{
			// LogEntryT is passed through so that the JSON formatter serializes the entry's own
			// declared type.
			outputWriter.WriteLine(formatter.format(entry));
		}

		public void Log(string message)
		{
			ServiceLocator.Instance.GetService<ILoggingService>().LogMessage(message);
			outputWriter.WriteLine(formatter.format(new LogEntry { Action = "log", Message = message }));
		}

		public void Warning(string reason, string details = null)
		{
			outputWriter.WriteLine(formatter.format(new LogEntry { Action = "warning", Message = reason, Details = details }));
		}

		public void Cancel(string message)
		{
			ServiceLocator.Instance.GetService<ILoggingService>().LogMessage(message);
			outputWriter.WriteLine(formatter.format(new LogEntry { Action= "canceled", Message= message }));
		}

		public void Error(string reason, string details = null, bool isUserError = false)
		{

			outputWriter.WriteLine(formatter.format(new ErrorLogEntry {Action="error", Name = reason, Description = details, IsUserError = isUserError }));
		}

		public void Exception(TorviTroException e, bool isUserError = false)
		{
			string extraInfo = string.Empty;

			// Extra info is appended with no separator, so message Failed with extra info X gives
			// FailedX.
			if (e.Data.Contains(ExceptionInfo.ExtraInfo))
			{
				extraInfo = e.Data[ExceptionInfo.ExtraInfo].ToString();
			}

			// Name holds the runtime type's full name, so a subclass of TorviTroException logs its
			// own name.
			outputWriter.WriteLine(formatter.format(new ErrorLogEntry { Action = "error", Name = e.GetType().FullName, Description = e.Message + extraInfo, MediaType = e.getMediaTypeString(), IsUserError = isUserError }));
		}
		/// <summary>
		/// Overload resolution picks this version for any exception not statically typed as
		/// TorviTroException, and MediaType stays null.
		/// </summary>
		public void Exception(Exception e, bool isUserError = false)
		{
			string extraInfo = string.Empty;

			if (e.Data.Contains(ExceptionInfo.ExtraInfo))
			{
				extraInfo = e.Data[ExceptionInfo.ExtraInfo].ToString();
			}

			outputWriter.WriteLine(formatter.format(new ErrorLogEntry { Action = "error", Name = e.GetType().FullName, Description = e.Message + extraInfo, IsUserError = isUserError }));
		}

		/// <summary>
		/// The caller chooses the action name. With the JSON formatter, a null message or null
		/// offsets are left out of the output.
		/// </summary>
		public void Action ( string action , string message=null , StreamOffsetProperties properties =null)
		{
			outputWriter.WriteLine(formatter.format(new LogEntry { Action = action, Message = message, StreamOffsets = properties }));
		}
	}
}
