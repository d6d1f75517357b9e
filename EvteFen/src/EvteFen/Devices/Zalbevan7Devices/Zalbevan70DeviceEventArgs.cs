/*
 * Event argument types for Zalbevan70 devices, each passing timestamp, device type and id to the
 * DeviceEventArgs base constructor. Any extra payload is captured once in readonly fields behind
 * read-only properties, so handlers cannot alter it after the event is raised.
 */
namespace EvteFen.Devices.Zalbevan7Devices
{
    using System;

    /// <summary>
    /// Raised when an Zalbevan70 device becomes ready; carries only the common device fields.
    /// </summary>
    public class Zalbevan70DeviceReadyEventArgs : DeviceEventArgs
    {
        public Zalbevan70DeviceReadyEventArgs(Int64 timeStamp, DeviceType deviceType, String deviceId)
            : base(timeStamp, deviceType, deviceId)
        {
        }
    }

    /// <summary>
    /// Carries both the previous and the new state, so a handler can react to the transition
    /// without tracking the last state itself.
    /// </summary>
    public class Zalbevan70DeviceStateChangedEventArgs : DeviceEventArgs
    {
        private readonly Zalbevan70DeviceState _oldDeviceState;
        private readonly Zalbevan70DeviceState _newDeviceState;

        public Zalbevan70DeviceState OldDeviceState => this._oldDeviceState;
        public Zalbevan70DeviceState NewDeviceState => this._newDeviceState;

        public Zalbevan70DeviceStateChangedEventArgs(Int64 timeStamp, DeviceType deviceType, String deviceId, Zalbevan70DeviceState oldDeviceState, Zalbevan70DeviceState newDeviceState)
            : base(timeStamp, deviceType, deviceId)
        {
            this._oldDeviceState = oldDeviceState;
            this._newDeviceState = newDeviceState;
        }
    }

    public class Zalbevan70DeviceTestDisplayImageEventArgs : DeviceEventArgs
    {
        private readonly Int32 _count;
        private readonly Int32 _delay;

        public Int32 Count => this._count;
        public Int32 Delay => this._delay;

        /// <summary>
        /// Count and delay are stored exactly as passed; no range check is made here, so zero or
        /// negative values reach handlers unchanged.
        /// </summary>
        public Zalbevan70DeviceTestDisplayImageEventArgs(Int64 timeStamp, DeviceType deviceType, String deviceId, Int32 count, Int32 delay)
            : base(timeStamp, deviceType, deviceId)
        {
            this._count = count;
            this._delay = delay;
        }
    }
}
