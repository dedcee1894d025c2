using System;
using System.Collections.Generic;
using Sentry;

namespace CommonHelpers.LoggingService
{
    public interface ILoggingService
    {
        /// <summary>
        /// This method is for logging normal events. These logs and then be used in debugging.
        /// </summary>
        /// <param name="message"></param>
        /// <param name="level"></param>
        /// <param name="breadcrumbTag"></param>
        /// <param name="type"></param>
        /// <param name="extraProperties"></param>
        void LogMessage(string message, BreadcrumbLevel level = BreadcrumbLevel.Info, string? breadcrumbTag = null, string? type = null, IDictionary<string, string?> extraProperties = null);
        /// <summary>
        /// This method is for logging exceptions.
        /// </summary>
        /// <param name="e"></param>
        void CaptureException(Exception e);

        /// <summary>
        /// If we want to set unique keys for report, for example if we have a bug we can add uniqueId on the
        /// scope so that we can uniquely identify bugs with that id. For example, each user can have a unique id 
        /// and we can report to the bug report to only those set of users in future, also we can let the user know 
        /// that the bug with the unique id have been fixed now. This is facilitated by the scope object and this 
        /// method uses it.
        /// </summary>
        /// <param name="key"></param>
        /// <param name="value"></param>
        void LogAsScopeTag(string key, string value);

        /// <summary>
        /// Reports whether error reporting was triggered by the user.
        /// </summary>
        bool IsUserErrorTrigger();
    }
}
