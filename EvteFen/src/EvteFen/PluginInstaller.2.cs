/*
 * Installs, uninstalls and reinstalls plugin packages that come from the marketplace or from local
 * zip files, and builds view models that pair plugin packages with matching installed
 * applications. The public request methods only check their input and enqueue an
 * InstallationRequest. One background queue then hands each request to ProcessBackgroundQueueItem
 * while holding a lock on the plugin manager, and that method dispatches to the install, uninstall
 * or reinstall path. An install extracts the package into a temporary directory, removes any
 * existing copy, copies the files into the plugin directory, runs native and administrator install
 * steps, and then loads the plugin and registers its application. Outcomes reach clients through
 * the InstallationStarted and InstallationFinished events and are also sent to telemetry; errors
 * are additionally sent to error monitoring.
 */
namespace EvteFen;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EvteFen = global::Zalbevan.EvteFen;

/// <summary>
/// Manager that turns client requests into queued plugin operations. It reaches the plugin manager,
/// library package manager, profile manager and native API through the EvteFen and NativeApi
/// members it inherits.
/// </summary>
public class PluginInstaller : EvteFenManagerBase
{
    /// <summary>
    /// Immutable snapshot of one plugin package, combining its parsed metadata, its marketplace
    /// package entry and the version currently loaded, if any. Clients use it to show the plugin
    /// and decide whether it needs installing or updating.
    /// </summary>
    public class MarketplacePluginInfoModel
    {
        //// [Fields]

        private readonly String _name;
        private readonly String _displayName;
        private readonly String _description;
        private readonly String _version;
        private readonly String _icon;
        private readonly Boolean _requiresAdminInstall;
        private readonly Boolean _requiresAdminUninstall;
        private readonly Boolean _requireApplicationCloseOnInstall;
        private readonly Boolean _hasHapticMapping;
        private readonly String _packageName;
        /// <summary>
        /// Stays null when no loaded plugin was passed in, which is how a package that is not
        /// installed is represented.
        /// </summary>
        private readonly String _installedVersion;
        private readonly String[] _categories;

        //// [Properties]

        public String Name => this._name;
        public String DisplayName => this._displayName;
        public String Description => this._description;
        public String Version => this._version;
        public String Icon => this._icon;
        public Boolean RequiresAdminInstall => this._requiresAdminInstall;
        public Boolean RequiresAdminUninstall => this._requiresAdminUninstall;
        public Boolean RequireApplicationCloseOnInstall => this._requireApplicationCloseOnInstall;
        public Boolean HasHapticMapping => this._hasHapticMapping;
        public String PackageName => this._packageName;
        public String InstalledVersion => this._installedVersion;
        public String[] Categories => this._categories;

        //// [MarketplacePluginInfoModel]

        public MarketplacePluginInfoModel(PluginLibraryPackageMetadata pluginMetadata, MarketplacePackageInfo.PackageInfo packageInfo, PluginInfo pluginInfo, String pluginIcon)
        {
            // pluginMetadata and packageInfo are dereferenced directly and must not be null;
            // pluginInfo and pluginIcon may be null.
            this._name = pluginMetadata.Name;
            this._displayName = pluginMetadata.DisplayName;
            this._description = pluginMetadata.Description;
            this._version = pluginMetadata.Version;
            // The downloaded icon wins; otherwise the largest embedded icon is used. For example,
            // with a null pluginIcon and only Icon48x48 and Icon16x16 set, the 48x48 icon is
            // chosen. The result is null when no icon exists.
            this._icon = pluginIcon ?? pluginMetadata.Icon256x256 ?? pluginMetadata.Icon48x48 ?? pluginMetadata.Icon32x32 ?? pluginMetadata.Icon16x16;
            this._requiresAdminInstall = pluginMetadata.RequiresAdminInstall;
            this._requiresAdminUninstall = pluginMetadata.RequiresAdminUninstall;
            this._requireApplicationCloseOnInstall = pluginMetadata.RequireApplicationCloseOnInstall;
            this._hasHapticMapping = pluginMetadata.HasHapticMapping;
            this._packageName = packageInfo.PackageName;
            // A plugin that is not loaded gives a null pluginInfo, so the installed version is
            // null.
            this._installedVersion = pluginInfo?.Version;
            // A null Categories array makes `?.Length` null, and `null > 0` is false, so both a
            // null and an empty array fall back to the default categories.
            this._categories = packageInfo.Categories?.Length > 0 ? packageInfo.Categories : MarketplacePackageInfo.DefaultCategories;
        }
    }

    /// <summary>
    /// Pairs a plugin's marketplace info with the installed application it matched. ApplicationInfo
    /// can be null for models built from a list of marketplace packages. DefaultProfilePreview is
    /// only filled in for a single-device type.
    /// </summary>
    public class InstalledApplicationPluginModel
    {
        //// [Fields]

        private readonly MarketplacePluginInfoModel _pluginInfo;
        private readonly NativeApplication _applicationInfo;
        private readonly DeviceType _defaultProfilePreviewDeviceType;
        private readonly ApplicationProfilePreview _defaultProfilePreview;

        //// [Properties]

        public MarketplacePluginInfoModel PluginInfo => this._pluginInfo;
        public NativeApplication ApplicationInfo => this._applicationInfo;
        public DeviceType DefaultProfilePreviewDeviceType => this._defaultProfilePreviewDeviceType;
        public ApplicationProfilePreview DefaultProfilePreview => this._defaultProfilePreview;

        //// [InstalledApplicationPluginModel]

        public InstalledApplicationPluginModel(MarketplacePluginInfoModel pluginInfo, NativeApplication nativeApplication, DeviceType defaultProfilePreviewDeviceType, ApplicationProfilePreview defaultProfilePreview)
        {
            this._pluginInfo = pluginInfo;
            this._applicationInfo = nativeApplication;
            this._defaultProfilePreviewDeviceType = defaultProfilePreviewDeviceType;
            this._defaultProfilePreview = defaultProfilePreview;
        }
    }

    /// <summary>
    /// Holds the parsed metadata, the package entry and the loaded plugin (null if not loaded)
    /// between the loop that collects packages and the loop that builds models.
    /// </summary>
    private class InstallationCandidate
    {
        //// [Fields]

        private readonly PluginLibraryPackageMetadata _pluginMetadata;
        private readonly MarketplacePackageInfo.PackageInfo _packageInfo;
        private readonly Plugin _plugin;

        //// [Properties]

        public PluginLibraryPackageMetadata PluginMetadata => this._pluginMetadata;
        public MarketplacePackageInfo.PackageInfo PackageInfo => this._packageInfo;
        public Plugin Plugin => this._plugin;

        //// [InstallationCandidate]

        public InstallationCandidate(PluginLibraryPackageMetadata pluginMetadata, MarketplacePackageInfo.PackageInfo packageInfo, Plugin plugin)
        {
            this._pluginMetadata = pluginMetadata;
            this._packageInfo = packageInfo;
            this._plugin = plugin;
        }
    }

    /// <summary>
    /// Mutable queue item whose set fields decide the operation kind, as tested by the predicates
    /// below. IsSameAs treats two requests as duplicates when they have the same operation and a
    /// case-insensitive match on any non-empty package name, file path or plugin name of this
    /// request.
    /// </summary>
    private class InstallationRequest
    {
        //// [Fields]

        private String _clientId;
        private PluginInstallationOperation _operation;
        private String _packageName;
        private String _packageFilePath;
        private String _pluginName;

        /// <summary>
        /// Filled through object initializers by the public request methods; the queue never
        /// changes them afterwards.
        /// </summary>
        public String ClientId { get => this._clientId; set => this._clientId = value; }
        public PluginInstallationOperation Operation { get => this._operation; set => this._operation = value; }
        public String PackageName { get => this._packageName; set => this._packageName = value; }
        public String PackageFilePath { get => this._packageFilePath; set => this._packageFilePath = value; }
        public String PluginName { get => this._pluginName; set => this._pluginName = value; }

        //// [Methods]

        public Boolean IsSameAs(InstallationRequest request) =>
            this.Operation == request?.Operation
            && ((String.IsNullOrEmpty(this.PackageName) == false && this.PackageName.EqualsNoCase(request?.PackageName))
                || (String.IsNullOrEmpty(this.PackageFilePath) == false && this.PackageFilePath.EqualsNoCase(request?.PackageFilePath))
                || (String.IsNullOrEmpty(this.PluginName) == false && this.PluginName.EqualsNoCase(request?.PluginName)));

        /// <summary>
        /// Any install with a package name matches here. File installs set PackageName to the file
        /// name, so they match too, which is why the dispatcher tests the file path first.
        /// Cancelling by client id also removes that client's queued file installs.
        /// </summary>
        public Boolean IsInstallationFromMarketplace() =>
            this.Operation == PluginInstallationOperation.Install
            && String.IsNullOrEmpty(this.PackageName) == false;

        /// <summary>
        /// Adds a case-insensitive client id match; CancelPluginInstallationFromMarketplace uses
        /// this overload as its removal filter.
        /// </summary>
        public Boolean IsInstallationFromMarketplace(String clientId) =>
            this.IsInstallationFromMarketplace()
            && this.ClientId.EqualsNoCase(clientId);

        /// <summary>
        /// File installs carry both a path and a package name; this predicate keys only on the
        /// path.
        /// </summary>
        public Boolean IsInstallationFromFilePath() =>
            this.Operation == PluginInstallationOperation.Install
            && String.IsNullOrEmpty(this.PackageFilePath) == false;

        /// <summary>
        /// Uninstalls are identified only by plugin name; file-based uninstalls are turned into a
        /// name before queueing.
        /// </summary>
        public Boolean IsUninstallationFromPluginName() =>
            this.Operation == PluginInstallationOperation.Uninstall
            && String.IsNullOrEmpty(this.PluginName) == false;

        /// <summary>
        /// Reinstall by name downloads the package again from the library package manager.
        /// </summary>
        public Boolean IsReinstallationFromPluginName() =>
            this.Operation == PluginInstallationOperation.Reinstall
            && String.IsNullOrEmpty(this.PluginName) == false;

        /// <summary>
        /// Reinstall from a file also carries the plugin name read from that file's metadata.
        /// </summary>
        public Boolean IsReinstallationFromFilePath() =>
            this.Operation == PluginInstallationOperation.Reinstall
            && String.IsNullOrEmpty(this.PackageFilePath) == false;
    }

    //// [Properties]

    public PluginApplicationsToClose ApplicationsToClose { get; }

    /// <summary>
    /// Scans every local plugin package and keeps those whose metadata parses, declares application
    /// patterns and supports this OS. It pairs each kept package with the first installed
    /// application its patterns match. Only matched packages produce a model, so the result lists
    /// plugins for applications that are present on this machine.
    /// </summary>
    public List<InstalledApplicationPluginModel> GetPluginsForInstalledApplications(String clientId, DeviceType deviceType)
    {
        var pluginMetadataList = new List<InstallationCandidate>();

        foreach (var packageInfo in this.EvteFen.LibraryPackageManager.GetPackageInfos(LibraryPackageType.Plugin))
        {
            if (LibraryPackageMetadata.TryReadFromString<PluginLibraryPackageMetadata>(packageInfo.Yaml, out var pluginMetadata)
                && pluginMetadata.AreApplicationPatternsAvailable()
                && pluginMetadata.IsOsSupported())
            {
                // The Boolean result is ignored: plugin stays null when the plugin is not loaded,
                // and the model then has a null installed version.
                _ = this.EvteFen.PluginManager.TryGetPlugin(pluginMetadata.Name, out var plugin);
                pluginMetadataList.Add(new InstallationCandidate(pluginMetadata, packageInfo, plugin));
            }
        }

        Tracer.Trace($"Found {pluginMetadataList.Count} plugin metadata");

        // Returning early skips enumerating installed applications, which is a native call.
        if (pluginMetadataList.Count == 0)
        {
            return [];
        }

        // Find installed applications
        var installedApps = this.EvteFen.NativeApi.GetNativeMethods().GetInstalledApplications();

        // A fresh downloader for this call, separate from the _packageDownloader field that queued
        // operations use.
        var packageDownloader = new PluginInstallerPackageDownloader(this.EvteFen);

        // For each plugin, find matching application and create model
        var models = new List<InstalledApplicationPluginModel>();
        foreach (var candidate in pluginMetadataList)
        {
            var pluginMetadata = candidate.PluginMetadata;
            var packageInfo = candidate.PackageInfo;
            var plugin = candidate.Plugin;

            // Find matching installed application
            var matchedApp = pluginMetadata.AreApplicationPatternsAvailable()
                ? installedApps.FirstOrDefault(a => pluginMetadata.MatchesApplication(a))
                : null;

            if (matchedApp is not null)
            {
                // Icons and previews are downloaded only for matched packages, so unmatched
                // packages cause no downloads.
                var pluginIcon = packageDownloader.DownloadPackageIcon(packageInfo);
                var marketplaceInfo = new MarketplacePluginInfoModel(pluginMetadata, packageInfo, plugin?.Info, pluginIcon);
                // A profile preview is fetched only when the device type is a single device;
                // otherwise the model carries null.
                var defaultProfilePreview = deviceType.IsSingleDevice()
                    ? packageDownloader.DownloadApplicationProfilePreview(clientId, packageInfo.PackageName, packageInfo.InstallationFile, deviceType)
                    : null;
                models.Add(new InstalledApplicationPluginModel(marketplaceInfo, matchedApp, deviceType, defaultProfilePreview));
            }
        }

        Tracer.Trace($"Created {models.Count} plugin models for installed applications");
        return models;
    }

    /// <summary>
    /// Builds a model for each named package that exists locally, parses and supports this OS, in
    /// the order of packageNames. Unknown or unparsable names are skipped without any report.
    /// Unlike GetPluginsForInstalledApplications, it does not require application patterns, and it
    /// creates a model even when no installed application matches.
    /// </summary>
    public List<InstalledApplicationPluginModel> GetPluginsForMarketplacePackages(String clientId, DeviceType deviceType, IEnumerable<String> packageNames)
    {
        var packageDownloader = new PluginInstallerPackageDownloader(this.EvteFen);
        var pluginMetadataList = new List<InstallationCandidate>();

        // Fetch plugin metadata for marketplace packages
        foreach (var packageName in packageNames)
        {
            // Each name is looked up directly; there is no scan of all packages here.
            if (this.EvteFen.LibraryPackageManager.TryGetPackageInfo(packageName, out var packageInfo)
                && LibraryPackageMetadata.TryReadFromString<PluginLibraryPackageMetadata>(packageInfo.Yaml, out var pluginMetadata)
                && pluginMetadata.IsOsSupported())
            {
                _ = this.EvteFen.PluginManager.TryGetPlugin(pluginMetadata.Name, out var plugin);
                pluginMetadataList.Add(new InstallationCandidate(pluginMetadata, packageInfo, plugin));
            }
        }

        Tracer.Trace($"Found {pluginMetadataList.Count} plugin metadata");

        if (pluginMetadataList.Count == 0)
        {
            return [];
        }

        // Find installed applications
        var installedApps = this.EvteFen.NativeApi.GetNativeMethods().GetInstalledApplications();

        // For each plugin, find matching application and create model
        var models = new List<InstalledApplicationPluginModel>();
        foreach (var candidate in pluginMetadataList)
        {
            var pluginMetadata = candidate.PluginMetadata;
            var packageInfo = candidate.PackageInfo;
            var plugin = candidate.Plugin;

            // The icon is downloaded for every candidate, because every candidate produces a
            // model.
            var pluginIcon = packageDownloader.DownloadPackageIcon(packageInfo);
            var marketplaceInfo = new MarketplacePluginInfoModel(pluginMetadata, packageInfo, plugin?.Info, pluginIcon);

            // Find matching installed application
            var matchedApp = pluginMetadata.AreApplicationPatternsAvailable()
                ? installedApps.FirstOrDefault(a => pluginMetadata.MatchesApplication(a))
                : null;

            // As in the other method, the preview depends only on whether the device type is a
            // single device, not on the match.
            var defaultProfilePreview = deviceType.IsSingleDevice()
                ? packageDownloader.DownloadApplicationProfilePreview(clientId, packageInfo.PackageName, packageInfo.InstallationFile, deviceType)
                : null;

            models.Add(new InstalledApplicationPluginModel(marketplaceInfo, matchedApp, deviceType, defaultProfilePreview));
        }

        Tracer.Trace($"Created {models.Count} plugin models for installed applications");
        return models;
    }

    //// [Events]

    //// Plugin Installer Events
    public event EventHandler<InstallPluginFromMarketplaceRequestEventArgs> InstallPluginFromMarketplaceRequest;
    /// <summary>
    /// Raised by RequestPluginInstallationFromMarketplaceByFile with only the file path; this class
    /// does no parsing on that path.
    /// </summary>
    public event EventHandler<ParsePluginPackageFileRequestEventArgs> ParsePluginPackageFileRequest;
    /// <summary>
    /// Raised by ReportStarted at the start of every install from a file and every uninstall that
    /// reports its outcome.
    /// </summary>
    public event EventHandler<PluginInstallerInstallationStartedEventArgs> InstallationStarted;
    /// <summary>
    /// Raised from the download progress callback of marketplace installs, once for each progress
    /// value the downloader reports.
    /// </summary>
    public event EventHandler<PluginInstallerDownloadProgressChangedEventArgs> DownloadProgressChanged;
    /// <summary>
    /// Raised by ReportSuccess and NotifyOperationFinished. A reinstall that reports its outcome
    /// can raise it several times: for its uninstall, its install and the reinstall itself.
    /// </summary>
    public event EventHandler<PluginInstallerInstallationFinishedEventArgs> InstallationFinished;

    //// [Members]

    private readonly PluginInstallerPackageDownloader _packageDownloader;
    /// <summary>
    /// Serial work queue; every install, uninstall and reinstall runs through it, one request at a
    /// time.
    /// </summary>
    private readonly BackgroundQueueUnique<InstallationRequest> _operationsQueue;
    /// <summary>
    /// Starts on demand and performs administrator installs and uninstalls on Windows.
    /// </summary>
    private readonly InstallationManager _appInstaller = new();

    //// [Constructors]

    public PluginInstaller(INativeApi nativeApi, EvteFen evteFen)
        : base(nativeApi, evteFen)
    {
        // Shared by the marketplace request methods and by InstallPluginFromPackageName.
        this._packageDownloader = new PluginInstallerPackageDownloader(evteFen);
        // Requests that IsSameAs an already queued one are collapsed, so repeated clicks do not
        // queue the same install twice. Each operation holds the plugin manager, so that no reload of a plugin runs inside it.
        this._operationsQueue = new BackgroundQueueUnique<InstallationRequest>(request => { lock (this.EvteFen.PluginManager) { this.ProcessBackgroundQueueItem(request); } }, "LW_PluginInstaller", (a, b) => a.IsSameAs(b));
        // The same EvteFen instance is passed on, so the helper works against the same managers.
        this.ApplicationsToClose = new PluginApplicationsToClose(evteFen);
    }

    //// [Methods]

    public void Start() => this._operationsQueue.Start();

    /// <summary>
    /// Start and Stop control the worker of the operations queue; requests can be enqueued
    /// regardless.
    /// </summary>
    public void Stop() => this._operationsQueue.Stop();

    /// <summary>
    /// Does not install anything. It fetches the package entry and icon, parses the metadata and
    /// raises InstallPluginFromMarketplaceRequest with them. It returns true once the event has
    /// been raised. It returns false on a missing entry, unparsable metadata or any exception, and
    /// each of these is reported to error monitoring.
    /// </summary>
    public Boolean RequestPluginInstallationFromMarketplace(String clientId, String packageId)
    {
        try
        {
            Tracer.Trace($"Requesting installation of the plugin from the Marketplace (id = {packageId})...");

            if (this._packageDownloader.TryDownloadPackageInformation(packageId, out var packageInfo) == false)
            {
                SentryErrorMonitoring.ReportPluginInstallationFailure("install", packageId, null, ZalbevanErrorCodes.PluginNotFound, "Failed to download package information", null, null);
                return false;
            }

            // The icon is fetched before the metadata is parsed, so it is downloaded even when
            // parsing then fails.
            var packageIcon = this._packageDownloader.DownloadPackageIcon(packageInfo);

            if (LibraryPackageMetadata.TryReadFromString<PluginLibraryPackageMetadata>(packageInfo.Yaml, out var pluginMetadata) == false)
            {
                Tracer.Error("Cannot parse plugin metadata");
                SentryErrorMonitoring.ReportPluginInstallationFailure("install", packageId, null, ZalbevanErrorCodes.PluginPackageInvalid, "Cannot parse plugin metadata", null, null);
                return false;
            }

            var eventArgs = new InstallPluginFromMarketplaceRequestEventArgs(clientId, packageInfo, pluginMetadata, packageIcon);
            // With no subscriber, nothing is raised but the method still returns true.
            this.InstallPluginFromMarketplaceRequest?.BeginInvoke(this, eventArgs);
            Tracer.Trace("Installation requested");
            return true;
        }
        catch (Exception ex)
        {
            Tracer.Error(ex, "Plugin installation request from the Marketplace failed");
            SentryErrorMonitoring.ReportPluginInstallationFailure("install", packageId, null, ZalbevanErrorCodes.Unknown, "Plugin installation request from the Marketplace failed", ex, null);
        }

        return false;
    }

    /// <summary>
    /// Reads the metadata and the 256-pixel icon from a package zip without installing it. Any
    /// exception, including those thrown when the file or its metadata is missing, is logged and
    /// reported, and the result is then null.
    /// </summary>
    public InstallPluginFromMarketplaceRequestEventArgs ParsePluginPackageFile(String clientId, String pluginPackageFilePath)
    {
        try
        {
            Tracer.Trace($"Parse the package file: {pluginPackageFilePath}...");

            // The Boolean result is ignored; this call throws when the file or the metadata entry
            // is missing.
            this.ReadLibraryPackageMetadataFromPackage(pluginPackageFilePath, out var newPluginMetadata);

            String pluginIconBase64 = null;
            // The icon is optional: if the entry cannot be extracted or turned into an image,
            // pluginIconBase64 stays null and parsing still succeeds.
            var pluginIconBytes = ZipHelpers.ExtractBinaryFile(pluginPackageFilePath, Path.Combine(LibraryPackageMetadata.PackageIconsDirectoryName, PluginLibraryPackageMetadata.Icon256x256FileName));
            if (BitmapImage.TryCreateFromArray(pluginIconBytes, out var pluginIcon))
            {
                pluginIconBase64 = pluginIcon.ToBitmapBase64String(PluginImageSize.Width256);
            }

            return new InstallPluginFromMarketplaceRequestEventArgs(clientId, newPluginMetadata, pluginIconBase64, Path.GetFileName(pluginPackageFilePath));
        }
        catch (Exception ex)
        {
            Tracer.Error(ex, "Cannot parse package file");

            SentryErrorMonitoring.ReportPluginInstallationFailure("install", Path.GetFileName(pluginPackageFilePath), null,
                ZalbevanErrorCodes.PluginPackageInvalid, "Cannot parse package file", ex, null);
        }

        return null;
    }

    /// <summary>
    /// Always returns true; the event only forwards the path.
    /// </summary>
    public Boolean RequestPluginInstallationFromMarketplaceByFile(String filePath)
    {
        this.ParsePluginPackageFileRequest?.BeginInvoke(this, new ParsePluginPackageFileRequestEventArgs(filePath));
        return true;
    }

    /// <summary>
    /// Enqueues one install per name and returns without waiting; results arrive through events.
    /// Names already queued for install are collapsed by the queue's IsSameAs check.
    /// </summary>
    public Boolean InstallPluginsFromMarketplace(String clientId, IEnumerable<String> packageNames)
    {
        foreach (var packageName in packageNames)
        {
            this._operationsQueue.Enqueue(new InstallationRequest()
            {
                ClientId = clientId,
                Operation = PluginInstallationOperation.Install,
                PackageName = packageName,
            });
        }
        return true;
    }

    /// <summary>
    /// Single-package form of InstallPluginsFromMarketplace; the outcome arrives through events.
    /// </summary>
    public Boolean InstallPluginFromMarketplace(String clientId, String packageName)
    {
        this._operationsQueue.Enqueue(new InstallationRequest()
        {
            ClientId = clientId,
            Operation = PluginInstallationOperation.Install,
            PackageName = packageName,
        });
        return true;
    }

    /// <summary>
    /// Reads the metadata synchronously, so a missing or unreadable package throws to the caller
    /// instead of being queued. PluginName comes from the metadata and PackageName is the file
    /// name, so IsSameAs can collapse requests by either.
    /// </summary>
    public Boolean InstallPluginFromFile(String clientId, String pluginPackageFilePath)
    {
        // First check if the selected package is readable and valid
        this.ReadLibraryPackageMetadataFromPackage(pluginPackageFilePath, out var pluginMetadata);

        this._operationsQueue.Enqueue(new InstallationRequest()
        {
            ClientId = clientId,
            Operation = PluginInstallationOperation.Install,
            PackageFilePath = pluginPackageFilePath,
            PluginName = pluginMetadata.Name,
            PackageName = Path.GetFileName(pluginPackageFilePath),
        });
        return true;
    }

    /// <summary>
    /// Removes this client's queued marketplace installs that have not yet been taken by the
    /// worker; it always returns true.
    /// </summary>
    public Boolean CancelPluginInstallationFromMarketplace(String clientId)
    {
        this._operationsQueue.Remove(r => r.IsInstallationFromMarketplace(clientId));

        return true;
    }

    /// <summary>
    /// Only the plugin name from the file's metadata is used; the file itself is not involved in
    /// the uninstall.
    /// </summary>
    public Boolean UninstallPluginFromFile(String clientId, String pluginPackageFilePath)
    {
        // First check if the selected package is readable and valid
        this.ReadLibraryPackageMetadataFromPackage(pluginPackageFilePath, out var pluginMetadata);

        return this.UninstallPlugin(clientId, pluginMetadata.Name);
    }

    /// <summary>
    /// Queues an uninstall by name; ProcessBackgroundQueueItem runs it with reporting enabled.
    /// </summary>
    public Boolean UninstallPlugin(String clientId, String pluginName)
    {
        this._operationsQueue.Enqueue(new InstallationRequest()
        {
            ClientId = clientId,
            Operation = PluginInstallationOperation.Uninstall,
            PluginName = pluginName,
        });
        return true;
    }

    /// <summary>
    /// Queues a reinstall by name; the package is downloaded again when the request runs.
    /// </summary>
    public Boolean ReinstallPlugin(String clientId, String pluginName)
    {
        this._operationsQueue.Enqueue(new InstallationRequest()
        {
            ClientId = clientId,
            Operation = PluginInstallationOperation.Reinstall,
            PluginName = pluginName,
        });
        return true;
    }

    /// <summary>
    /// The request sets no PackageName, so in ProcessBackgroundQueueItem the package name falls
    /// back to the plugin name.
    /// </summary>
    public Boolean ReinstallPluginFromFile(String clientId, String pluginPackageFilePath)
    {
        // First check if the selected package is readable and valid
        this.ReadLibraryPackageMetadataFromPackage(pluginPackageFilePath, out var pluginMetadata);

        this._operationsQueue.Enqueue(new InstallationRequest()
        {
            ClientId = clientId,
            Operation = PluginInstallationOperation.Reinstall,
            PackageFilePath = pluginPackageFilePath,
            PluginName = pluginMetadata.Name,
        });
        return true;
    }

    /// <summary>
    /// Throws InvalidOperationException after reporting when the file is missing or has no metadata
    /// entry. Otherwise it returns whether the metadata parsed, and pluginMetadata stays null if it
    /// did not.
    /// </summary>
    private Boolean ReadLibraryPackageMetadataFromPackage(String pluginPackageFilePath, out PluginLibraryPackageMetadata pluginMetadata)
    {
        pluginMetadata = null;

        if (File.Exists(pluginPackageFilePath) == false)
        {
            var exception = new InvalidOperationException($"Package file not found: {pluginPackageFilePath}");
            SentryErrorMonitoring.ReportPluginInstallationFailure("uninstall", Path.GetFileName(pluginPackageFilePath), null, ZalbevanErrorCodes.PluginNotFound, exception.Message, exception, null);
            throw exception;
        }

        // The metadata directory inside the zip is tried first and the zip root second, so
        // packages with either layout are read.
        var content = ZipHelpers.ExtractTextFile(pluginPackageFilePath, Path.Combine(LibraryPackageMetadata.PackageMetadataDirectoryName, LibraryPackageMetadata.MetadataFileName))
                      ?? ZipHelpers.ExtractTextFile(pluginPackageFilePath, LibraryPackageMetadata.MetadataFileName);

        if (content is null)
        {
            var exception = new InvalidOperationException($"Cannot extract package metadata: {pluginPackageFilePath}");
            SentryErrorMonitoring.ReportPluginInstallationFailure("uninstall", Path.GetFileName(pluginPackageFilePath), null, ZalbevanErrorCodes.PluginPackageInvalid, exception.Message, exception, null);
            throw exception;
        }
        Tracer.Trace("Reading plugin metadata from the package file...");

        return LibraryPackageMetadata.TryReadFromString(content, out pluginMetadata);
    }

    //// [Private Methods]

    private void ProcessBackgroundQueueItem(InstallationRequest request)
    {
        // Runs on the queue worker. Dispatch is split into three try blocks, one each for install,
        // uninstall and reinstall. Each block catches exceptions from its own kind of operation
        // and reports them as an Unknown error under that operation. The first matching predicate
        // runs and returns.
        Tracer.Trace($"Plugin installation operation is started (client id = {request.ClientId}, {request.Operation}, {request.PackageName}, {request.PluginName}, {request.PackageFilePath})...");

        String clientId = request.ClientId;
        // For a file install whose metadata names Foo, taken from Foo.zip, packageName is
        // "Foo.zip" and pluginIdForErrorMessages is "Foo". For an uninstall with only PluginName
        // set, both values are the plugin name.
        var packageName = request.PackageName ?? request.PluginName;
        var packageFilePath = request.PackageFilePath;

        var pluginIdForErrorMessages = request.PluginName ?? request.PackageName;

        try
        {
            // The file path is tested first because file install requests also carry a PackageName
            // and would otherwise be treated as marketplace installs.
            if (request.IsInstallationFromFilePath())
            {
                this.InstallPluginFromFilePath(clientId, packageName, packageFilePath);
                return;
            }

            if (request.IsInstallationFromMarketplace())
            {
                this.InstallPluginFromPackageName(clientId, packageName);
                return;
            }
        }
        catch (Exception ex)
        {
            Tracer.Error(ex, "Plugin installation failed (due to an unhandled exception)");
            this.ReportError(clientId, PluginInstallationOperation.Install, packageName, pluginIdForErrorMessages, ZalbevanErrorCodes.Unknown, "Plugin installation failed (due to an unhandled exception)", null, null);
            return;
        }

        try
        {
            if (request.IsUninstallationFromPluginName())
            {
                // Reporting is enabled, so the client receives the started and finished events for
                // this uninstall.
                this.UninstallPluginFromPluginName(clientId, pluginIdForErrorMessages, true);
                return;
            }
        }
        catch (Exception ex)
        {
            Tracer.Error(ex, "Plugin uninstallation failed (due to an unhandled exception)");
            this.ReportError(clientId, PluginInstallationOperation.Uninstall, packageName, pluginIdForErrorMessages, ZalbevanErrorCodes.Unknown, "Plugin uninstallation failed (due to an unhandled exception)", null, null);
            return;
        }

        try
        {
            if (request.IsReinstallationFromFilePath())
            {
                // pluginIdForErrorMessages holds the plugin name here, because reinstall requests
                // always set PluginName.
                this.ReinstallPluginFromFilePath(clientId, pluginIdForErrorMessages, packageFilePath, true);
                return;
            }

            if (request.IsReinstallationFromPluginName())
            {
                this.ReinstallPluginFromPluginName(clientId, pluginIdForErrorMessages, true);
                return;
            }
        }
        catch (Exception ex)
        {
            Tracer.Error(ex, "Plugin reinstallation failed (due to an unhandled exception)");
            this.ReportError(clientId, PluginInstallationOperation.Reinstall, packageName, pluginIdForErrorMessages, ZalbevanErrorCodes.Unknown, "Plugin reinstallation failed (due to an unhandled exception)", null, null);
            return;
        }
        // Reached only when no predicate matched, for example a request whose identifying field is
        // empty. The exception is not caught here and goes to the queue.
        throw new InvalidOperationException("Invalid background queue item");
    }

    /// <summary>
    /// If the package entry is missing but a plugin of that name is loaded, it only logs a warning
    /// and returns false, with no finished event. Otherwise a missing entry is reported as
    /// PluginNotFound. The package is downloaded to Package.zip in a temporary directory and then
    /// installed from there.
    /// </summary>
    private Boolean InstallPluginFromPackageName(String clientId, String packageName)
    {
        Tracer.Trace($"Installing the plugin \"{packageName}\" from the Marketplace...");

        if (this._packageDownloader.TryDownloadPackageInformation(packageName, out var packageInfo) == false)
        {
            if (this.EvteFen.PluginManager.TryGetPlugin(packageName, out _))
            {
                Tracer.Warning($"No package information available for the plugin \"{packageName}\"");
                return false;
            }

            return this.ReportError(clientId, PluginInstallationOperation.Install, packageName, null, ZalbevanErrorCodes.PluginNotFound, "No package information available");
        }

        // With `using var`, the directory lives until the method returns, so it outlasts
        // InstallPluginFromFilePath, which reads the downloaded zip.
        using var installationDirectory = new TemporaryDirectory();

        var pluginPackageFilePath = installationDirectory.MakeFilePath("Package.zip");

        if (this._packageDownloader.TryDownloadPackage(clientId, packageName, packageInfo.InstallationFile, pluginPackageFilePath, true, progress =>
            {
                // The callback returns true for every progress update it receives.
                this.DownloadProgressChanged?.BeginInvoke(this, new PluginInstallerDownloadProgressChangedEventArgs(clientId, packageName, progress));
                return true;
            }) == false)
        {
            return this.ReportError(clientId, PluginInstallationOperation.Install, packageName, null, ZalbevanErrorCodes.InternetAccessFailed, "Failed to download package file");
        }

        return this.InstallPluginFromFilePath(clientId, packageName, pluginPackageFilePath);
    }

    /// <summary>
    /// pluginName is the request's package name and is used only for reporting; the real name comes
    /// from the package metadata. ReportStarted is raised first, and each return path below raises
    /// a finished notification. Files are copied into the final directory only after the metadata
    /// validates and any existing copy is uninstalled, and that directory is deleted again if a
    /// later step fails.
    /// </summary>
    internal Boolean InstallPluginFromFilePath(String clientId, String pluginName, String pluginPackageFilePath)
    {
        Tracer.Trace($"Installing the plugin from the file \"{pluginPackageFilePath}\" (client id = {clientId})...");

        this.ReportStarted(clientId, PluginInstallationOperation.Install, pluginName, null);

        if (pluginPackageFilePath.FileExists() == false)
        {
            return this.ReportError(clientId, PluginInstallationOperation.Install, pluginName, null, ZalbevanErrorCodes.PluginNotFound, "Plugin package file not found");
        }

        using var installationDirectory = new TemporaryDirectory();

        // The extracted copy lives in a temporary directory that is removed when the method exits.
        if (ZipHelpers.ExtractToDirectory(pluginPackageFilePath, installationDirectory.DirectoryPath) == false)
        {
            return this.ReportError(clientId, PluginInstallationOperation.Install, pluginName, null, ZalbevanErrorCodes.PluginPackageInvalid, "Failed to extract plugin package data");
        }

        // Read the plugin metadata from the package directory
        if (this.ExtractMetadataFromDirectory(installationDirectory.DirectoryPath, out var pluginMetadata) == false)
        {
            return this.ReportError(clientId, PluginInstallationOperation.Install, pluginName, null, ZalbevanErrorCodes.PluginPackageInvalid, "Failed to extract plugin metadata from the package");
        }

        // Get the actual plugin name from the package metadata
        var actualPluginName = pluginMetadata.Name;

        // The metadata name becomes a directory under the plugins folder, so values such as "..",
        // "a/b" or an empty name are rejected before any path is built.
        if (IsSingleDirectoryName(actualPluginName) == false)
        {
            return this.ReportError(clientId, PluginInstallationOperation.Install, pluginName, null, ZalbevanErrorCodes.PluginPackageInvalid, "Invalid plugin name in the package metadata", null, null, pluginMetadata.Version);
        }

        // First of all, uninstall the plugin if it's installed already
        if (this.UninstallPluginFromPluginName(clientId, actualPluginName, false) == false)
        {
            return this.ReportError(clientId, PluginInstallationOperation.Install, pluginName, actualPluginName, ZalbevanErrorCodes.PluginPackageInvalid, "Failed to uninstall existing plugin package", null, null, pluginMetadata.Version);
        }

        var installationDirectoryPath = InstalledPlugins.GetPluginDirectoryPath(actualPluginName);
        installationDirectory.CopyAllTo(installationDirectoryPath);

        // If the plugin has native modules, invoke the install method
        if (pluginMetadata.IsNativePlugin)
        {
            // Native plugins are loaded only to run their install hook and are then unloaded. If
            // loading fails, pluginContext can be null, which is why the error branch uses `?.`.
            if (PluginAssemblyLoader.TryLoadPluginFromDirectory(installationDirectoryPath, true, this.NativeApi, out var pluginContext) == false
                || pluginContext.InvokeInstall() == false)
            {
                this.ReportError(clientId, PluginInstallationOperation.Install, pluginName, actualPluginName, ZalbevanErrorCodes.PluginInstallationFailed, "Plugin installer failed", null, null, pluginMetadata.Version);
                pluginContext?.Unload();
                installationDirectoryPath.DeleteDirectory();
                return false;
            }

            pluginContext.Unload();
        }

        // On Windows the administrator install goes through the App Installer service. On other
        // systems it runs admin/install.sh from the plugin directory with elevated privileges.
        if (pluginMetadata.RequiresAdminInstall && Helpers.IsWindows())
        {
            if (this._appInstaller.Start() == false)
            {
                this.ReportError(clientId, PluginInstallationOperation.Install, pluginName, actualPluginName, ZalbevanErrorCodes.NotLoggedInAdmin, "App Installer service failed to start", null, null, pluginMetadata.Version);
                installationDirectoryPath.DeleteDirectory();
                return false;
            }

            if (this._appInstaller.InstallPlugin(installationDirectoryPath) == false)
            {
                this.ReportError(clientId, PluginInstallationOperation.Install, pluginName, actualPluginName, ZalbevanErrorCodes.PluginInstallationFailed, "Plugin installation failed", null, null, pluginMetadata.Version);
                installationDirectoryPath.DeleteDirectory();
                return false;
            }
        }
        else if (pluginMetadata.RequiresAdminInstall)
        {
            // Execute the installation script using AppleScript that will prompt for elevated credentials
            var packageInstallationScriptPath = Path.Combine(installationDirectoryPath, "admin", "install.sh");

            // A script that could not be run is reported as AccessDenied through
            // NotifyOperationFinished alone, without the error monitoring report that ReportError
            // adds.
            if (TryRunAdminShellScript(packageInstallationScriptPath, out var installationError) == false)
            {
                this.NotifyOperationFinished(clientId, PluginInstallationOperation.Install, pluginName, actualPluginName, ZalbevanErrorCodes.AccessDenied, $"Failed to run plugin installation script: {installationError}", null, null, pluginMetadata.Version);
                installationDirectoryPath.DeleteDirectory();
                return false;
            }

            // Even when the script ran, any non-empty error text returned is treated as a failed
            // install.
            if (string.IsNullOrEmpty(installationError) == false)
            {
                this.ReportError(clientId, PluginInstallationOperation.Install, pluginName, actualPluginName, ZalbevanErrorCodes.PluginInstallationFailed, $"Plugin installation script failed: {installationError}", null, null, pluginMetadata.Version);
                installationDirectoryPath.DeleteDirectory();
                return false;
            }
        }

        // Crash reports recorded under the plugin's file name are deleted before the plugin is
        // loaded.
        PluginCrashChecker.DeleteCrashReports(pluginMetadata.PluginFileName);

        // A plugin already known to the plugin manager is reused instead of loaded again.
        if (this.EvteFen.PluginManager.TryGetPlugin(actualPluginName, out var plugin))
        {
            Tracer.Trace($"Plugin installation done, it's already loaded: {actualPluginName}");
        }
        else if (this.EvteFen.PluginManager.TryLoadPlugin(installationDirectoryPath, true, out plugin) == false)
        {
            this.ReportError(clientId, PluginInstallationOperation.Install, pluginName, actualPluginName, ZalbevanErrorCodes.Unknown, "Failed to load the plugin after installation", null, null, pluginMetadata.Version);
            installationDirectoryPath.DeleteDirectory();
            // After a failed load, the plugin name is also removed from the plugin manager's
            // disabled plugins.
            this.EvteFen.PluginManager.RemoveDisabledPlugin(actualPluginName);
            return false;
        }

        // Only plugins tied to an application get a profile application entry.
        if (plugin.HasNoApplication == false)
        {
            this.EvteFen.ProfileManager.AddPluginApplication(plugin);
        }

        // So far, so good!
        return this.ReportSuccess(clientId, PluginInstallationOperation.Install, pluginName, actualPluginName, plugin.Info.Version, pluginMetadata.DisplayName);
    }

    /// <summary>
    /// reportSuccess controls both the started event and the finished reports; when it is false,
    /// success just returns true and failure returns false without events. The plugin is unloaded
    /// first and its profile application removed. Developer plugins are then only removed from
    /// their list. A missing directory counts as already uninstalled. Otherwise the admin and
    /// native uninstall steps run and the directory is deleted.
    /// </summary>
    private Boolean UninstallPluginFromPluginName(String clientId, String pluginName, Boolean reportSuccess)
    {
        Tracer.Trace($"Uninstalling the plugin \"{pluginName}\" (client id = {clientId})...");

        if (reportSuccess)
        {
            this.ReportStarted(clientId, PluginInstallationOperation.Uninstall, null, pluginName);
        }

        // Read plugin version...
        var pluginVersion = "";

        // The version is read before unloading; it stays an empty string when the plugin is not
        // loaded.
        if (this.EvteFen.PluginManager.TryGetPlugin(pluginName, out var plugin))
        {
            pluginVersion = plugin.Info.Version;

            if (plugin.HasNoApplication == false)
            {
                this.EvteFen.ProfileManager.RemovePluginApplication(pluginName);
            }

            plugin = null;

            // An unload failure stops the uninstall while the files are still on disk.
            if (this.EvteFen.PluginManager.UnloadPlugin(pluginName) == false)
            {
                return ReportFailure(ZalbevanErrorCodes.Unknown, "Cannot unload the plugin");
            }
        }

        // Developer plugins skip all file operations; only their registration is removed.
        if (this.EvteFen.PluginManager.IsDeveloperPlugin(pluginName))
        {
            Tracer.Trace("The plugin is a developer plugin, skipping all uninstallation operations...");
            this.EvteFen.PluginManager.RemoveDeveloperPlugin(pluginName);
            return ReportUninstallSuccess(pluginVersion);
        }

        // The name is validated before it is turned into a path under the plugins folder.
        if (IsSingleDirectoryName(pluginName) == false)
        {
            return ReportFailure(ZalbevanErrorCodes.PluginNotFound, $"Invalid plugin name: {pluginName}");
        }

        var pluginDirectoryPath = InstalledPlugins.GetPluginDirectoryPath(pluginName);

        // The version reported here is the one captured from the loaded plugin, or empty.
        if (pluginDirectoryPath.DirectoryExists() == false)
        {
            Tracer.Trace("Plugin not found, assuming already uninstalled...");
            return ReportUninstallSuccess(pluginVersion);
        }

        if (this.ExtractMetadataFromDirectory(pluginDirectoryPath, out var pluginMetadata) == false)
        {
            Tracer.Trace("Plugin metadata corrupted...");
            // With unreadable metadata the directory is deleted and that result is returned
            // directly, without a finished notification.
            return pluginDirectoryPath.DeleteDirectory();
        }

        // The comparison is case-insensitive, so "foo" and "Foo" count as the same plugin.
        if (pluginName.EqualsNoCase(pluginMetadata.Name) == false)
        {
            // There's a mismatch between the requested plugin name constraint and the loaded plugin name
            // We'll not allow uninstalling the plugin in that case, since we don't know if the operation is intended by the client or not.
            const ZalbevanErrorCodes errorCode = ZalbevanErrorCodes.InternetAccessFailed;
            return ReportFailure(errorCode, $"Plugin name constraint has mismatch with the loaded plugin ({pluginName} != {pluginMetadata.Name})");
        }

        // If the admin uninstall fails, the plugin is loaded again from its directory and its
        // application re-registered, which restores the state changed above.
        if (RunAdminUninstallation() == false)
        {
            if (this.EvteFen.PluginManager.TryLoadPlugin(pluginDirectoryPath, true, out plugin) && plugin.HasNoApplication == false)
            {
                this.EvteFen.ProfileManager.AddPluginApplication(plugin);
            }
            return false;
        }

        // If the plugin has native modules, invoke the uninstall method
        if (pluginMetadata.IsNativePlugin)
        {
            // Native uninstall hook failures are only logged, and deletion continues.
            if (PluginAssemblyLoader.TryLoadPluginFromDirectory(pluginDirectoryPath, true, this.NativeApi, out var pluginContext))
            {
                if (pluginContext.InvokeUninstall() == false)
                {
                    Tracer.Error("Plugin uninstall method failed");
                }
                pluginContext.Unload();
            }
            else
            {
                Tracer.Error("Failed to load the plugin for uninstallation");
            }
        }

        // If we reach this point, the plugin is removed and it can be deleted from the filesystem
        if (pluginDirectoryPath.DeleteDirectory() == false)
        {
            return ReportFailure(ZalbevanErrorCodes.Unknown, "Failed to delete the plugin");
        }

        // The version reported here comes from the directory's metadata, not from the loaded
        // plugin.
        return ReportUninstallSuccess(pluginMetadata.Version);

        // These local functions capture clientId, pluginName and reportSuccess, so every exit
        // point reports consistently.
        Boolean ReportUninstallSuccess(String version) =>
            reportSuccess ? this.ReportSuccess(clientId, PluginInstallationOperation.Uninstall, null, pluginName, version) : true;

        Boolean ReportFailure(ZalbevanErrorCodes failureCode, String errorMessage) =>
            reportSuccess ? this.ReportError(clientId, PluginInstallationOperation.Uninstall, null, pluginName, failureCode, errorMessage) : false;

        // Uses the captured pluginMetadata and pluginDirectoryPath, so it can only run after both
        // are assigned above. It returns true when the metadata asks for no admin uninstall.
        Boolean RunAdminUninstallation()
        {
            if (pluginMetadata.RequiresAdminUninstall == false)
            {
                return true;
            }

            if (Helpers.IsWindows())
            {
                if (this._appInstaller.Start() == false)
                {
                    return ReportFailure(ZalbevanErrorCodes.GeneralError, "App Installer service failed to start");
                }

                if (this._appInstaller.UninstallPlugin(pluginDirectoryPath) == false)
                {
                    return ReportFailure(ZalbevanErrorCodes.PluginInstallationFailed, "Plugin uninstallation failed");
                }

                return true;
            }

            // Execute the uninstallation script using AppleScript that will prompt for elevated credentials
            if (TryRunAdminShellScript(Path.Combine(pluginDirectoryPath, "admin", "uninstall.sh"), out var uninstallationError) == false)
            {
                // As in the install path, a script that could not be run goes through
                // NotifyOperationFinished only, and only when reporting is enabled.
                if (reportSuccess)
                {
                    this.NotifyOperationFinished(clientId, PluginInstallationOperation.Uninstall, null, pluginName, ZalbevanErrorCodes.AccessDenied, $"Failed to run plugin uninstallation script: {uninstallationError}", null, null, null);
                }
                return false;
            }

            // Any non-empty error text from the script counts as a failed uninstall.
            if (string.IsNullOrEmpty(uninstallationError) == false)
            {
                return ReportFailure(ZalbevanErrorCodes.PluginInstallationFailed, $"Plugin uninstallation script failed: {uninstallationError}");
            }

            return true;
        }
    }

    /// <summary>
    /// Looks up the loaded plugin's metadata, then the package entry under the metadata's Name. It
    /// downloads the package before uninstalling, so a failed download leaves the current plugin in
    /// place. With reporting enabled, the client sees events for the uninstall, then for the
    /// install, then the reinstall's finished event.
    /// </summary>
    private Boolean ReinstallPluginFromPluginName(String clientId, String pluginName, Boolean reportSuccess)
    {
        Tracer.Trace($"Reinstalling the plugin \"{pluginName}\" (client id = {clientId})...");

        if (this.EvteFen.PluginManager.TryGetPluginLibraryPackageMetadata(pluginName, out var pluginLibraryPackageMetadata) == false)
        {
            return ReportFailure(ZalbevanErrorCodes.PluginNotFound, $"Plugin metadata not found for plugin: {pluginName}");
        }

        var pluginPackageName = pluginLibraryPackageMetadata.Name;
        if (this.EvteFen.LibraryPackageManager.TryGetPackageInfo(pluginPackageName, out var pluginPackageInfo) == false)
        {
            return ReportFailure(ZalbevanErrorCodes.PluginNotFound, $"Package metadata not found for plugin: {pluginName}, package: {pluginPackageName}");
        }

        using (var installationDirectory = new TemporaryDirectory())
        {
            // The zip is named after the plugin inside the temporary directory, for example
            // Foo.zip.
            var pluginPackageFilePath = $"{installationDirectory.MakeFilePath(pluginName)}.zip";
            if (this.EvteFen.LibraryPackageManager.BlobDownloader.GetFile(clientId, pluginPackageInfo.InstallationFile, pluginPackageFilePath, null, false, null) == false)
            {
                return ReportFailure(ZalbevanErrorCodes.InternetAccessFailed, $"Failed to download plugin package: {pluginName}, package: {pluginPackageName}");
            }

            // This uninstall reports with the caller's reportSuccess setting; the install below
            // always reports its own events.
            if (this.UninstallPluginFromPluginName(clientId, pluginName, reportSuccess) == false)
            {
                return false;
            }

            // Install package from file
            if (this.InstallPluginFromFilePath(clientId, pluginPackageName, pluginPackageFilePath) == false)
            {
                return false;
            }
        }

        if (reportSuccess)
        {
            // The reported version is the package entry's version, not read back from the
            // installed plugin.
            return this.ReportSuccess(clientId, PluginInstallationOperation.Reinstall, null, pluginName, pluginPackageInfo.Version);
        }

        return true;

        Boolean ReportFailure(ZalbevanErrorCodes errorCode, String errorMessage) =>
            reportSuccess ? this.ReportError(clientId, PluginInstallationOperation.Reinstall, null, pluginName, errorCode, errorMessage) : false;
    }

    /// <summary>
    /// Requires that metadata already exists for the plugin name before it uninstalls, then
    /// installs from the given file. pluginName is used for both the uninstall and the install
    /// reports.
    /// </summary>
    private Boolean ReinstallPluginFromFilePath(String clientId, String pluginName, String pluginPackageFilePath, Boolean reportSuccess)
    {
        Tracer.Trace($"Reinstalling the plugin \"{pluginName}\" from the file \"{pluginPackageFilePath}\" (client id = {clientId})...");

        if (this.EvteFen.PluginManager.TryGetPluginLibraryPackageMetadata(pluginName, out _) == false)
        {
            return ReportFailure(ZalbevanErrorCodes.PluginNotFound, $"Plugin metadata not found for plugin: {pluginName}");
        }

        if (this.UninstallPluginFromPluginName(clientId, pluginName, reportSuccess) == false)
        {
            return false;
        }

        // Install package from file
        if (this.InstallPluginFromFilePath(clientId, pluginName, pluginPackageFilePath) == false)
        {
            return false;
        }

        // Metadata is read again after installing, so the reported version is the newly installed
        // package's version.
        if (this.EvteFen.PluginManager.TryGetPluginLibraryPackageMetadata(pluginName, out var pluginPackageMetadata) == false)
        {
            return ReportFailure(ZalbevanErrorCodes.PluginNotFound, $"Plugin metadata not found for plugin: {pluginName}");
        }

        if (reportSuccess)
        {
            return this.ReportSuccess(clientId, PluginInstallationOperation.Reinstall, null, pluginName, pluginPackageMetadata.Version);
        }

        return true;

        Boolean ReportFailure(ZalbevanErrorCodes errorCode, String errorMessage) =>
            reportSuccess ? this.ReportError(clientId, PluginInstallationOperation.Reinstall, null, pluginName, errorCode, errorMessage) : false;
    }

    /// <summary>
    /// Returns true only when reading succeeds and yields a non-null object; otherwise it logs a
    /// warning.
    /// </summary>
    private Boolean ExtractMetadataFromDirectory(String directoryPath, out PluginLibraryPackageMetadata pluginMetadata)
    {
        if (LibraryPackageMetadata.TryReadFromDirectory(directoryPath, out pluginMetadata) && (pluginMetadata != null))
        {
            return true;
        }
        Tracer.Warning($"Failed to read plugin metadata from the directory: {directoryPath}");
        return false;
    }

    /// <summary>
    /// packageName and pluginName are passed as given and may be null; uninstalls pass only the
    /// plugin name.
    /// </summary>
    private void ReportStarted(String clientId, PluginInstallationOperation operation, String packageName, String pluginName) =>
        this.InstallationStarted?.BeginInvoke(this, new PluginInstallerInstallationStartedEventArgs(clientId, packageName, pluginName, operation));

    /// <summary>
    /// Every operation other than Install, including Reinstall, is sent to telemetry as an
    /// uninstall. The package name is sent as the source only when it differs from the plugin name:
    /// Foo.zip installing plugin Foo sends "Foo.zip", while a package named foo installing Foo
    /// sends null. It always returns true.
    /// </summary>
    private Boolean ReportSuccess(String clientId, PluginInstallationOperation operation, String packageName, String pluginName, String pluginVersion, String publisher = null)
    {
        var operationType = operation.ToString().ToLowerInvariant();

        Tracer.Trace($"Plugin operation done (origin = {packageName}, plugin name = {pluginName}, operation = {operationType}, client id = {clientId})");

        if (operation == PluginInstallationOperation.Install)
        {
            ServiceTelemetrySender.LibraryPackageInstalled(LibraryPackageType.Plugin, pluginName, pluginVersion, pluginName.EqualsNoCase(packageName) ? null : packageName, ZalbevanErrorCodes.Success, string.Empty, publisher);
        }
        else
        {
            ServiceTelemetrySender.LibraryPackageUninstalled(LibraryPackageType.Plugin, pluginName, pluginVersion, ZalbevanErrorCodes.Success, string.Empty);
        }

        this.InstallationFinished?.BeginInvoke(this, new PluginInstallerInstallationFinishedEventArgs(clientId, packageName, pluginName, operation, pluginVersion));
        return true;
    }

    /// <summary>
    /// Accepts a plain name such as "Foo" and rejects empty names, "." and "..", names containing
    /// invalid file name characters, and names containing either directory separator.
    /// </summary>
    private static Boolean IsSingleDirectoryName(String name) =>
        String.IsNullOrEmpty(name) == false
        && name != "."
        && name != ".."
        && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
        && name.IndexOf(Path.DirectorySeparatorChar) < 0
        && name.IndexOf(Path.AltDirectorySeparatorChar) < 0;

    /// <summary>
    /// Escapes the path twice. First, each ' becomes '\'' so the path fits inside single quotes for
    /// sh. Then backslashes and double quotes are escaped for the AppleScript string literal. For
    /// example, it's becomes it'\''s and then it'\\''s. The order matters because the backslash
    /// added by the shell step must itself be doubled. 2&gt;&amp;1 joins the script's error output
    /// with its standard output.
    /// </summary>
    private static Boolean TryRunAdminShellScript(String scriptPath, out String error)
    {
        var shellQuotedPath = scriptPath.Replace("'", "'\\''");
        var escapedPath = shellQuotedPath.Replace("\\", "\\\\").Replace("\"", "\\\"");
        return AppleScript.TryRun($@"do shell script ""sh '{escapedPath}' 2>&1"" with administrator privileges", out error);
    }

    /// <summary>
    /// Logs the failure, with the exception if there is one, raises InstallationFinished with the
    /// error code as an Int32, and sends failure telemetry, where every operation other than
    /// Install counts as an uninstall. It always returns false so callers can return its result
    /// directly.
    /// </summary>
    private Boolean NotifyOperationFinished(String clientId, PluginInstallationOperation operation, String packageName, String pluginName, ZalbevanErrorCodes errorCode, String errorMessage, Exception exception = null, String installSource = null, String publisher = null)
    {
        var operationType = operation.ToString().ToLowerInvariant();

        var errorMessageFinal = $"Plugin {packageName}/{pluginName}/{publisher}: {operationType} operation failed. Error code: {errorCode}. Details: {errorMessage} (client id = {clientId})";

        if (exception == null)
        {
            Tracer.Error(errorMessageFinal);
        }
        else
        {
            Tracer.Error(exception, errorMessageFinal);
        }

        this.InstallationFinished?.BeginInvoke(this, new PluginInstallerInstallationFinishedEventArgs(clientId, packageName, pluginName, operation, (Int32)errorCode, errorMessage));

        if (operation == PluginInstallationOperation.Install)
        {
            ServiceTelemetrySender.LibraryPackageInstalled(LibraryPackageType.Plugin, pluginName, null, pluginName.EqualsNoCase(packageName) ? null : packageName, errorCode, errorMessage, installSource);
        }
        else
        {
            ServiceTelemetrySender.LibraryPackageUninstalled(LibraryPackageType.Plugin, pluginName, null, errorCode, errorMessage);
        }
        return false;
    }

    /// <summary>
    /// Adds an error monitoring report on top of NotifyOperationFinished, using the lower-case
    /// operation name; it always returns false.
    /// </summary>
    private Boolean ReportError(String clientId, PluginInstallationOperation operation, String packageName, String pluginName, ZalbevanErrorCodes errorCode, String errorMessage, Exception exception = null, String installSource = null, String publisher = null)
    {
        this.NotifyOperationFinished(clientId, operation, packageName, pluginName, errorCode, errorMessage, exception, installSource, publisher);
        SentryErrorMonitoring.ReportPluginInstallationFailure(operation.ToString().ToLowerInvariant(), packageName, pluginName, errorCode, errorMessage, exception, publisher);
        return false;
    }
}
