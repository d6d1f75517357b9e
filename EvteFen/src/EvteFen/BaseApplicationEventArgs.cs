/*
 * Base event data that the lock, state and current-application event classes extend, holding a
 * device type and an application name set once in the constructor and exposed read-only.
 */
namespace EvteFen
{
    using System;

    public class BaseApplicationEventArgs : EventArgs
    {
        private readonly DeviceType deviceType;
        private readonly String applicationName;

        public DeviceType DeviceType => this.deviceType;

        public String ApplicationName => this.applicationName;

        public BaseApplicationEventArgs(DeviceType deviceType, String applicationName)
        {
            this.deviceType = deviceType;
            this.applicationName = applicationName;
        }
    }
}
