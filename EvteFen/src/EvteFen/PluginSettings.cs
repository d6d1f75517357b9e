/*
 * Stores settings for one plugin in a ProtectedDictionaryNoCase keyed by setting name, backed by a
 * file under the Zalbevan data directory. The constructor derives both the file path and the
 * entropy bytes from the plugin name and hands them to the base class. Values go in as
 * PluginSetting records holding the name, the value and an online-backup flag.
 */
namespace EvteFen
{
    using System;
    using System.IO;

    public class PluginSetting
    {
        private string name;
        private string value;
        private bool backup;

        public String SettingName
        {
            get => this.name;
            set => this.name = value;
        }

        public String SettingValue
        {
            get => this.value;
            set => this.value = value;
        }

        public Boolean BackupOnline
        {
            get => this.backup;
            set => this.backup = value;
        }

        public PluginSetting(string settingName, string settingValue, bool backupOnline)
        {
            this.SettingName = settingName;
            this.SettingValue = settingValue;
            this.BackupOnline = backupOnline;
        }
    }

    public class PluginSettings : ProtectedDictionaryNoCase<PluginSetting>
    {
        /// <summary>
        /// The shared first part of every plugin's entropy, encoded once as UTF-8 bytes.
        /// </summary>
        private static readonly Byte[] SettingsDirectoryEncrypthMask = System.Text.Encoding.UTF8.GetBytes("<ENTROPY_PLACEHOLDER>");

        public PluginSettings(String pluginName) :
            base(PluginSettings.GetFilePath(pluginName.CheckNullArgument(StringResources.GetString(43567))), PluginSettings.GetEnthropy(pluginName))
        {

        }

        /// <summary>
        /// Builds a new PluginSetting whose SettingName repeats the key, then stores it through the
        /// base SetValue.
        /// </summary>
        public void SetValue(string settingName, string settingValue, bool backupOnline) => base.SetValue(settingName, new PluginSetting(settingName, settingValue, backupOnline));

        public static String GetDirectoryPath() => Path.Combine(Helpers.GetZalbevanDataDirectory(), StringResources.GetString(43573));

        /// <summary>
        /// For plugin "Foo" this is the settings directory joined with "Foo" plus a suffix from
        /// StringResources.
        /// </summary>
        private static String GetFilePath(string pluginName) => Path.Combine(PluginSettings.GetDirectoryPath(), pluginName + StringResources.GetString(43526));

        /// <summary>
        /// The name is upper-cased invariantly before encoding, so "foo" and "Foo" give the same
        /// entropy: the mask bytes with the UTF-8 bytes of "FOO" appended.
        /// </summary>
        private static Byte[] GetEnthropy(string pluginName) => PluginSettings.SettingsDirectoryEncrypthMask.Append(System.Text.Encoding.UTF8.GetBytes(pluginName.ToUpperInvariant()));

    }
}
