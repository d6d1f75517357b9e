/*
 * Event data for an application state change, pairing the base device type and application name
 * with a mode name.
 */
namespace EvteFen
{
    using System;

    public class ApplicationStateChangedEventArgs : BaseApplicationEventArgs
    {
        private readonly String modeName;

        public String ModeName => this.modeName;

        public ApplicationStateChangedEventArgs(DeviceType deviceType, String applicationName, String modeName)
        : base(deviceType, applicationName) => this.modeName = modeName;
    }
}
