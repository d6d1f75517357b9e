/*
 * Handles plugin listing, installation, uninstallation and reinstallation from the marketplace or
 * from local package files. The public request methods only enqueue an InstallationRequest, and
 * the background queue hands each item to ProcessBackgroundQueueItem, which sends it to the
 * install, uninstall or reinstall routine. Installing extracts the package to a temporary
 * directory, validates its metadata, version and trust, removes any existing copy, copies the
 * files into place, test-loads native plugins, runs admin steps when required and finally loads
 * the plugin. The outcome of every operation is reported through the InstallationStarted and
 * InstallationFinished events, telemetry and error monitoring, and the shared context structs
 * carry reporting settings through the uninstall and reinstall helpers.
 */
namespace EvteFen
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;

    using Zalbevan.ServiceMessages;

    public partial class PluginInstaller : EvteFenManagerBase
    {
        /// <summary>
        /// Shared downloader used by the request and queue paths; the listing methods create their
        /// own local instances instead.
        /// </summary>
        private readonly PluginInstallerPackageDownloader _packageDownloader;
        /// <summary>
        /// Holds pending requests; the queue calls ProcessBackgroundQueueItem for each item and
        /// uses InstallationRequest.IsSameAs as its comparison.
        /// </summary>
        private readonly Zalbevan.BackgroundQueueUnique<InstallationRequest> _queue;
        /// <summary>
        /// Runs elevated install and uninstall steps on Windows; Start is called before each
        /// elevated operation.
        /// </summary>
        private readonly global::EvteFenClient _adminOperationManager = new global::EvteFenClient();
        private readonly PluginApplicationsToClose _applicationsToClose;

        /// <summary>
        /// Only plugins whose names appear here may take the admin install or uninstall paths;
        /// IsAdminInstallationAllowed checks against this list.
        /// </summary>
        private static readonly String[] _adminInstallationAllowedPluginNames = new[] {
            "com.logi.zalbevantestplugin",
            "com.logi.marketplaceseedingtestplugin",
            "com.logi.pluginstalltestplugin"
        };

        /// <summary>
        /// Lists marketplace plugins that match an application installed on this machine. It keeps
        /// only packages whose YAML parses, that declare application patterns and that support this
        /// OS, and then drops any package that matches no installed application.
        /// </summary>
        public List<InstalledApplicationPluginModel> GetPluginsForInstalledApplications(
            String clientId,
            DeviceType deviceType)
        {
            // Collect plugin information.
            var packageInfos = this.EvteFen.LibraryPackageManager.GetPackageInfos(LibraryPackageType.Plugin);
            // TryGetPlugin's result is ignored: the candidate is still added with a null plugin,
            // which later leaves InstalledVersion null.
            var plugins = new List<PluginInstallCandidate>();
            foreach (var pi in packageInfos)
            {
                if (LibraryPackageMetadata.TryReadFromString(pi.Yaml, out PluginLibraryPackageMetadata pm)
                    && pm.AreApplicationPatternsAvailable()
                    && pm.IsOsSupported())
                {
                    this.EvteFen.PluginManager.TryGetPlugin(pm.Name, out var plugin);

                    plugins.Add(new PluginInstallCandidate(pm, pi, plugin));
                }
            }

            Tracer.Trace($"{plugins.Count} plugin(s) found that belong to installed native application.");
            // Returns early so the installed-application query is skipped when no package
            // qualifies.
            if (plugins.Count == 0)
            {
                return new List<InstalledApplicationPluginModel>();
            }

            var nativeApplications = this.EvteFen.NativeApi.GetNativeMethods().GetInstalledApplications();

            // Create plugin information models.
            var resultsItems = new List<InstalledApplicationPluginModel>();
            var packageDownloader = new PluginInstallerPackageDownloader();
            foreach (var p in plugins)
            {
                // Takes the first installed application the patterns match; with no match the
                // candidate is skipped.
                var nativeApp = p.PluginMetadata.AreApplicationPatternsAvailable()
                    ? nativeApplications.FirstOrDefault(x => p.PluginMetadata.MatchesApplication(x))
                    : null;

                if (nativeApp == null)
                {
                    continue;
                }

                var icon = packageDownloader.DownloadPackageIcon(p.PackageInfo);

                var pluginInfo = new MarketplacePluginInfoModel(p.PluginMetadata, p.PackageInfo, p.Plugin?.Info, icon, null, null);

                // A preview is fetched only for a single-device type; otherwise it stays null.
                var appPreview = DeviceTypeExtensions.IsSingleDevice(deviceType)
                    ? packageDownloader.DownloadApplicationProfilePreview(clientId, p.PackageInfo.PackageName, p.PackageInfo.InstallationFile, deviceType)
                    : null;

                resultsItems.Add(new InstalledApplicationPluginModel(pluginInfo, nativeApp, deviceType, appPreview));
            }

            Tracer.Trace($"{resultsItems.Count} item(s) returned.");
            return resultsItems;
        }

        /// <summary>
        /// Builds models for the named marketplace packages whether or not a matching application
        /// is installed, so ApplicationInfo may be null. Names that are unknown to the library,
        /// whose YAML fails to parse or whose OS isn't supported are dropped without a trace.
        /// </summary>
        public List<InstalledApplicationPluginModel> GetPluginsForMarketplacePackages(
            String clientId,
            DeviceType deviceType,
            IEnumerable<String> packageNames)
        {
            // Collect plugin information.
            var packageDownloader = new PluginInstallerPackageDownloader();
            var plugins = new List<PluginInstallCandidate>();
            foreach (var packageName in packageNames)
            {
                if (this.EvteFen.LibraryPackageManager.TryGetPackageInfo(packageName, out var pi)
                    && LibraryPackageMetadata.TryReadFromString(pi.Yaml, out PluginLibraryPackageMetadata pm)
                    && pm.IsOsSupported())
                {
                    this.EvteFen.PluginManager.TryGetPlugin(pm.Name, out var plugin);

                    plugins.Add(new PluginInstallCandidate(pm, pi, plugin));
                }
            }

            Tracer.Trace($"{plugins.Count} plugin(s) found.");
            if (plugins.Count == 0)
            {
                return new List<InstalledApplicationPluginModel>();
            }

            var resultsItems = new List<InstalledApplicationPluginModel>();

            var nativeApplications = this.EvteFen.NativeApi.GetNativeMethods().GetInstalledApplications();
            // When protection is enabled, each package is downloaded so its signature can be
            // checked.
            var addonSecurityEnabled = this.EvteFen.PluginManager.IsPluginProtectionEnabled;

            // Create plugin information models.
            foreach (var p in plugins)
            {
                Boolean? isPluginPackageSigned = null;
                Boolean? isSecurityUpdateRequired = null;
                ApplicationProfilePreview appPreview = null;

                // The package file is downloaded only when a signature check or a preview read
                // needs it; the temporary directory is removed at the end of this block, once per
                // package.
                if (addonSecurityEnabled || DeviceTypeExtensions.IsSingleDevice(deviceType))
                {
                    using var tempDir = new TemporaryDirectory();
                    var tempFile = tempDir.MakeFilePath("plugin.lplug");
                    if (!packageDownloader.TryDownloadPackage(clientId, p.PackageInfo.PackageName, p.PackageInfo.InstallationFile, tempFile, false, null))
                    {
                        Tracer.Warning($"Failed to download zip package for {p.PackageInfo.PackageName}.");
                        // With protection on, a failed download counts as unsigned, while the
                        // security-update flag stays null.
                        if (addonSecurityEnabled)
                        {
                            isPluginPackageSigned = false;
                        }
                    }
                    else
                    {
                        // The preview is read from the downloaded file rather than fetched on its
                        // own, as GetPluginsForInstalledApplications does.
                        appPreview = packageDownloader.ReadApplicationProfilePreview(tempFile, deviceType);

                        if (addonSecurityEnabled)
                        {
                            GetPluginPackageSignatureState(tempFile, p.PluginMetadata.Name, out var isSigned, out var securityUpdatesRequired);
                            isPluginPackageSigned = isSigned;
                            isSecurityUpdateRequired = securityUpdatesRequired;
                        }
                    }
                }

                var icon = packageDownloader.DownloadPackageIcon(p.PackageInfo);

                var pluginInfo = new MarketplacePluginInfoModel(p.PluginMetadata, p.PackageInfo, p.Plugin?.Info, icon, isPluginPackageSigned, isSecurityUpdateRequired);
                var nativeApp = p.PluginMetadata.AreApplicationPatternsAvailable()
                    ? nativeApplications.FirstOrDefault(x => p.PluginMetadata.MatchesApplication(x))
                    : null;

                resultsItems.Add(new InstalledApplicationPluginModel(pluginInfo, nativeApp, deviceType, appPreview));
            }

            Tracer.Trace($"{resultsItems.Count} item(s) returned.");
            return resultsItems;
        }

        /// <summary>
        /// Exposes the helper built from the EvteFen instance in the constructor.
        /// </summary>
        public PluginApplicationsToClose ApplicationsToClose => this._applicationsToClose;

        /// <summary>
        /// Raised after a marketplace request has been checked, carrying the data the client needs
        /// before it confirms the install.
        /// </summary>
        public event EventHandler<InstallPluginFromMarketplaceRequestEventArgs> InstallPluginFromMarketplaceRequest;

        /// <summary>
        /// Raised by RequestPluginInstallationFromMarketplaceByFile so a listener can parse the
        /// given file.
        /// </summary>
        public event EventHandler<ParsePluginPackageFileRequestEventArgs> ParsePluginPackageFileRequest;

        /// <summary>
        /// Raised by ReportStarted when InstallPluginFromFilePath begins.
        /// </summary>
        public event EventHandler<PluginInstallerInstallationStartedEventArgs> InstallationStarted;

        /// <summary>
        /// Raised from the download callback in InstallPluginFromPackageName while the package
        /// downloads.
        /// </summary>
        public event EventHandler<PluginInstallerDownloadProgressChangedEventArgs> DownloadProgressChanged;

        /// <summary>
        /// Raised for both success and failure, from ReportSuccess and NotifyOperationFinished.
        /// </summary>
        public event EventHandler<PluginInstallerInstallationFinishedEventArgs> InstallationFinished;

        public PluginInstaller(INativeApi nativeApi, EvteFen evteFen)
            : base(nativeApi, evteFen)
        {
            this._packageDownloader = new PluginInstallerPackageDownloader();
            // Passes IsSameAs to the queue as its comparison for requests.
            this._queue = new(this.ProcessBackgroundQueueItem, nameof(PluginInstaller), (a, b) => a.IsSameAs(b));
            this._applicationsToClose = new PluginApplicationsToClose(evteFen);
        }

        /// <summary>
        /// Queued requests are processed only between Start and Stop.
        /// </summary>
        public void Start()
        {
            this._queue.Start();
        }

        public void Stop()
        {
            this._queue.Stop();
        }

        /// <summary>
        /// Checks a marketplace package before installing it. It fetches the package info and icon,
        /// parses the YAML, optionally downloads the package to check its signature, and then
        /// raises InstallPluginFromMarketplaceRequest. It returns false and reports a failure if
        /// any step fails or throws, and true otherwise, even when no handler is attached.
        /// </summary>
        public Boolean RequestPluginInstallationFromMarketplace(
            String clientId,
            String packageId)
        {
            try
            {
                Tracer.Trace($"Verifying installation of plugin '{packageId}' from Marketplace...");
                if (!this._packageDownloader.TryDownloadPackageInformation(packageId, out var packageInfo))
                {
                    SentryErrorMonitoring.ReportPluginInstallationFailure("request_install", packageId, null, ZalbevanErrorCodes.PackageFileNotFound, Resources.ERR_PluginZipPackageDownloaded, null, null);
                    return false;
                }

                var icon = this._packageDownloader.DownloadPackageIcon(packageInfo);

                if (!LibraryPackageMetadata.TryReadFromString(packageInfo.Yaml, out PluginLibraryPackageMetadata p))
                {
                    Tracer.Error("Failed to parse package YAML.");
                    SentryErrorMonitoring.ReportPluginInstallationFailure("request_install", packageId, null, ZalbevanErrorCodes.PackageVerificationFailed, "Failed to parse package YAML.", null, null);
                    return false;
                }

                // These defaults go to the event unchanged when plugin protection is off: true for
                // the first flag and false for the second.
                var addonSecurityEnabled = true;
                var securityUpdateRequired = false;
                if (this.EvteFen.PluginManager.IsPluginProtectionEnabled)
                {
                    using var tempDir = new TemporaryDirectory();
                    var tempFile = tempDir.MakeFilePath("plugin.lplug");
                    if (!this._packageDownloader.TryDownloadPackage(clientId, packageId, packageInfo.InstallationFile, tempFile, false, _ => true))
                    {
                        Tracer.Error("Failed to download zip package.");
                        SentryErrorMonitoring.ReportPluginInstallationFailure("request_install", packageId, null, ZalbevanErrorCodes.FailedToDowloadPackageZipFile, "Failed to download zip package.", null, null);
                        return false;
                    }

                    // The first out value from GetPluginPackageSignatureState overwrites the first
                    // flag given to the event args.
                    GetPluginPackageSignatureState(tempFile, p.Name, out addonSecurityEnabled, out securityUpdateRequired);
                }

                var i = InstallPluginFromMarketplaceRequestEventArgs.FromMarketplacePackage(clientId, p, icon, packageInfo, addonSecurityEnabled, securityUpdateRequired);
                var handler = this.InstallPluginFromMarketplaceRequest;
                if (handler != null)
                {
                    Helpers.BeginInvoke(handler, this, i);
                }

                Tracer.Trace("Verifying installation of plugin from Marketplace... SUCCESS.");
                return true;
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "Verifying installation of plugin from Marketplace... FAILED!");
                SentryErrorMonitoring.ReportPluginInstallationFailure("request_install", packageId, null, ZalbevanErrorCodes.GeneralFailure, "Verifying installation of plugin from Marketplace... FAILED!", ex, null);
                return false;
            }
        }

        /// <summary>
        /// Only enqueues the request and always returns true; success or failure arrives later
        /// through InstallationFinished.
        /// </summary>
        public Boolean InstallPluginFromMarketplace(
            String clientId,
            String packageName)
        {
            this._queue.Enqueue(new InstallationRequest
            {
                ClientId = clientId,
                Operation = PluginInstallationOperation.Install,
                PackageName = packageName
            });
            return true;
        }

        /// <summary>
        /// Enqueues one install request per name and returns true even for an empty sequence.
        /// </summary>
        public Boolean InstallPluginsFromMarketplace(
            String clientId,
            IEnumerable<String> packageNames)
        {
            foreach (var packageName in packageNames)
            {
                this._queue.Enqueue(new InstallationRequest
                {
                    ClientId = clientId,
                    Operation = PluginInstallationOperation.Install,
                    PackageName = packageName
                });
            }
            return true;
        }

        /// <summary>
        /// Removes queued install requests for this client that carry a PackageName. Requests from
        /// InstallPluginFromFile also set PackageName, so they are removed too.
        /// </summary>
        public Boolean CancelPluginInstallationFromMarketplace(
            String clientId)
        {
            this._queue.Remove(x => x.IsInstallationFromMarketplace(clientId));
            return true;
        }

        /// <summary>
        /// Only raises ParsePluginPackageFileRequest with the path; nothing is parsed here and the
        /// result is always true.
        /// </summary>
        public Boolean RequestPluginInstallationFromMarketplaceByFile(
            String filePath)
        {
            var handler = this.ParsePluginPackageFileRequest;
            if (handler != null)
            {
                Helpers.BeginInvoke(handler, this, new ParsePluginPackageFileRequestEventArgs(filePath));
            }

            return true;
        }

        /// <summary>
        /// Reads a local package file and returns the same event args a marketplace request would
        /// produce, or null if anything throws. A missing file or missing metadata makes
        /// ReadLibraryPackageMetadataFromPackage throw, which ends up in the catch below.
        /// </summary>
        public InstallPluginFromMarketplaceRequestEventArgs ParsePluginPackageFile(
            String clientId,
            String pluginPackageFilePath)
        {
            try
            {
                Tracer.Trace($"Verifying installation of plugin '{pluginPackageFilePath}' from Marketplace...");
                this.ReadLibraryPackageMetadataFromPackage(pluginPackageFilePath, out var p);

                String icon = null;
                // The icon comes from resources/package.png inside the archive; if those bytes
                // don't form a bitmap, the icon stays null.
                var zipIconPath = Path.Combine("resources", "package.png");
                var bitmapBytes = ZipHelpers.ExtractBinaryFile(pluginPackageFilePath, zipIconPath);
                if (BitmapImage.TryCreateFromArray(bitmapBytes, out var bitmapImage))
                {
                    icon = bitmapImage.ToBitmapBase64String(PluginImageSize.Width48);
                }

                // The file name stands in for the package name of a local file.
                var packageName = Path.GetFileName(pluginPackageFilePath);
                GetPluginPackageSignatureState(pluginPackageFilePath, p.Name, out var addonSecurityEnabled, out var securityUpdateRequired);

                var e = InstallPluginFromMarketplaceRequestEventArgs.FromLocalFile(clientId, p, icon, packageName, addonSecurityEnabled, securityUpdateRequired);
                return e;
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "Verifying installation of plugin from Marketplace... FAILED!");
                SentryErrorMonitoring.ReportPluginInstallationFailure("parse_local_package", Path.GetFileName(pluginPackageFilePath), null, ZalbevanErrorCodes.PackageVerificationFailed, "Verifying installation of plugin from Marketplace... FAILED!", ex, null);
                return null;
            }
        }

        /// <summary>
        /// Metadata is read at once, so a missing file throws to the caller instead of failing on
        /// the queue. The request carries both PackageFilePath and PackageName, and
        /// ProcessBackgroundQueueItem checks the file path first.
        /// </summary>
        public Boolean InstallPluginFromFile(
            String clientId,
            String pluginPackageFilePath)
        {
            this.ReadLibraryPackageMetadataFromPackage(pluginPackageFilePath, out var p);

            this._queue.Enqueue(new InstallationRequest
            {
                ClientId = clientId,
                Operation = PluginInstallationOperation.Install,
                PackageFilePath = pluginPackageFilePath,
                PluginName = p.Name,
                PackageName = Path.GetFileName(pluginPackageFilePath),
            });
            return true;
        }

        /// <summary>
        /// Takes the plugin name from the package's metadata and queues an uninstall by that name.
        /// </summary>
        public Boolean UninstallPluginFromFile(
            String clientId,
            String pluginPackageFilePath)
        {
            this.ReadLibraryPackageMetadataFromPackage(pluginPackageFilePath, out var p);
            return this.UninstallPlugin(clientId, p.Name);
        }

        public Boolean UninstallPlugin(
            String clientId,
            String pluginName)
        {
            this._queue.Enqueue(new InstallationRequest
            {
                ClientId = clientId,
                Operation = PluginInstallationOperation.Uninstall,
                PluginName = pluginName
            });
            return true;
        }

        public Boolean ReinstallPlugin(
            String clientId,
            String pluginName)
        {
            this._queue.Enqueue(new InstallationRequest
            {
                ClientId = clientId,
                Operation = PluginInstallationOperation.Reinstall,
                PluginName = pluginName
            });
            return true;
        }

        /// <summary>
        /// Queues a reinstall from the file, keyed by the plugin name found in the file's metadata.
        /// </summary>
        public Boolean ReinstallPluginFromFile(
            String clientId,
            String pluginPackageFilePath)
        {
            this.ReadLibraryPackageMetadataFromPackage(pluginPackageFilePath, out var p);
            this._queue.Enqueue(new InstallationRequest
            {
                ClientId = clientId,
                Operation = PluginInstallationOperation.Reinstall,
                PackageFilePath = pluginPackageFilePath,
                PluginName = p.Name,
            });
            return true;
        }

        /// <summary>
        /// Matches the name against the allowed list using ContainsNoCase.
        /// </summary>
        public static Boolean IsAdminInstallationAllowed(
            String pluginName)
        {
            return _adminInstallationAllowedPluginNames.ContainsNoCase(pluginName);
        }

        /// <summary>
        /// Reads plugin metadata from a package archive without extracting it. It throws
        /// InvalidOperationException, after reporting to error monitoring, if the file is missing
        /// or has no metadata file. Otherwise it returns the parse result, and metadata may be null
        /// when parsing fails.
        /// </summary>
        private Boolean ReadLibraryPackageMetadataFromPackage(
            String packageFilePath,
            out PluginLibraryPackageMetadata metadata)
        {
            metadata = null;
            if (!File.Exists(packageFilePath))
            {
                var message = $"Plugin file does not exist: {packageFilePath}";
                var ex = new InvalidOperationException(message);
                SentryErrorMonitoring.ReportPluginInstallationFailure("parse_local_package_get_metadata", Path.GetFileName(packageFilePath), null, ZalbevanErrorCodes.PackageFileNotFound, ex.Message, ex, null);
                throw ex;
            }

            // Looks for the metadata file inside the metadata directory first, then at the archive
            // root.
            var metadataText = ZipHelpers.ExtractTextFile(packageFilePath, Path.Combine(LibraryPackageMetadata.MetadataDirectoryName, LibraryPackageMetadata.MetadataFileName))
                               ?? ZipHelpers.ExtractTextFile(packageFilePath, LibraryPackageMetadata.MetadataFileName);

            if (metadataText == null)
            {
                var message = $"Failed to extract metadata from plugin file: {packageFilePath}";
                var ex = new InvalidOperationException(message);
                SentryErrorMonitoring.ReportPluginInstallationFailure("parse_local_package_get_metadata", Path.GetFileName(packageFilePath), null, ZalbevanErrorCodes.PackageVerificationFailed, ex.Message, ex, null);
                throw ex;
            }

            Tracer.Trace("Plugin metadata extracted from file.");
            return PluginLibraryPackageMetadata.TryReadFromString(metadataText, out metadata);
        }

        /// <summary>
        /// Sends a queued request to its handler. Each operation type has its own try block so that
        /// an exception is reported under the matching operation: Install, Uninstall or Reinstall.
        /// A request matching no case, such as an Install with neither a package name nor a file
        /// path, ends in InvalidOperationException.
        /// </summary>
        private void ProcessBackgroundQueueItem(
            InstallationRequest item)
        {
            Tracer.Trace($"Took background operation item from Queue 'client={item.ClientId}, operation='{item.Operation}, package='{item.PackageName}', zipfile='{item.PackageFilePath}', plugin='{item.PluginName}'.");
            var clientId = item.ClientId;
            // The two names fall back on each other in opposite order. For a file install with
            // PackageName "x.lplug" and PluginName "x", installationPluginName is "x.lplug" and
            // pluginName is "x".
            var installationPluginName = item.PackageName ?? item.PluginName;
            var pluginName = item.PluginName ?? item.PackageName;

            try
            {
                // The file path check must come first: file installs also set PackageName and
                // would otherwise take the marketplace branch.
                if (item.IsInstallationFromFilePath())
                {
                    this.InstallPluginFromFilePath(clientId, installationPluginName, item.PackageFilePath);
                    return;
                }
                else if (item.IsInstallationFromMarketplace())
                {
                    this.InstallPluginFromPackageName(clientId, installationPluginName);
                    return;
                }
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, $"Item operation failed with exception.");
                this.ReportError(clientId, PluginInstallationOperation.Install, installationPluginName, pluginName, ZalbevanErrorCodes.GeneralFailure, $"Item operation failed with exception.", ex);
                return;
            }

            try
            {
                if (item.IsUninstallationFromPluginName())
                {
                    this.UninstallPluginFromPluginName(clientId, pluginName, true);
                    return;
                }
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, $"Item operation failed with exception.");
                this.ReportError(clientId, PluginInstallationOperation.Uninstall, installationPluginName, pluginName, ZalbevanErrorCodes.GeneralFailure, $"Item operation failed with exception.", ex);
                return;
            }

            try
            {
                if (item.IsReinstallationFromFilePath())
                {
                    this.ReinstallPluginFromFilePath(clientId, pluginName, item.PackageFilePath, true);
                    return;
                }
                else if (item.IsReinstallationFromPluginName())
                {
                    this.ReinstallPluginFromPluginName(clientId, pluginName, true);
                    return;
                }
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, $"Item operation failed with exception.");
                this.ReportError(clientId, PluginInstallationOperation.Reinstall, installationPluginName, pluginName, ZalbevanErrorCodes.GeneralFailure, $"Item operation failed with exception.", ex);
                return;
            }

            throw new InvalidOperationException("Invalid background queue item.");
        }

        /// <summary>
        /// Downloads a marketplace package to a temporary file and installs it from there. If the
        /// package info can't be fetched and the plugin isn't installed, an error is reported. If
        /// the plugin is already installed, only a warning is logged and false is returned without
        /// a finished event.
        /// </summary>
        private Boolean InstallPluginFromPackageName(
            String clientId,
            String packageName)
        {
            Tracer.Trace($"Verifying installation of plugin '{packageName}' from Marketplace...");
            if (!this._packageDownloader.TryDownloadPackageInformation(packageName, out var packageInfo))
            {
                if (!this.EvteFen.PluginManager.TryGetPlugin(packageName, out _))
                {
                    return this.ReportError(clientId, PluginInstallationOperation.Install, packageName, null, ZalbevanErrorCodes.PackageFileNotFound, "Verifying installation of plugin from Marketplace... FAILED!");
                }

                Tracer.Warning($"Failed to resolve package info for '{packageName}', verify that the package name is correctly pointing to existing plugin in the Marketplace.");
                return false;
            }

            using var tempDir = new TemporaryDirectory();
            var tempFile = tempDir.MakeFilePath("plugin.lplug");
            // The progress callback forwards each progress value through DownloadProgressChanged
            // and always returns true.
            if (!this._packageDownloader.TryDownloadPackage(clientId, packageName, packageInfo.InstallationFile, tempFile, true, x =>
                {
                    var handler = this.DownloadProgressChanged;
                    if (handler != null)
                    {
                        Helpers.BeginInvoke(handler, this, new PluginInstallerDownloadProgressChangedEventArgs(clientId, packageName, x));
                    }

                    return true;
                }))
            {
                return this.ReportError(clientId, PluginInstallationOperation.Install, packageName, null, ZalbevanErrorCodes.FailedToDowloadPackageZipFile, "Verifying installation of plugin from Marketplace... FAILED!");
            }

            // The temporary directory is removed only after this call returns, so the file stays
            // available for the whole install.
            return this.InstallPluginFromFilePath(clientId, packageName, tempFile);
        }

        /// <summary>
        /// Installs a package file end to end and reports the outcome. The order matters: metadata,
        /// version and admin permission are validated before anything is removed; the existing copy
        /// is uninstalled before the new files are copied; native and admin steps run after the
        /// copy, and each of their failures deletes the copied directory. Every failure path
        /// returns false, and success returns true through ReportSuccess.
        /// </summary>
        internal Boolean InstallPluginFromFilePath(
            String clientId,
            String packageName,
            String packageFilePath)
        {
            Tracer.Trace($"Installing first party plugin from file {packageFilePath} for client '{clientId}'.");
            // Started is reported before validation, so every call produces a Started event
            // followed by exactly one Finished event.
            this.ReportStarted(clientId, PluginInstallationOperation.Install, packageName, null);

            if (!IoHelpers.FileExists(packageFilePath))
            {
                return this.ReportError(clientId, PluginInstallationOperation.Install, packageName, null, ZalbevanErrorCodes.PackageFileNotFound, "Plugin zip package could not be found.");
            }

            using var tempDir = new TemporaryDirectory();
            if (!ZipHelpers.ExtractToDirectory(packageFilePath, tempDir.DirectoryPath))
            {
                return this.ReportError(clientId, PluginInstallationOperation.Install, packageName, null, ZalbevanErrorCodes.PackageVerificationFailed, $"Plugin package corrupted or inaccessible.");
            }

            if (!this.ExtractMetadataFromDirectory(tempDir.DirectoryPath, out var pl))
            {
                return this.ReportError(clientId, PluginInstallationOperation.Install, packageName, null, ZalbevanErrorCodes.PackageVerificationFailed, $"Invalid package metadata.");
            }

            // From here on the name from the package metadata is used, not the requested package
            // name.
            var actualPluginPackageName = pl.Name;
            if (!pl.SupportsRunningVersion(Helpers.ZalbevanSoftwareVersion, out var minimumVersion))
            {
                var message = $"Plugin '{pl.Name}' requires version at least v{minimumVersion} to install. Active background version is v{Helpers.ZalbevanSoftwareVersion}.";
                return this.ReportError(clientId, PluginInstallationOperation.Install, packageName, actualPluginPackageName, ZalbevanErrorCodes.SystemPackageVersionNotSupported, message, version: pl.Version);
            }

            // Admin-install packages are refused unless their name is on the allowed list.
            if (pl.RequiresAdminInstall && !IsAdminInstallationAllowed(actualPluginPackageName))
            {
                return this.ReportError(clientId, PluginInstallationOperation.Install, packageName, actualPluginPackageName, ZalbevanErrorCodes.BadInstallationRequest, Resources.ERR_InstallationProhibited, version: pl.Version);
            }

            // The trust check runs on the extracted files; an untrusted package may still continue
            // unless it needs an admin install.
            var packageTrusted = this.EvteFen.PluginManager.IsPluginPackageTrusted(tempDir.DirectoryPath, actualPluginPackageName);
            if (!packageTrusted && pl.RequiresAdminInstall)
            {
                return this.ReportError(clientId, PluginInstallationOperation.Install, packageName, actualPluginPackageName, ZalbevanErrorCodes.BadInstallationRequest, Resources.ERR_PluginPackageValidationFailed, version: pl.Version);
            }

            // Uninstall plugin if it's already installed - it could be the runtime in other users directory or older version
            if (!this.UninstallPluginFromPluginName(clientId, actualPluginPackageName, false))
            {
                return this.ReportError(clientId, PluginInstallationOperation.Install, packageName, actualPluginPackageName, ZalbevanErrorCodes.PackageVerificationFailed, "Failed to uninstall existing plugin.", version: pl.Version);
            }

            // Extract plugin to final location
            if (!InstalledPlugins.TryGetPluginDirectoryPath(actualPluginPackageName, out var pluginDirPath))
            {
                return this.ReportError(clientId, PluginInstallationOperation.Install, packageName, actualPluginPackageName, ZalbevanErrorCodes.PluginInstallationDeniedByOS, $"Installation denied by operating system.", version: pl.Version);
            }

            // Copy file from temporary directory
            tempDir.CopyAllTo(pluginDirPath);

            // An untrusted native plugin isn't test-loaded; it is only marked as pending, and the
            // copied files are removed if marking fails.
            if (pl.IsNativePlugin && !packageTrusted)
            {
                Tracer.Warning($"Installing unsigned native plugin via a legacy installation route {actualPluginPackageName}.");

                if (!this.EvteFen.PluginManager.SetPluginInstallPending(actualPluginPackageName, true))
                {
                    this.ReportError(clientId, PluginInstallationOperation.Install, packageName, actualPluginPackageName, ZalbevanErrorCodes.PluginLoadFailed, "Failed to load plugin at this time. Please try again.", version: pl.Version);
                    IoHelpers.DeleteDirectory(pluginDirPath);
                    return false;
                }
            }
            else if (pl.IsNativePlugin)
            {
                // For a trusted native plugin, the pending mark is cleared first, then it is
                // test-loaded and its install hook is invoked. Any failure unloads it and deletes
                // the copied directory.
                this.EvteFen.PluginManager.SetPluginInstallPending(actualPluginPackageName, false);

                // Check that the plugin loads and works properly
                var loadException = default(Exception);
                var pluginLoaded = PluginAssemblyLoader.TryLoadPluginFromDirectory(pluginDirPath, true, this.NativeApi, out var installLoadContext, out var installException1);
                if (!pluginLoaded)
                {
                    loadException = installException1;
                }
                else if (!installLoadContext.InvokeInstall(out var exception))
                {
                    loadException = exception;
                    pluginLoaded = false;
                }

                // Unload plugin now
                if (!pluginLoaded)
                {
                    installLoadContext?.Unload();
                    this.ReportError(clientId, PluginInstallationOperation.Install, packageName, actualPluginPackageName, ZalbevanErrorCodes.PluginLoadFailed, "Failed to load plugin at this time. Please try again.", loadException, version: pl.Version);
                    IoHelpers.DeleteDirectory(pluginDirPath);
                    return false;
                }

                // The test load context is always unloaded; the lasting load happens later through
                // PluginManager.
                installLoadContext.Unload();
            }

            // Admin installs run on Windows through the elevated client and on other systems
            // through the package's PluginInstaller/Admin.sh script.
            if (pl.RequiresAdminInstall)
            {
                if (Helpers.IsWindows())
                {
                    if (!this._adminOperationManager.Start(out var failureReason))
                    {
                        this.ReportError(clientId, PluginInstallationOperation.Install, packageName, actualPluginPackageName, ZalbevanErrorCodes.ElevatedOperationFailed, $"PIPERELEVATION:{failureReason}", version: pl.Version);
                        IoHelpers.DeleteDirectory(pluginDirPath);
                        return false;
                    }

                    if (!this._adminOperationManager.InstallPlugin(pluginDirPath))
                    {
                        this.ReportError(clientId, PluginInstallationOperation.Install, packageName, actualPluginPackageName, ZalbevanErrorCodes.PluginLoadFailed, Resources.ERR_PluginInstallFailed, version: pl.Version);
                        IoHelpers.DeleteDirectory(pluginDirPath);
                        return false;
                    }
                }
                else
                {
                    var adminScriptPath = Path.Combine(pluginDirPath, "PluginInstaller", "Admin.sh");
                    if (!TryRunAdminShellScript(adminScriptPath, out var adminOutput))
                    {
                        // A script that fails to run is reported as cancelled through
                        // NotifyOperationFinished alone, with no error-monitoring report.
                        this.NotifyOperationFinished(clientId, PluginInstallationOperation.Install, packageName, actualPluginPackageName, ZalbevanErrorCodes.OperationCancelled, $"Failed to run installation script: {adminOutput}", version: pl.Version);
                        IoHelpers.DeleteDirectory(pluginDirPath);
                        return false;
                    }

                    // Any output from the script counts as a failure, so a successful script must
                    // print nothing.
                    if (!String.IsNullOrEmpty(adminOutput))
                    {
                        this.ReportError(clientId, PluginInstallationOperation.Install, packageName, actualPluginPackageName, ZalbevanErrorCodes.PluginLoadFailed, $"Admin installation failed with error: {adminOutput}", version: pl.Version);
                        IoHelpers.DeleteDirectory(pluginDirPath);
                        return false;
                    }
                }
            }

            // Remove any pre-existing crash report files
            PluginCrashChecker.DeleteCrashReports(pl.PluginFileName);

            // A plugin that is already loaded is reused; otherwise it is loaded now, and the files
            // are deleted if loading fails.
            if (this.EvteFen.PluginManager.TryGetPlugin(actualPluginPackageName, out var npl))
            {
                Tracer.Trace($"Returning previously loaded plugin '{actualPluginPackageName}'.");
            }
            else if (!this.EvteFen.PluginManager.LoadSecondaryPlugin(actualPluginPackageName, out npl, out var installException))
            {
                this.ReportError(clientId, PluginInstallationOperation.Install, packageName, actualPluginPackageName, ZalbevanErrorCodes.GeneralFailure, Resources.ERR_NewPluginFailedToLoad, installException, version: pl.Version);
                IoHelpers.DeleteDirectory(pluginDirPath);
                return false;
            }

            this.EvteFen.LibraryPackageManager.StartLibraryPackageUpdateCheck(false);

            // The reported version comes from the loaded plugin, not from the package metadata.
            return this.ReportSuccess(clientId, PluginInstallationOperation.Install, packageName, actualPluginPackageName, npl.Info.Version, pl.DisplayName);
        }

        /// <summary>
        /// Reinstalls an installed plugin from the marketplace: it looks up the installed metadata
        /// and the library package info, downloads the package, rejects it if it needs a newer
        /// software version, then uninstalls and installs. InstallPluginFromFilePath reports its
        /// own Install result, so with sendFinishedMsg the client also receives a Reinstall finish
        /// afterwards.
        /// </summary>
        private Boolean ReinstallPluginFromPluginName(
            String clientId,
            String pluginName,
            Boolean sendFinishedMsg)
        {
            var context = new ReinstallContext
            {
                shouldReport = sendFinishedMsg,
                installer = this,
                clientId = clientId,
                pluginName = pluginName,
            };

            Tracer.Trace($"Performing plugin reinstallation from Marketplace as phase 1... 'name={pluginName}', 'client={clientId}'.");
            if (!this.EvteFen.PluginManager.TryGetPluginLibraryPackageMetadata(pluginName, out var pl))
            {
                return this.ReinstallReportFailure(ZalbevanErrorCodes.PackageFileNotFound, $"Plugin '{pluginName}' is not installed.", ref context);
            }

            var actualPluginPackageName = pl.Name;
            if (!this.EvteFen.LibraryPackageManager.TryGetPackageInfo(actualPluginPackageName, out var packageInfo))
            {
                return this.ReinstallReportFailure(ZalbevanErrorCodes.PackageFileNotFound, $"Plugin '{pluginName}' has no corresponding library package in Marketplace ('name={actualPluginPackageName}').", ref context);
            }

            using (var tempDir = new TemporaryDirectory())
            {
                // The temporary file is named after the plugin with an .lplug extension.
                var tempFile = tempDir.MakeFilePath(pluginName) + ".lplug";
                if (!HttpDownloader.Instance.TryGetFile(clientId, packageInfo.InstallationFile, tempFile))
                {
                    return this.ReinstallReportFailure(ZalbevanErrorCodes.FailedToDowloadPackageZipFile, $"Could not download package for {pluginName} from the Marketplace ('name={actualPluginPackageName}').", ref context);
                }

                // The version check runs before the uninstall so that an incompatible package
                // leaves the current plugin in place.
                if (this.TryRejectIncompatibleReplacementPackage(tempFile, clientId, actualPluginPackageName, pluginName, sendFinishedMsg))
                {
                    return false;
                }

                if (!this.UninstallPluginFromPluginName(clientId, pluginName, sendFinishedMsg))
                {
                    return false;
                }

                if (!this.InstallPluginFromFilePath(clientId, actualPluginPackageName, tempFile))
                {
                    return false;
                }
            }

            return sendFinishedMsg ? this.ReportSuccess(clientId, PluginInstallationOperation.Reinstall, null, pluginName, packageInfo.Version) : true;
        }

        /// <summary>
        /// Reinstalls from a local file in the same order as the marketplace variant. The installed
        /// metadata is read again after installing so the reported version is the new one.
        /// </summary>
        private Boolean ReinstallPluginFromFilePath(
            String clientId,
            String pluginName,
            String packageFilePath,
            Boolean sendFinishedMsg)
        {
            var context = new ReinstallFileContext
            {
                shouldReport = sendFinishedMsg,
                installer = this,
                clientId = clientId,
                pluginName = pluginName,
            };

            Tracer.Trace($"Performing plugin reinstallation from file as phase 1... 'name={pluginName}', 'Path={packageFilePath}', 'client={clientId}'.");
            if (!this.EvteFen.PluginManager.TryGetPluginLibraryPackageMetadata(pluginName, out _))
            {
                return this.ReinstallFromFileReportFailure(ZalbevanErrorCodes.PackageFileNotFound, $"Plugin '{pluginName}' is not installed.", ref context);
            }

            if (this.TryRejectIncompatibleReplacementPackage(packageFilePath, clientId, null, pluginName, sendFinishedMsg))
            {
                return false;
            }

            if (!this.UninstallPluginFromPluginName(clientId, pluginName, sendFinishedMsg))
            {
                return false;
            }

            if (!this.InstallPluginFromFilePath(clientId, pluginName, packageFilePath))
            {
                return false;
            }

            if (!this.EvteFen.PluginManager.TryGetPluginLibraryPackageMetadata(pluginName, out var pl))
            {
                return this.ReinstallFromFileReportFailure(ZalbevanErrorCodes.PackageFileNotFound, $"Plugin '{pluginName}' is not installed.", ref context);
            }

            return sendFinishedMsg ? this.ReportSuccess(clientId, PluginInstallationOperation.Reinstall, null, pluginName, pl.Version) : true;
        }

        /// <summary>
        /// Returns true only when the package metadata can be read and the package needs a newer
        /// software version than the one running. An unreadable package is not rejected here;
        /// InstallPluginFromFilePath validates it later. The error is reported only if
        /// sendFinishedMsg is set.
        /// </summary>
        private Boolean TryRejectIncompatibleReplacementPackage(
            String packageFilePath,
            String clientId,
            String packageName,
            String pluginName,
            Boolean sendFinishedMsg)
        {
            if (!PluginLibraryPackageMetadata.TryReadFromPackage(packageFilePath, out PluginLibraryPackageMetadata pl)
                || pl.SupportsRunningVersion(Helpers.ZalbevanSoftwareVersion, out var minimumVersion))
            {
                return false;
            }

            var message = $"Plugin '{pl.Name}' requires version at least v{minimumVersion} to install. Active background version is v{Helpers.ZalbevanSoftwareVersion}.";
            if (sendFinishedMsg)
            {
                this.ReportError(clientId, PluginInstallationOperation.Reinstall, packageName, pluginName, ZalbevanErrorCodes.SystemPackageVersionNotSupported, message, version: pl.Version);
            }

            return true;
        }

        /// <summary>
        /// Returns false when the metadata can't be read from the extracted files or comes back
        /// null.
        /// </summary>
        private Boolean ExtractMetadataFromDirectory(
            String directoryPath,
            out PluginLibraryPackageMetadata metadata)
        {
            var metadataFileRead = PluginLibraryPackageMetadata.TryReadFromDirectory(directoryPath, out metadata);
            if (!metadataFileRead || (metadata == null))
            {
                Tracer.Warning($"Failed to move extracted plugin files to 'FINAL' directory {directoryPath}.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// With no subscribers this does nothing.
        /// </summary>
        private void ReportStarted(
            String clientId,
            PluginInstallationOperation operation,
            String packageName,
            String installedPackageName)
        {
            var handler = this.InstallationStarted;
            if (handler == null)
            {
                return;
            }

            Helpers.BeginInvoke(handler, this, new PluginInstallerInstallationStartedEventArgs(clientId, packageName, installedPackageName, operation));
        }

        /// <summary>
        /// Logs success, sends telemetry and raises InstallationFinished, always returning true.
        /// Install sends the installed telemetry event; every other operation, Reinstall included,
        /// sends the uninstalled one. The package name is left out of install telemetry when it
        /// equals the plugin name.
        /// </summary>
        private Boolean ReportSuccess(
            string clientId,
            PluginInstallationOperation operation,
            string packageName,
            string pluginName,
            string version,
            string pluginDisplayName = null)
        {
            var op = operation.ToString().ToLowerInvariant();
            Tracer.Trace($"Plugin {op} finished successfully in '{clientId}' with package name '{packageName}' and plugin name '{pluginName}'.");
            if (operation == PluginInstallationOperation.Install)
            {
                ServiceTelemetrySender.LibraryPackageInstalled(
                    LibraryPackageType.Plugin,
                    pluginName,
                    version,
                    pluginName.EqualsNoCase(packageName) ? null : packageName,
                    ZalbevanErrorCodes.NoError,
                    String.Empty,
                    pluginDisplayName
                );
            }
            else
            {
                ServiceTelemetrySender.LibraryPackageUninstalled(
                    LibraryPackageType.Plugin,
                    pluginName,
                    version,
                    ZalbevanErrorCodes.NoError,
                    String.Empty
                );
            }

            var handler = this.InstallationFinished;
            if (handler != null)
            {
                Helpers.BeginInvoke(handler, this, new PluginInstallerInstallationFinishedEventArgs(clientId, packageName, pluginName, operation, version));
            }

            return true;
        }

        /// <summary>
        /// Runs the script through the platform's shell-script command with administrator
        /// privileges. The path is escaped for a double-quoted script string, backslashes first, so
        /// that the backslashes added before quotes aren't doubled again: a path with a\b"c becomes
        /// a\\b\"c.
        /// </summary>
        private static Boolean TryRunAdminShellScript(
            String scriptFile,
            out String output)
        {
            var escapedScriptFile = scriptFile.Replace("\\", "\\\\").Replace("\"", "\\\"");
            return AppleScript.TryRun($@"do shell script quoted form of ""{escapedScriptFile}"" with administrator privileges", out output);
        }

        /// <summary>
        /// Logs an error, raises InstallationFinished with the error code and localized text, and
        /// sends failure telemetry. It always returns false so callers can return its result
        /// directly. Empty or null error text is passed through without localization.
        /// </summary>
        private Boolean NotifyOperationFinished(
            String clientId,
            PluginInstallationOperation operation,
            String packageName,
            String pluginName,
            ZalbevanErrorCodes error,
            String errorText,
            Exception ex = null,
            String pluginDisplayName = null,
            String version = null)
        {
            var op = operation.ToString().ToLowerInvariant();
            var msg = $"Plugin {op} finished with error in '{clientId}': package='{packageName}', plugin='{pluginName}', version='{version}', error={error}, text='{errorText}'.";
            if (ex == null)
            {
                Tracer.Error(msg);
            }
            else
            {
                Tracer.Error(ex, msg);
            }

            var handler = this.InstallationFinished;
            if (handler != null)
            {
                Helpers.BeginInvoke(handler, this, new PluginInstallerInstallationFinishedEventArgs(clientId, packageName, pluginName, operation, (Int32)error, String.IsNullOrEmpty(errorText) ? errorText : LocalizationManager.Instance.GetString(errorText)));
            }

            // Telemetry
            if (operation == PluginInstallationOperation.Install)
            {
                ServiceTelemetrySender.LibraryPackageInstalled(
                    LibraryPackageType.Plugin,
                    pluginName,
                    null,
                    pluginName.EqualsNoCase(packageName) ? null : packageName,
                    error,
                    errorText,
                    pluginDisplayName
                );
            }
            else
            {
                ServiceTelemetrySender.LibraryPackageUninstalled(
                    LibraryPackageType.Plugin,
                    pluginName,
                    null,
                    error,
                    errorText
                );
            }

            return false;
        }

        /// <summary>
        /// Like NotifyOperationFinished, and additionally sends the failure to error monitoring;
        /// always returns false.
        /// </summary>
        private Boolean ReportError(
            String clientId,
            PluginInstallationOperation operation,
            String packageName,
            String pluginName,
            ZalbevanErrorCodes error,
            String errorText,
            Exception ex = null,
            String pluginDisplayName = null,
            String version = null)
        {
            this.NotifyOperationFinished(clientId, operation, packageName, pluginName, error, errorText, ex, pluginDisplayName, version);
            SentryErrorMonitoring.ReportPluginInstallationFailure(operation.ToString().ToLowerInvariant(), packageName, pluginName, error, errorText, ex, version);
            return false;
        }

        /// <summary>
        /// Sends a cancelled Install result for the plugin, with pluginName passed as the package
        /// name.
        /// </summary>
        public void SendInstallationFinishedEventsForClient(
            String clientId,
            String pluginName)
        {
            this.ReportError(clientId, PluginInstallationOperation.Install, pluginName, null, ZalbevanErrorCodes.OperationCancelled, $"Operation was cancelled due to pending system reboot.");
        }

        /// <summary>
        /// Removes an admin-installed plugin with elevated rights before its files are deleted. A
        /// plugin needing admin uninstall but absent from the allowed list only gets a warning and
        /// true, so the caller goes on. Failures return false and are reported only when
        /// context.shouldReport is set.
        /// </summary>
        private Boolean TryRemoveAdminPluginViaRuntime(
            ref UninstallContext context)
        {
            if (context.pluginMetadata.RequiresAdminUninstall && !IsAdminInstallationAllowed(context.pluginName))
            {
                Tracer.Warning($"Admin uninstallation is not allowed for plugin {context.pluginName}.");
                return true;
            }

            if (context.pluginMetadata.RequiresAdminUninstall)
            {
                if (Helpers.IsWindows())
                {
                    if (!this._adminOperationManager.Start(out var reason))
                    {
                        return this.ReportUninstallFailure(ZalbevanErrorCodes.Failure, $"Failed to start installer process with full integrity with error: {reason}", ref context);
                    }

                    if (!this._adminOperationManager.UninstallPlugin(context.pluginDirectory))
                    {
                        return this.ReportUninstallFailure(ZalbevanErrorCodes.PluginLoadFailed, "Failed to remove admin plugin.", ref context);
                    }
                }
                else
                {
                    // As a fallback, attempt to remove the plugin directory with a privileged script
                    var adminScriptPath = Path.Combine(context.pluginDirectory, "PluginInstaller", "Admin.sh");
                    if (!TryRunAdminShellScript(adminScriptPath, out var adminOutput))
                    {
                        if (context.shouldReport)
                        {
                            this.NotifyOperationFinished(context.clientId, PluginInstallationOperation.Uninstall, null, context.pluginName, ZalbevanErrorCodes.OperationCancelled, $"Failed to run uninstallation script: {adminOutput}", null, null, null);
                        }

                        return false;
                    }

                    if (!String.IsNullOrEmpty(adminOutput))
                    {
                        return this.ReportUninstallFailure(ZalbevanErrorCodes.PluginLoadFailed, $"Failed to remove admin plugin for error: {adminOutput}", ref context);
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// When reporting is off, this just returns true with no events or telemetry.
        /// </summary>
        private Boolean ReportUninstallSuccess(
            String version,
            ref UninstallContext context)
        {
            if (context.shouldReport)
            {
                return this.ReportSuccess(context.clientId, PluginInstallationOperation.Uninstall, null, context.pluginName, version, null);
            }

            return true;
        }

        /// <summary>
        /// Returns false whether or not reporting is on, since ReportError also returns false.
        /// </summary>
        private Boolean ReportUninstallFailure(
            ZalbevanErrorCodes error,
            String errorText,
            ref UninstallContext context)
        {
            if (context.shouldReport)
            {
                return this.ReportError(context.clientId, PluginInstallationOperation.Uninstall, null, context.pluginName, error, errorText, null, null, null);
            }

            return false;
        }

        private Boolean ReinstallReportFailure(
            ZalbevanErrorCodes error,
            String errorText,
            ref ReinstallContext context)
        {
            if (context.shouldReport)
            {
                return this.ReportError(context.clientId, PluginInstallationOperation.Reinstall, null, context.pluginName, error, errorText, null, null, null);
            }

            return false;
        }

        private Boolean ReinstallFromFileReportFailure(
            ZalbevanErrorCodes error,
            String errorText,
            ref ReinstallFileContext context)
        {
            if (context.shouldReport)
            {
                return this.ReportError(context.clientId, PluginInstallationOperation.Reinstall, null, context.pluginName, error, errorText, null, null, null);
            }

            return false;
        }

        /// <summary>
        /// Bundles the parsed metadata, the package info and the installed plugin, which is null
        /// when not installed, for the listing methods.
        /// </summary>
        private class PluginInstallCandidate
        {
            public PluginLibraryPackageMetadata PluginMetadata { get; }

            public MarketplacePackageInfo.PackageInfo PackageInfo { get; }

            public Plugin Plugin { get; }

            public PluginInstallCandidate(
                PluginLibraryPackageMetadata pluginMetadata,
                MarketplacePackageInfo.PackageInfo packageInfo,
                Plugin plugin)
            {
                this.PluginMetadata = pluginMetadata;
                this.PackageInfo = packageInfo;
                this.Plugin = plugin;
            }
        }

        /// <summary>
        /// One queued operation. Which fields are set decides the handler in
        /// ProcessBackgroundQueueItem: a file path, a package name or a plugin name.
        /// </summary>
        private class InstallationRequest
        {
            public String ClientId { get; set; }

            public PluginInstallationOperation Operation { get; set; }

            public String PackageName { get; set; }

            public String PackageFilePath { get; set; }

            public String PluginName { get; set; }

            /// <summary>
            /// Two requests are the same only if their operations match and at least one key
            /// (package name, file path or plugin name) is non-empty here and equal, via
            /// EqualsNoCase, to the other's. Empty keys never match, and a null other gives false
            /// because the operation test fails.
            /// </summary>
            public Boolean IsSameAs(InstallationRequest other)
            {
                if (this.Operation != other?.Operation)
                {
                    return false;
                }

                if (!String.IsNullOrEmpty(this.PackageName) && this.PackageName.EqualsNoCase(other?.PackageName))
                {
                    return true;
                }

                if (!String.IsNullOrEmpty(this.PackageFilePath) && this.PackageFilePath.EqualsNoCase(other?.PackageFilePath))
                {
                    return true;
                }

                return !String.IsNullOrEmpty(this.PluginName) && this.PluginName.EqualsNoCase(other?.PluginName);
            }

            public Boolean IsInstallationFromMarketplace()
            {
                return this.Operation == PluginInstallationOperation.Install && !String.IsNullOrEmpty(this.PackageName);
            }

            /// <summary>
            /// Adds a client match on top of the marketplace-install test;
            /// CancelPluginInstallationFromMarketplace uses it.
            /// </summary>
            public Boolean IsInstallationFromMarketplace(String clientId)
            {
                return this.IsInstallationFromMarketplace() && this.ClientId.EqualsNoCase(clientId);
            }

            public Boolean IsInstallationFromFilePath()
            {
                return this.Operation == PluginInstallationOperation.Install && !String.IsNullOrEmpty(this.PackageFilePath);
            }

            public Boolean IsUninstallationFromPluginName()
            {
                return this.Operation == PluginInstallationOperation.Uninstall && !String.IsNullOrEmpty(this.PluginName);
            }

            public Boolean IsReinstallationFromPluginName()
            {
                return this.Operation == PluginInstallationOperation.Reinstall && !String.IsNullOrEmpty(this.PluginName);
            }

            public Boolean IsReinstallationFromFilePath()
            {
                return this.Operation == PluginInstallationOperation.Reinstall && !String.IsNullOrEmpty(this.PackageFilePath);
            }
        }

        /// <summary>
        /// Carries the uninstall state and the shouldReport flag through the helpers that take it
        /// by ref.
        /// </summary>
        private struct UninstallContext
        {
            public PluginLibraryPackageMetadata pluginMetadata;
            public String pluginName;
            public PluginInstaller installer;
            public String pluginDirectory;
            public Boolean shouldReport;
            public String clientId;
        }

        /// <summary>
        /// Lets ReinstallReportFailure decide whether to report and for which client and plugin.
        /// </summary>
        private struct ReinstallContext
        {
            public Boolean shouldReport;
            public PluginInstaller installer;
            public String clientId;
            public String pluginName;
        }

        /// <summary>
        /// The file reinstall counterpart of ReinstallContext, used by
        /// ReinstallFromFileReportFailure.
        /// </summary>
        private struct ReinstallFileContext
        {
            public Boolean shouldReport;
            public PluginInstaller installer;
            public String clientId;
            public String pluginName;
        }
    }
}
