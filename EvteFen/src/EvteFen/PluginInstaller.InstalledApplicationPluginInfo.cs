/*
 * Holds the read-only view models that the installer returns for plugin listings. Each
 * MarketplacePluginInfoModel merges package metadata, marketplace package data, the installed
 * plugin's details and the results of signature checks, and an InstalledApplicationPluginModel
 * pairs it with the matching installed application and a profile preview.
 */
namespace EvteFen
{
    using System;

    partial class PluginInstaller
    {
        public class MarketplacePluginInfoModel
        {
            public string Name { get; }

            public string DisplayName { get; }

            public string Description { get; }

            public string Author { get; }

            public string Version { get; }

            public string Icon { get; }

            public Boolean RequiresAdminInstall { get; }

            public Boolean RequiresAdminUninstall { get; }

            public Boolean RequireApplicationCloseOnInstall { get; }

            public Boolean HasHapticMapping { get; }

            public String PackageName { get; }

            public String InstalledVersion { get; }

            public String[] Categories { get; }

            /// <summary>
            /// Null where the caller ran no signature check; GetPluginsForInstalledApplications
            /// always passes null for both nullable flags.
            /// </summary>
            public Boolean? IsPluginPackageSigned { get; }

            public Boolean? IsSecurityUpdateRequired { get; }

            public MarketplacePluginInfoModel(
                PluginLibraryPackageMetadata pluginMetadata,
                MarketplacePackageInfo.PackageInfo packageInfo,
                PluginInfo pluginInfo,
                String pluginIcon,
                Boolean? isPluginPackageSigned,
                Boolean? isSecurityUpdateRequired)
            {
                this.Name = pluginMetadata.Name;
                this.DisplayName = pluginMetadata.DisplayName;
                this.Description = pluginMetadata.Description;
                this.Author = pluginMetadata.Author;
                this.Version = pluginMetadata.Version;
                // Picks the first non-null icon: a downloaded icon wins, then the largest embedded
                // size down to the smallest, so a package with only a 32x32 icon and no download
                // yields that 32x32 value.
                this.Icon = pluginIcon ?? pluginMetadata.Icon256x256 ?? pluginMetadata.Icon48x48 ?? pluginMetadata.Icon32x32 ?? pluginMetadata.Icon16x16;
                this.RequiresAdminInstall = pluginMetadata.RequiresAdminInstall;
                this.RequiresAdminUninstall = pluginMetadata.RequiresAdminUninstall;
                this.RequireApplicationCloseOnInstall = pluginMetadata.RequireApplicationCloseOnInstall;
                this.PackageName = packageInfo.PackageName;
                this.HasHapticMapping = pluginMetadata.HasHapticMapping;
                // Null when no installed plugin was found, which marks the package as not
                // installed.
                this.InstalledVersion = pluginInfo?.Version;
                // A null or empty category array falls back to the shared defaults: null?.Length
                // gives null and null > 0 is false, so both cases take the default.
                this.Categories = (packageInfo.Categories?.Length > 0) ? packageInfo.Categories : MarketplacePackageInfo.DefaultCategories;
                this.IsPluginPackageSigned = isPluginPackageSigned;
                this.IsSecurityUpdateRequired = isSecurityUpdateRequired;
            }
        }

        /// <summary>
        /// Ties a plugin model to an installed application and to a profile preview for one device
        /// type; either of these may be null.
        /// </summary>
        public class InstalledApplicationPluginModel
        {
            public MarketplacePluginInfoModel PluginInfo { get; }

            public NativeApplication ApplicationInfo { get; }

            public DeviceType DefaultProfilePreviewDeviceType { get; }

            public ApplicationProfilePreview DefaultProfilePreview { get; }

            public InstalledApplicationPluginModel(
                MarketplacePluginInfoModel pluginInfo,
                NativeApplication nativeApplication,
                DeviceType defaultProfilePreviewDeviceType,
                ApplicationProfilePreview defaultProfilePreview)
            {
                this.PluginInfo = pluginInfo;
                this.ApplicationInfo = nativeApplication;
                this.DefaultProfilePreviewDeviceType = defaultProfilePreviewDeviceType;
                this.DefaultProfilePreview = defaultProfilePreview;
            }
        }
    }
}
