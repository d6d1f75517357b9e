/*
 * Names a mode an application can be in, with an optional parent mode name and a display name,
 * taken from a plugin mode or given directly.
 */
namespace EvteFen
{
    using System;

    public class ApplicationMode
    {
        public String Name { get; set; }

        public String ParentModeName { get; set; }

        public String DisplayName { get; set; }

        /// <summary>
        /// Defaults to the service's default mode name, with no parent mode and "ApplicationMode"
        /// as the display name.
        /// </summary>
        public ApplicationMode() : this(ServiceStrings.DefaultModeName, null, "ApplicationMode")
        {
        }

        /// <summary>
        /// Copies the name, parent name and display name from the plugin mode; each argument is
        /// read only once, here.
        /// </summary>
        public ApplicationMode(PluginMode pluginMode)
        {
            this.Name = pluginMode.Name;
            this.ParentModeName = pluginMode.ParentName;
            this.DisplayName = pluginMode.DisplayName;
        }

        public ApplicationMode(String name, String parentModeName, String displayName)
        {
            this.Name = name;
            this.ParentModeName = parentModeName;
            this.DisplayName = displayName;
        }
    }
}
