namespace EvteFen
{
    using System;
    using System.IO;
    using System.Text;

    /// <summary>
    /// A plugin setting.
    /// </summary>
    public class PluginSetting
    {
        /// <summary>
        /// Gets the setting's name.
        /// </summary>
        public string SettingName { get; set; }

        /// <summary>
        /// Gets the setting's value.
        /// </summary>
        public string SettingValue { get; set; }

        /// <summary>
        /// If true this value will not be deleted from online accounts.
        /// </summary>
        public bool BackupOnline { get; set; }

        public PluginSetting(string settingName, string settingValue, bool backupOnline)
        {
            this.SettingName = settingName;
            this.SettingValue = settingValue;
            this.BackupOnline = backupOnline;
        }
    }

    /// <summary>
    /// The Plugin's settings.
    /// </summary>
    public class PluginSettings : ProtectedDictionaryNoCase<PluginSetting>
    {
        /// <summary>
        /// Fixed entropy prefix shared by every plugin; each plugin's name is appended to it so
        /// that settings files differ per plugin.
        /// </summary>
        private static readonly byte[] EnthropyBytes = Encoding.ASCII.GetBytes("ENTROPY_PLACEHOLDER");

        /// <summary>
        /// Creates a new plugin settings instance.
        /// </summary>
        /// <param name="pluginName">The plugin name.</param>
        public PluginSettings(String pluginName)
            : base(GetFilePath(pluginName.CheckNullArgument(nameof(pluginName))), GetEnthropy(pluginName))
        {
        }

        /// <summary>
        /// Sets a protected value.
        /// </summary>
        /// <param name="settingName">The value's key.</param>
        /// <param name="settingValue">The value.</param>
        /// <param name="backupOnline">If true this value will not be deleted from online accounts.</param>
        public void SetValue(string settingName, string settingValue, bool backupOnline)
        {
            // The setting stores its own name as well as being keyed by it, so the key and
            // SettingName always match when set through here.
            base.SetValue(settingName, new PluginSetting(settingName, settingValue, backupOnline));
        }

        public static string GetDirectoryPath() => Path.Combine(Zalbevan.Helpers.GetZalbevanDataDirectory(), "PluginSettings");

        /// <summary>
        /// One settings file per plugin, named after the plugin, so two plugins with the same name
        /// share a file.
        /// </summary>
        private static String GetFilePath(String pluginName) => Path.Combine(GetDirectoryPath(), pluginName + ".json");

        /// <summary>
        /// The name is upper-cased before appending, so "MyPlugin" and "MYPLUGIN" get the same
        /// entropy, matching the case-insensitive dictionary.
        /// </summary>
        private static Byte[] GetEnthropy(String pluginName) => EnthropyBytes.Append(Encoding.UTF8.GetBytes(pluginName.ToUpperInvariant()));
    }
}
