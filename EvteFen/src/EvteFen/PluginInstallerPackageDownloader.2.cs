namespace EvteFen
{
    using System;
    using System.IO;
    using EvteFen = global::Zalbevan.EvteFen;

    /// <summary>
    /// Provides functionality for downloading plugin installer packages and plugin information.
    /// </summary>
    public class PluginInstallerPackageDownloader
    {
        private readonly EvteFen evteFen;
        private readonly string userAgent;
        private readonly string apiEndpointPart;
        private readonly string tempDirectory;

        private readonly HttpDownloader apiDownloader;
        private readonly HttpDownloader blobDownloader;

        public PluginInstallerPackageDownloader(EvteFen evteFen)
        {
            this.evteFen = evteFen;

            // The prerelease flag switches the API path for every catalogue request made by this
            // instance, so it is fixed at construction.
            this.apiEndpointPart = ServiceHelpers.IncludePrereleases ? "/api/v3.1_prerelease/" : "/api/v3.1/";
            this.userAgent = $"{(Helpers.IsWindows() ? "Plugin Installer Win" : "Plugin Installer Mac")}/{Helpers.ZalbevanSoftwareVersion}";

            if (ServiceHelpers.IncludePrereleases)
            {
                // The prerelease key is appended to the user agent, which is sent as a query
                // parameter with each package information request.
                this.userAgent = this.userAgent + "+" + ServiceHelpers.PrereleaseKey;
            }

            // Only a path is built here; nothing in this class creates or cleans this directory.
            this.tempDirectory = Path.Combine(Helpers.GetZalbevanTempDirectory(), "PluginDownloadTemp");

            // Catalogue requests and package or icon blobs go through separate downloaders owned
            // by the library package manager, so they are shared rather than created per instance.
            this.apiDownloader = evteFen.LibraryPackageManager.ApiDownloader;
            this.blobDownloader = evteFen.LibraryPackageManager.BlobDownloader;
        }

        /// <summary>
        /// Downloads the plugin package and stores it at the given file path.
        /// </summary>
        /// <param name="clientId">ClientId for the current EvteFen process.</param>
        /// <param name="packageName">Name of the plugin package, used for debug information only.</param>
        /// <param name="packageDownloadUrl">URL to download plugin package from.</param>
        /// <param name="packageFilePath">Path of the destination .lplug4 file.</param>
        /// <param name="sendEvents">If true, post an analytics event when the download is done.</param>
        /// <param name="progressCallback">The progress callback.</param>
        public bool TryDownloadPackage(
            string clientId,
            string packageName,
            string packageDownloadUrl,
            string packageFilePath,
            bool sendEvents,
            Func<int, bool> progressCallback)
        {
            // Every failure, including argument checks and exceptions from the downloader, is
            // reported as false rather than thrown.
            try
            {
                packageDownloadUrl.CheckNullOrEmptyArgument(nameof(packageDownloadUrl));
                packageFilePath.CheckNullOrEmptyArgument(nameof(packageFilePath));

                Tracer.Trace($"Will download plugin package from '{packageDownloadUrl}' to '{packageFilePath}'.");

                // Ensure the destination file is removed before downloading
                IoHelpers.DeleteFile(packageFilePath);

                // A false result from the downloader, such as a cancelled progress callback or a
                // failed transfer, is treated as a failed download.
                if (!this.blobDownloader.GetFile(
                    clientId,
                    packageDownloadUrl,
                    packageFilePath,
                    new PackageRef<string>(packageName),
                    sendEvents,
                    progressCallback))
                {
                    Tracer.Error("Failed while downloading plugin package");

                    return false;
                }
            }
            catch (Exception e)
            {
                Tracer.Error(e, "Exception while downloading private plugin package");
                return false;
            }

            Tracer.Trace($"Downloaded plugin package '{packageFilePath}'.");

            return true;
        }

        /// <summary>
        /// Downloads the provided package's information.
        /// </summary>
        /// <param name="packageId">The package identifier.</param>
        /// <param name="packageInfo">Will receive package information on success.</param>
        public bool TryDownloadPackageInformation(string packageId, out MarketplacePackageInfo.PackageInfo packageInfo)
        {
            // Null is assigned first so the out value is defined on every failure path, including
            // exceptions.
            packageInfo = null;

            try
            {
                Tracer.Trace($"Will download plugin information for '{packageId}'");

                var cloudBaseUrl = ServiceHelpers.GetCloudBaseUrl();

                // The package id and user agent are inserted without URL encoding, so they are
                // expected to hold only characters valid in a query string.
                var packageInfoUrl = $"{cloudBaseUrl}/plugins{this.apiEndpointPart}packages?packageName={packageId}&userAgent={this.userAgent}";

                Tracer.Trace($"Downloading plugin information from '{packageInfoUrl}'");

                // This blocks on the async call; any failure surfaces as an AggregateException and
                // is caught below.
                var packageInfoString = this.apiDownloader.GetStringAsync(packageInfoUrl).Result;

                // An empty or null response counts as a failed download, not as a missing package.
                if (!string.IsNullOrEmpty(packageInfoString))
                {
                    if (!JsonHelpers.TryDeserializeAnyObject(packageInfoString, out packageInfo))
                    {
                        Tracer.Error("Failed while deserializing plugin information.");
                        return false;
                    }

                    // The server response must describe the requested package, compared
                    // case-insensitively; a mismatch is rejected even though it deserialized.
                    if (!packageId.EqualsNoCase(packageInfo.PackageName))
                    {
                        Tracer.Error($"Requested plugin information '{packageId}' does not match received package '{packageInfo.PackageName}'");

                        return false;
                    }
                }
                else
                {
                    Tracer.Error("Failed while downloading plugin information.");

                    return false;
                }
            }
            catch (Exception e)
            {
                Tracer.Error(e, $"Exception while downloading plugin information");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Downloads the package icon and returns the base64 encoded icon string.
        /// </summary>
        /// <param name="packageInfo">Package information where the icon URL is defined.</param>
        public string DownloadPackageIcon(MarketplacePackageInfo.PackageInfo packageInfo)
        {
            // Returns null when no icon is defined or when download or image decoding fails;
            // callers must handle null.
            try
            {
                var packageIconUrl = packageInfo.Icon;
                if (string.IsNullOrEmpty(packageIconUrl))
                {
                    Tracer.Warning($"Plugin {packageInfo.PackageName} has no icon defined from server");
                    return null;
                }

                var iconData = this.blobDownloader.GetByteArrayAsync(packageIconUrl).Result;
                return BitmapImage.FromArray(iconData).ToBase64String();
            }
            catch (Exception e)
            {
                Tracer.Error(e, $"Failed while downloading plugin package icon.");
            }

            return null;
        }

        /// <summary>
        /// Extracts either the default profile from the plugin package preview data, or the image resources from plugin assembly.
        /// </summary>
        /// <param name="clientId">ClientId for the current EvteFen process.</param>
        /// <param name="packageName">Name of the plugin package, used for debug information only.</param>
        /// <param name="packageDownloadUrl">URL to download plugin package from.</param>
        /// <param name="deviceType">Device that the generated profile will be limited to.</param>
        public ApplicationProfilePreview DownloadApplicationProfilePreview(string clientId, string packageName, string packageDownloadUrl, DeviceType deviceType)
        {
            try
            {
                // Previews are built for one device only; a combined device type yields no
                // preview.
                if (!deviceType.IsSingleDevice())
                {
                    return null;
                }

                // The package is downloaded into a disposable directory so it is removed once the
                // preview has been read or has failed.
                using (var tempDir = new TemporaryDirectory())
                {
                    var tempFilePath = tempDir.GetTempFileName();

                    // Step 1: Downloading the .lplug4 plugin package to temporary location
                    if (!this.TryDownloadPackage(clientId, packageName, packageDownloadUrl, tempFilePath, false, null))
                    {
                        return null;
                    }

                    using (var libPackage = PluginLibraryPackage.Open(tempFilePath))
                    {
                        // Step 2: Opening the downloaded package
                        if (libPackage == null)
                        {
                            return null;
                        }

                        // Step 3: Trying to extract the default profile binary
                        if (libPackage.TryExtractDefaultProfile(deviceType, out var extractedProfileFile))
                        {
                            // We have succeeded, read the default profile preview from the DefaultProfile binary data
                            if (ApplicationProfilePreview.TryReadFromProfilePackage(extractedProfileFile, out var profilePreviewData))
                            {
                                return profilePreviewData;
                            }
                        }

                        // Failure to extract the default profile binary, not all plugins ship one! Let's try the plugin assembly then.
                        if (libPackage.TryExtractPluginAssembly(out var extractedPluginPath))
                        {
                            // We have succeeded, read the profile preview from the plugin assembly resources
                            if (ApplicationProfilePreview.TryReadFromPluginAssembly(extractedPluginPath, deviceType, out var profilePreviewData))
                            {
                                return profilePreviewData;
                            }
                        }
                        
                        Tracer.Warning($"Failed to read profile preview from downloaded plugin package");
                        return null;
                    }
                }
            }
            catch (Exception e)
            {
                Tracer.Error(e, $"Failed while downloading profile preview from remote plugin package.");
            }

            return null;
        }
    }
}
