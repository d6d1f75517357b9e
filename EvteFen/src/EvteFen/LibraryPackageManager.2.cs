/*
 * Manages installed library packages and the marketplace catalogue for the service. A package file
 * is unpacked into a temporary directory and its metadata read. Plugin and plugin-framework
 * packages are then copied into their target directory, while profile packages are parsed and
 * handed to the app through an event, together with the marketplace entries of the plugins they
 * need. The marketplace catalogue is fetched in the background into a shared array, guarded by an
 * updating flag and a single retry timer under one lock. It is written to an encrypted backup
 * file, which is read back when a download throws. Outcomes leave as events and telemetry, and
 * failures go through one ReportError overload that returns false for every non-success code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace EvteFen
{
    using EvteFen = global::Zalbevan.EvteFen;
    public partial class LibraryPackageManager : EvteFenManagerBase
    {
        /// <summary>
        /// Both query strings are built once here and glued into every marketplace URL. The version
        /// query starts with '?' and the prerelease query with '&amp;', so they must stay in that
        /// order: version query first, prerelease query after it.
        /// </summary>
        public LibraryPackageManager(INativeApi nativeApi, EvteFen evteFen)
            : base(nativeApi, evteFen)
        {
            // The service-wide prerelease setting picks whether the marketplace is asked to
            // include or exclude prerelease packages.
            this._prereleaseKeyQuery = ServiceHelpers.IncludePrereleases ? "&included=prereleases" : "&excluded=prereleases";
            // For example, on Windows this gives "?core=windows&coreVer=" followed by the running
            // software version. On any other platform "mac" is sent.
            this._zalbevanVersionQuery = $"?core={(Helpers.IsWindows() ? "windows" : "mac")}" + $"&coreVer={Helpers.ZalbevanSoftwareVersion}";
            var tracedVersionQuery = this._zalbevanVersionQuery;
            if (ServiceHelpers.IncludePrereleases)
            {
                // The real prerelease key goes only into the query that is sent. The traced copy
                // gets asterisks in its place, so the key does not appear in the log.
                this._zalbevanVersionQuery += "&includedKey=" + ServiceHelpers.PrereleaseKey;
                tracedVersionQuery += "&includedKey=***";
            }
            Tracer.Trace($"Marketplace: {ServiceHelpers.GetCloudBaseUrl()}, prereleases: {this._prereleaseKeyQuery}, version query: {tracedVersionQuery}.");
        }

        /// <summary>
        /// Startup cleanup and install, done in a fixed order. Old media directories and temporary
        /// profiles are removed first. Plugin API packages are installed before plugin library
        /// packages dropped in the Zalbevan folders. The marketplace refresh comes last. An
        /// exception stops the remaining steps and is only logged.
        /// </summary>
        public void Start()
        {
            try
            {
                Tracer.Trace("Starting");
                this.RemoveMediaPackages();
                // Remove temporary profiles.
                IoHelpers.DeleteDirectory(this.GetProfileTempDirectoryPath());
                // InstallFile is passed as the per-file callback. It is called with a null client
                // id, and every package file found is deleted after the attempt.
                this.InstallLibraryPackages("*" + PluginApiPackageMetadata.PackageExtension, this.InstallFile);
                this.InstallLibraryPackages("*" + PluginLibraryPackageMetadata.PackageExtension, this.InstallFile);
                // The returned task is not awaited, so Start returns while the marketplace
                // catalogue is still downloading. Until it arrives, the availability checks report
                // false.
                this.UpdateMarketplaceInfo();
                Tracer.Trace("Started");
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "Exception while starting.");
            }
        }

        /// <summary>
        /// Only a pending retry timer is disposed here, under the same lock that
        /// RequestMarketplaceInfoUpdate uses. A marketplace download already running is not
        /// cancelled.
        /// </summary>
        public void Stop()
        {
            Tracer.Trace("Stopping");

            lock (this._marketplaceInfoSyncRoot)
            {
                this._marketplaceInfoRetryTimer?.Dispose();
                this._marketplaceInfoRetryTimer = null;
            }

            Tracer.Trace("Stopped");
        }

        /// <summary>
        /// Reads one value from the cloud storage API by blocking on the download task. Any
        /// failure, including one wrapped by Result, is logged and gives null.
        /// </summary>
        private string GetStorageKey(string key)
        {
            try
            {
                Tracer.Trace("Getting storage key \"" + key + "\"...");

                string storageKeyUrl = ServiceHelpers.GetCloudBaseUrl() + "/apps/apis/v1/zalbevan_storage/" + key;
                var storageKeyValue = this.ApiDownloader.GetStringAsync(storageKeyUrl).Result;
                return storageKeyValue;
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "Exception while getting key.");
            }
            return null;
        }

        /// <summary>
        /// A lazy iterator: nothing is read from disk until the caller enumerates it. A missing
        /// root directory yields nothing, and subdirectories whose metadata cannot be read are
        /// skipped silently.
        /// </summary>
        public IEnumerable<LibraryPackageInfo> GetLibraryPackageList(LibraryPackageType libraryPackageType)
        {
            var rootDirectoryPath = LibraryPackageHelpers.GetRootDirectoryPath(libraryPackageType);
            var rootDirectoryInfo = new DirectoryInfo(rootDirectoryPath);
            if (!rootDirectoryInfo.Exists)
            {
                yield break;
            }

            foreach (var packageDirectory in rootDirectoryInfo.EnumerateDirectories())
            {
                if (!LibraryPackageMetadata.TryReadFromDirectory(packageDirectory.FullName, out var metadata))
                {
                    continue;
                }
                // The marketplace flag comes from the catalogue held at the moment of enumeration.
                // It is false while no catalogue has been loaded.
                yield return new LibraryPackageInfo(metadata, this.IsPackageAvailableInMarketplace(metadata.Name));
            }
        }

        /// <summary>
        /// Returns null when the package directory or its metadata is missing. Otherwise it returns
        /// the package info with one item per file in the package folder.
        /// </summary>
        public LibraryPackageContent GetLibraryPackageContent(LibraryPackageType libraryPackageType, string libraryPackageName)
        {
            var directoryPath = LibraryPackageHelpers.GetPackageDirectoryPath(libraryPackageType, libraryPackageName);
            if (!Directory.Exists(directoryPath))
            {
                Tracer.Trace($"Package directory \"{directoryPath}\" does not exist.");
                return null;
            }

            if (!LibraryPackageMetadata.TryReadFromDirectory(directoryPath, out var metadata))
            {
                Tracer.Trace($"Library package content directory \"{directoryPath}\" does not contain valid package metadata.");
                return null;
            }

            var result = new LibraryPackageContent(new LibraryPackageInfo(metadata, this.IsPackageAvailableInMarketplace(metadata.Name)));

            if (!Directory.Exists(directoryPath))
            {
                Tracer.Trace($"Package directory \"{directoryPath}\" does not exist.");
                return null;
            }

            var directoryInfo = new DirectoryInfo(directoryPath);
            // Only files directly in the package folder are listed, not those in subfolders such
            // as the metadata folder. For example, "my_photo.png" becomes an item whose display
            // name is derived from "my_photo" by MakeDisplayName.
            foreach (var fileInfo in directoryInfo.EnumerateFiles())
            {
                var libraryPackageItem = new LibraryPackageItem(fileInfo.FullName, Path.GetFileNameWithoutExtension(fileInfo.Name).MakeDisplayName());
                result.LibraryPackageItems.Add(libraryPackageItem);
            }

            return result;
        }

        /// <summary>
        /// Only the success message names the package. A failure shows a generic text, so metadata
        /// is used only when success is true.
        /// </summary>
        public void ShowInstallResultMessage(bool success, LibraryPackageMetadata metadata)
        {
            if (success)
            {
                this.EvteFen.MessageCenter.AddItem(ZalbevanMessageCenterItemSeverity.Success, $"{metadata.GetPackageTypeDisplayName()} {metadata.DisplayName} installed successfully", "");
            }
            else
            {
                this.EvteFen.MessageCenter.AddItem(ZalbevanMessageCenterItemSeverity.Error, "Failed to install", "");
            }
        }

        public event EventHandler<LibraryPackageInstallationStartedEventArgs> InstallationStarted;
        public event EventHandler<LibraryPackageInstallationFinishedEventArgs> InstallationFinished;
        public event EventHandler<LibraryPackageListChangedEventArgs> LibraryPackageListChanged;

        /// <summary>
        /// The same as the three-argument overload, for callers such as InstallLibraryPackages that
        /// need only the true or false result.
        /// </summary>
        public bool InstallFile(string clientId, string libraryPackageFilePath) => this.InstallFile(clientId, libraryPackageFilePath, out _);

        /// <summary>
        /// Installs a package file. The archive is extracted to a temporary directory and its
        /// metadata read. Plugin and plugin-framework packages are then copied into place, while
        /// profile packages are routed to the profile flow. Failures go through ReportError, which
        /// raises InstallationFinished and returns false. On success, InstallationFinished and
        /// telemetry are sent here, and true is returned. metadata stays null if reading it fails.
        /// </summary>
        public bool InstallFile(string clientId, string libraryPackageFilePath, out LibraryPackageMetadata metadata)
        {
            metadata = null;

            try
            {
                Tracer.Trace($"Installing package “{libraryPackageFilePath}”");
                if (!File.Exists(libraryPackageFilePath))
                {
                    return this.ReportError(clientId, libraryPackageFilePath, ZalbevanErrorCodes.FileNotFound, "File does not exist");
                }

                // The extracted copy lives only inside this block. Disposing the temporary
                // directory removes it once installation has copied what it needs.
                using (var temporaryDirectory = new TemporaryDirectory())
                {
                    var directoryPath = temporaryDirectory.DirectoryPath;
                    if (!ZipHelpers.ExtractToDirectory(libraryPackageFilePath, directoryPath))
                    {
                        return this.ReportError(clientId, libraryPackageFilePath, ZalbevanErrorCodes.GenericError, "Failed to extract package file");
                    }

                    if (!LibraryPackageMetadata.TryReadFromDirectory(directoryPath, out metadata))
                    {
                        return this.ReportError(clientId, libraryPackageFilePath, ZalbevanErrorCodes.InvalidFileFormat, $"Invalid package metadata");
                    }

                    var packageType = metadata.GetPackageType();
                    var installationStarted = this.InstallationStarted;
                    if (installationStarted != null)
                    {
                        // Listeners are invoked through Helpers.BeginInvoke rather than directly,
                        // and only after the metadata has been read. A file that fails to extract
                        // gets InstallationFinished without a preceding InstallationStarted.
                        Helpers.BeginInvoke(installationStarted, this, new LibraryPackageInstallationStartedEventArgs(clientId, packageType, metadata.Name));
                    }

                    if (packageType != LibraryPackageType.Plugin &&
                        packageType != LibraryPackageType.PluginFramework)
                    {
                        // A profile is handed on by its original file path rather than the
                        // extracted directory, because the profile manager parses the file itself.
                        if (packageType == LibraryPackageType.Profile)
                        {
                            return this.InstallApplicationProfileFile(clientId, libraryPackageFilePath);
                        }

                        return this.ReportError(clientId, metadata, ZalbevanErrorCodes.InvalidFileFormat, $"Package type '{packageType}' does not match file type.");
                    }

                    var packageFileName = Path.GetFileName(libraryPackageFilePath);
                    // Telemetry gets the file name only for locally supplied files. Marketplace
                    // downloads carry the marketplace extension and report null, so temporary
                    // download names are not sent.
                    packageFileName = packageFileName.EndsWithNoCase(ServiceHelpers.MarketplacePackageExtension) ? null : packageFileName;

                    if (InstallLibraryPackageFile(metadata, directoryPath))
                    {
                        Tracer.Trace("Library package installed.");
                        var installationFinished = this.InstallationFinished;
                        if (installationFinished != null)
                        {
                            Helpers.BeginInvoke(installationFinished, this, new LibraryPackageInstallationFinishedEventArgs(clientId, packageType, metadata.Name, ZalbevanErrorCodes.Success, "", null));
                        }
                        ServiceTelemetrySender.LibraryPackageInstalled(packageType, metadata.Name, metadata.Version, packageFileName, ZalbevanErrorCodes.Success, null, metadata.DisplayName);
                    }
                    else
                    {
                        return this.ReportError(clientId, packageType, metadata.Name, metadata.Version, packageFileName, ZalbevanErrorCodes.GenericError, "Could not install library package file");
                    }
                }
            }
            catch (Exception ex)
            {
                return this.ReportError(clientId, libraryPackageFilePath, ZalbevanErrorCodes.GenericError, "Exception while installing library package file: " + ex.Message);
            }

            return true;
        }

        /// <summary>
        /// Before copying, any installed copy is removed only if its version is not newer than the
        /// incoming one. The result of that removal is not checked, so the copy runs into the
        /// target directory either way. LibraryPackageListChanged is raised synchronously, and only
        /// when the copy succeeds.
        /// </summary>
        private bool InstallLibraryPackageFile(LibraryPackageMetadata metadata, string sourceDirectoryPath)
        {
            var targetDirectoryPath = metadata.GetTargetPackageDirectoryPath();

            // Passing the new version as the ceiling means this works out as follows. Installing
            // 2.0 over 1.5 deletes the old directory first. Installing 2.0 over 2.1 leaves the
            // existing directory in place, and the copy goes into it.
            this.UninstallDirectory(targetDirectoryPath, metadata.GetVersion());

            if (!IoHelpers.CopyDirectory(sourceDirectoryPath, targetDirectoryPath, true))
            {
                return false;
            }

            this.LibraryPackageListChanged?.Invoke(this, new LibraryPackageListChangedEventArgs(metadata.GetPackageType(), metadata.Name, LibraryPackageOperation.Install));
            return true;
        }

        /// <summary>
        /// Parses the profile and collects the marketplace entries of the plugins its layout uses
        /// that are not loaded. It then asks the app, through InstallProfileFromFileRequest, to
        /// finish the install. It returns true once parsing succeeds, even if no one handles the
        /// request.
        /// </summary>
        private bool InstallApplicationProfileFile(string clientId, string applicationProfileFilePath)
        {
            var profile = this.EvteFen.ProfileManager.ParseApplicationProfileFile(applicationProfileFilePath);
            if (profile == null)
            {
                return this.ReportError(clientId, LibraryPackageType.Unknown, null, null, Path.GetFileName(applicationProfileFilePath), ZalbevanErrorCodes.ProfileLoadFailed, "Failed to parse profile file.");
            }

            var usedPluginNames = profile.Layout.GetUsedPluginNames();
            var missingPluginInfos = new List<MissingPluginInfo>();
            // This is a deferred filter over the cached catalogue, so it is evaluated again for
            // each missing plugin. Without a loaded catalogue it is empty, and every missing
            // plugin is only warned about.
            var marketplacePackageInfos = this.GetPackageInfos(LibraryPackageType.Plugin);
            foreach (var usedPluginName in usedPluginNames)
            {
                if (this.EvteFen.PluginManager.PluginExists(usedPluginName))
                {
                    continue;
                }

                MissingPluginInfo missingPluginInfo = null;
                foreach (var marketplacePackageInfo in marketplacePackageInfos)
                {
                    // Each candidate's YAML is parsed before its name is compared. Entries with
                    // unreadable YAML are skipped, and the first case-insensitive name match wins.
                    if (!LibraryPackageMetadata.TryReadFromString<PluginLibraryPackageMetadata>(marketplacePackageInfo.Yaml, out var pluginMarketplaceMetadata))
                    {
                        continue;
                    }
                    if (!pluginMarketplaceMetadata.Name.EqualsNoCase(usedPluginName))
                    {
                        continue;
                    }
                    missingPluginInfo = new MissingPluginInfo(marketplacePackageInfo, pluginMarketplaceMetadata);
                    break;
                }
                if (missingPluginInfo == null)
                {
                    // A plugin missing both locally and from the marketplace does not stop the
                    // profile install. It is left out of the list given to the app.
                    Tracer.Warning($"Plugin {usedPluginName} needed by {profile.Name} not found.");
                    continue;
                }
                missingPluginInfos.Add(missingPluginInfo);
            }

            // Let the app handle actual installation and error reporting for the profile.
            var installProfileFromFileRequest = this.InstallProfileFromFileRequest;
            if (installProfileFromFileRequest != null)
            {
                Helpers.BeginInvoke(installProfileFromFileRequest, this, new InstallProfileFromFileRequestEventArgs(applicationProfileFilePath, profile, missingPluginInfos));
            }
            return true;
        }

        /// <summary>
        /// Raises LibraryPackageListChanged only when removal reports success. That includes the
        /// case where the directory was already absent.
        /// </summary>
        public bool UninstallLibraryPackage(LibraryPackageType libraryPackageType, string libraryPackageName)
        {
            var directoryPath = LibraryPackageHelpers.GetPackageDirectoryPath(libraryPackageType, libraryPackageName);

            if (!this.UninstallDirectory(directoryPath))
            {
                return false;
            }

            this.LibraryPackageListChanged?.Invoke(this, new LibraryPackageListChangedEventArgs(libraryPackageType, libraryPackageName, LibraryPackageOperation.Uninstall));
            return true;
        }

        /// <summary>
        /// The target directory is found from the metadata inside the package file, not from the
        /// file's own name. Unlike UninstallLibraryPackage, no list-changed event is raised.
        /// </summary>
        public bool UninstallFile(string libraryPackageFilePath)
        {
            if (!LibraryPackageMetadata.TryReadFromPackage(libraryPackageFilePath, out var metadata))
            {
                return false;
            }

            var libraryPackageDirectoryPath = metadata.GetTargetPackageDirectoryPath();
            return this.UninstallDirectory(libraryPackageDirectoryPath);
        }

        /// <summary>
        /// A missing directory counts as success. Metadata that cannot be read, or a version that
        /// cannot be parsed when a ceiling is given, gives false and leaves the directory
        /// untouched. The uninstall telemetry is sent only after the delete call returns.
        /// </summary>
        public bool UninstallDirectory(string libraryPackageDirectoryPath, Version maximumVersionToUninstall = null)
        {
            try
            {
                Tracer.Trace("Uninstalling directory " + libraryPackageDirectoryPath + "...");

                if (!Directory.Exists(libraryPackageDirectoryPath))
                {
                    Tracer.Trace("Package directory does not exist.");
                    return true;
                }

                if (!LibraryPackageMetadata.TryReadFromDirectory(libraryPackageDirectoryPath, out var metadata))
                {
                    Tracer.Error("Unable to parse library package metadata file.");
                    return false;
                }

                if (maximumVersionToUninstall != null)
                {
                    if (!Version.TryParse(metadata.Version, out var version))
                    {
                        Tracer.Error($"Unable to parse library package metadata version.");
                        return false;
                    }

                    // The ceiling is inclusive. With a maximum of 2.0, an installed 2.0 or 1.9 is
                    // deleted, but an installed 2.0.1 is kept and false is returned.
                    if (version > maximumVersionToUninstall)
                    {
                        Tracer.Trace($"Currently installed version {version} exceeds mavimum allowed version {maximumVersionToUninstall} for uninstall.");
                        return false;
                    }
                }

                IoHelpers.DeleteDirectory(libraryPackageDirectoryPath);
                Tracer.Trace("Uninstall directory succeeded.");
                ServiceTelemetrySender.LibraryPackageUninstalled(metadata.GetPackageType(), metadata.Name, metadata.Version, ZalbevanErrorCodes.Success, null);
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "Exception while uninstalling.");
                return false;
            }
            return true;
        }

        /// <summary>
        /// For failures known only by file: the type is Unknown, name and version are null, and
        /// just the file name is reported.
        /// </summary>
        private bool ReportError(string clientId, string libraryPackageFilePath, ZalbevanErrorCodes errorCode, string errorMessage)
            => this.ReportError(clientId, LibraryPackageType.Unknown, null, null, Path.GetFileName(libraryPackageFilePath), errorCode, errorMessage);

        /// <summary>
        /// For failures after metadata was read. Type, name and version come from the metadata, and
        /// no file name is sent.
        /// </summary>
        private bool ReportError(string clientId, LibraryPackageMetadata metadata, ZalbevanErrorCodes errorCode, string errorMessage)
            => this.ReportError(clientId, metadata.GetPackageType(), metadata.Name, metadata.Version, null, errorCode, errorMessage);

        /// <summary>
        /// Every install outcome ends here. It logs only non-success codes, always sends install
        /// telemetry, and raises InstallationFinished on the event helper. The return value is true
        /// only for ZalbevanErrorCodes.Success, so "return this.ReportError(...)" makes a caller
        /// fail.
        /// </summary>
        private bool ReportError(string clientId, LibraryPackageType type, string name, string version, string fileName, ZalbevanErrorCodes errorCode, string errorMessage, Exception ex = null, string displayName = null)
        {
            var success = errorCode == ZalbevanErrorCodes.Success;
            if (!success)
            {
                var logMessage = $"Error {errorCode}: {errorMessage}";
                if (ex == null)
                {
                    Tracer.Error(logMessage);
                }
                else
                {
                    Tracer.Error(ex, logMessage);
                }
            }

            ServiceTelemetrySender.LibraryPackageInstalled(type, name, version, fileName, errorCode, errorMessage, displayName);

            var installationFinished = this.InstallationFinished;
            if (installationFinished != null)
            {
                Helpers.BeginInvoke(installationFinished, this, new LibraryPackageInstallationFinishedEventArgs(clientId, type, name, errorCode, errorMessage, ex));
            }
            return success;
        }

        /// <summary>
        /// Two separate downloaders, each created on first use by Lazy's default thread-safe
        /// initialisation. ApiDownloader fetches marketplace and storage JSON. BlobDownloader
        /// fetches package files, profiles and icons.
        /// </summary>
        private readonly Lazy<HttpDownloader> _apiDownloderWrapper = new Lazy<HttpDownloader>();

        public HttpDownloader ApiDownloader => this._apiDownloderWrapper.Value;

        private readonly Lazy<HttpDownloader> _blobDownloederWrapper = new Lazy<HttpDownloader>();

        public HttpDownloader BlobDownloader => this._blobDownloederWrapper.Value;

        public event EventHandler<InstallLibraryPackageFromMarketplaceRequestEventArgs> InstallLibraryPackageFromMarketplaceRequest;

        public event EventHandler<InstallProfileFromFileRequestEventArgs> InstallProfileFromFileRequest;

        /// <summary>
        /// Returns true once the request has been posted to the app, not when the plugin is
        /// installed. A fetch failure or a type that differs from the requested one gives false
        /// without raising any event.
        /// </summary>
        public bool RequestPluginInstallationFromMarketplace(string clientId, LibraryPackageType libraryPackageType, string libraryPackageName)
        {
            try
            {
                Tracer.Trace($"Requesting installation of {libraryPackageType} package “{libraryPackageName}”…");

                if (!this.TryDownloadPackageInfo(libraryPackageName, out var packageInfo))
                {
                    return false;
                }

                if (packageInfo.Type != libraryPackageType)
                {
                    Tracer.Error($"Package info type {packageInfo.Type} does not match requested type {libraryPackageType}.");
                    return false;
                }

                var installRequest = this.InstallLibraryPackageFromMarketplaceRequest;
                if (installRequest != null)
                {
                    Helpers.BeginInvoke(installRequest, this, new InstallLibraryPackageFromMarketplaceRequestEventArgs(clientId, packageInfo));
                }
                Tracer.Trace("Installation request sent to app.");
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "Exception while requesting library package.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Installs a marketplace package in this process. The package id must match the id the
        /// marketplace returns, ignoring case. Profiles are saved as JSON in the profile temporary
        /// directory, which Start clears, and then go through the profile flow. Every other type is
        /// downloaded to a temporary file and passed to InstallFile.
        /// </summary>
        public bool InstallFromMarketplace(string clientId, string packageId)
        {
            if (!this.TryDownloadPackageInfo(packageId, out var packageInfo))
            {
                return this.ReportError(clientId, LibraryPackageType.Unknown, packageId, null, null, ZalbevanErrorCodes.HttpError, "Failed to get package info.");
            }

            // For example, a request for "Foo.Bar" accepts a response id of "foo.bar". A different
            // id is reported as an inconsistent marketplace response and nothing is downloaded.
            if (!packageId.EqualsNoCase(packageInfo.PackageId))
            {
                return this.ReportError(clientId,
                                         packageInfo.Type,
                                         packageId,
                                         packageInfo.Version,
                                         null,
                                         ZalbevanErrorCodes.InconsistentMarketplaceResponse,
                                         $"Package ID '{packageId}' differs from metadata ID '{packageInfo.PackageId}'.");
            }

            if (LibraryPackageType.Profile == packageInfo.Type)
            {
                var profileDownloadPath = Path.Combine(this.GetProfileTempDirectoryPath(), packageInfo.PackageId + ".json");
                if (!this.BlobDownloader.GetFile(clientId, packageInfo.DownloadUrl, profileDownloadPath, addPlatformVariable: false))
                {
                    return this.ReportError(clientId, packageInfo.Type, packageId, packageInfo.Version, null, ZalbevanErrorCodes.HttpError, $"Failed to download library package info.");
                }

                return this.InstallApplicationProfileFile(clientId, profileDownloadPath);
            }

            using (var temporaryDirectory = new TemporaryDirectory())
            {
                // The marketplace extension on the download path makes InstallFile leave the file
                // name out of telemetry. The temporary directory, and the downloaded file with it,
                // is removed when this block ends.
                var packageDownloadPath = temporaryDirectory.MakeFilePath(packageInfo.PackageId) + ServiceHelpers.MarketplacePackageExtension;
                if (!this.BlobDownloader.GetFile(clientId, packageInfo.DownloadUrl, packageDownloadPath, addPlatformVariable: false))
                {
                    // A failed package download only traces here and returns false. ReportError is
                    // not called on this path.
                    Tracer.Error($"Failed to download library package info.");
                    return false;
                }

                if (!this.InstallFile(clientId, packageDownloadPath, out var metadata))
                {
                    Tracer.Error($"Failed to install file");
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Two steps: fetch the package's JSON from the marketplace API, then build a
        /// MarketplacePackageInfo from it, including icon and metadata. Either step failing gives
        /// false and a null packageInfo.
        /// </summary>
        private bool TryDownloadPackageInfo(string packageName, out MarketplacePackageInfo packageInfo)
        {
            if (!this.TryDownloadPackageInformation(packageName, out var packageInfoItem))
            {
                Tracer.Error($"Failed to download package information.");
                packageInfo = null;
                return false;
            }

            return this.TryGetPackageInfo(packageInfoItem, out packageInfo);
        }

        /// <summary>
        /// A failed icon download does not fail this method, because the icon just stays null.
        /// Unreadable YAML does fail it. The YAML is parsed as plugin metadata whatever the package
        /// type.
        /// </summary>
        private bool TryGetPackageInfo(MarketplacePackageInfo.PackageInfo packageInfoItem, out MarketplacePackageInfo packageInfo)
        {
            packageInfo = null;

            if (packageInfoItem == null)
            {
                Tracer.Error($"Package information is empty");
                return false;
            }

            var marketplaceIconBase64 = this.DownloadPackageIcon(packageInfoItem);

            if (!LibraryPackageMetadata.TryReadFromString<PluginLibraryPackageMetadata>(packageInfoItem.Yaml, out var metadata))
            {
                Tracer.Error("Failed to read library yaml metadata.");
                return false;
            }

            packageInfo = new MarketplacePackageInfo(packageInfoItem, marketplaceIconBase64, metadata);
            return true;
        }

        private bool TryDownloadPackageInformation(string packageName, out MarketplacePackageInfo.PackageInfo packageInfo)
        {
            try
            {
                Tracer.Trace($"Downloading package information for package "+packageName+"...");
                // For example, this gives
                // "<base>/api/marketplace/packages/foo/?core=windows&coreVer=<version>&excluded=prereleases".
                // The slash after the name comes before the '?' of the version query.
                var apiUrl = $"{ServiceHelpers.GetCloudBaseUrl()}/api/marketplace/packages/{packageName}/{this._zalbevanVersionQuery}{this._prereleaseKeyQuery}";
                var packageInfoItemJson = this.ApiDownloader.GetStringAsync(apiUrl).Result;
                packageInfo = JsonHelpers.DeserializeAnyObject<MarketplacePackageInfo.PackageInfo>(packageInfoItemJson);
                // An error answer still deserialises into a PackageInfo. It is recognised by a
                // missing package name, or by a type containing "Error". The same JSON is then
                // read again as a status object so the marketplace's status and title can be
                // logged.
                if (string.IsNullOrEmpty(packageInfo?.PackageName) || packageInfo.Type.ContainsNoCase("Error"))
                {
                    var statusInfo = JsonHelpers.DeserializeAnyObject<MarketplacePackageInfo.StatusInfo>(packageInfoItemJson);
                    if (statusInfo != null)
                    {
                        Tracer.Error($"Package {packageName}: marketplace returned {statusInfo.Status} - {statusInfo.Title}");
                    }
                    else
                    {
                        Tracer.Error($"Package {packageName} not found on marketplace");
                    }
                    packageInfo = null;
                    return false;
                }
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, $"Exception while downloading package {packageName} information.");
                packageInfo = null;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Downloads the icon bytes and converts them to a base64 string. Returns null when the
        /// entry has no icon URL, or when the download or image decoding throws.
        /// </summary>
        private string DownloadPackageIcon(MarketplacePackageInfo.PackageInfo packageInfo)
        {
            string marketplaceIconBase64 = null;
            try
            {
                var url = packageInfo.Icon;
                Tracer.Trace("Downloading marketplace icon “" + url + "”…");
                if (!string.IsNullOrEmpty(url))
                {
                    var bitmapImage = BitmapImage.FromArray(this.BlobDownloader.GetByteArrayAsync(url).Result);
                    marketplaceIconBase64 = bitmapImage.ToBase64String();
                }
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "Exception while downloading market place icon");
            }

            return marketplaceIconBase64;
        }

        private string GetProfileTempDirectoryPath()
        {
            return Path.Combine(Helpers.GetZalbevanTempDirectory(), "LibraryPackageProfile");
        }

        /// <summary>
        /// When an update is already running, at most one retry timer is armed. It fires once after
        /// MarketplaceRetryIntervalMs, and calls made while it is pending are folded into it. When
        /// no update is running, an update starts at once outside the lock.
        /// </summary>
        public void RequestMarketplaceInfoUpdate()
        {
            lock (this._marketplaceInfoSyncRoot)
            {
                if (this._marketplaceInfoUpdating)
                {
                    if (this._marketplaceInfoRetryTimer == null)
                    {
                        Tracer.Trace("Update in progress, retry scheduled.");
                        // The infinite period makes the timer fire only once.
                        // OnMarketplaceUpdateRetry then disposes it and tries again.
                        this._marketplaceInfoRetryTimer = new System.Threading.Timer(this.OnMarketplaceUpdateRetry, null, MarketplaceRetryIntervalMs, Timeout.Infinite);
                    }
                    return;
                }
            }

            Tracer.Trace("Update on timer...");
            this.UpdateMarketplaceInfo();
        }

        /// <summary>
        /// Clearing the field before calling back in lets RequestMarketplaceInfoUpdate arm a fresh
        /// timer if the update is still running. Retries therefore continue at 5 second steps until
        /// it finishes.
        /// </summary>
        private void OnMarketplaceUpdateRetry(object state)
        {
            lock (this._marketplaceInfoSyncRoot)
            {
                this._marketplaceInfoRetryTimer?.Dispose();
                this._marketplaceInfoRetryTimer = null;
            }

            this.RequestMarketplaceInfoUpdate();
        }

        /// <summary>
        /// Compares names ignoring case. A null catalogue (not yet loaded) gives false through the
        /// "is true" pattern, not an exception.
        /// </summary>
        public bool IsPackageAvailableInMarketplace(string packageName) =>
            this._marketplaceInfoList?.Any(x => x.PackageName.EqualsNoCase(packageName)) is true;

        /// <summary>
        /// Matches the marketplace type string against the enum name, ignoring case, so "plugin"
        /// matches LibraryPackageType.Plugin. The result is empty while no catalogue is loaded.
        /// </summary>
        public IEnumerable<MarketplacePackageInfo.PackageInfo> GetPackageInfos(LibraryPackageType libraryPackageType) =>
            (this._marketplaceInfoList ?? Array.Empty<MarketplacePackageInfo.PackageInfo>()).Where(x => x.Type.EqualsNoCase(libraryPackageType.ToString()));

        /// <summary>
        /// A lookup in the cached catalogue only, with no network call. Returns false when the
        /// catalogue is not loaded or has no entry with that name.
        /// </summary>
        public bool TryGetPackageInfo(string packageName, out MarketplacePackageInfo.PackageInfo packageInfo)
        {
            packageInfo = this._marketplaceInfoList?.FirstOrDefault(x => x.PackageName.EqualsNoCase(packageName));
            return packageInfo != null;
        }

        public event EventHandler<LibraryPackageUpdatesAvailableEventArgs> LibraryPackageUpdatesAvailable;

        /// <summary>With false the marketplace list the service already has is used (as after a plugin load).</summary>
        public void StartLibraryPackageUpdateCheck(Boolean updateMarketplaceInfo = true)
        {
            _ = Helpers.StartNewTask(() =>
            {
                Tracer.Trace("Starting library package update check.");
                if (updateMarketplaceInfo)
                {
                    this.UpdateMarketplaceInfo().Wait();
                    Tracer.Trace("Marketplace info updated.");
                }
                var libraryPackageInfos = this.GetLibraryPackageList();
                var updatedPlugins = new List<LibraryPackageInfo>();
                foreach (var info in libraryPackageInfos)
                {
                    this.CheckForUpdate(info.Type, info.Name, info.Version, ref updatedPlugins);
                }
                foreach (var plugin in this.EvteFen.PluginManager.Plugins)
                {
                    // Ignore if any installed Library Package has the same name as Plugin; means it already has been installed once, but
                    // the plugin load obtained an older version.
                    if (libraryPackageInfos.Any(x => x.Type == LibraryPackageType.Plugin && x.Name.EqualsNoCase(plugin.Name)))
                    {
                        continue;
                    }
                    this.CheckForUpdate(LibraryPackageType.Plugin, plugin.Name, plugin.Info.Version, ref updatedPlugins);
                }
                Tracer.Trace($"Finished library package update check. Found {updatedPlugins.Count} updates");
                if (updatedPlugins.Count > 0)
                {
                    var updatesAvailable = this.LibraryPackageUpdatesAvailable;
                    if (updatesAvailable != null)
                    {
                        Helpers.BeginInvoke(updatesAvailable, this, new LibraryPackageUpdatesAvailableEventArgs(updatedPlugins));
                    }
                }
            }, TaskCreationOptions.LongRunning);
        }

        /// <summary>
        /// The updating flag is set before the task starts. A request arriving straight after this
        /// call therefore sees an update in progress and schedules a retry instead of starting a
        /// second download.
        /// </summary>
        internal Task UpdateMarketplaceInfo()
        {
            lock (this._marketplaceInfoSyncRoot)
            {
                this._marketplaceInfoUpdating = true;
            }

            return Helpers.StartNewTask(this.UpdateMarketplaceInfoInternal, TaskCreationOptions.LongRunning);
        }

        /// <summary>
        /// Downloads the full catalogue and replaces the shared array, then writes the JSON to the
        /// encrypted backup. The backup is used only when something throws. The finally block
        /// always clears the updating flag, whatever the outcome.
        /// </summary>
        private void UpdateMarketplaceInfoInternal()
        {
            var marketplaceInfoFilePath = this.GetMarketplaceInfoFilePath();
            try
            {
                var cloudBaseUrl = ServiceHelpers.GetCloudBaseUrl();
                Tracer.Trace($"Updating marketplace info from '{cloudBaseUrl}' with '{this._prereleaseKeyQuery}'.");
                var marketplaceInfoUrl = $"{cloudBaseUrl}/api/marketplace/packages{this._zalbevanVersionQuery}{this._prereleaseKeyQuery}";
                var marketplaceInfoJson = this.ApiDownloader.GetStringAsync(marketplaceInfoUrl).Result?.Trim();
                // The trimmed text is checked for length. "[]" has only 2 characters and is
                // rejected here, so it leaves the current list and the backup as they were.
                if (marketplaceInfoJson == null || marketplaceInfoJson.Length < 3)
                {
                    Tracer.Error("Invalid marketplace info received.");
                    return;
                }

                this._marketplaceInfoList = JsonHelpers.DeserializeAnyObject<MarketplacePackageInfo.PackageInfo[]>(marketplaceInfoJson);
                Tracer.Trace($"{this._marketplaceInfoList.Length} marketplace packages received.");
                // An empty array that passes the length check, such as "[ ]", still replaces the
                // in-memory list. The backup is not overwritten, so an earlier non-empty catalogue
                // stays available for fallback.
                if (this._marketplaceInfoList.Length == 0)
                {
                    Tracer.Trace("No marketplace packages, backup not updated.");
                    return;
                }

                SimpleEncryption.WriteToFile(marketplaceInfoJson, marketplaceInfoFilePath, EncryptionKey);
                Tracer.Trace("Marketplace info backed up.");
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "Exception while updating marketplace info.");
                this.UpdateMarketplaceInfoFromBackup(marketplaceInfoFilePath);
            }
            finally
            {
                lock (this._marketplaceInfoSyncRoot)
                {
                    this._marketplaceInfoUpdating = false;
                }
            }
        }

        /// <summary>
        /// Restores the catalogue from the encrypted backup file when it exists. A missing file or
        /// a read or parse error leaves the current list unchanged.
        /// </summary>
        internal void UpdateMarketplaceInfoFromBackup(string marketplaceInfoFilePath)
        {
            try
            {
                if (File.Exists(marketplaceInfoFilePath))
                {
                    var marketplaceInfoJson = SimpleEncryption.ReadStringFromFile(marketplaceInfoFilePath, EncryptionKey);
                    this._marketplaceInfoList = JsonHelpers.DeserializeAnyObject<MarketplacePackageInfo.PackageInfo[]>(marketplaceInfoJson);
                    Tracer.Trace("Updated from backup.");
                }
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "Exception while updating from backup.");
            }
        }

        private string GetMarketplaceInfoFilePath()
        {
            return Path.Combine(Helpers.GetZalbevanTempDirectory(), "LibraryPackage", "BackupMarketplaceInfo.json");
        }

        public event EventHandler<InstallLibraryPackageFromFileRequestEventArgs> InstallLibraryPackageFromFileRequest;

        /// <summary>
        /// Reads a package's metadata and asks the app to confirm the install through
        /// InstallLibraryPackageFromFileRequest. Nothing is installed here, and false means only
        /// that the file is not a readable package.
        /// </summary>
        public bool ParseLibraryPackageFile(string libraryPackageFilePath)
        {
            if (!LibraryPackageMetadata.TryReadFromPackage(libraryPackageFilePath, out var metadata))
            {
                Tracer.Trace($"Ignoring invalid file '{libraryPackageFilePath}'");
                return false;
            }

            var libraryPackageInfo = new LibraryPackageInfo(metadata, this.IsPackageAvailableInMarketplace(metadata.Name));
            var installRequest = this.InstallLibraryPackageFromFileRequest;
            if (installRequest != null)
            {
                Helpers.BeginInvoke(installRequest, this, new InstallLibraryPackageFromFileRequestEventArgs(libraryPackageInfo));
            }
            return true;
        }

        /// <summary>
        /// The user data directory is processed before the common data directory, so per-user
        /// packages are installed before shared ones with the same pattern.
        /// </summary>
        public void InstallLibraryPackages(string searchPattern, Func<string, string, bool> installFileFunc)
        {
            this.InstallLibraryPackages(searchPattern, Helpers.GetZalbevanDataDirectory(), installFileFunc);
            // Install shared packages.
            this.InstallLibraryPackages(searchPattern, Helpers.GetZalbevanCommonDataDirectory(), installFileFunc);
        }

        /// <summary>
        /// Each file matching the pattern in the Zalbevan folder of the given root is passed to the
        /// callback. The file is then deleted, whether the install succeeded or not. If the
        /// callback throws, the delete is skipped and the file stays for the next run. The folder
        /// is removed once it is empty.
        /// </summary>
        private void InstallLibraryPackages(string searchPattern, string installRootPath, Func<string, string, bool> installFileFunc)
        {
            try
            {
                Tracer.Trace($"Checking for {searchPattern} library packages in root path '{installRootPath}'.");
                var pluginRootDirectoryInfo = new DirectoryInfo(Path.Combine(installRootPath, LibraryPackageHelpers.ZalbevanDirectory));
                if (!pluginRootDirectoryInfo.Exists)
                {
                    Tracer.Trace("No Zalbevan directory found.");
                    return;
                }

                var installedCount = 0;
                foreach (var libraryPackageFileInfo in pluginRootDirectoryInfo.EnumerateFiles(searchPattern))
                {
                    try
                    {
                        if (installFileFunc.Invoke(null, libraryPackageFileInfo.FullName))
                        {
                            installedCount++;
                        }
                        IoHelpers.DeleteFile(libraryPackageFileInfo.FullName);
                    }
                    catch (Exception ex)
                    {
                        Tracer.Error(ex, "Failed to install package file " + libraryPackageFileInfo.Name + ".");
                    }
                }

                IoHelpers.DeleteEmptyDirectory(pluginRootDirectoryInfo.FullName);

                Tracer.Trace($"Installed '{searchPattern}' library packages: {installedCount}");
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "Exception while installing library package files.");
            }
        }

        /// <summary>
        /// Runs at every start and deletes three fixed locations: the data Media folder, a plugin
        /// directory and the MediaInfo package under the Media library root. A failure is logged
        /// without stopping Start.
        /// </summary>
        private void RemoveMediaPackages()
        {
            try
            {
                Tracer.Trace("Removing media packages.");
                IoHelpers.DeleteDirectory(Path.Combine(Helpers.GetZalbevanDataDirectory(), "Media"));
                // Obsolete files
                IoHelpers.DeleteDirectory(Path.Combine(LibraryPackageHelpers.GetRootDirectoryPath(LibraryPackageType.Plugin), "zalbevan.media_dockplugin"));
                // Remove old rotated server configuration media package if one exists
                IoHelpers.DeleteDirectory(Path.Combine(LibraryPackageHelpers.GetRootDirectoryPath(LibraryPackageType.Media), "MediaInfo"));
                Tracer.Trace("Media packages removed.");
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "RemoveMediaPackages failed");
            }
        }

        /// <summary>
        /// Event that's triggered when some library package's contents change.
        /// </summary>
        public event EventHandler<LibraryPackageContentChangedEventArgs> LibraryPackageContentChanged;

        /// <summary>
        /// Adds a file to user library for the specified library type. Creates library automatically if it does not exist.
        /// </summary>
        /// <param name="libraryPackageType">Library package type to add file to</param>
        /// <param name="sourceImageFilePath">Source file path to be added to library</param>
        public bool AddFileToUserLibrary(LibraryPackageType libraryPackageType, string sourceImageFilePath)
        {
            try
            {
                Tracer.Trace($"Adding to user library {libraryPackageType} file '{sourceImageFilePath}'");

                if (!TryCreateUserLibrary(libraryPackageType, out var directoryPath))
                {
                    Tracer.Error("Failed to create user library.");
                    return false;
                }

                // Only the file name is kept. A file with the same name from another folder lands
                // on the same target path.
                var targetFilePath = Path.Combine(directoryPath, Path.GetFileName(sourceImageFilePath));
                if (!IoHelpers.CopyFile(sourceImageFilePath, targetFilePath, true))
                {
                    return false;
                }

                this.LibraryPackageContentChanged?.Invoke(this, new LibraryPackageContentChangedEventArgs(libraryPackageType, GetUserLibraryPackageName(libraryPackageType)));
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "Exception while calling AddFileToUserLibrary");
                return false;
            }
            return true;
        }

        private string GetUserLibraryDirectoryPath(LibraryPackageType libraryPackageType, out string libraryName)
        {
            libraryName = GetUserLibraryPackageName(libraryPackageType);
            return LibraryPackageHelpers.GetPackageDirectoryPath(libraryPackageType, libraryName);
        }

        /// <summary>
        /// For example, LibraryPackageType.Wallpaper gives "UserWallpaper". That package lives
        /// under the Wallpaper directory of the data Library folder.
        /// </summary>
        private string GetUserLibraryPackageName(LibraryPackageType libraryPackageType)
        {
            return $"User{libraryPackageType}";
        }

        /// <summary>
        /// An existing directory with readable metadata is reused. Otherwise metadata with version
        /// 1.0.0 and display name "User Installed Files" is written, which also covers a directory
        /// whose metadata is damaged.
        /// </summary>
        private bool TryCreateUserLibrary(LibraryPackageType libraryPackageType, out string directoryPath)
        {
            directoryPath = this.GetUserLibraryDirectoryPath(libraryPackageType, out var name);
            if (Directory.Exists(directoryPath) && LibraryPackageMetadata.TryReadFromDirectory(directoryPath, out _))
            {
                return true;
            }
            return LibraryPackageMetadata.WriteToDirectory(new LibraryPackageMetadata { Type = libraryPackageType.ToString(), Name = name, DisplayName = "User Installed Files", Version = "1.0.0" }, directoryPath);
        }

        /// <summary>
        /// An update is reported only when the catalogue has the package with a non-empty
        /// InstallationFile and its full info can be built. Both the marketplace version and the
        /// installed version must parse, and the marketplace one must be strictly greater.
        /// </summary>
        private void CheckForUpdate(LibraryPackageType type, string name, string version, ref List<LibraryPackageInfo> updatedItems)
        {
            Tracer.Verbose($"Checking library package update {type}, {name}, {version}");
            var packageInMarketplace = this._marketplaceInfoList?.FirstOrDefault(x => x.PackageName.EqualsNoCase(name));
            if (packageInMarketplace == null)
            {
                Tracer.Verbose($"Package {name} not found in Marketplace List");
                return;
            }
            if (string.IsNullOrEmpty(packageInMarketplace.InstallationFile))
            {
                Tracer.Verbose($"Package {name} has blank InstallationFile in marketplace");
                return;
            }
            Tracer.Verbose($"Package has Version {packageInMarketplace.Version} in Marketplace List");
            // get full info for this package
            if (!TryGetPackageInfo(packageInMarketplace, out var packageInfo))
            {
                return;
            }
            // check only if version in marketplace is newer
            // otherwise plugins and plugin frameworks will get installed over themselves continuosly
            if (System.Version.TryParse(packageInfo.Version, out var marketplaceVersion)) {
                if (System.Version.TryParse(version, out var installedVersion)) {
                    // System.Version compares component by component as numbers. So 1.10.0 is
                    // newer than 1.9.5, and equal versions are never reported.
                    if (marketplaceVersion > installedVersion) {
                        // Before the update is added to the list, the package's own marketplace
                        // entry is fetched again through the API. A failure there drops the
                        // update.
                        if (!this.TryDownloadPackageInformation(name, out _)) {
                            Tracer.Verbose($"Package {name} information download failed.");
                            return;
                        }
                        Tracer.Trace($"Newer version in Marketplace Old={installedVersion} New={marketplaceVersion}");
                        updatedItems.Add(new LibraryPackageInfo(packageInfo));
                    }
                }
            }
        }

        // UpdateMarketplaceInfo retry timer.
        private System.Threading.Timer _marketplaceInfoRetryTimer;

        /// <summary>
        /// Key passed to SimpleEncryption both when writing and when reading the marketplace
        /// backup. The two calls must use the same key for the backup to read back.
        /// </summary>
        private static readonly uint EncryptionKey = 0;

        // Timer retry interval
        private const int MarketplaceRetryIntervalMs = 5000;

        /// <summary>
        /// Guards _marketplaceInfoUpdating and _marketplaceInfoRetryTimer. The catalogue array
        /// itself is replaced without this lock.
        /// </summary>
        private readonly object _marketplaceInfoSyncRoot = new object();

        // Zalbevan version query and platform.
        private readonly string _zalbevanVersionQuery;

        private readonly string _prereleaseKeyQuery;

        /// <summary>
        /// True from UpdateMarketplaceInfo until the finally block of
        /// UpdateMarketplaceInfoInternal. Read and written only under _marketplaceInfoSyncRoot.
        /// </summary>
        private bool _marketplaceInfoUpdating;

        /// <summary>
        /// Null until the first download or backup read succeeds. It is always replaced as a whole
        /// array, never changed in place, so readers see either the old list or the new one.
        /// </summary>
        private MarketplacePackageInfo.PackageInfo[] _marketplaceInfoList;
    }
}
