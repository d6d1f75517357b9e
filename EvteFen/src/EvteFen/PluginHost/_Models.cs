/*
 * Defines data models for plugin info and modes, a wrapper for a single value, and a process-wide
 * cache of remote action icons. The constructors that take a host Plugin or PluginMode copy it
 * into these models, turning icons into Base64 strings and mode trees into nested lists. The
 * parameterless constructors leave properties at their defaults.
 */
namespace EvteFen.PluginHost
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public class PluginInfoModel : BaseModel
    {
        public string Author { get; set; }

        public string Copyright { get; set; }

        public string Version { get; set; }

        public string Homepage { get; set; }

        public string Icon16x16 { get; set; }

        public string Icon32x32 { get; set; }

        public string Icon48x48 { get; set; }

        public string Icon256x256 { get; set; }

        public List<PluginModeModel> Modes { get; set; }

        /// <summary>
        /// Defaults to DeviceType.All when not set.
        /// </summary>
        public DeviceType SupportedDevices { get; set; } = DeviceType.All;

        public bool HasNoApplication { get; set; } = false;

        public bool UsesApplicationApiOnly { get; set; } = false;

        public PluginInfoModel() : base() { }

        public PluginInfoModel(Plugin plugin)
            : base(plugin.Name, plugin.Info.DisplayName, plugin.Info.Description)
        {
            this.Author = plugin.Info.Author;
            this.Copyright = plugin.Info.Copyright;
            this.Version = plugin.Info.Version;
            this.Homepage = plugin.Info.Homepage;
            this.Icon16x16 = plugin.Info.Icon16x16.ToBase64String();
            this.Icon32x32 = plugin.Info.Icon32x32.ToBase64String();
            this.Icon48x48 = plugin.Info.Icon48x48.ToBase64String();
            this.Icon256x256 = plugin.Info.Icon256x256.ToBase64String();
            // Each top-level mode is converted, and PluginModeModel recurses into its sub-modes.
            this.Modes = plugin.Modes.Select(a => new PluginModeModel(a)).ToList();
            this.SupportedDevices = plugin.SupportedDevices;
            this.HasNoApplication = plugin.HasNoApplication;
            this.UsesApplicationApiOnly = plugin.UsesApplicationApiOnly;
        }
    }

    public class PluginModeModel : BaseModel
    {
        public bool IsCustomizable { get; set; }

        public string ParentModeName { get; set; }

        public List<PluginModeModel> SubModes { get; set; }

        public PluginModeModel() : base() { }

        public PluginModeModel(PluginMode pluginMode)
            : base(pluginMode.Name, pluginMode.DisplayName, pluginMode.Description)
        {
            this.IsCustomizable = pluginMode.IsCustomizable;
            this.ParentModeName = pluginMode.ParentName;
            // Sub-modes are recursed only when HasSubModes is true; otherwise SubModes is null
            // rather than empty, which ToPluginMode carries back as a null array.
            this.SubModes = pluginMode.HasSubModes
                ? pluginMode.GetSubModes().Select(a => new PluginModeModel(a)).ToList()
                : null;
        }
    }

    public class ValueModel
    {
        public object Value { get; set; }

        public ValueModel() { }

        public ValueModel(Object value) { this.Value = value; }
    }

    public class RemoteActionInfoCache : RemoteItemCache<RemoteActionInfoItem>
    {
        /// <summary>
        /// Lazy creates the single instance once, on first access to Instance, even when callers
        /// arrive concurrently.
        /// </summary>
        private static readonly Lazy<RemoteActionInfoCache> lazyCache = new Lazy<RemoteActionInfoCache>(() => new RemoteActionInfoCache());

        public static RemoteActionInfoCache Instance => lazyCache.Value;

        /// <summary>
        /// The private constructor leaves Instance as the only way to get the cache, which is named
        /// after the class and uses the default memory limit.
        /// </summary>
        private RemoteActionInfoCache() : base(nameof(RemoteActionInfoCache)) { }

        /// <summary>
        /// Adding an action name that is already cached leaves the old item in place, so RemoveItem
        /// must come first to change it.
        /// </summary>
        public void AddItem(string actionName, RemoteActionInfoItem item)
        {
            base.Add(actionName, item);
        }

        public void RemoveItem(string actionName)
        {
            base.Remove(actionName);
        }

        public bool TryGetItem(string actionName, out RemoteActionInfoItem item)
        {
            return base.TryGet(actionName, out item);
        }
    }

    public class RemoteActionInfoItem
    {
        public string IconText { get; set; }

        public byte[] Icon { get; set; }
    }
}
