/*
 * Event data for a Zalbevan70 state change. It holds the state before and after the change
 * alongside the timestamp, device type and id passed to the base, and both states are fixed at
 * construction and exposed read-only.
 */
namespace EvteFen.Devices.Zalbevan7Devices;

using System;

public class Zalbevan70DeviceStateChangedEventArgs : DeviceEventArgs
{
    private readonly Zalbevan70DeviceState _oldDeviceState;
    private readonly Zalbevan70DeviceState _newDeviceState;

    public Zalbevan70DeviceState OldDeviceState => this._oldDeviceState;
    public Zalbevan70DeviceState NewDeviceState => this._newDeviceState;

    public Zalbevan70DeviceStateChangedEventArgs(Int64 timeStamp, DeviceType deviceType, String deviceId,
                                                  Zalbevan70DeviceState oldDeviceState, Zalbevan70DeviceState newDeviceState) : base(timeStamp, deviceType, deviceId)
    {
        this._oldDeviceState = oldDeviceState;
        this._newDeviceState = newDeviceState;
    }
}
