/*
 * Describes one downloadable software package (its type, version, download location, size, hash,
 * release notes and local file path) and checks, through the shared version comparer, whether it
 * counts as an update against a given version.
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

        /// <summary>
        /// The parameterized constructor leaves this null until it is assigned separately.
        /// </summary>
        public String PackageFilePath { get; set; }

        public SoftwareUpdateInfo()
        {
        }

        public SoftwareUpdateInfo(String packageType, String version, String downloadUrl, Int32 packageSize, Byte[] packageHash, String releaseInfo)
        {
            this.PackageType = packageType;
            this.Version = version;
            this.DownloadUrl = downloadUrl;
            this.PackageSize = packageSize;
            this.PackageHash = packageHash;
            this.ReleaseInfo = releaseInfo;
        }

        /// <summary>
        /// A null version gives false without any comparison; otherwise the result rests entirely
        /// on the comparer returning OlderVersionNewRelease for this package's Version against the
        /// given one.
        /// </summary>
        public Boolean IsUpdateAvailable(string version) => version != null && SoftwareVersionComparer.CompareVersions(Version, version) == VersionComparison.OlderVersionNewRelease;
    }
}
