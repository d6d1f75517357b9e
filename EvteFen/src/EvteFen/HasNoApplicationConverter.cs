/*
 * Converts profiles whose native plugin has HasNoApplication set into default profiles, adding
 * that plugin to the additional plugin names. It also copies Assembled.cs from two directories
 * above the profile into the profile directory when the profile lacks one. The display name of
 * each converted application is recorded across calls. When the converter is unloaded, unless
 * silent mode is on, those names are posted together as one information message.
 */
namespace EvteFen
{
    using System;
    using System.Collections.Generic;
    using System.IO;

    public class HasNoApplicationConverter : ApplicationProfileConverter
    {
        /// <summary>
        /// Display names of the applications converted, each stored once (compared ignoring case).
        /// It lives as long as this converter instance and is read in Unload.
        /// </summary>
        private readonly List<String> _hasNoAppApplications = new List<String>();

        protected override Boolean Unload()
        {
            if (!this.SilentMode)
            {
                // For example, converted applications "A" and "B" produce the localized text
                // followed by ":\nA\nB". With no names, no message is added.
                if (this._hasNoAppApplications.Count > 0)
                {
                    var message = String.Join("\n", this._hasNoAppApplications);

                    message = $"{LocalizationManager.Instance.GetString("EVTEFEN_CONVERTER_NEEDNATIVEPLUGIN")}"
                              + $":\n{message}";
                    var messageCenter = this.EvteFen.MessageCenter;
                    messageCenter.AddItem(ZalbevanMessageCenterItemSeverity.Information, message, null, null);
                }
            }

            return true;
        }

        protected override Boolean ConvertProfile(SupportedApplicationInfo applicationInfo, ApplicationProfile profile, String profileDirectoryPath)
        {
            var nativePluginName = profile.NativePluginName;
            // Profiles without a native plugin name are left unchanged.
            if (String.IsNullOrEmpty(nativePluginName))
            {
                return false;
            }

            var plugin = this.GetPlugin(nativePluginName);
            // A plugin that GetPlugin does not find, or one whose HasNoApplication is false,
            // leaves the profile unchanged.
            var isSkipped = (plugin is null) || (plugin.HasNoApplication == false);
            if (isSkipped)
            {
                return false;
            }

            Tracer.Trace($"HasNoApplicationConverter.ConvertProfile for device '{profile.DeviceType}' '{profile.ApplicationName}' '{profile.Name}', additional plugin name '{nativePluginName}' ...");

            // The check keeps a repeated conversion from adding the plugin name twice.
            if (!profile.AdditionalNativePluginNames.ContainsNoCase(nativePluginName))
            {
                profile.AdditionalNativePluginNames.Add(nativePluginName);
            }

            if (!this.ConvertToDefaultProfile(profile))
            {
                return false;
            }

            // Uses the same two-parent layout as the manager: ".../X/Profiles/P1" gives ".../X" as
            // the source directory.
            var providerDir = Path.GetDirectoryName(Path.GetDirectoryName(profileDirectoryPath));
            var sourceFilePath = Path.Combine(providerDir, "Assembled.cs");
            var targetFilePath = Path.Combine(profileDirectoryPath, "Assembled.cs");
            if (File.Exists(sourceFilePath))
            {
                // An existing Assembled.cs in the profile is never replaced; a missing source is
                // skipped silently.
                if (!File.Exists(targetFilePath))
                {
                    Tracer.Trace("Copy Assembled.cs");
                    IoHelpers.CopyFile(sourceFilePath, targetFilePath, false);
                }
            }

            // Recorded only after a successful conversion, once per display name, ignoring case.
            if (this._hasNoAppApplications.ContainsNoCase(applicationInfo.DisplayName) == false)
            {
                this._hasNoAppApplications.Add(applicationInfo.DisplayName);
            }

            return true;
        }
    }
}
