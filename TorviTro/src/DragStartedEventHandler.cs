/*
 * Declares the delegate for drag-start events that carry monitor-selection arguments.
 */
using Qualanix.Common.Helpers;

namespace TorviTro
{
    public delegate void DragStartedEventHandler(object sender, MonitorSelectedEventArgs args);
}
