namespace EvteFen
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using Zalbevan;

    /// <summary>The library package manager's members that the plugin manager and the configuration API call.</summary>
    public partial class LibraryPackageManager
    {
        /// <summary>The installed library packages of every type, each once.</summary>
        public IEnumerable<LibraryPackageInfo> GetLibraryPackageList()
            => Enum.GetValues<LibraryPackageType>()
                   .Where(type => type != LibraryPackageType.Unknown)
                   .SelectMany(this.GetLibraryPackageList)
                   .GroupBy(info => (info.Type, info.Name.ToLowerInvariant()))
                   .Select(group => group.First())
                   .ToList();

        /// <summary>Reads the marketplace list that the last update backed up (for a start without the cloud).</summary>
        public void UpdateMarketplaceInfoFromBackup() => this.UpdateMarketplaceInfoFromBackup(this.GetMarketplaceInfoFilePath());

        /// <summary>True when the marketplace list offers a newer version of the package than the given one.</summary>
        public Boolean IsPackageUpdateAvailable(String packageName, String packageVersion)
            => this.TryGetPackageInfo(packageName, out var packageInfo)
               && !String.IsNullOrEmpty(packageInfo.InstallationFile)
               && SoftwareVersionComparer.CompareVersions(packageInfo.Version, packageVersion) == VersionComparison.OlderVersionNewRelease;

        /// <summary>Installs the marketplace package with this id.</summary>
        public Boolean InstallLibraryPackageFromRemotePackage(String clientId, String packageId) => this.InstallFromMarketplace(clientId, packageId);

        /// <summary>Installs a library package file of this machine.</summary>
        public Boolean InstallLibraryPackageFromLocalPackage(String clientId, String packageFilePath) => this.InstallFile(clientId, packageFilePath);
    }
}
