/*
 * Decides whether an error text counts as a user-side error by matching it against a fixed list of
 * substrings. It also copies recent Windows Application error events into Sentry breadcrumbs.
 * Logging code runs IsUserInducedError on exception and message text to decide whether to report.
 * It calls GetEventViewerLogs just before sending a report, so recent system errors travel with
 * that report.
 */
using Sentry;
using System;
using System.Diagnostics;
using System.Linq;

namespace CommonHelpers.ErrorCode
{
    public class ErrorCodeStrings
    {
        /// <summary>
        /// Each entry is matched as a case-sensitive substring anywhere in the text, so the order
        /// of entries never changes the result.
        /// </summary>
        private static readonly string[] knownUserErrors = new []
        {
            "0x88890004",
            "0x8889000F",
            "0x80040154",
            "0x80070005",
            "0x80070057",
            "0x88890008",
            "0x8007001f",
            "0x80070490",
            "0x80040154",
            "0x80004003",
            "0x80070491",
            "0x800705AF",
            "No loopback devices detected",
            "Out of memory",
            "not enough space on the disk",
            "OutOfMemory",
            "Insufficient memory",
            "0x80070008",
            "Camera not accessible",
            "The video recording device is no longer present",
            "Record Limitation exceeded",
            "0x887A0005",
            "0x88980406",
            "0x800700aa",
            "0x80070070",
            "0xC00D4A3E",
            "0x8007000E",
            "0xC00D6D60",
            "target of an invocation",
            "0x887A0004",
            "0xC00D5212",
            "no samples were processed by the sink",
            "No sample processed",
            "access is denied",
            "System.UnauthorizedAccessException",
            "Unauthorized",
            "0xC00D3704"
        };

        /// <summary>
        /// Adds at most n error-type entries as breadcrumbs, newest first; warning and information
        /// entries are skipped and do not count toward n. With 5000 entries and n = 10, k starts at
        /// 4999, cannot go below 4000, and stops as soon as ten errors are found. A failure such as
        /// an unreadable log becomes one breadcrumb instead of an exception.
        /// </summary>
        public static void GetEventViewerLogs(int n)
        {
            try
            {
                using EventLog eventLog = new EventLog();
                eventLog.Log = "Application";
                eventLog.Source = "Application Error";
                // An empty log returns here, before lastEntryIndex could become -1.
                if (eventLog.Entries == null || eventLog.Entries.Count < 1) return;
                int lastEntryIndex = eventLog.Entries.Count - 1;
                // Scans at most the newest 1000 entries; for 50 entries it checks indices 49 down
                // to 0.
                int lastCheckpoint = Math.Max(lastEntryIndex - 1000, -1);
                for (int i = 0, k = lastEntryIndex; k > lastCheckpoint && i < n; k--)
                {
                    EventLogEntry eventLogEntry = eventLog.Entries[k];
                    if (eventLogEntry.EntryType == EventLogEntryType.Error)
                    {
                        SentrySdk.AddBreadcrumb(eventLogEntry?.Message, "win-event-logs", "event-logs");
                        i++;
                    }
                }
            }
            catch (Exception e)
            {
                SentrySdk.AddBreadcrumb(
                    "Failed to get event logs " + e.Message + " " + e.InnerException?.Message,
                    "win-event-logs",
                    "event-logs"
                    );
            }
        }

        /// <summary>
        /// Null or empty text is never a user error. Because &amp;&amp; binds tighter than ||, the
        /// last test needs both words: "Transcode step returned E_FAIL" matches even though neither
        /// word is in the list.
        /// </summary>
        public static bool IsUserInducedError(string errorCode)
        {
            if (string.IsNullOrEmpty(errorCode))
            {
                return false;
            }
            return knownUserErrors.Any((err) => errorCode.Contains(err)) ||
                   errorCode.Contains("Transcode") && errorCode.Contains("E_FAIL");
        }
    }
}
