/*
 * Event data identifying a removed device state by its device type and device identifier string,
 * both set once in the constructor and exposed read-only.
 */
namespace EvteFen
{
    using System;

    public class DeviceStateRemovedEventArgs : EventArgs
    {
        private readonly DeviceType deviceType;
        private readonly String deviceId;

        public DeviceType DeviceType => this.deviceType;

        public String DeviceId => this.deviceId;

        public DeviceStateRemovedEventArgs(DeviceType deviceType, String deviceId)
        {
            this.deviceType = deviceType;
            this.deviceId = deviceId;
        }
    }
}
