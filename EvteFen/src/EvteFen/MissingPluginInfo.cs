/*
 * Joins the plugin name and display name from library metadata with the package name from
 * marketplace package info.
 */
namespace EvteFen
{
    using System;

    public class MissingPluginInfo
    {
        public String PluginName { get; }
        public String PackageName { get; }
        public String DisplayName { get; }

        public MissingPluginInfo(MarketplacePackageInfo.PackageInfo packageInfo, PluginLibraryPackageMetadata metadata)
        {
            this.PluginName = ((LibraryPackageMetadata)metadata).Name;
            this.PackageName = packageInfo.PackageName;
            this.DisplayName = ((LibraryPackageMetadata)metadata).DisplayName;
        }
    }
}
