/*
 * Event data for a change of an application's profile, adding the profile name to what the base
 * class receives.
 */
namespace EvteFen;

using System;

public class ApplicationProfileChangedEventArgs : ApplicationChangedEventArgs
{
    public String ProfileName { get; }
        
    public ApplicationProfileChangedEventArgs(DeviceType deviceType, String applicationName, String profileName) : base(deviceType, applicationName)
    {
        this.ProfileName = profileName;
    }
}
