/*
 * Clears bit 1 of the flags of each profile that has it set and counts those profiles. On Unload,
 * unless SilentMode is set, it posts one message-center item with singular or plural text for that
 * count. Load resets the count for the next run.
 */
namespace EvteFen
{
    using System;

    public class SimpleProfileConverter : ApplicationProfileConverter
    {
        #region Private Fields

        private Int32 _profilesConverted;

        #endregion

        #region Protected Methods

        protected override Boolean Load()
        {
            this._profilesConverted = 0;

            return true;
        }

        protected override Boolean Unload()
        {
            if (!SilentMode && this._profilesConverted > 0)
            {
                var message = this._profilesConverted == 1
                    ? "Profile modified"
                    : "Profiles modified";

                this.EvteFen.MessageCenter.AddItem(ZalbevanMessageCenterItemSeverity.Error, message, null, null);
            }

            return true;
        }

        protected override Boolean ConvertProfile(SupportedApplicationInfo applicationInfo, ApplicationProfile profile, String profileDirectoryPath)
        {
            // Use only profiles with the converted flag set
            if (((Int32)profile.ProfileFlags & 1) == 0)
            {
                // Profiles without the bit are reported as not converted and left unchanged.
                return false;
            }

            Tracer.Trace($"Original Profile: '{profile.DeviceType}', '{profile.ApplicationName}', '{profile.Name}'");

            // NOTE: Update profile flags to remove the converted bit
            var profileFlags = (Int32)profile.ProfileFlags;
            // Only the lowest bit is cleared, so flags 5 become 4.
            profileFlags &= ~1;
            profile.ProfileFlags = (ApplicationProfileFlags)profileFlags;

            this._profilesConverted++;

            return true;
        }

        #endregion
    }
}
