namespace EvteFen
{
    using System;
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
    }
}
