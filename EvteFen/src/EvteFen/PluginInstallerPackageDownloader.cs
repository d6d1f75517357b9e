/*
 * Fetches plugin packages and their marketplace metadata through the shared HttpDownloader. The
 * constructor fixes, once, which package information endpoint to query and a source tag naming the
 * platform and software version, with a prerelease key appended when prereleases are included.
 * Package information is looked up by id, its icon is turned into Base64, and a profile preview is
 * built by downloading a package into a temporary directory and reading a default profile or,
 * failing that, the plugin assembly from it. Every public method catches exceptions, logs them and
 * returns false or null instead of throwing.
 */
namespace EvteFen
{
    using System;
    using System.Diagnostics;

    public class PluginInstallerPackageDownloader
    {
        // ------------------------------------------------------------------------------------------------------------
        #region Private Fields

        private readonly string _packageDownloadUserAgentHeader;
        private readonly string _packageInformationUrl;

        #endregion

        // ------------------------------------------------------------------------------------------------------------
        #region Constructors

        public PluginInstallerPackageDownloader()
        {
            // The endpoint and the tag are chosen only here, so changing IncludePrereleases after
            // construction does not affect this instance.
            this._packageInformationUrl = ServiceHelpers.IncludePrereleases
                                            ? ServiceConstants.PACKAGE_INFORMATION_URL_ALPHA
                                            : ServiceConstants.PACKAGE_INFORMATION_URL_DEFAULT;

            // The tag is the header constant, then '-win' or '-mac', then '/' and the software
            // version; in this class it is sent only as the source query parameter of information
            // requests.
            this._packageDownloadUserAgentHeader = $"{ServiceConstants.PACKAGE_DOWNLOAD_USER_AGENT_HEADER}-{(Helpers.IsWindows() ? "win" : "mac")}/{Helpers.ZalbevanSoftwareVersion}";

            if (ServiceHelpers.IncludePrereleases)
            {
                // With prereleases on, the key follows a dash, so the tag ends in the version, a
                // dash and the key.
                this._packageDownloadUserAgentHeader += $"-{ServiceHelpers.PrereleaseKey}";
            }
        }

        #endregion

        // ------------------------------------------------------------------------------------------------------------
        #region Public Methods

        public Boolean TryDownloadPackage(String clientId, String packageName, String packageDownloadUrl, String packageFilePath, Boolean sendEvents, Func<Int32, Boolean> progressCallback)
        {
            try
            {
                // Only the URL and the target path are checked; the client id, package name and
                // callback may be null, and anything that throws here is caught below and returned
                // as false.
                packageDownloadUrl.CheckNullOrEmptyArgument(nameof(packageDownloadUrl));
                packageFilePath.CheckNullOrEmptyArgument(nameof(packageFilePath));

                Tracer.Trace($"Downloading package {packageDownloadUrl} to {packageFilePath}...");

                // An earlier file at the target path is deleted first, so the path holds only what
                // this download writes.
                IoHelpers.DeleteFile(packageFilePath);

                // The package name travels wrapped in an ActionValue, together with the caller's
                // event flag and progress callback.
                if (!HttpDownloader.Instance.TryGetFile(clientId, packageDownloadUrl, packageFilePath, new ActionValue<String>(packageName), sendEvents, progressCallback))
                {
                    Tracer.Error("Background Download Failed.");
                    return false;
                }

                Tracer.Trace($"Downloaded {packageFilePath}...");

                return true;
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, $"Failed to download package.");
                return false;
            }
        }

        public Boolean TryDownloadPackageInformation(String packageId, out MarketplacePackageInfo.PackageInfo packageInfo)
        {
            // packageInfo is cleared first, but after a successful parse with a mismatched name it
            // stays assigned while false is returned, so callers must check the return value.
            packageInfo = null;

            try
            {
                Tracer.Trace($"Download package information for {packageId}...");

                var marketplaceBaseUrl = ServiceHelpers.GetCloudBaseUrl();

                // Get the plugin information
                var downloadUrl = $@"{marketplaceBaseUrl}/{this._packageInformationUrl}{ServiceConstants.PACKAGE_INFORMATION_DETAIL_URL}{packageId}?source={this._packageDownloadUserAgentHeader}";

                Tracer.Trace($"Downloading package information {downloadUrl}...");

                // Blocks on the async request with Result; a failed request surfaces as an
                // AggregateException and is caught below.
                var findPackageJson = HttpDownloader.Instance.GetStringAsync(downloadUrl).Result;
                if (String.IsNullOrEmpty(findPackageJson))
                {
                    Tracer.Error("Failed to download package information.");
                    return false;
                }

                if (!JsonHelpers.TryDeserializeAnyObject(findPackageJson, out packageInfo))
                {
                    Tracer.Error("Failed to parse package information.");
                    return false;
                }

                // The returned name must equal the requested id ignoring case, so 'Foo' requested
                // and 'foo' returned passes.
                if (!StringExtensions.EqualsNoCase(packageId, packageInfo.PackageName))
                {
                    Tracer.Error($"Plugin name mismatch, expected {packageId} but got {packageInfo.PackageName}...");
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "Failed to fetch package information.");
                return false;
            }
        }

        public String DownloadPackageIcon(MarketplacePackageInfo.PackageInfo packageInfo)
        {
            // The null-conditional read outside the try keeps a null packageInfo from throwing; it
            // then yields a null URL and a null result.
            var iconUrl = packageInfo?.Icon;

            try
            {
                Tracer.Verbose($"Downloading package icon {iconUrl}...");

                if (String.IsNullOrEmpty(iconUrl))
                {
                    return null;
                }

                // The downloaded bytes are decoded into a bitmap and re-encoded as Base64; a
                // failed byte download falls through to null.
                if (HttpDownloader.Instance.TryGetByteArray(iconUrl, out var pluginIconBytes))
                {
                    return BitmapImage.FromArray(pluginIconBytes).ToBase64String();
                }
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, $"Failed to download package icon {iconUrl}...");
            }

            return null;
        }

        public ApplicationProfilePreview DownloadApplicationProfilePreview(String clientId, String packageName, String packageDownloadUrl, DeviceType deviceType)
        {
            try
            {
                // Previews are made only for a single device type; any other returns null before
                // anything is downloaded.
                if (deviceType.IsSingleDevice() == false)
                {
                    return null;
                }

                // The package goes into a temporary directory that is disposed once the preview is
                // read or the download fails.
                using (var directory = new TemporaryDirectory())
                {
                    var packageFilePath = directory.GetTempFileName();
                    // No events are sent and no progress callback is given for this download.
                    if (this.TryDownloadPackage(clientId, packageName, packageDownloadUrl, packageFilePath, false, null) == false)
                    {
                        return null;
                    }

                    // The single-device check is repeated inside, so that method can also be
                    // called directly on an existing package file.
                    var preview = this.ReadApplicationProfilePreview(packageFilePath, deviceType);
                    return preview;
                }
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, $"Failed to fetch profile preview.");
            }

            return null;
        }

        public ApplicationProfilePreview ReadApplicationProfilePreview(String packageFilePath, DeviceType deviceType)
        {
            try
            {
                if (!deviceType.IsSingleDevice())
                {
                    return null;
                }

                // A null package ends the read with null; the package is disposed when the method
                // leaves.
                using var package = PluginLibraryPackage.Open(packageFilePath);
                if (package == null)
                {
                    return null;
                }

                // try the default profile first
                if (package.TryExtractDefaultProfile(deviceType, out var profilePackageFilePath))
                {
                    // A profile bundled with the package wins; if it cannot be read, the assembly
                    // is tried next.
                    if (ApplicationProfilePreview.TryReadFromProfilePackage(profilePackageFilePath, out var profile))
                    {
                        return profile;
                    }
                }

                // then if nothing, fall back into json generation
                if (package.TryExtractPluginAssembly(out var pluginAssemblyFilePath))
                {
                    // The preview is generated from the plugin assembly for the given device type
                    // only when no default profile was read.
                    if (ApplicationProfilePreview.TryReadFromPluginAssembly(pluginAssemblyFilePath, deviceType, out var profile))
                    {
                        return profile;
                    }
                }

                // Reached when neither source gave a preview, including when extraction succeeded
                // but reading failed.
                Tracer.Warning($"There's no profiles in the package.");
                return null;
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "Failed to read application preview.");
            }

            return null;
        }

        #endregion
    }
}
