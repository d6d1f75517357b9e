/*
 * Holds the description of one software update package, set through the constructor or property by
 * property. The package file path is not a constructor argument and is assigned on its own.
 * IsUpdateAvailable decides by comparing this package's version with a given one.
 */
namespace Zalbevan
{
    using System;

    public class SoftwareUpdateInfo
    {
        public String PackageType { get; set; }

        public String Version { get; set; }

        public String DownloadUrl { get; set; }

        public Int32 PackageSize { get; set; }

        public Byte[] PackageHash { get; set; }

        public String ReleaseInfo { get; set; }

        public String PackageFilePath { get; set; }

        /// <summary>
        /// Leaves every property null or zero, for object-initializer or deserializer use.
        /// </summary>
        public SoftwareUpdateInfo() { }

        public SoftwareUpdateInfo(
            String packageType,
            String version,
            String downloadUrl,
            Int32 packageSize,
            Byte[] packageHash,
            String releaseInfo)
        {
            this.PackageType = packageType;
            this.Version = version;
            this.DownloadUrl = downloadUrl;
            this.PackageSize = packageSize;
            this.PackageHash = packageHash;
            this.ReleaseInfo = releaseInfo;
        }

        /// <summary>
        /// Argument order matters: this.Version goes first. True only for the
        /// OlderVersionNewRelease result; equal versions or any other result give false.
        /// </summary>
        public Boolean IsUpdateAvailable(String version) =>
            SoftwareVersionComparer.CompareVersions(this.Version, version) == VersionComparison.OlderVersionNewRelease;
    }
}
