/*
 * Builds one profile entry from a device pid, an application and a profile that may be null,
 * copying the names and display names and working out the two default flags.
 */
namespace EvteFen
{
    using System;

    public partial class SynapseServerMessageHandler
    {
        private partial class ProfileInfo
        {
            /// <summary>A profile as Synapse lists it: the device by its pid, the application, the profile.</summary>
            public ProfileInfo(String pid, SupportedApplication application, ApplicationProfile profile)
            {
                this.DeviceType = pid;
                this.ApplicationName = application.Name;
                this.ApplicationDisplayName = application.DisplayName;
                this.IsDefaultApplication = ServiceStrings.IsDefaultPluginName(application.NativePluginName);
                // A null profile leaves all three profile texts null, and the short-circuit below
                // keeps IsDefaultProfile false, so the entry still describes the application
                // alone.
                this.ProfileName = profile?.Name;
                this.ProfileDisplayName = profile?.DisplayName;
                this.ProfileDescription = profile?.Description;
                this.IsDefaultProfile = profile != null && profile.Name.EqualsNoCase(application.DefaultProfileName);
            }
        }
    }
}
