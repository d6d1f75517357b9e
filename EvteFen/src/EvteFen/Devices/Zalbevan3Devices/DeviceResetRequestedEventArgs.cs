/*
 * Event data that carries only the id of the device whose reset is requested.
 */
using System;

namespace EvteFen.Devices.Zalbevan3Devices
{
    public class DeviceResetRequestedEventArgs : BaseDeviceEventArgs
    {
        public DeviceResetRequestedEventArgs(String deviceId)
            : base(deviceId)
        {
        }
    }
}
