/*
 * Sums up the active profile for display: the application display name, the application icon as
 * the string ToBase64String returns, the profile display name, and whether the application can be
 * opened.
 */
namespace EvteFen.Devices.Zalbevan3Devices
{
    public class ProfileInformation
    {
        private readonly string actionApplicationDisplayName;
        private readonly string actionApplicationIcon;
        private readonly string profileDisplayName;
        private readonly bool canOpenApplication;

        public string ApplicationDisplayName => this.actionApplicationDisplayName;
        public string ApplicationIcon => this.actionApplicationIcon;
        public string ProfileDisplayName => this.profileDisplayName;
        public bool CanOpenApplication => this.canOpenApplication;

        /// <summary>
        /// applicationIcon and applicationProfile are read without null checks, so both must be
        /// non-null; only the profile's DisplayName is kept, not the profile itself.
        /// </summary>
        public ProfileInformation(string applicationDisplayName, BitmapImage applicationIcon, ApplicationProfile applicationProfile, bool canOpenApplication)
        {
            this.actionApplicationDisplayName = applicationDisplayName;
            this.profileDisplayName = applicationProfile.DisplayName;
            this.actionApplicationIcon = applicationIcon.ToBase64String();
            this.canOpenApplication = canOpenApplication;
        }
    }
}
