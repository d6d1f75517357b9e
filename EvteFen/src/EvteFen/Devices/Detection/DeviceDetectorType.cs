/*
 * Bit flags naming the kinds of device detector, combinable with OR; All, Int32.MaxValue, covers
 * every defined bit.
 */
using System;

namespace EvteFen.Devices.Detection
{
    [Flags]
    public enum DeviceDetectorType
    {
        None = 0,
        Midi = 1,
        NetworkAdapter = 2,
        Bluetooth = 4,
        FileSystem = 8,
        Serial = 16,
        Remote = 32,
        Hid = 64,
        Usb = 128,
        All = Int32.MaxValue
    }
}
