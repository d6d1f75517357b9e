/*
 * Stores three names read once at construction, taking the plugin and display names from library
 * metadata and the package name from a marketplace package record.
 */
namespace EvteFen
{
    using System;

    using Zalbevan;

    public class MissingPluginInfo
    {
        private readonly String pluginName;
        private readonly String packageName;
        private readonly String displayName;

        public String PluginName => this.pluginName;
        public String PackageName => this.packageName;
        public String DisplayName => this.displayName;

        /// <summary>
        /// Both arguments must be non-null. Later changes to packageInfo's setters do not affect
        /// the stored values.
        /// </summary>
        public MissingPluginInfo(MarketplacePackageInfo.PackageInfo packageInfo, PluginLibraryPackageMetadata metadata)
        {
            this.pluginName   = metadata.Name;
            this.packageName  = packageInfo.PackageName;
            this.displayName  = metadata.DisplayName;
        }
    }
}
