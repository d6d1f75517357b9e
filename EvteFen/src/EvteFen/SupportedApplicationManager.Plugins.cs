namespace EvteFen
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using Zalbevan;

    public partial class SupportedApplicationManager
    {
        /// <summary>
        /// Adds the applications of a plugin for every device kind. A plugin that did not load
        /// declares no modes; for it, the modes saved with its application come back so that its
        /// profiles keep their layouts (null when none were saved).
        /// </summary>
        public Boolean AddPluginApplications(Plugin plugin, Boolean isPluginDisabled, out PluginMode[] modes)
        {
            modes = null;
            var added = this.AddPluginApplication(plugin);
            if (!isPluginDisabled)
            {
                return added;
            }

            var applicationName = ServiceStrings.MakeApplicationName(plugin.Name);
            foreach (var deviceType in SupportedDevices.DeviceTypes)
            {
                if (this.TryGetApplication(deviceType, applicationName, out var application) && application.Modes?.Length > 0)
                {
                    var savedModes = application.Modes;
                    modes = savedModes
                        .Where(m => String.IsNullOrEmpty(m.ParentModeName))
                        .Select(m => new PluginMode(plugin.Name, m.Name, m.DisplayName, null, true, null,
                            savedModes.Where(s => s.ParentModeName.EqualsNoCase(m.Name)).Select(s => new PluginMode(plugin.Name, s.Name, s.DisplayName, null, true, m.Name, Array.Empty<PluginMode>()))))
                        .ToArray();
                    break;
                }
            }

            return added;
        }

        /// <summary>
        /// Renames the application of this name on every device kind that has it.
        /// </summary>
        public Boolean ModifyApplication(String applicationName, String displayName, String description)
        {
            var applications = this.GetApplications(applicationName).ToList();
            if (applications.Count == 0)
            {
                Tracer.Warning($"ModifyApplication: application '{applicationName}' not found");
                return false;
            }

            return applications.Aggregate(true, (result, application) => application.Modify(displayName, description) && result);
        }

        /// <summary>
        /// Deletes a profile (its folder too) where it may be deleted: an application with a
        /// native plugin keeps its last profile.
        /// </summary>
        public Boolean DeleteApplicationProfile(DeviceType deviceType, String applicationName, String profileName)
        {
            if (!this.CanDeleteApplicationProfile(deviceType, applicationName, profileName, out var application, out _))
            {
                Tracer.Warning($"DeleteApplicationProfile: {deviceType}:{applicationName}:{profileName} cannot be deleted");
                return false;
            }

            return application.DeleteProfile(profileName);
        }

        /// <summary>
        /// Creates a profile of the application (the native plugin's default profile, else an
        /// empty one) and binds the action the plugin names for this device kind to the first free
        /// button of the first touch page. Returns the new profile's name (null on failure).
        /// </summary>
        public String CreateApplicationProfile(DeviceType deviceType, String applicationName, String displayName, Dictionary<DeviceType, String> actionBindings)
        {
            var profileName = this.CreateApplicationProfile(deviceType, applicationName, displayName, null, ApplicationProfileFlags.None, false);
            if (profileName == null || actionBindings == null || !actionBindings.TryGetValue(deviceType, out var actionName) || String.IsNullOrEmpty(actionName))
            {
                return profileName;
            }

            if (!this.TryGetApplicationProfile(deviceType, applicationName, profileName, out var profile)
                || profile.Layout is not ProfileLayout20 layout
                || layout.LayoutModes.FirstOrDefault() is not ProfileLayoutMode20 mode
                || mode.TouchPages.FirstOrDefault() is not ProfileLayoutButtonPage page)
            {
                Tracer.Warning($"CreateApplicationProfile: no touch page in '{profileName}' to bind '{actionName}' to");
                return profileName;
            }

            var index = Array.FindIndex(page.Controls, c => String.IsNullOrEmpty(c.PressAction));
            if (index < 0 || !layout.ModifyTouchPageControl(mode.ModeName, page.Name, index, DeviceControlActionType.Press, actionName))
            {
                Tracer.Warning($"CreateApplicationProfile: '{actionName}' not bound in '{profileName}'");
            }

            return profileName;
        }
    }
}
