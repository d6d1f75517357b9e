namespace EvteFen
{
    using System;

    /// <summary>The issues found in a plugin package when it was checked.</summary>
    public enum PluginIssue
    {
        Unsafe,
        MissingPlugin,
        MissingActions,
    }

    /// <summary>The conditions a loaded plugin can be in.</summary>
    public enum PluginCondition
    {
        Active,
        Disabled,
        Unsafe,
        UpdateAvailable,
    }

    /// <summary>
    /// The condition of a loaded plugin as the manager reports it: whether it is loaded and active,
    /// whether it is safe to run, whether an update is available, and the message to show for it
    /// (localized by the given function).
    /// </summary>
    public sealed class PluginConditionInfo
    {
        /// <summary>The file of a plugin package's default action icon template.</summary>
        public const String DefaultActionIconFileName = "Default.ict";

        public PluginConditionInfo(Plugin plugin, Func<String, String> localize)
            : this(plugin, false, localize)
        {
        }

        public PluginConditionInfo(Plugin plugin, Boolean isUpdateAvailable, Func<String, String> localize)
        {
            this.IsPluginLoaded = plugin != null;
            this.IsPluginSafe = plugin is not DisabledPlugin disabled || disabled.DisableReason != DisabledPluginReason.Unsafe;
            this.IsPluginActive = this.IsPluginLoaded && plugin.IsEnabled && plugin is not DisabledPlugin;
            this.IsUpdateAvailable = isUpdateAvailable;
            this.PluginCondition = !this.IsPluginSafe ? PluginCondition.Unsafe
                : !this.IsPluginActive ? PluginCondition.Disabled
                : isUpdateAvailable ? PluginCondition.UpdateAvailable
                : PluginCondition.Active;
            var text = $"Plugin{this.PluginCondition}";
            this.Message = localize?.Invoke(text) ?? text;
        }

        public Boolean IsPluginLoaded { get; }

        public Boolean IsPluginActive { get; }

        public Boolean IsPluginSafe { get; }

        public Boolean IsUpdateAvailable { get; }

        public PluginCondition PluginCondition { get; }

        public String Message { get; }
    }
}
