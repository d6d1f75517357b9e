/*
 * Each path is built from the one above it, starting at the Applications root under the service's
 * data directory, so changing the root moves everything below it. The walk helpers go from
 * applications to profiles to layout modes. Each level is copied with ToList before the loop, so
 * the action may add to or remove from those lists without breaking the walk.
 */
namespace EvteFen
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;

    /// <summary>
    /// Where applications and their profiles live on disk, and walks over applications, profiles and
    /// layout modes. Layout: &lt;data&gt;/Applications/&lt;device type&gt;/&lt;application&gt;/ with the
    /// application's configuration file, its icon in display/ and one folder per profile in Profiles/.
    /// </summary>
    public static class SupportedApplicationHelpers
    {
        public const String ProfilesDirectoryName = "Profiles";

        public const String IconFileName = "display/icon.png";

        /// <summary>The root of all applications; it ends in a directory separator.</summary>
        public static String GetApplicationsDirectoryPath()
            => Path.Combine(Helpers.GetZalbevanDataDirectory(), "Applications") + Path.DirectorySeparatorChar;

        /// <summary>
        /// The root ends in a separator, which Path.Combine keeps without doubling. The device-type
        /// folder takes the enum member's name.
        /// </summary>
        public static String GetApplicationsDirectoryPath(DeviceType deviceType)
            => Path.Combine(GetApplicationsDirectoryPath(), deviceType.ToString());

        /// <summary>
        /// The application name is used as the folder name as it stands.
        /// </summary>
        public static String GetApplicationDirectoryPath(DeviceType deviceType, String applicationName)
            => Path.Combine(GetApplicationsDirectoryPath(deviceType), applicationName);

        public static String GetApplicationConfigurationFilePath(DeviceType deviceType, String applicationName)
            => Path.Combine(GetApplicationDirectoryPath(deviceType, applicationName), ApplicationConstants.ApplicationConfigurationFileName);

        /// <summary>
        /// IconFileName carries its own display/ subfolder, so the icon sits one level below the
        /// application folder.
        /// </summary>
        public static String GetApplicationIconFilePath(DeviceType deviceType, String applicationName)
            => Path.Combine(GetApplicationDirectoryPath(deviceType, applicationName), IconFileName);

        public static String GetProfilesDirectoryPath(DeviceType deviceType, String applicationName)
            => Path.Combine(GetApplicationDirectoryPath(deviceType, applicationName), ProfilesDirectoryName);

        /// <summary>The plugin's modes, sub-modes included, as application modes; one default mode without a plugin.</summary>
        public static ApplicationMode[] GetFlatModes(Plugin plugin)
        {
            // A null plugin gives null here and falls through to the single default mode, like a
            // plugin with no modes.
            var pluginModes = plugin?.GetFlatModes();
            if (pluginModes == null || !pluginModes.Any())
            {
                return new[] { new ApplicationMode() };
            }

            // Each plugin mode is wrapped in its own ApplicationMode, in the plugin's order.
            return pluginModes.Select(pluginMode => new ApplicationMode(pluginMode)).ToArray();
        }

        public static void ForEachProfile(IEnumerable<SupportedApplication> applications, Action<SupportedApplication, ApplicationProfile> action)
        {
            foreach (var application in applications.ToList())
            {
                foreach (var profile in application.Profiles.ToList())
                {
                    action(application, profile);
                }
            }
        }

        /// <summary>
        /// Order: each application in turn, each of its profiles, then each layout mode of that
        /// profile.
        /// </summary>
        public static void ForEachLayoutMode(IEnumerable<SupportedApplication> applications, Action<SupportedApplication, ApplicationProfile, ProfileLayoutMode> action)
            => ForEachProfile(applications, (application, profile) => ForEachLayoutMode(application, profile, action));

        public static void ForEachLayoutMode(SupportedApplication application, Action<SupportedApplication, ApplicationProfile, ProfileLayoutMode> action)
            => ForEachLayoutMode(new[] { application }, action);

        private static void ForEachLayoutMode(SupportedApplication application, ApplicationProfile profile, Action<SupportedApplication, ApplicationProfile, ProfileLayoutMode> action)
        {
            // A profile without a layout contributes no layout modes and is skipped silently.
            if (profile.Layout == null)
            {
                return;
            }

            foreach (var layoutMode in profile.Layout.LayoutModes.ToList())
            {
                action(application, profile, layoutMode);
            }
        }
    }
}
