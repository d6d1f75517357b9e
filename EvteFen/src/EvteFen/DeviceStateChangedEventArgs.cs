/*
 * Event data wrapping one device state value, fixed at construction and exposed read-only.
 */
namespace EvteFen
{
    using System;

    public class DeviceStateChangedEventArgs : EventArgs
    {
        private readonly DeviceState deviceState;

        public DeviceState DeviceState => this.deviceState;

        public DeviceStateChangedEventArgs(DeviceState deviceState) => this.deviceState = deviceState;
    }
}
