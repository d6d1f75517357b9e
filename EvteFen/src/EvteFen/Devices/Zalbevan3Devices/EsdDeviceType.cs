/*
 * Internal names for device type codes, whose non-contiguous integer values are assigned
 * explicitly rather than counted.
 */
#nullable enable

namespace EvteFen.Devices.Zalbevan3Devices
{
    // Known device types
    internal enum EsdDeviceType
    {
        Original = 96,
        Mini = 99,
        Xl = 108,
        OriginalRev2 = 109,
        Mk2 = 128,
        MiniRev2 = 144
    }
}
