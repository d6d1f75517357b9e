/*
 * Carries a device redraw request, adding nothing beyond the timestamp, device type and id.
 */
namespace EvteFen.Devices
{
    using System;

    public class DeviceRedrawRequestedEventArgs : DeviceEventArgs
    {
        public DeviceRedrawRequestedEventArgs(Int64 timeStamp, DeviceType deviceType, String deviceId)
            : base(timeStamp, deviceType, deviceId)
        {

        }
    } // end class
} // end namespace
