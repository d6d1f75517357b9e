/*
 * Event data for a Zalbevan70 device becoming ready, carrying only the base fields.
 */
namespace EvteFen.Devices.Zalbevan7Devices;

using System;

public class Zalbevan70DeviceReadyEventArgs : DeviceEventArgs
{
    public Zalbevan70DeviceReadyEventArgs(Int64 timeStamp, DeviceType deviceType, String deviceId) : base(timeStamp, deviceType, deviceId)
    {
    }
}
