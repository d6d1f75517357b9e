namespace Zalbevan
{
    using System;

    /// <summary>
    /// The condition a loaded plugin is in, as shown to the user.
    /// </summary>
    public enum PluginCondition
    {
        Active = 0,
        UpdateAvailable = 1,
        Unsafe = 2,
        NotLoaded = 3,
    }

    /// <summary>
    /// Whether a plugin is loaded, safe (its package signed or trusted) and active, with a text
    /// for the user in the service's language.
    /// </summary>
    public class PluginConditionInfo
    {
        public PluginConditionInfo(Plugin plugin, Func<String, String> getString)
            : this(plugin, false, getString)
        {
        }

        public PluginConditionInfo(Plugin plugin, Boolean isUpdateAvailable, Func<String, String> getString)
        {
            plugin.CheckNullArgument(nameof(plugin));
            this.IsPluginLoaded = plugin.IsEnabled && plugin.PluginStatus?.Status != Zalbevan.PluginStatus.Error && plugin.PluginStatus?.Status != Zalbevan.PluginStatus.Broken;
            this.IsPluginSafe = plugin.PluginPackage.IsSigned;
            this.IsUpdateAvailable = isUpdateAvailable;
            this.PluginCondition = !this.IsPluginLoaded ? Zalbevan.PluginCondition.NotLoaded
                : !this.IsPluginSafe ? Zalbevan.PluginCondition.Unsafe
                : isUpdateAvailable ? Zalbevan.PluginCondition.UpdateAvailable
                : Zalbevan.PluginCondition.Active;
            var key = $"Plugins.Condition.{this.PluginCondition}";
            var text = getString?.Invoke(key);
            this.Message = String.IsNullOrEmpty(text) || text == key ? this.PluginCondition.ToString() : text;
        }

        public Boolean IsPluginLoaded { get; }

        public Boolean IsPluginSafe { get; }

        /// <summary>
        /// Loaded and safe: the plugin's actions run.
        /// </summary>
        public Boolean IsPluginActive => this.IsPluginLoaded && this.IsPluginSafe;

        public Boolean IsUpdateAvailable { get; }

        public PluginCondition PluginCondition { get; }

        public String Message { get; }
    }
}
