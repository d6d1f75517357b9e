/*
 * Clears the UpdateVersion6_Possible flag on each profile that has it. Unless silent mode is on,
 * it reports the number of changed profiles once, through the message center, when the converter
 * unloads. Load resets the counter, ConvertProfile increments it and Unload reads it.
 */
namespace EvteFen
{
    using System;

    public class SimpleProfileConverter : ApplicationProfileConverter
    {
        private Int32 _convertedProfileCount;

        protected override Boolean Load()
        {
            this._convertedProfileCount = 0;
            return true;
        }

        protected override Boolean Unload()
        {
            if (!SilentMode)
            {
                if (this._convertedProfileCount > 0)
                {
                    // One converted profile gets the singular message, and two or more get the
                    // plural one.
                    var message = this._convertedProfileCount == 1 ? Strings.ProfileConverter_ConvertedProfile_UpdateMessage : Strings.ProfileConverter_ConvertedProfiles_UpdateMessage;
                    this.EvteFen.MessageCenter.AddItem(ZalbevanMessageCenterItemSeverity.Info, message, null, null);
                }
            }

            return true;
        }

        protected override Boolean ConvertProfile(SupportedApplicationInfo applicationInfo, ApplicationProfile profile, String profileDirectoryPath)
        {
            if ((profile.ProfileFlags & ApplicationProfileFlags.UpdateVersion6_Possible) == ApplicationProfileFlags.None)
            {
                // Profiles without the flag are left unchanged and are not counted.
                return false;
            }

            var profileFlags = (Int32)profile.ProfileFlags;
            // Only that one bit is cleared, so any other flags set on the profile keep their
            // values.
            profileFlags &= ~(Int32)ApplicationProfileFlags.UpdateVersion6_Possible;
            profile.ProfileFlags = (ApplicationProfileFlags)profileFlags;

            Tracer.Trace($"Set UpdateVersion6_Possible flag to false for profile '{profile.DeviceType}/{profile.ApplicationName}/{profile.Name}'");
            this._convertedProfileCount++;
            return true;
        }
    }
}
