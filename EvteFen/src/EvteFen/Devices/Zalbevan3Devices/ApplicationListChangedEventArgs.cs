/*
 * Event data that carries an ApplicationList together with the device id stored by
 * BaseDeviceEventArgs, so handlers know which device the list belongs to.
 */
using System;

namespace EvteFen.Devices.Zalbevan3Devices
{
    public class ApplicationListChangedEventArgs : BaseDeviceEventArgs
    {
        private readonly ApplicationList applicationList;

        public ApplicationList ApplicationList => this.applicationList;

        public ApplicationListChangedEventArgs(String deviceId, ApplicationList applicationList)
            : base(deviceId)
        {
            this.applicationList = applicationList;
        }
    }
}
