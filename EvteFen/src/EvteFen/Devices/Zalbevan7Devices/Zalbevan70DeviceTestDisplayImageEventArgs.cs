/*
 * Event data for a Zalbevan70 display-image test request, adding a count and a delay to the base
 * fields; both are set once in the constructor and only read afterwards.
 */
namespace EvteFen.Devices.Zalbevan7Devices;

using System;

public class Zalbevan70DeviceTestDisplayImageEventArgs : DeviceEventArgs
{
    private readonly Int32 _count;
    private readonly Int32 _delay;

    public Int32 Count => this._count;
    public Int32 Delay => this._delay;

    public Zalbevan70DeviceTestDisplayImageEventArgs(Int64 timeStamp, DeviceType deviceType, String deviceId,
                                                      Int32 count, Int32 delay) : base(timeStamp, deviceType, deviceId)
    {
        this._count = count;
        this._delay = delay;
    }
}
