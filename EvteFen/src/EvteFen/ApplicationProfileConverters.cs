/*
 * Holds two profile converters that the manager runs on every profile. One rewrites profiles of
 * the Avantgarde application: it clears the native plugin and drops the OpenLoupe plugin from the
 * additional list. The other handles profiles whose native plugin is flagged HasNoApplication: it
 * adds that plugin to the additional list and copies the application configuration into the
 * profile directory. Both report success only when ConvertToDefaultProfile succeeds. The second
 * also gathers application display names across calls and posts them in one message when unloaded.
 */
using System.Collections.Generic;
using System.IO;

namespace EvteFen
{
    public class AvantgardeApplicationConverter : ApplicationProfileConverter
    {
        protected override bool ConvertProfile(SupportedApplicationInfo applicationInfo, ApplicationProfile profile, string profileDirectoryPath)
        {
            //Avantgarde review applications  
            if (!profile.ApplicationName.EqualsNoCase(ApplicationConstants.AvantgardeApplication))
            {
                // Profiles of other applications are left untouched, and false keeps the manager
                // from counting them as converted.
                return false;
            }

            Tracer.Trace($"Upgrading '{profile.DeviceType}' : '{profile.ApplicationName}' : '{profile.Name}' profile to latest {ApplicationConstants.AvantgardeApplication} release.");
            // Both plugin changes are made on the profile before ConvertToDefaultProfile runs.
            profile.NativePluginName = null;
            if (profile.AdditionalNativePluginNames.ContainsNoCase(ApplicationConstants.AvantgardeOpenLoupeNativePlugin))
            {
                profile.AdditionalNativePluginNames.RemoveNoCase(ApplicationConstants.AvantgardeOpenLoupeNativePlugin);
            }

            if (!this.ConvertToDefaultProfile(profile))
            {
                return false;
            }

            return true;
        }
    }

    public class HasNoApplicationConverter : ApplicationProfileConverter
    {
        /// <summary>
        /// Application display names of converted profiles, kept without case-insensitive
        /// duplicates until Unload reports them.
        /// </summary>
        readonly List<string> OpenLoupeNativePluginsWithNoApplications = new List<string>();

        protected override bool Unload()
        {
            // In silent mode no message is posted; Unload returns true either way.
            if (!this.SilentMode)
            {
                if (this.OpenLoupeNativePluginsWithNoApplications.Count > 0)
                {
                    var applicationNames = string.Join(", ", this.OpenLoupeNativePluginsWithNoApplications);
                    var title = LocalizationManager.Instance.GetString(ApplicationConstants.CleanUpMessageText) + " " + applicationNames;
                    this.EvteFen.MessageCenter.AddItem(ZalbevanMessageCenterItemSeverity.Info, title, null, null);
                }
            }

            return true;
        }

        protected override bool ConvertProfile(SupportedApplicationInfo applicationInfo, ApplicationProfile profile, string profileDirectoryPath)
        {
            var pluginName = profile.NativePluginName;
            if (string.IsNullOrEmpty(pluginName))
            {
                return false;
            }

            var plugin = this.GetPlugin(pluginName);
            // A plugin that GetPlugin cannot find is skipped the same way as one not flagged
            // HasNoApplication.
            if (plugin == null || plugin.HasNoApplication == false)
            {
                return false;
            }

            Tracer.Trace($"Upgrading '{profile.DeviceType}' : '{profile.ApplicationName}' : '{profile.Name}' profile of plugin '{pluginName}' to latest release.");
            if (!profile.AdditionalNativePluginNames.ContainsNoCase(pluginName))
            {
                profile.AdditionalNativePluginNames.Add(pluginName);
            }

            if (!this.ConvertToDefaultProfile(profile))
            {
                return false;
            }

            // Same two-levels-up lookup as the manager: the GUID directory's configuration file is
            // copied under the profile storage file name, but only when the profile has no such
            // file yet.
            var sourceFilePath = Path.GetDirectoryName(Path.GetDirectoryName(profileDirectoryPath));
            sourceFilePath = Path.Combine(sourceFilePath, ApplicationConstants.ApplicationConfigurationFileName);
            var ProfileFilePath = Path.Combine(profileDirectoryPath, ApplicationConstants.ApplicationProfileStorageFileName);
            if (File.Exists(sourceFilePath) && !File.Exists(ProfileFilePath))
            {
                Tracer.Trace("Copying application configuration file to profile directory.");
                IoHelpers.CopyFile(sourceFilePath, ProfileFilePath, false);
            }

            // A name is recorded only after ConvertToDefaultProfile succeeds.
            if (this.OpenLoupeNativePluginsWithNoApplications.ContainsNoCase(applicationInfo.DisplayName) == false)
            {
                this.OpenLoupeNativePluginsWithNoApplications.Add(applicationInfo.DisplayName);
            }

            return true;
        }
    }
}
