using System;

namespace EvteFen.Devices
{
    [Flags]
    public enum DeviceDiscoveryMediaType
    {
        None = 0,
        Midi = 1,
        NetworkAdapter = 2,
        Bluetooth = 4,
        FileSystem = 8,
        Serial = 16,
        Remote = 32,
        Hid = 64,
        /// <summary>
        /// Every bit except the sign bit is set, so All contains each flag.
        /// </summary>
        All = Int32.MaxValue
    }
}
