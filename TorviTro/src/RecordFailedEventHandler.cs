/*
 * Declares a delegate taking a sender and RecordEventArgs, for record-failure notifications.
 */
using CommonHelpers;
using Qualanix.Common.Helpers;

namespace TorviTro
{
    public delegate void RecordFailedEventHandler(object sender, RecordEventArgs args);

}
