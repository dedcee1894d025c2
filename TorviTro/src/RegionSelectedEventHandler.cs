/*
 * Declares the delegate for region-selection events, with RegionSelectedEventArgs as arguments.
 */
using Qualanix.Common.Helpers;

namespace TorviTro
{
    public delegate void RegionSelectedEventHandler(object sender,RegionSelectedEventArgs args);
}
