namespace EvteFen
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;

    using Newtonsoft.Json;

    using EvteFen = global::Zalbevan.EvteFen;

    /// <summary>
    /// One application of one device type as the service knows it: its configuration (see
    /// <see cref="SupportedApplicationInfo"/>), its icon and its profiles, kept in the application's
    /// folder (see <see cref="SupportedApplicationHelpers"/>). Changes of the application, of a
    /// profile and of the default profile are announced by events that the application manager
    /// forwards.
    /// </summary>
    public class SupportedApplication : SupportedApplicationInfo
    {
        private readonly Object _lock = new Object();

        public SupportedApplication()
        {
        }

        /// <summary>
        /// A new application, with the modes of its plugin (one default mode without a plugin); the
        /// given profile, if any, becomes its default profile.
        /// </summary>
        public SupportedApplication(String name, String displayName, DeviceType deviceType, Plugin plugin, String processOrBundleName = null, ApplicationProfile defaultProfile = null)
        {
            this.Name = name;
            this.DisplayName = displayName ?? name;
            this.DeviceType = deviceType;
            this.NativePluginName = plugin?.Name;
            this.ProcessOrBundleName = processOrBundleName;
            this.Modes = SupportedApplicationHelpers.GetFlatModes(plugin);

            if (defaultProfile != null)
            {
                this.Profiles.Add(defaultProfile);
                this.DefaultProfileName = defaultProfile.Name;
            }
        }

        public event EventHandler<ApplicationChangedEventArgs> ApplicationChanged;

        public event EventHandler<ApplicationProfileChangedEventArgs> ApplicationProfileChanged;

        public event EventHandler<ApplicationProfileChangedEventArgs> DefaultProfileChanged;

        /// <summary>Written with the application where it is sent whole (application data), not to its file (SaveTo).</summary>
        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Reuse)]
        public List<ApplicationProfile> Profiles { get; } = new List<ApplicationProfile>();

        public static String GetDisplayName(Plugin plugin) => plugin?.Info?.DisplayName ?? plugin?.Name;

        /// <summary>Reads the application and its profiles from the application's folder.</summary>
        public static Boolean TryLoad(EvteFen evteFen, DeviceType deviceType, String applicationName, out SupportedApplication application)
        {
            var configurationFilePath = SupportedApplicationHelpers.GetApplicationConfigurationFilePath(deviceType, applicationName);
            if (!TryLoad(configurationFilePath, out application))
            {
                return false;
            }

            // The folder decides where the application is, whatever its file says.
            application.DeviceType = deviceType;
            application.Name = applicationName;

            var profilesDirectoryPath = SupportedApplicationHelpers.GetProfilesDirectoryPath(deviceType, applicationName);
            if (Directory.Exists(profilesDirectoryPath))
            {
                foreach (var profileDirectoryPath in Directory.EnumerateDirectories(profilesDirectoryPath))
                {
                    application.LoadProfile(evteFen, Path.Combine(profileDirectoryPath, ApplicationProfileInfo.ProfileFileName), false);
                }
            }

            if (application.GetProfile(application.DefaultProfileName) == null)
            {
                application.DefaultProfileName = application.Profiles.FirstOrDefault()?.Name;
            }

            return true;
        }

        /// <summary>Writes the application's configuration and each of its profiles.</summary>
        public Boolean Save()
        {
            lock (this._lock)
            {
                var saved = this.SaveTo(SupportedApplicationHelpers.GetApplicationConfigurationFilePath(this.DeviceType, this.Name));
                foreach (var profile in this.Profiles)
                {
                    saved &= profile.SaveFile();
                }

                return saved;
            }
        }

        public Boolean TryGetIcon(out BitmapImage icon)
            => BitmapImage.TryCreateFromFile(SupportedApplicationHelpers.GetApplicationIconFilePath(this.DeviceType, this.Name), out icon);

        public void SetIcon(BitmapImage icon)
        {
            var iconFilePath = SupportedApplicationHelpers.GetApplicationIconFilePath(this.DeviceType, this.Name);
            IoHelpers.EnsureFileDirectoryExists(iconFilePath);
            icon.SaveToFile(iconFilePath);
            this.ApplicationChanged?.Invoke(this, new ApplicationChangedEventArgs(this.DeviceType, this.Name));
        }

        public ApplicationProfile GetProfile(String profileName)
        {
            if (String.IsNullOrEmpty(profileName))
            {
                return null;
            }

            lock (this._lock)
            {
                return this.Profiles.FirstOrDefault(profile => profile.Name.EqualsNoCase(profileName));
            }
        }

        public Boolean TryGetProfile(String profileName, out ApplicationProfile profile)
        {
            profile = this.GetProfile(profileName);
            return profile != null;
        }

        /// <summary>The default profile, or the first profile when the default one is gone.</summary>
        public ApplicationProfile GetDefaultProfile()
        {
            lock (this._lock)
            {
                return this.GetProfile(this.DefaultProfileName) ?? this.Profiles.FirstOrDefault();
            }
        }

        public Boolean SetDefaultProfile(String profileName)
        {
            var profile = this.GetProfile(profileName);
            if (profile == null)
            {
                return false;
            }

            if (!profile.Name.EqualsNoCase(this.DefaultProfileName))
            {
                this.DefaultProfileName = profile.Name;
                if (!this.Save())
                {
                    return false;
                }

                this.DefaultProfileChanged?.Invoke(this, new ApplicationProfileChangedEventArgs(this.DeviceType, this.Name, profile.Name));
            }

            return true;
        }

        /// <summary>
        /// Loads a profile from its file into the application (replacing a loaded profile of the same
        /// name), fixed to fit the application; null when the file cannot be loaded.
        /// </summary>
        public ApplicationProfile LoadProfile(EvteFen evteFen, String profileInfoFilePath) => this.LoadProfile(evteFen, profileInfoFilePath, true);

        private ApplicationProfile LoadProfile(EvteFen evteFen, String profileInfoFilePath, Boolean notify)
        {
            if (!ApplicationProfile.TryLoadFromFile(profileInfoFilePath, out var profile))
            {
                return null;
            }

            if (profile.Fix(this))
            {
                profile.SaveFile();
            }

            lock (this._lock)
            {
                this.Profiles.RemoveAll(loaded => loaded.Name.EqualsNoCase(profile.Name));
                this.Profiles.Add(profile);
                if (String.IsNullOrEmpty(this.DefaultProfileName))
                {
                    this.DefaultProfileName = profile.Name;
                }
            }

            if (notify)
            {
                this.ApplicationProfileChanged?.Invoke(this, new ApplicationProfileChangedEventArgs(this.DeviceType, this.Name, profile.Name));
            }

            return profile;
        }

        /// <summary>Renames the application (null keeps a text) and saves it when something changed.</summary>
        public Boolean Modify(String displayName, String description)
        {
            var modified = false;
            if (displayName != null && displayName != this.DisplayName)
            {
                this.DisplayName = displayName;
                modified = true;
            }

            if (description != null && description != this.Description)
            {
                this.Description = description;
                modified = true;
            }

            if (modified)
            {
                this.Save();
                this.ApplicationChanged?.Invoke(this, new ApplicationChangedEventArgs(this.DeviceType, this.Name));
            }

            return true;
        }

        /// <summary>Removes the profile from the application and its folder from the disk.</summary>
        public Boolean DeleteProfile(String profileName)
        {
            ApplicationProfile profile;
            lock (this._lock)
            {
                profile = this.GetProfile(profileName);
                if (profile == null)
                {
                    return false;
                }

                this.Profiles.Remove(profile);
                if (profile.Name.EqualsNoCase(this.DefaultProfileName))
                {
                    this.DefaultProfileName = this.Profiles.FirstOrDefault()?.Name;
                }
            }

            IoHelpers.DeleteDirectory(profile.GetProfileDirectoryPath());
            this.Save();
            this.ApplicationChanged?.Invoke(this, new ApplicationChangedEventArgs(this.DeviceType, this.Name));
            return true;
        }

        public Boolean EnableApplication(Boolean enable)
        {
            this.IsEnabled = enable;
            return this.Save();
        }

        public SupportedApplicationInstallationStatus GetInstallationStatus(EvteFen evteFen)
            => SupportedApplicationInstallationStatusHelpers.GetInstallationStatus(this, evteFen);
    }
}
