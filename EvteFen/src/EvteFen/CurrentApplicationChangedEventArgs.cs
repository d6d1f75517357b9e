/*
 * Event data for a current-application change, carrying only the base device type and application
 * name.
 */
namespace EvteFen
{
    using System;

    public class CurrentApplicationChangedEventArgs : BaseApplicationEventArgs
    {
        public CurrentApplicationChangedEventArgs(DeviceType deviceType, String applicationName)
        : base(deviceType, applicationName)
        { }
    }
}
