namespace EvteFen
{
    using System;
    using System.IO;

    using Zalbevan;

    public abstract partial class ApplicationProfileConverter
    {
        /// <summary>
        /// Loads the profile of the folder, lets this converter change it, and writes it back when it
        /// did. A folder without a readable profile is left alone.
        /// </summary>
        public Boolean DoConvertProfile(SupportedApplicationInfo applicationInfo, String profileDirectoryPath, Boolean silentMode)
        {
            try
            {
                if (!ApplicationProfile.TryLoadFromDirectory(profileDirectoryPath, out var profile))
                {
                    return false;
                }

                this.SilentMode = silentMode;
                if (!this.ConvertProfile(applicationInfo, profile, profileDirectoryPath))
                {
                    return false;
                }

                Tracer.Trace($"Converter '{this.Name}' converted the profile in '{profileDirectoryPath}'");
                return profile.SaveFileTo(Path.Combine(profileDirectoryPath, ApplicationProfileInfo.ProfileFileName));
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, $"Converter '{this.Name}' failed on '{profileDirectoryPath}'");
                return false;
            }
        }
    }
}
