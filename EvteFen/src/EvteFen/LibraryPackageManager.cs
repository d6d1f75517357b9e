/*
 * Keeps installed library packages (plugins, screen savers and application profiles) on disk and
 * holds a cached marketplace catalog for install and update decisions. Start installs package and
 * profile files dropped into the data directories, loads the catalog from an encrypted backup,
 * then gives a cloud refresh one second to finish. A local install extracts the archive into a
 * temporary directory, reads and checks its manifest, removes a same-or-older installed copy and
 * copies the new content under the type's root directory. Profiles instead go to ProfileManager
 * and raise a request listing missing plugins that the catalog can supply. The catalog array is
 * replaced as a whole by either the cloud refresh or the backup, while _marketplaceLock guards
 * only the refresh flag and the retry timer.
 */
namespace EvteFen
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;

    public partial class LibraryPackageManager : EvteFenManagerBase
    {
        /// <summary>
        /// Guards _updatingMarketplaceInfo and _retryTimer so the refresh, retry and Stop paths see
        /// consistent values; it does not guard reads or writes of _marketplacePackageInfos.
        /// </summary>
        private Object _marketplaceLock = new Object();
        /// <summary>
        /// Set before a cloud refresh task starts and cleared in that task's finally block;
        /// RequestMarketplaceInfoUpdate reads it to defer a second refresh instead of starting one.
        /// </summary>
        private Boolean _updatingMarketplaceInfo = false;
        /// <summary>
        /// One-shot timer for a deferred refresh; null means no retry is pending, which keeps at
        /// most one retry queued at a time.
        /// </summary>
        private Timer _retryTimer = null;
        private const Int32 _retryTimeout = 5000; // milliseconds

        /// <summary>
        /// Sent as the applicationName query parameter on every marketplace request.
        /// </summary>
        private readonly String _zalbevanUserAgent;
        /// <summary>
        /// Sent as the agent query parameter on every marketplace request.
        /// </summary>
        private readonly String _cloudUserAgent;
        /// <summary>
        /// Marketplace catalog; null until the backup or a cloud refresh loads it, so every reader
        /// uses null-conditional access or an empty fallback.
        /// </summary>
        private MarketplacePackageInfo.PackageInfo[] _marketplacePackageInfos;

        public LibraryPackageManager(INativeApi nativeApi, EvteFen evteFen)
            : base(nativeApi, evteFen)
        {
            // When prereleases are included, the prerelease key is appended, giving for example
            // "EvteFen/<version>-<key>".
            _cloudUserAgent = ServiceHelpers.IncludePrereleases ? $"EvteFen/{ServiceInfo.ProductVersion.Value.Version.ToString()}-{ServiceHelpers.PrereleaseKey}" : $"EvteFen/{ServiceInfo.ProductVersion.Value.Version.ToString()}";
            // The platform part is "Windows" on Windows and "MacOS" everywhere else, for example
            // "ZalbevanLive/Windows/<version>", with "/<key>" added below when prereleases are
            // included.
            _zalbevanUserAgent = $"ZalbevanLive/{(Helpers.IsWindows() ? "Windows" : "MacOS")}/{Helpers.ZalbevanSoftwareVersion}";
            if (ServiceHelpers.IncludePrereleases)
            {
                _zalbevanUserAgent += $"/{ServiceHelpers.PrereleaseKey}";
            }
            Tracer.Trace($"LibraryPackageManager, CloudBaseUrl: {ServiceHelpers.GetCloudBaseUrl()}, CloudUserAgent: {_cloudUserAgent}, UserAgent: {_zalbevanUserAgent}");
        }

        /// <summary>
        /// Runs the startup steps in a fixed order inside one try block, so an exception in any
        /// step skips the remaining steps and is only logged.
        /// </summary>
        public void Start()
        {
            try
            {
                Tracer.Trace("Service started, installing library packages");

                // Deletes leftover media package folders before any new package is installed.
                RemoveMediaPackages();

                // Clears profiles downloaded by InstallFromMarketplace during an earlier run; that
                // folder is not cleaned after each install.
                IoHelpers.DeleteDirectory(GetProfileTempDirectoryPath());

                // Both calls pass the two-argument InstallFile overload as the Func, with a null
                // client id; package files are handled before profile files.
                InstallLibraryPackages("*.zalbevanpackage", InstallFile);

                InstallLibraryPackages("*.zalbevanprofile", InstallFile);

                // Loading the backup first gives the catalog a value even when the cloud refresh
                // below is slow or fails.
                UpdateMarketplaceInfoFromBackup();

                var elapsed = new TimeElapsed();

                // Wait returns true only when the refresh task ends within 1000 ms; on timeout the
                // task keeps running and may replace the catalog later. The task catches its own
                // exceptions, so Wait does not throw for them.
                var result = UpdateMarketplaceInfoFromMarketplaceAsync().Wait(millisecondsTimeout: 1000);

                Tracer.Trace(new StringBuilder()
                    .Append("Successfully refreshed marketplace information ")
                    .Append(result ? "from marketplace" : "from backup")
                    .Append(", took ")
                    .Append(elapsed.TotalMilliseconds)
                        .Append(" ms")
                    .ToStringAndClear());

                Tracer.Trace("Library packages installation done");
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "Start failed");
            }
        }

        public void Stop()
        {
            Tracer.Trace("Stop");
            // Disposing under the lock clears any pending deferred refresh; a cloud refresh that
            // is already running is not cancelled.
            lock (_marketplaceLock)
            {
                _retryTimer?.Dispose();
                _retryTimer = null;
            }
            Tracer.Trace("Marketplace check retry timer stopped");
        }

        /// <summary>
        /// Lazy iterator: nothing is read until enumeration, a missing root directory yields
        /// nothing, and each package subdirectory without readable metadata is skipped. The
        /// marketplace flag reflects the catalog at the moment each item is produced.
        /// </summary>
        public IEnumerable<LibraryPackageInfo> GetLibraryPackageList(LibraryPackageType libraryPackageType)
        {
            var rootDirPath = LibraryPackageHelpers.GetRootDirectoryPath(libraryPackageType);
            var rootDir = new DirectoryInfo(rootDirPath);
            if (rootDir.Exists)
            {
                foreach (var packageDir in rootDir.EnumerateDirectories())
                {
                    if (LibraryPackageMetadata.TryReadFromDirectory(packageDir.FullName, out var metadata))
                    {
                        var item = new LibraryPackageInfo(metadata, IsPackageAvailableInMarketplace(metadata.Name));
                        yield return item;
                    }
                }
            }
        }

        /// <summary>
        /// Returns null when the package directory is missing or holds no readable metadata;
        /// otherwise lists the directory's top-level files (not subdirectories) as items.
        /// </summary>
        public LibraryPackageContent GetLibraryPackageContent(LibraryPackageType libraryPackageType, String libraryPackageName)
        {
            var packageDir = LibraryPackageHelpers.GetPackageDirectoryPath(libraryPackageType, libraryPackageName);
            if (!Directory.Exists(packageDir))
            {
                Tracer.Trace($"Directory {packageDir} not found.");
                return null;
            }

            if (!LibraryPackageMetadata.TryReadFromDirectory(packageDir, out var metadata))
            {
                Tracer.Trace($"Directory {packageDir} is not a valid package.");
                return null;
            }

            var content = new LibraryPackageContent(new LibraryPackageInfo(metadata, IsPackageAvailableInMarketplace(metadata.Name)));

            if (!Directory.Exists(packageDir))
            {
                Tracer.Trace($"Directory {packageDir} not found.");
                return null;
            }

            var dir = new DirectoryInfo(packageDir);
            foreach (var fileInfo in dir.EnumerateFiles())
            {
                // The item's display name comes from the file name without extension, passed
                // through MakeDisplayName.
                var item = new LibraryPackageItem(fileInfo.FullName, Path.GetFileNameWithoutExtension(fileInfo.Name).MakeDisplayName());
                content.LibraryPackageItems.Add(item);
            }
            return content;
        }

        /// <summary>
        /// The failure branch never reads metadata, so callers may pass null metadata when success
        /// is false.
        /// </summary>
        public void ShowInstallResultMessage(Boolean success, LibraryPackageMetadata metadata)
        {
            if (success)
            {
                this.EvteFen.MessageCenter.AddItem(ZalbevanMessageCenterItemSeverity.Info, $"{metadata.GetPackageTypeDisplayName()} {metadata.DisplayName} was installed successfully!", "");
            }
            else
            {
                this.EvteFen.MessageCenter.AddItem(ZalbevanMessageCenterItemSeverity.Warning, "Installation failed. Details can be found in Logi Options+ for Zalbevan log.", "");
            }
        }

        #region Local File Installation

        public event EventHandler<LibraryPackageInstallationStartedEventArgs> InstallationStarted;
        public event EventHandler<LibraryPackageInstallationFinishedEventArgs> InstallationFinished;
        /// <summary>
        /// Raised synchronously with Invoke, unlike the BeginInvoke events, after a package is
        /// copied in or a directory is uninstalled.
        /// </summary>
        public event EventHandler<LibraryPackageListChangedEventArgs> LibraryPackageListChanged;

        /// <summary>
        /// This overload matches Func&lt;String, String, Boolean&gt;, which lets Start pass it to
        /// InstallLibraryPackages.
        /// </summary>
        public Boolean InstallFile(String clientId, String libraryPackageFilePath)
        {
            return this.InstallFile(clientId, libraryPackageFilePath, out _);
        }

        /// <summary>
        /// Returns true only for a completed plugin or screen-saver copy, or for a profile handed
        /// on to InstallApplicationProfileFile. Each failure goes through ReportError, which logs,
        /// sends telemetry and raises InstallationFinished. The out metadata stays null if the
        /// manifest was never read, but can be set even when a later step fails.
        /// </summary>
        public Boolean InstallFile(String clientId, String libraryPackageFilePath, out LibraryPackageMetadata metadata)
        {
            metadata = null;
            try
            {
                Tracer.Trace($"InstallFile: {libraryPackageFilePath}");

                if (!File.Exists(libraryPackageFilePath))
                {
                    return this.ReportError(clientId, libraryPackageFilePath, ZalbevanErrorCodes.FileNotFoundError, "File not found");
                }

                // Disposing the temporary directory at the end of the using block discards the
                // extracted files once they have been copied into the library.
                using (var tempDir = new TemporaryDirectory())
                {
                    var packageDir = tempDir.DirectoryPath;

                    if (!ZipHelpers.ExtractToDirectory(libraryPackageFilePath, packageDir))
                    {
                        return this.ReportError(clientId, libraryPackageFilePath, ZalbevanErrorCodes.Unknown, "Failed to extract files");
                    }

                    if (!LibraryPackageMetadata.TryReadFromDirectory(packageDir, out metadata))
                    {
                        return this.ReportError(clientId, libraryPackageFilePath, ZalbevanErrorCodes.InvalidZalbevanPackageFile, "Failed to parse package manifest content");
                    }

                    var type = metadata.GetPackageType();
                    // Rejects a file whose extension does not fit the type declared in its
                    // manifest.
                    if (!LibraryPackageHelpers.IsTypeCompatibleWithExtension(libraryPackageFilePath, type))
                    {
                        return this.ReportError(clientId, libraryPackageFilePath, ZalbevanErrorCodes.InvalidZalbevanPackageFile, $"Provided file type is not compatible with {type} content");
                    }

                    // Notify someone installation begins
                    var installationStarted = this.InstallationStarted;
                    // The handler is copied into a local first, so a subscriber leaving between
                    // the null check and the call cannot cause a null invocation.
                    if (installationStarted != null)
                    {
                        Helpers.BeginInvoke(installationStarted, this, new LibraryPackageInstallationStartedEventArgs(clientId, type, metadata.Name));
                    }

                    // Plugins and screen savers continue to the copy below. Application profiles
                    // are parsed from the original file path, not from the extracted directory,
                    // and any other type is reported as an error. A profile that succeeds does not
                    // raise InstallationFinished here.
                    if (type != LibraryPackageType.Plugin && type != LibraryPackageType.ScreenSaver)
                    {
                        if (type == LibraryPackageType.ApplicationProfile)
                        {
                            return this.InstallApplicationProfileFile(clientId, libraryPackageFilePath);
                        }

                        return this.ReportError(clientId, metadata, ZalbevanErrorCodes.Unknown, $"Unknown package type {type}");
                    }

                    var fileName = Path.GetFileName(libraryPackageFilePath);
                    // A case-insensitive ".zip" ending turns the name into null, so telemetry
                    // receives no file name for such files.
                    fileName = fileName.EndsWithNoCase(".zip") ? null : fileName; // Do not report .zip files

                    // The success path raises InstallationFinished and sends telemetry itself,
                    // with code Ok, rather than going through ReportError.
                    if (this.InstallLibraryPackageFile(metadata, packageDir))
                    {
                        Tracer.Trace("Library package installed successfully");

                        var installationFinished = this.InstallationFinished;
                        if (installationFinished != null)
                        {
                            Helpers.BeginInvoke(installationFinished, this, new LibraryPackageInstallationFinishedEventArgs(clientId, type, metadata.Name, ZalbevanErrorCodes.Ok, "", null));
                        }

                        ServiceTelemetrySender.LibraryPackageInstalled(type, metadata.Name, metadata.Version, fileName, ZalbevanErrorCodes.Ok, null, metadata.DisplayName);
                        return true;
                    }

                    return this.ReportError(clientId, type, metadata.Name, metadata.Version, fileName, ZalbevanErrorCodes.Unknown, "Failed to install");
                }
            }
            catch (Exception ex)
            {
                // Any exception, including one from the extraction or the copy, becomes an Unknown
                // error that carries the exception message.
                return this.ReportError(clientId, libraryPackageFilePath, ZalbevanErrorCodes.Unknown, $"Exception occured while installing file: {ex.Message}");
            }
        }

        /// <summary>
        /// The target path comes from the manifest, so the containment check stops a manifest name
        /// from resolving outside the type's root. The existing copy is removed only when its
        /// version is equal or older, and the new content is then copied recursively.
        /// </summary>
        private Boolean InstallLibraryPackageFile(LibraryPackageMetadata metadata, String packageDir)
        {
            // Uninstall possible same or earlier version libray package

            var targetPackageDirPath = metadata.GetTargetPackageDirectoryPath();
            if (!IsInsideRootDirectory(metadata.GetPackageType(), targetPackageDirPath))
            {
                Tracer.Error($"Package directory {targetPackageDirPath} is outside of the library root directory");
                return false;
            }
            // Passing the incoming version as the maximum means an installed copy with a higher
            // version is not deleted by this call.
            this.UninstallDirectory(targetPackageDirPath, metadata.GetVersion());

            // Copy input package content to package directory

            if (IoHelpers.CopyDirectory(packageDir, targetPackageDirPath, recursive: true))
            {
                // Raised only after the copy succeeds, with operation Installed.
                this.LibraryPackageListChanged?.Invoke(this, new LibraryPackageListChangedEventArgs(metadata.GetPackageType(), metadata.Name, LibraryPackageOperation.Installed));
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns true once the profile parses, whether or not its plugins can be found or anyone
        /// handles the event. Each used plugin that PluginManager does not know is looked up among
        /// the catalog's Plugin entries by parsing that entry's Yaml manifest and comparing names
        /// case-insensitively; the first match wins. Plugins with no match are only logged and left
        /// out of the list.
        /// </summary>
        private Boolean InstallApplicationProfileFile(String clientId, String filePath)
        {
            var profile = this.EvteFen.ProfileManager.ParseApplicationProfileFile(filePath);
            if (profile == null)
            {
                return this.ReportError(clientId, LibraryPackageType.Unknown, null, null, Path.GetFileName(filePath), ZalbevanErrorCodes.InvalidZalbevanPackageFile, "Failed to parse package manifest content");
            }

            var usedPluginNames = profile.Layout.GetUsedPluginNames();
            var missingPlugins = new List<MissingPluginInfo>();

            // The catalog array reference is taken once here, so a catalog replaced during the
            // loop does not affect it. The Where filter, and the Yaml parsing inside the loop, run
            // again for every missing plugin.
            var packageInfos = this.GetPackageInfos(LibraryPackageType.Plugin);

            foreach (var pluginName in usedPluginNames)
            {
                if (this.EvteFen.PluginManager.PluginExists(pluginName))
                {
                    continue;
                }

                // Try to find an approve marketplace info for missing plugin
                MissingPluginInfo missingPluginInfo = null;
                foreach (var packageInfo in packageInfos)
                {
                    if (!LibraryPackageMetadata.TryReadFromString<PluginLibraryPackageMetadata>(packageInfo.Yaml, out var metadata))
                    {
                        continue;
                    }

                    if (!metadata.Name.EqualsNoCase(pluginName))
                    {
                        continue;
                    }

                    missingPluginInfo = new MissingPluginInfo(packageInfo, metadata);
                    break;
                }

                if (missingPluginInfo == null)
                {
                    Tracer.Warning($"Marketplace info is not available for Plugin {pluginName} used by profile {profile.Name}. Unable to install it from marketplace.");
                    continue;
                }
                missingPlugins.Add(missingPluginInfo);
            }

            var installProfileFromFileRequest = this.InstallProfileFromFileRequest;
            if (installProfileFromFileRequest != null)
            {
                Helpers.BeginInvoke(installProfileFromFileRequest, this, new InstallProfileFromFileRequestEventArgs(filePath: filePath, profile: profile, missingPlugins: missingPlugins));
            }

            return true;
        }

        #endregion

        #region File Uninstallation

        /// <summary>
        /// Deletes any installed version, because no maximum version is passed. UninstallDirectory
        /// also reports success for a directory that does not exist, so Deleted is raised in that
        /// case too.
        /// </summary>
        public Boolean UninstallLibraryPackage(LibraryPackageType libraryPackageType, String libraryPackageName)
        {
            var packageDir = LibraryPackageHelpers.GetPackageDirectoryPath(libraryPackageType, libraryPackageName);
            if (!IsInsideRootDirectory(libraryPackageType, packageDir))
            {
                Tracer.Error($"Package directory {packageDir} is outside of the library root directory");
                return false;
            }
            if (this.UninstallDirectory(packageDir))
            {
                this.LibraryPackageListChanged?.Invoke(this, new LibraryPackageListChangedEventArgs(libraryPackageType, libraryPackageName, LibraryPackageOperation.Deleted));
                return true;
            }
            return false;
        }

#pragma warning disable IDE0060 // Remove unused parameter
        /// <summary>
        /// Reads the manifest straight from the package file without extracting it, then deletes
        /// the matching installed directory regardless of version; no list-changed event is raised.
        /// </summary>
        public Boolean UninstallFile(String libraryPackageFilePath)
        {
            // Read manifest from .zalbevan file
            if (!LibraryPackageMetadata.TryReadFromPackage(libraryPackageFilePath, out var packageMetadata))
            {
                return false;
            }

            var packageDir = packageMetadata.GetTargetPackageDirectoryPath();
            if (!IsInsideRootDirectory(packageMetadata.GetPackageType(), packageDir))
            {
                Tracer.Error($"Package directory {packageDir} is outside of the library root directory");
                return false;
            }
            return this.UninstallDirectory(packageDir);
        }

        /// <summary>
        /// Path.GetFullPath resolves ".." segments before the comparison. The trailing separator
        /// stops a sibling such as "Plugins2" from matching root "Plugins", and the length check
        /// rejects the root itself. For example, with root "C:\Lib\Plugins\",
        /// "C:\Lib\Plugins\..\Other" becomes "C:\Lib\Other" and fails, while "C:\Lib\Plugins\Foo"
        /// passes. The comparison ignores case.
        /// </summary>
        private static Boolean IsInsideRootDirectory(LibraryPackageType libraryPackageType, String packageDirPath)
        {
            var rootPath = Path.GetFullPath(LibraryPackageHelpers.GetRootDirectoryPath(libraryPackageType));
            if (!Path.EndsInDirectorySeparator(rootPath))
            {
                rootPath += Path.DirectorySeparatorChar;
            }
            var fullPath = Path.GetFullPath(packageDirPath);
            return fullPath.Length > rootPath.Length && fullPath.StartsWith(rootPath, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A missing directory counts as success. Unreadable metadata fails and leaves the
        /// directory in place. With a maximum version, an unparsable installed version fails, and a
        /// higher installed version is kept with a false result. For example, installed 2.1.0
        /// against maximum 2.0.0 gives 2.1.0 &gt; 2.0.0, so nothing is deleted. Exceptions are
        /// logged and return false.
        /// </summary>
        public Boolean UninstallDirectory(string libraryPackageDirectoryPath, Version maximumVersionToUninstall = null)
        {
            try
            {
                Tracer.Trace($"Uninstalling {libraryPackageDirectoryPath}...");
                if (!Directory.Exists(libraryPackageDirectoryPath))
                {
                    Tracer.Trace("Directory does not exist, nothing to uninstall.");
                    return true;
                }

                // Read manifest from ZalbevanPackage directory
                if (!LibraryPackageMetadata.TryReadFromDirectory(libraryPackageDirectoryPath, out var metadata))
                {
                    Tracer.Error("Package metadata could not be read");
                    return false;
                }

                if (maximumVersionToUninstall != null)
                {
                    // Check package version, only uninstall older or same versions
                    if (!Version.TryParse(metadata.Version, out var version))
                    {
                        Tracer.Error("Package has invalid version number");
                        return false;
                    }

                    if (version > maximumVersionToUninstall)
                    {
                        Tracer.Trace($"Did not uninstall, installing a new version {version} of plugin when attempting to uninstall version {maximumVersionToUninstall}");
                        return false;
                    }
                }

                IoHelpers.DeleteDirectory(libraryPackageDirectoryPath);

                Tracer.Trace("Uninstall success.");
                // Telemetry is sent only after the directory has been deleted.
                ServiceTelemetrySender.LibraryPackageUninstalled(metadata.GetPackageType(), metadata.Name, metadata.Version, ZalbevanErrorCodes.Ok, null);
                return true;
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "Exception occurred while uninstalling LibraryPackage.");
                return false;
            }
        }
#pragma warning restore IDE0060 // Remove unused parameter

        /// <summary>
        /// Used when no manifest is available, so the type is Unknown and only the file name, not
        /// the full path, reaches telemetry.
        /// </summary>
        private Boolean ReportError(String clientId, String filePath, ZalbevanErrorCodes code, String message)
        {
            return this.ReportError(clientId, LibraryPackageType.Unknown, null, null, Path.GetFileName(filePath), code, message, null, null);
        }

        /// <summary>
        /// Dereferences metadata, so it must only be used after the manifest was read.
        /// </summary>
        private Boolean ReportError(String clientId, LibraryPackageMetadata metadata, ZalbevanErrorCodes code, String message)
        {
            return this.ReportError(clientId, metadata.GetPackageType(), metadata.Name, metadata.Version, null, code, message, null, null);
        }

        /// <summary>
        /// Returns true only for code Ok, so callers pass an error code and return the result as
        /// their own false. Only non-Ok codes are logged, but telemetry and InstallationFinished
        /// are sent for every code, together with the exception when one is given.
        /// </summary>
        private Boolean ReportError(String clientId, LibraryPackageType packageType, String name, String version, String path, ZalbevanErrorCodes code, String message, Exception exception = null, String displayName = null)
        {
            var success = code == ZalbevanErrorCodes.Ok;
            if (!success)
            {
                var logMessage = $"InstallFile failed: {code}: {message}";
                if (exception == null)
                {
                    Tracer.Error(logMessage);
                }
                else
                {
                    Tracer.Error(exception, logMessage);
                }
            }

            ServiceTelemetrySender.LibraryPackageInstalled(packageType, name, version, path, code, message, displayName);

            var installationFinished = this.InstallationFinished;
            if (installationFinished != null)
            {
                Helpers.BeginInvoke(installationFinished, this, new LibraryPackageInstallationFinishedEventArgs(clientId, packageType, name, code, message, exception));
            }

            return success;
        }

        #endregion

        #region Marketplace & Install from Marketplace

        public event EventHandler<InstallLibraryPackageFromMarketplaceRequestEventArgs> InstallLibraryPackageFromMarketplaceRequest;
        public event EventHandler<InstallProfileFromFileRequestEventArgs> InstallProfileFromFileRequest;

        /// <summary>
        /// Fetches fresh package information from the cloud rather than using the cached catalog,
        /// and requires the marketplace type to equal the requested type. It returns true once the
        /// request event is dispatched, even with no subscribers, and asks for a reinstall.
        /// </summary>
        public Boolean RequestPluginInstallationFromMarketplace(String clientId, LibraryPackageType libraryPackageType, String libraryPackageName)
        {
            try
            {
                Tracer.Trace($"RequestPluginInstallationFromMarketplace: type {libraryPackageType}, name {libraryPackageName}");

                if (!this.TryDownloadPackageInfo(libraryPackageName, out var packageInfo))
                {
                    return false;
                }

                if (packageInfo.Type != libraryPackageType)
                {
                    Tracer.Error($"Inconsistent package type info - marketplace specifies {packageInfo.Type} while client requested {libraryPackageType}");
                    return false;
                }

                var installRequest = this.InstallLibraryPackageFromMarketplaceRequest;
                if (installRequest != null)
                {
                    Helpers.BeginInvoke(installRequest, this, new InstallLibraryPackageFromMarketplaceRequestEventArgs(clientId, packageInfo, reinstall: true));
                }

                Tracer.Trace("InstallLibraryPackageFromMarketplaceRequest event sent");
                return true;
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "Couldn't handle request to update plugin from marketplace.");
                return false;
            }
        }

        /// <summary>
        /// The marketplace must echo the requested id, compared case-insensitively. Profiles are
        /// downloaded into the shared profile temp folder and handed straight to
        /// InstallApplicationProfileFile, which skips InstallFile's manifest and extension checks.
        /// Every other type is downloaded with a .zalbevanpackage name and installed through
        /// InstallFile, which does its own reporting.
        /// </summary>
        public Boolean InstallFromMarketplace(String clientId, String packageId)
        {
            if (!this.TryDownloadPackageInfo(packageId, out var packageInfo))
            {
                return this.ReportError(clientId, LibraryPackageType.Unknown, packageId, null, null, ZalbevanErrorCodes.FileNotFoundError, "Couldn't get library package information", null);
            }

            if (!packageId.EqualsNoCase(packageInfo.PackageId))
            {
                return this.ReportError(clientId, packageInfo.Type, packageId, packageInfo.Version, null, ZalbevanErrorCodes.InvalidZalbevanPackageFile, $"Client requested to installa {packageId} but obtained info for {packageInfo.PackageId} from Calbelia marketplace", null);
            }

            if (LibraryPackageType.ApplicationProfile == packageInfo.Type)
            {
                // The file is named after the package id, so a repeated download of the same
                // profile overwrites the same path; Start deletes this folder on the next start.
                var targetPath = Path.Combine(GetProfileTempDirectoryPath(), $"{packageInfo.PackageId}.zalbevanprofile");
                if (!HttpDownloader.Instance.TryGetFile(clientId, packageInfo.DownloadUrl, targetPath))
                {
                    return this.ReportError(clientId, packageInfo.Type, packageId, packageInfo.Version, null, ZalbevanErrorCodes.FileNotFoundError, "Couldn't download package", null);
                }
                return this.InstallApplicationProfileFile(clientId, targetPath);
            }

            using (var tempDir = new TemporaryDirectory())
            {
                // Download approve .zalbevanpackage from CDN, install it from temp folder
                var downloadFilePath = tempDir.MakeFilePath(packageInfo.PackageId) + ".zalbevanpackage";
                if (!HttpDownloader.Instance.TryGetFile(clientId, packageInfo.DownloadUrl, downloadFilePath))
                {
                    Tracer.Error("Couldn't download package");
                    return false;
                }

                // Check and Install the downloaded file
                if (!this.InstallFile(clientId, downloadFilePath, out var metadata))
                {
                    Tracer.Error("Couldn't install package");
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Combines two steps: fetching the raw package record, then building a
        /// MarketplacePackageInfo with its icon and parsed manifest.
        /// </summary>
        private Boolean TryDownloadPackageInfo(String packageId, out MarketplacePackageInfo packageInfo)
        {
            if (!this.TryDownloadPackageInformation(packageId, out var marketplacePackageInfo))
            {
                Tracer.Error($"Couldn't get information about {packageId}");
                packageInfo = null;
                return false;
            }
            return this.TryGetPackageInfo(marketplacePackageInfo, out packageInfo);
        }

        /// <summary>
        /// The icon is downloaded before the manifest is parsed, so it is fetched even when parsing
        /// then fails. The icon may be null. The Yaml is always read as plugin metadata, whatever
        /// the package type.
        /// </summary>
        private Boolean TryGetPackageInfo(MarketplacePackageInfo.PackageInfo marketplacePackageInfo, out MarketplacePackageInfo packageInfo)
        {
            packageInfo = null;
            if (marketplacePackageInfo == null)
            {
                Tracer.Error("Marketplace package info is invalid");
                return false;
            }

            var iconBase64 = this.DownloadPackageIcon(marketplacePackageInfo);

            if (!LibraryPackageMetadata.TryReadFromString<PluginLibraryPackageMetadata>(marketplacePackageInfo.Yaml, out var manifest))
            {
                Tracer.Error("Package manifest could not be read");
                return false;
            }

            packageInfo = new MarketplacePackageInfo(marketplacePackageInfo, iconBase64, manifest);
            return true;
        }


        /// <summary>
        /// Blocks on .Result with a 5000 ms timeout passed to the downloader, so the calling thread
        /// waits for the reply. Network, timeout and parse exceptions all end in the catch block
        /// and return false.
        /// </summary>
        private Boolean TryDownloadPackageInformation(String packageId, out MarketplacePackageInfo.PackageInfo packageInfo)
        {
            try
            {
                Tracer.Trace($"DownloadPackageInformation {packageId}");
                var url = $"{ServiceHelpers.GetCloudBaseUrl()}/temp/package?agent={this._cloudUserAgent}&package={packageId}&applicationName={this._zalbevanUserAgent}";
                var json = HttpDownloader.Instance.GetStringAsync(url, 5000).Result;
                packageInfo = JsonHelpers.DeserializeAnyObject<MarketplacePackageInfo.PackageInfo>(json);
                // Success requires a package name. Otherwise the same JSON is read again as a
                // status reply, only for logging.
                if (!string.IsNullOrEmpty(packageInfo?.PackageName))
                {
                    return true;
                }
                else
                {
                    var error = JsonHelpers.DeserializeAnyObject<MarketplacePackageInfo.StatusInfo>(json);
                    if (error != null)
                    {
                        Tracer.Error($"Couldn't get information about {packageId}: {error.Status} Title: {error.Title}");
                    }
                    else
                    {
                        Tracer.Error($"Couldn't get information about {packageId}");
                    }
                }
                packageInfo = null;
                return false;
            }
            catch (Exception e)
            {
                Tracer.Error(e, $"Couldn't get information about {packageId}");
                packageInfo = null;
                return false;
            }
        }

        /// <summary>
        /// Returns null for a null record, a missing icon URL, a failed download or any exception.
        /// A downloaded image is decoded through BitmapImage and returned as Base64 text.
        /// </summary>
        private String DownloadPackageIcon(MarketplacePackageInfo.PackageInfo packageInfo)
        {
            String iconUrl = packageInfo?.Icon;
            try
            {
                Tracer.Verbose("DownloadPackageIcon: " + iconUrl);
                if (string.IsNullOrEmpty(iconUrl))
                {
                    return null;
                }

                if (HttpDownloader.Instance.TryGetByteArray(iconUrl, 5000, out var bits))
                {
                    return BitmapImage.FromArray(bits).ToBase64String();
                }
            }
            catch (Exception e)
            {
                Tracer.Error(e, "Icon download failed: " + iconUrl);
            }
            return null;
        }

        /// <summary>
        /// One fixed folder under the Zalbevan temp directory, shared by profile downloads in
        /// InstallFromMarketplace and the cleanup in Start.
        /// </summary>
        private String GetProfileTempDirectoryPath()
        {
            return Path.Combine(Helpers.GetZalbevanTempDirectory(), "InstallProfileFromFileRequest");
        }

        /// <summary>
        /// If a refresh is running, this schedules a single retry after _retryTimeout instead of
        /// starting a second refresh; a request that arrives while a retry is already pending is
        /// dropped. Otherwise it starts a refresh and does not wait for it.
        /// </summary>
        public void RequestMarketplaceInfoUpdate()
        {
            lock (_marketplaceLock)
            {
                if (_updatingMarketplaceInfo == true)
                {
                    if (_retryTimer != null) // There's a timer counting down until next retry, don't start a new one
                    {
                        return;
                    }

                    Tracer.Trace("Marketplace info update ongoing, retrying later");
                    // A period of Timeout.Infinite makes the timer fire once.
                    _retryTimer = new Timer(OnMarketplaceUpdateRetry, null, _retryTimeout, Timeout.Infinite);
                    return;
                }
            }

            Tracer.Trace("Marketplace info update requested");
            UpdateMarketplaceInfoFromMarketplaceAsync();
        }

        /// <summary>
        /// Runs on a timer thread. The timer is cleared first so that the call below can schedule a
        /// new one if the refresh is still busy. For example, if a refresh lasts 12 s and a request
        /// arrives at 0 s, retries fire at 5 s and 10 s, and the retry at 15 s starts a new
        /// refresh.
        /// </summary>
        private void OnMarketplaceUpdateRetry(object state)
        {
            lock (_marketplaceLock)
            {
                _retryTimer?.Dispose();
                _retryTimer = null;
            }
            RequestMarketplaceInfoUpdate();
        }

        /// <summary>
        /// False while the catalog is null; names are compared case-insensitively.
        /// </summary>
        public Boolean IsPackageAvailableInMarketplace(String packageName)
        {
            return _marketplacePackageInfos?.Any(a => a.PackageName.EqualsNoCase(packageName)) == true;
        }

        /// <summary>
        /// Goes through TryGetPackageInfo, which downloads the package icon, so this check can make
        /// a network request.
        /// </summary>
        public Boolean IsPackageUpdateAvailable(String packageName, String packageVersion)
        {
            return TryGetMarketplacePackageUpdate(packageName, packageVersion, out _);
        }

        /// <summary>
        /// Compares the catalog's Type string case-insensitively with the enum name, so "plugin"
        /// matches LibraryPackageType.Plugin. The catalog reference is taken at call time, but the
        /// filtering is deferred until enumeration.
        /// </summary>
        public IEnumerable<MarketplacePackageInfo.PackageInfo> GetPackageInfos(LibraryPackageType libraryPackageType)
        {
            return (_marketplacePackageInfos ?? Enumerable.Empty<MarketplacePackageInfo.PackageInfo>()).Where(a => a.Type.EqualsNoCase(libraryPackageType.ToString()));
        }

        /// <summary>
        /// Returns the first catalog entry whose name matches case-insensitively; false when the
        /// catalog is null or has no match.
        /// </summary>
        public Boolean TryGetPackageInfo(String packageName, out MarketplacePackageInfo.PackageInfo packageInfo)
        {
            packageInfo = _marketplacePackageInfos?.FirstOrDefault(a => a.PackageName.EqualsNoCase(packageName));
            return packageInfo != null;
        }

        public event EventHandler<LibraryPackageUpdatesAvailableEventArgs> LibraryPackageUpdatesAvailable;

        /// <summary>
        /// Returns immediately; the check runs on a long-running task and reports only through
        /// LibraryPackageUpdatesAvailable. When updateMarketplaceInfo is true, that task blocks
        /// until the cloud refresh ends.
        /// </summary>
        public void StartLibraryPackageUpdateCheck(Boolean updateMarketplaceInfo)
        {
            Helpers.StartNewTask(() =>
            {
                Tracer.Trace("Library package update check started");

                if (updateMarketplaceInfo) // Update marketplace info and wait for it to complete
                {
                    Tracer.Trace("Marketplace info update requested");
                    this.UpdateMarketplaceInfoFromMarketplaceAsync().Wait();
                    Tracer.Trace("Marketplace info update complete");
                }

                var installedList = GetLibraryPackageList();

                var updatablePackageInfos = new List<LibraryPackageInfo>();

                // Loop through installed library packages and check marketplace for updates
                foreach (var installedInfo in installedList)
                {
                    AddUpdatableEntry(installedInfo.Type, installedInfo.Name, installedInfo.Version);
                }

                // Loop through installed plugins and check marketplace for updates
                foreach (var plugin in this.EvteFen.PluginManager.Plugins)
                {
                    if (installedList.Any(a =>
                    {
                        if (a.Type != LibraryPackageType.Plugin)
                        {
                            return false;
                        }

                        return a.Name.EqualsNoCase(plugin.Name);
                    }))
                    {
                        continue;
                    }

                    AddUpdatableEntry(LibraryPackageType.Plugin, plugin.Name, plugin.Info.Version);
                }

                var packageStatusStringBuilder = new StringBuilder()
                    .Append("Got ")
                    .Append(updatablePackageInfos.Count)
                    .Append(" updatable or new library packages and plugins");
                Tracer.Trace(packageStatusStringBuilder.ToStringAndClear());

                // The event is raised only when at least one update was found.
                if (updatablePackageInfos.Count > 0)
                {
                    var updatesAvailable = this.LibraryPackageUpdatesAvailable;
                    if (updatesAvailable != null)
                    {
                        Helpers.BeginInvoke(updatesAvailable, this, new LibraryPackageUpdatesAvailableEventArgs(updatablePackageInfos));
                    }
                }

                // Skips names missing from the catalog or lacking an installation file. Versions
                // are compared with the version from the parsed manifest, not with the catalog
                // entry's Version field, using System.Version, so "1.10.0" counts as newer than
                // "1.2.0" because 10 > 2. Either version failing to parse means no update. A newer
                // version is kept only if the package record can be downloaded again; that record
                // itself is discarded.
                void AddUpdatableEntry(LibraryPackageType type, String name, String version)
                {
                    Tracer.Verbose($"Checking for update: {type}, {name}, {version}.");

                    var packageInfo = _marketplacePackageInfos?.FirstOrDefault(a => a.PackageName.EqualsNoCase(name));
                    if (packageInfo == null)
                    {
                        Tracer.Verbose($"Update check: {name} not found in marketplace");
                        return;
                    }

                    if (String.IsNullOrEmpty(packageInfo.InstallationFile))
                    {
                        Tracer.Verbose($"Update check: {name} has no installation file in marketplace");
                        return;
                    }

                    Tracer.Verbose($"Update check: found marketplace version {packageInfo.Version}.");

                    if (this.TryGetPackageInfo(packageInfo, out var marketplacePackageInfo)
                        && Version.TryParse(marketplacePackageInfo.Version, out var marketplaceVersion)
                        && Version.TryParse(version, out var installedVersion)
                        && marketplaceVersion > installedVersion)
                    {
                        if (!this.TryDownloadPackageInformation(name, out _))
                        {
                            Tracer.Verbose($"Update check: {name} package information could not be downloaded");
                            return;
                        }

                        Tracer.Trace($"Update available: installed version {installedVersion}, marketplace version {marketplaceVersion}.");
                        updatablePackageInfos.Add(new LibraryPackageInfo(marketplacePackageInfo));
                    }
                }
            }, TaskCreationOptions.LongRunning);
        }

        /// <summary>
        /// Wraps TryGetMarketplacePackageUpdate and converts a found update into a
        /// LibraryPackageInfo.
        /// </summary>
        private Boolean TryGetLibraryPackageUpdate(String name, String version, out LibraryPackageInfo libraryPackageInfo)
        {
            if (TryGetMarketplacePackageUpdate(name, version, out var marketPackageInfo))
            {
                libraryPackageInfo = new LibraryPackageInfo(marketPackageInfo);
                return true;
            }
            else
            {
                libraryPackageInfo = null;
                return false;
            }
        }

        /// <summary>
        /// Finds the catalog entry by case-insensitive name, then builds the full package info,
        /// downloading the icon along the way, and compares versions as System.Version values. An
        /// unparsable version on either side means no update.
        /// </summary>
        private Boolean TryGetMarketplacePackageUpdate(String name, String version, out MarketplacePackageInfo marketplacePackageInfo)
        {
            Tracer.Verbose(new StringBuilder()
                .Append("TryGetInternetMarketplacePackage: ")
                    .Append(name)
                .Append(", version: ")
                    .Append(version)
                .Append("...")
                .ToStringAndClear());

            marketplacePackageInfo = null;

            var packageInfo = _marketplacePackageInfos?.FirstOrDefault(a => a.PackageName.EqualsNoCase(name));
            if (packageInfo == null)
            {
                Tracer.Trace(new StringBuilder()
                    .Append("TryGetInternetMarketplacePackage: ")
                        .Append(name)
                    .Append(": couldn't find marketplace package from ")
                        .Append(_marketplacePackageInfos?.Length)
                        .Append(" entries...")
                    .ToStringAndClear());
                return false;
            }

            Tracer.Verbose(new StringBuilder()
                .Append("TryGetInternetMarketplacePackage: ")
                    .Append(name)
                .Append(": found Marketplace ")
                    .Append(packageInfo.Version)
                .Append("...")
                .ToStringAndClear());

            if (TryGetPackageInfo(packageInfo, out marketplacePackageInfo)
                && Version.TryParse(marketplacePackageInfo.Version, out var marketInfoVersion)
                && Version.TryParse(version, out var pluginVersion)
                && marketInfoVersion > pluginVersion)
            {
                Tracer.Trace($"TryGetInternetMarketplacePackage: {name}: update found, loaded version {pluginVersion}, Marketplace version {marketInfoVersion}...");
                return true;
            }

            Tracer.Trace($"TryGetInternetMarketplacePackage: {name}: no update, installed version {version}, Marketplace version {packageInfo.Version}...");
            return false;
        }

        /// <summary>
        /// The flag is set under the lock before the task starts and is cleared in finally, so it
        /// is reset on success, early return and exception alike. A response that is null or
        /// shorter than 12 characters after trimming leaves the catalog unchanged and does not load
        /// the backup; only an exception triggers the backup reload.
        /// </summary>
        private Task UpdateMarketplaceInfoFromMarketplaceAsync()
        {
            lock (_marketplaceLock)
            {
                _updatingMarketplaceInfo = true;
            }

            return Helpers.StartNewTask(() =>
            {
                try
                {
                    var cloudBaseUrl = ServiceHelpers.GetCloudBaseUrl();
                    Tracer.Trace($"UpdateMarketplaceInfoFromMarketplaceAsync: requesting package infos from {cloudBaseUrl} as {this._cloudUserAgent}");

                    // Download manifest info from cloud
                    var url = $"{cloudBaseUrl}/temp/GetAll?agent={this._cloudUserAgent}&applicationName={this._zalbevanUserAgent}";
                    var json = HttpDownloader.Instance.GetStringAsync(url, 5000).Result?.Trim();
                    if (json == null || json.Length < 12)
                    {
                        Tracer.Error("Could not parse CDN response for plugins and applications");
                        return;
                    }

                    // Replacing the array reference means readers see either the old catalog or
                    // the new one.
                    _marketplacePackageInfos = JsonHelpers.DeserializeAnyObject<MarketplacePackageInfo.PackageInfo[]>(json);
                    Tracer.Trace($"UpdateMarketplaceInfoFromMarketplaceAsync: {_marketplacePackageInfos.Length} package infos loaded");

                    // The backup is written only after a successful cloud load.
                    SaveMarketplaceInfoToBackup();
                }
                catch (Exception ex)
                {
                    Tracer.Error(ex, "UpdateMarketplaceVersionInformationAsync failed.");
                    this.UpdateMarketplaceInfoFromBackup(); // If regular update fails, try loading from backup
                }
                finally
                {
                    lock (_marketplaceLock)
                    {
                        _updatingMarketplaceInfo = false;
                    }
                }
            }, TaskCreationOptions.LongRunning);
        }

        /// <summary>
        /// Reads the encrypted backup, deserializes it and replaces the catalog, but only when the
        /// stored IsProduction flag equals the current environment. Otherwise, or when reading or
        /// parsing fails, the current catalog is left as it is and the problem is only logged.
        /// </summary>
        public void UpdateMarketplaceInfoFromBackup()
        {
            try
            {
                // The third argument, 17, is the same value SaveMarketplaceInfoToBackup passes to
                // WriteToFile.
                if (SimpleEncryption.TryReadStringFromFile(GetMarketplaceInfoFilePath(), out var jsonString, 17))
                {
                    if (!JsonHelpers.TryDeserializeAnyObject<MarketplaceBackup>(jsonString, out var container))
                    {
                        Tracer.Warning("Couldn't create or load marketplace package info");
                        return;
                    }

                    if (container.IsProduction != ServiceHelpers.IsProduction)
                    {
                        Tracer.Trace($"Not loading marketplace info, not on the correct environment (product param {container.IsProduction}, service is in {ServiceHelpers.IsProduction}");
                        return;
                    }

                    _marketplacePackageInfos = container.PackageInfo;

                    var sb = new StringBuilder()
                        .Append("Marketplace info loaded from backup file, ")
                        .Append(_marketplacePackageInfos.Length)
                        .Append(" package infos loaded");

                    Tracer.Trace(sb.ToStringAndClear());
                }
                else
                {
                    Tracer.Warning("Couldn't create or load marketplace package info");
                }
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "Couldn't create or load marketplace package info");
            }
        }

        private void SaveMarketplaceInfoToBackup()
        {
            try
            {
                // Skipping a null or empty catalog means an empty result never overwrites an
                // existing backup.
                if (_marketplacePackageInfos.IsNullOrEmpty())
                {
                    Tracer.Warning("No marketplace package infos available, cannot save them to backup file.");
                    return;
                }
                var container = new MarketplaceBackup
                {
                    IsProduction = ServiceHelpers.IsProduction,
                    PackageInfo = _marketplacePackageInfos,
                };
                var jsonString = JsonHelpers.SerializeAnyObject(container);
                var path = GetMarketplaceInfoFilePath();
                SimpleEncryption.WriteToFile(jsonString, path, 17);
                Tracer.Trace("Marketplace package infos saved to backup file.");
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "Couldn't save Marketplace package infos to backup file.");
            }
        }

        /// <summary>
        /// Separate files per environment, for example
        /// "&lt;temp&gt;/MarketplacePackageInfo/Backup_Prod.bin" or "Backup_Dev.bin".
        /// </summary>
        private String GetMarketplaceInfoFilePath()
        {
            var tempDirPath = Helpers.GetZalbevanTempDirectory();
            var fileName = "Backup";
            fileName += ServiceHelpers.IsProduction ? "_Prod" : "_Dev";
            fileName += ".bin";
            return Path.Combine(tempDirPath, "MarketplacePackageInfo", fileName);
        }

        #endregion

        #region Installation from File

        public event EventHandler<InstallLibraryPackageFromFileRequestEventArgs> InstallLibraryPackageFromFileRequest;

        /// <summary>
        /// Only reads the manifest from the package file and raises a request event; nothing is
        /// installed. Returns true once the manifest reads, whether or not anyone handles the
        /// event.
        /// </summary>
        public Boolean ParseLibraryPackageFile(String libraryPackageFilePath)
        {
            // Read manifest from .zalbevanpackage file
            if (!LibraryPackageMetadata.TryReadFromPackage(libraryPackageFilePath, out var packageMetadata))
            {
                Tracer.Trace($"File is not a valid packages {libraryPackageFilePath}!");
                return false;
            }

            var packageInfo = new LibraryPackageInfo(packageMetadata, this.IsPackageAvailableInMarketplace(packageMetadata.Name));

            var installFromFileRequest = this.InstallLibraryPackageFromFileRequest;
            if (installFromFileRequest != null)
            {
                Helpers.BeginInvoke(installFromFileRequest, this, new InstallLibraryPackageFromFileRequestEventArgs(packageInfo));
            }

            return true;
        }

        /// <summary>
        /// Scans the user data directory first and then the common data directory, each in its
        /// "LibraryPackages" subfolder.
        /// </summary>
        public void InstallLibraryPackages(String searchPattern, Func<String, String, Boolean> installFileFunc)
        {
            this.InstallLibraryPackages(searchPattern, Helpers.GetZalbevanDataDirectory(), installFileFunc);
            this.InstallLibraryPackages(searchPattern, Helpers.GetZalbevanCommonDataDirectory(), installFileFunc);
        }

        /// <summary>
        /// Each matching file is passed to installFileFunc with a null client id, counted when that
        /// returns true, and deleted afterwards whether the install succeeded or not. A file whose
        /// install throws is logged and not deleted. The folder is removed only if it is empty at
        /// the end.
        /// </summary>
        private void InstallLibraryPackages(String searchPattern, String rootDirPath, Func<String, String, Boolean> installFileFunc)
        {
            try
            {
                var sb = new StringBuilder()
                    .Append("Installing library packages (")
                    .Append(searchPattern)
                    .Append(" files) from ")
                    .Append(rootDirPath)
                    .Append(".");
                Tracer.Trace(sb.ToStringAndClear());

                var dir = new DirectoryInfo(Path.Combine(rootDirPath, "LibraryPackages"));
                if (!dir.Exists)
                {
                    Tracer.Trace("No library packages found.");
                    return;
                }

                var fileCount = 0;
                foreach (var fileInfo in dir.EnumerateFiles(searchPattern))
                {
                    try
                    {
                        if (installFileFunc(null, fileInfo.FullName))
                        {
                            fileCount++;
                        }

                        IoHelpers.DeleteFile(fileInfo.FullName);
                    }
                    catch (Exception ex)
                    {
                        Tracer.Error(ex, new StringBuilder()
                            .Append("Unable to install ")
                            .Append(fileInfo.Name)
                            .Append(" file.")
                            .ToStringAndClear());
                    }
                }
                IoHelpers.DeleteEmptyDirectory(dir.FullName);

                Tracer.Trace($"Installed {searchPattern} files: {fileCount}");
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "Failed to install library packages.");
            }
        }

        /// <summary>
        /// Deletes media package folders in three places: the data directory and the
        /// ApplicationProfile and ScreenSaver roots. One failure stops the remaining deletions.
        /// </summary>
        private void RemoveMediaPackages()
        {
            try
            {
                Tracer.Trace("Cleanup stale media packages...");
                IoHelpers.DeleteDirectory(Path.Combine(Helpers.GetZalbevanDataDirectory(), "MediaPackages"));
                IoHelpers.DeleteDirectory(Path.Combine(LibraryPackageHelpers.GetRootDirectoryPath(LibraryPackageType.ApplicationProfile), "_MediaPackages"));
                IoHelpers.DeleteDirectory(Path.Combine(LibraryPackageHelpers.GetRootDirectoryPath(LibraryPackageType.ScreenSaver), "_MediaPackages"));
                Tracer.Trace("Cleanup stale media packages done.");
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "Failed to cleanup _MediaPackages");
            }
        }

        #endregion

        #region User library

        public event EventHandler<LibraryPackageContentChangedEventArgs> LibraryPackageContentChanged;

        /// <summary>
        /// Ensures the type's user library exists, checks that the file is a usable bitmap, and
        /// saves it under its own file name with the extension detected from the image. For
        /// example, "photo.dat" detected as .png is saved as "photo.png". Raises
        /// LibraryPackageContentChanged synchronously on success.
        /// </summary>
        public Boolean AddFileToUserLibrary(LibraryPackageType libraryPackageType, String sourceImageFilePath)
        {
            try
            {
                Tracer.Trace($"AddFileToUserLibrary: {libraryPackageType} library, file {sourceImageFilePath}.");
                if (!this.TryCreateUserLibrary(libraryPackageType, out var directoryPath))
                {
                    Tracer.Error("Failed to create user library");
                    return false;
                }

                String fileExtension = null;
                // Short-circuit order matters: the image must load, then pass VerifyBitmapImage,
                // and only then is the file extension read.
                if (!BitmapImage.TryCreateFromFile(sourceImageFilePath, out var image) || !image.VerifyBitmapImage() || !image.TryGetFileExtension(ref fileExtension))
                {
                    Tracer.Warning($"Provided file {sourceImageFilePath} is not valid bitmap image.");
                    return false;
                }

                var targetFilePath = Path.ChangeExtension(Path.Combine(directoryPath, Path.GetFileName(sourceImageFilePath)), fileExtension);
                if (!image.SaveToFile(targetFilePath))
                {
                    return false;
                }

                var packageName = this.GetUserLibraryPackageName(libraryPackageType);
                this.LibraryPackageContentChanged?.Invoke(this, new LibraryPackageContentChangedEventArgs(libraryPackageType, packageName));
                return true;
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "Failed to add file to user library");
                return false;
            }
        }

        /// <summary>
        /// Returns the package directory path and also passes out the fixed user library name for
        /// that type.
        /// </summary>
        private String GetUserLibraryDirectoryPath(LibraryPackageType libraryPackageType, out String userLibraryPackageName)
        {
            userLibraryPackageName = this.GetUserLibraryPackageName(libraryPackageType);
            return LibraryPackageHelpers.GetPackageDirectoryPath(libraryPackageType, userLibraryPackageName);
        }

        private String GetUserLibraryPackageName(LibraryPackageType libraryPackageType)
        {
            // There is one library per type, for example "ZalbevanUserLibrary_Plugin".
            return $"ZalbevanUserLibrary_{libraryPackageType}";
        }

        /// <summary>
        /// An existing directory whose metadata reads counts as already created. In every other
        /// case, including a directory with unreadable metadata, fresh metadata is written with
        /// display name "User Library" and version 1.0.0.
        /// </summary>
        private Boolean TryCreateUserLibrary(LibraryPackageType libraryPackageType, out String directoryPath)
        {
            directoryPath = this.GetUserLibraryDirectoryPath(libraryPackageType, out var packageName);
            if (Directory.Exists(directoryPath) && LibraryPackageMetadata.TryReadFromDirectory(directoryPath, out _))
            {
                // Already existing
                return true;
            }

            return LibraryPackageMetadata.WriteToDirectory(new LibraryPackageMetadata
            {
                Type = libraryPackageType.ToString(),
                Name = packageName,
                DisplayName = "User Library",
                Version = "1.0.0",
            }, directoryPath);
        }

        #endregion

        /// <summary>
        /// Serialized form of the backup file; IsProduction records the environment at save time
        /// and is checked again on load.
        /// </summary>
        private class MarketplaceBackup
        {
            public Boolean IsProduction { get; set; }

            public MarketplacePackageInfo.PackageInfo[] PackageInfo { get; set; }
        }
    }
}
