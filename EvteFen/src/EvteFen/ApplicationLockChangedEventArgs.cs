/*
 * Event data for an application lock change: the device type and application name from the base
 * class, plus whether that application is the default.
 */
namespace EvteFen
{
    using System;

    public class ApplicationLockChangedEventArgs : BaseApplicationEventArgs
    {
        private readonly Boolean isDefaultApplication;

        public Boolean IsDefaultApplication => this.isDefaultApplication;

        public ApplicationLockChangedEventArgs(DeviceType deviceType, String applicationName, Boolean isDefaultApplication)
        : base(deviceType, applicationName) => this.isDefaultApplication = isDefaultApplication;
    }
}
