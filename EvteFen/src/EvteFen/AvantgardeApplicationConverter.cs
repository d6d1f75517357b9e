/*
 * Applies only to profiles whose application name matches AVANTGARDE, ignoring case. It clears the
 * native plugin name, removes "AvantgardeDunames" from the additional plugins, and returns the
 * result of the base class's default-profile conversion.
 */
namespace EvteFen
{
    using System;

    public class AvantgardeApplicationConverter : ApplicationProfileConverter
    {
        protected override Boolean ConvertProfile(SupportedApplicationInfo applicationInfo, ApplicationProfile profile, String profileDirectoryPath)
        {
            // Returning false for other applications lets the other converters handle those
            // profiles, and marks no change from this one.
            if (!profile.ApplicationName.EqualsNoCase(ApplicationName.AVANTGARDE))
            {
                return false;
            }

            Tracer.Trace($"AvantgardeApplicationConverter.ConvertProfile converting '{profile.DeviceType}' '{profile.ApplicationName}' '{profile.Name}'" +
                $" profile to '{ApplicationName.AVANTGARDE}' default profile");

            profile.NativePluginName = null;

            if (profile.AdditionalNativePluginNames.ContainsNoCase("AvantgardeDunames"))
            {
                profile.AdditionalNativePluginNames.RemoveNoCase("AvantgardeDunames");
            }

            // The profile object has already been changed in memory by this point, even when this
            // call fails and false is returned.
            if (!this.ConvertToDefaultProfile(profile))
            {
                return false;
            }

            return true;
        }
    }
}
