/*
 * Lists GPU preference choices as integer values from -1 to 2.
 */
namespace CommonHelpers.GPUPreferencesHelper
{
    public enum GpuPreference
    {
        Remove = -1,
        Unspecified = 0,
        PowerSave = 1,
        MaxPerformance = 2
    }
}
