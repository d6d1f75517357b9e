/*
 * Represents a plugin package that was found but not enabled, so it can still be listed with a
 * name, version and one default mode. The constructor fills identity from package metadata,
 * falling back to the directory name, and sets a status message chosen by the disable reason.
 * Loading, unloading and configuration do nothing, and switching modes only raises mode-change
 * notifications for the modes it holds.
 */
namespace EvteFen
{
    using System;
    using System.IO;

    public class DisabledPlugin : Plugin
    {
        private readonly bool _hasNoApplication;
        private readonly bool _usesApplicationApiOnly;
        private readonly DisabledPluginReason _disableReason;
        private readonly String _filePath;

        public override Boolean IsEnabled => false;
        public DisabledPluginReason DisableReason => this._disableReason;
        public override Boolean HasNoApplication => this._hasNoApplication;
        public override Boolean UsesApplicationApiOnly => this._usesApplicationApiOnly;
        public String FilePath => this._filePath;

        public DisabledPlugin(DisabledPluginReason disableReason, String pluginPackageDirectoryPath, PluginLibraryPackageMetadata metadata, String pluginPackageHash)
        {
            // When metadata has no name, the last segment of the package directory path is used;
            // for example, a directory ending in MyPlugin gives the name MyPlugin.
            var pluginName = String.IsNullOrEmpty(metadata.Name) ? Path.GetFileName(pluginPackageDirectoryPath) : metadata.Name;

            this.Name = pluginName;
            this.Info.Name = pluginName;
            this.Info.DisplayName = String.IsNullOrEmpty(metadata.DisplayName) ? pluginName.MakeDisplayName() : metadata.DisplayName;
            this.Info.Version = metadata.Version;
            // A single default mode is the only mode given to a disabled plugin.
            this.Modes = new[] { new PluginMode(this.Name, ServiceStrings.DefaultModeName, ServiceStrings.DefaultModeName, "", true) };
            this._hasNoApplication = metadata.IsApplicationPlugin == false;
            this._usesApplicationApiOnly = metadata.IsUniversalPlugin;
            this._disableReason = disableReason;
            this._filePath = pluginPackageDirectoryPath;
            // Runs last because the status messages interpolate Name, which must already be set.
            this.SetPluginStatus(disableReason, pluginPackageHash);
        }

        protected override void LoadConfiguration()
        {
        }

        protected override void LoadConfiguration2()
        {
        }

        /// <summary>
        /// Returns true without loading anything, since there is no plugin code to run.
        /// </summary>
        public override Boolean TryLoad() => true;

        public override void TryUnload()
        {
        }

        public override Boolean SetCurrentMode(String modeName)
        {
            // A top-level mode is selected together with its first submode, if it has any. A
            // submode is resolved to its parent and selected under it. An unknown name, or a
            // submode whose parent is not found, returns false.
            if (this.TryGetModeOrSubMode(modeName, out var mode))
            {
                if (String.IsNullOrEmpty(mode.ParentName))
                {
                    this.OnModeChanged(mode, mode.HasSubModes ? mode.GetSubModes()[0] : null);
                    return true;
                }

                if (this.TryGetModeOrSubMode(mode.ParentName, out var parentMode))
                {
                    this.OnModeChanged(parentMode, mode);
                    return true;
                }
            }

            return false;
        }

        private void SetPluginStatus(DisabledPluginReason reason, String pluginPackageHash)
        {
            switch (reason)
            {
                case DisabledPluginReason.UnsupportedOs:
                    this.OnPluginStatusChanged(global::Zalbevan.PluginStatus.Disabled, "Unsupported OS", $"The {this.Name} plugin is not supported on your operating system", "Unsupported operating system");
                    break;

                case DisabledPluginReason.ConflictingPrototype:
                    this.OnPluginStatusChanged(global::Zalbevan.PluginStatus.Disabled, "Conflicting prototype", $"The {this.Name} has conflict with other loaded plugin: {pluginPackageHash}", "Conflicting prototype");
                    break;

                case DisabledPluginReason.UnspecifiedConflictingPlugin:
                    // This reason passes an extra message-and-title pair that the other reasons
                    // omit.
                    this.OnPluginStatusChanged(global::Zalbevan.PluginStatus.Disabled, "Conflicting plugin", $"The {this.Name} has conflict with other loaded plugin: {pluginPackageHash}", "Conflicting plugin", $"The {this.Name} plugin is disabled", "Disabled plugin");
                    break;

                case DisabledPluginReason.UnsupportedApiVersion:
                    this.OnPluginStatusChanged(global::Zalbevan.PluginStatus.Disabled, $"Action Deck Software requires a higher version");
                    break;

                default:
                    // Any reason without a case here makes the constructor throw.
                    throw new ArgumentOutOfRangeException(nameof(reason), reason, null);
            }
        }
    }
}
