/*
 * Carries a device type and an application name, both fixed at construction and exposed read-only,
 * as the payload of an application-change notice.
 */
namespace EvteFen
{
    using System;

    public class ApplicationChangedEventArgs : EventArgs
    {
        private readonly DeviceType deviceType;

        private readonly String applicationName;

        public DeviceType DeviceType => this.deviceType;

        public String ApplicationName => this.applicationName;

        public ApplicationChangedEventArgs(DeviceType deviceType, String applicationName)
        {
            this.deviceType = deviceType;
            this.applicationName = applicationName;
        }
    }
}
