/*
 * Event data for a replaced profile, naming the device type, application and profile; all three
 * are set in the constructor and are read-only.
 */
namespace EvteFen;

using System;

public class ApplicationProfileReplacedEventArgs : EventArgs
{
    public DeviceType DeviceType { get; }

    public String ApplicationName { get; }

    public String ProfileName { get; }

    public ApplicationProfileReplacedEventArgs(DeviceType deviceType, string applicationName, string profileName)
    {
        this.DeviceType      = deviceType;
        this.ApplicationName = applicationName;
        this.ProfileName     = profileName;
    }
}
