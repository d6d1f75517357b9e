/*
 * Common base for the device event arguments here; it only stores the device id passed to its
 * constructor.
 */
using System;

namespace EvteFen.Devices.Zalbevan3Devices
{
    public class BaseDeviceEventArgs : EventArgs
    {
        private readonly String deviceId;

        public String DeviceId => this.deviceId;

        public BaseDeviceEventArgs(String deviceId)
        {
            this.deviceId = deviceId;
        }
    }
}
