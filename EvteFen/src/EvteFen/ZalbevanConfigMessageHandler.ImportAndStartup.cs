/*
 * Serves requests on the "zalbevanConfig" channel for application profiles, profile snapshots,
 * native applications, firmware updates and cloud login, and forwards host events to the client.
 * Most request methods read typed values from the ZalbevanMessageRequest, pass them to a manager
 * reached through this.EvteFen, and return that manager's result unchanged. Update and login
 * notifications reach the client through SendEvent under fixed event names. The constructor sets
 * the channel name, the encoded resource and the native method access. OnStart then attaches every
 * event handler, so forwarded events only arrive after it has run.
 */
namespace EvteFen
{
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;

    using Newtonsoft.Json.Linq;
    using EvteFen = global::Zalbevan.EvteFen;

    public partial class ZalbevanConfigMessageHandler : EvteFenMessageHandler
    {
        /// <summary>
        /// Keys are compared with OrdinalIgnoreCase, so "Flag" and "flag" share one entry, and the
        /// concurrent dictionary allows access from several threads.
        /// </summary>
        private readonly ConcurrentDictionary<String, Boolean> caseInsensitiveFlags = new(StringComparer.OrdinalIgnoreCase);
        private readonly List<ActionMacroEntry> copiedMacros = new();
        private readonly List<String> pendingNames = new();

        /// <summary>
        /// Only passes device type, application name and profile name to the profile manager; its
        /// result, whatever it is, goes back to the client as is.
        /// </summary>
        private Object DeleteApplicationProfile(ZalbevanMessageRequest request)
        {
            var deviceType = request.GetDeviceType();
            var appName = request.GetApplicationName();
            var profileName = request.GetProfileName();

            return this.EvteFen.ProfileManager.DeleteApplicationProfile(deviceType, appName, profileName);
        }

        /// <summary>
        /// Display name and description are read alongside the three identifying values and handed
        /// to the profile manager in one call.
        /// </summary>
        private Object ModifyApplicationProfile(ZalbevanMessageRequest request)
        {
            var deviceType = request.GetDeviceType();
            var appName = request.GetApplicationName();
            var profileName = request.GetProfileName();
            var displayName = request.GetDisplayName();
            var description = request.GetDescription();

            return this.EvteFen.ProfileManager.ModifyApplicationProfile(deviceType, appName, profileName, displayName, description);
        }

        private Object ExportApplicationProfile(ZalbevanMessageRequest request)
        {
            var deviceType = request.GetDeviceType();
            var appName = request.GetApplicationName();
            var profileName = request.GetProfileName();
            var fileName = request.GetFileName();
            // true is passed as the default, so the export embeds the cover unless the request
            // carries "embedCover" with another value.
            var embedCover = request.GetParameterBoolean("embedCover", true);

            return this.EvteFen.ProfileManager.ExportApplicationProfile(deviceType, appName, profileName, fileName, embedCover);
        }

        /// <summary>
        /// Imports into an existing application named by appName. ImportNewApplicationProfile
        /// instead identifies the target by process or bundle name and application display name.
        /// </summary>
        private Object ImportApplicationProfile(ZalbevanMessageRequest request)
        {
            var fileName = request.GetFileName();
            var deviceType = request.GetDeviceType();
            var appName = request.GetApplicationName();
            var displayName = request.GetProfileDisplayName();
            // Read by plain parameter name rather than through a dedicated request accessor.
            var newProfileName = request.GetParameterString("newProfileName");

            return this.EvteFen.ProfileManager.ImportApplicationProfile(fileName, deviceType, appName, displayName, newProfileName);
        }

        private Object ImportNewApplicationProfile(ZalbevanMessageRequest request)
        {
            var fileName = request.GetFileName();
            var deviceType = request.GetDeviceType();
            var processOrBundleName = request.GetProcessOrBundleName();
            var appDisplayName = request.GetApplicationDisplayName();
            var profileDisplayName = request.GetProfileDisplayName();

            return this.EvteFen.ProfileManager.ImportNewApplicationProfile(fileName, deviceType, processOrBundleName, appDisplayName, profileDisplayName);
        }

        /// <summary>
        /// Takes only the file name, so parsing does not depend on any device or application in the
        /// request.
        /// </summary>
        private Object ParseApplicationProfileFile(ZalbevanMessageRequest request)
        {
            var fileName = request.GetFileName();

            return this.EvteFen.ProfileManager.ParseApplicationProfileFile(fileName);
        }

        private Object CreateApplicationProfileSnapshot(ZalbevanMessageRequest request)
        {
            var deviceType = request.GetDeviceType();
            var appName = request.GetApplicationName();
            var profileName = request.GetProfileName();

            return this.EvteFen.ProfileManager.CreateApplicationProfileSnapshot(deviceType, appName, profileName);
        }

        private Object DeleteApplicationProfileSnapshot(ZalbevanMessageRequest request)
        {
            var snapshotId = request.GetSnapshotId();

            return this.EvteFen.ProfileManager.DeleteApplicationProfileSnapshot(snapshotId);
        }

        private Object DeleteApplicationProfileSnapshots(ZalbevanMessageRequest request)
        {
            // The IDs come from the request's data as a string array rather than from a named
            // parameter, unlike the single-snapshot methods.
            var snapshotIds = request.GetDataAsStringArray();

            return this.EvteFen.ProfileManager.DeleteApplicationProfileSnapshots(snapshotIds);
        }

        private Object RestoreApplicationProfileSnapshot(ZalbevanMessageRequest request)
        {
            var snapshotId = request.GetSnapshotId();

            return this.EvteFen.ProfileManager.RestoreApplicationProfileSnapshot(snapshotId);
        }

        /// <summary>
        /// Ignores the request entirely; every snapshot the profile manager holds is targeted.
        /// </summary>
        private Object DeleteAllApplicationProfileSnapshots(ZalbevanMessageRequest request)
        {
            return this.EvteFen.ProfileManager.DeleteAllApplicationProfileSnapshots();
        }

        private Object GetNativeApplications(ZalbevanMessageRequest request)
        {
            var deviceType = request.GetDeviceType();
            // With no "filter" parameter the list is limited to installed applications. The
            // comparisons below are exact and case-sensitive, so "Running" falls through to the
            // exception.
            var filter = request.GetParameterString("filter", "installed");
            var apps = new List<NativeApplication>();

            if (filter == "installed")
            {
                apps.AddRange(this.nativeMethods.GetInstalledApplications());
            }
            else if (filter == "running")
            {
                apps.AddRange(this.nativeMethods.GetRunningApplications());
            }
            else if (filter == "all")
            {
                // For "all" both lists are appended, so an application that is installed and
                // running appears twice until DistinctBy below removes the later copy.
                apps.AddRange(this.nativeMethods.GetInstalledApplications());
                apps.AddRange(this.nativeMethods.GetRunningApplications());
            }
            else
            {
                // Any other filter value is rejected with InvalidParameter instead of returning an
                // empty list.
                throw new ZalbevanException($"Unexpected native applications request filter: '{filter}'", ZalbevanErrorCodes.InvalidParameter);
            }

            // Entries without an executable path are dropped first. DistinctBy then keeps the
            // first entry per process or bundle name, so with "all" the installed entry wins over
            // the running one. For example, installed [A, B without path] and running [A, C]
            // become A (installed) and C, each mapped to a model and sorted by Name. The query is
            // lazy, so the native lists are filtered only when the caller enumerates the result.
            return apps.Where(a => String.IsNullOrEmpty(a.ExecutablePath) == false)
                                 .DistinctBy(a => a.GetProcessOrBundleName())
                                 .Select(a => this.CreateNativeApplicationModel(deviceType, a))
                                 .OrderBy(m => m.Name);
        }

        private Object GetNativeApplication(ZalbevanMessageRequest request)
        {
            var deviceType = request.GetDeviceType();
            // The path is required; a missing value is left to GetRequiredParameterString to
            // report.
            var actualAppPath = request.GetRequiredParameterString("actualAppPath");
            var nativeApp = this.nativeMethods.GetNativeApplication(actualAppPath);

            // Unlike IsFirmwareUpdateAvailable, which returns null for an unknown device, an
            // unknown path here is an error with NotFound.
            if (nativeApp == null)
            {
                throw new ZalbevanException("Native application was not found: '" + actualAppPath + "'", ZalbevanErrorCodes.NotFound);
            }

            return this.CreateNativeApplicationModel(deviceType, nativeApp);
        }

        /// <summary>
        /// Links a native application to the supported application matched on both its process or
        /// bundle name and its executable path, for the given device type.
        /// </summary>
        private NativeApplicationModel CreateNativeApplicationModel(DeviceType deviceType, NativeApplication nativeApp)
        {
            // Stays null when no supported application matches, and the model is still created.
            String supportedApplicationName = null;
            if (this.EvteFen.ProfileManager.TryGetApplicationByProcessName(deviceType, nativeApp.GetProcessOrBundleName(), nativeApp.ExecutablePath, out var supportedApp) == true)
            {
                // The null-conditional keeps the name null even if the lookup reports success with
                // a null application.
                supportedApplicationName = supportedApp?.Name;
            }

            return new NativeApplicationModel(nativeApp, supportedApplicationName);
        }

        private void OnZalbevanUpdateAvailable(Object sender, SoftwareUpdateAvailableEventArgs e)
        {
            this.SendEvent("onZalbevanUpdateAvailable", e.UpdateInfo);
        }

        private void OnFirmwareUpdateAvailable(Object sender, SoftwareUpdateAvailableEventArgs e)
        {
            // Sends the fixed string "firmware" instead of the event arguments, unlike the
            // progress and completion events, which forward e itself.
            this.SendEvent("onFirmwareUpdateAvailable", "firmware");
        }

        private void OnFirmwareUpdateProgress(Object sender, SoftwareUpdateProgressEventArgs e)
        {
            this.SendEvent("onFirmwareUpdateProgress", e);
        }

        private void OnFirmwareUpdateCompleted(Object sender, SoftwareUpdateCompletedEventArgs e)
        {
            this.SendEvent("onFirmwareUpdateCompleted", e);
        }

        private Object GetFirmwareUpdateInfo(ZalbevanMessageRequest request)
        {
            return this.EvteFen.SoftwareUpdateManager.GetFirmwareUpdateInfo();
        }

        private Object StartFirmwareUpdate(ZalbevanMessageRequest request)
        {
            var deviceMcuId = request.GetDeviceMcuId();

            return this.EvteFen.SoftwareUpdateManager.StartFirmwareUpdate(deviceMcuId);
        }

        /// <summary>
        /// Returns null rather than throwing when no device has the given MCU ID.
        /// </summary>
        private Object IsFirmwareUpdateAvailable(ZalbevanMessageRequest request)
        {
            var mcuId = request.GetDeviceMcuId();
            var device = this.EvteFen.EvteFen2.DeviceManager.GetDeviceByMcuId(mcuId);

            if (device == null)
            {
                return null;
            }

            // Queries update info twice for the same device, with false stored as AvailableUpdate
            // and true as ForcedUpdate, and packs both with the device's current firmware version.
            return new FirmwareUpdateInfoModel
            {
                DeviceId = device.DeviceId,
                DeviceMcuId = device.McuIdString,
                FirmwareVersion = device.FirmwareVersionString,
                AvailableUpdate = this.EvteFen.SoftwareUpdateManager.GetFirmwareUpdateInfo(device, false),
                ForcedUpdate = this.EvteFen.SoftwareUpdateManager.GetFirmwareUpdateInfo(device, true),
            };
        }

        private Object LoginUser(ZalbevanMessageRequest request)
        {
            // The value returned by RaiseExceptionOnError is what the client receives; Logout
            // follows the same pattern.
            var result = this.EvteFen.CloudManager.Login();

            return result.RaiseExceptionOnError();
        }

        private Object LogoutUser(ZalbevanMessageRequest request)
        {
            var result = this.EvteFen.CloudManager.Logout();

            return result.RaiseExceptionOnError();
        }

        private Object GetUserInfo(ZalbevanMessageRequest request)
        {
            var info = this.EvteFen.CloudManager.UserInfo;

            // A null user info gives null to the client instead of an empty model.
            return info != null
                ? new UserInfoModel(info)
                : null;
        }

        private void OnCloudUserLoginStatusChanged(Object sender, CloudUserLoginStatusEventArgs e)
        {
            this.SendEvent("onCloudUserStatusChanged", e.UserInfo);
        }

        /// <summary>
        /// Throws UserNotLoggedIn when the cloud manager reports no logged-in user and returns
        /// normally otherwise.
        /// </summary>
        private void RequireLogin()
        {
            if (this.EvteFen.CloudManager.IsUserLoggedIn == false)
            {
                throw new ZalbevanException("Zalbevan User is not logged in", ZalbevanErrorCodes.UserNotLoggedIn);
            }
        }

        /// <summary>
        /// Only traces the event type and the number of data entries; the values themselves are
        /// neither traced nor sent anywhere, and the result is always true.
        /// </summary>
        private Object SendAppInsightsEvent(ZalbevanMessageRequest request)
        {
            var eventType = request.GetParameterString("eventType");

            // Reading the data as a dictionary is needed only for its Count in the trace line.
            var data = request.GetDataAsStringDictionary();

            Tracer.Trace($"Telemetry event '{eventType}', {data.Count} parameters");

            return true;
        }

        /// <summary>
        /// Sets up the state the request methods rely on: the channel name this handler answers on,
        /// the PNG resource kept as a Base64 string, and the native methods that
        /// GetNativeApplications and GetNativeApplication query.
        /// </summary>
        public ZalbevanConfigMessageHandler(EvteFen evteFen)
            : base(evteFen)
        {
            this.ChannelName = "zalbevanConfig";
            // The resource is read and encoded once here, so later use pays no file or encoding
            // cost.
            this.embeddedResourceBase64 = EmbeddedResources.ReadBinaryFile("Resources.apple-settings.png").ToBase64String();
            this.nativeMethods = NativeApi.GetNativeMethods();
        }

        /// <summary>
        /// Attaches this handler to the events of the host's managers, the configuration window,
        /// the plugin installer and the shared HTTP downloader, then always reports success.
        /// </summary>
        protected override Boolean OnStart()
        {
            // Removes the profile clipboard file before any handler is attached, so no clipboard
            // content from an earlier run is available after start.
            ProfileClipboardFile.Delete();

            // Subscriptions use += and none are removed here, so running OnStart twice would
            // attach each handler twice and deliver each event twice.
            this.EvteFen.StateManager.DeviceStateAdded += this.OnDeviceStateAdded;
            this.EvteFen.StateManager.DeviceStateRemoved += this.OnDeviceStateRemoved;
            this.EvteFen.StateManager.FollowActiveApplicationModeChanged += this.OnFollowActiveApplicationModeChanged;
            this.EvteFen.MessageCenter.ItemAdded += this.OnMessageCenterItemAdded;
            this.EvteFen.LibraryPackageManager.LibraryPackageListChanged += this.OnLibraryPackageListChanged;
            this.EvteFen.LibraryPackageManager.LibraryPackageContentChanged += this.OnLibraryPackageContentChanged;
            this.EvteFen.LibraryPackageManager.InstallLibraryPackageFromMarketplaceRequest += this.OnInstallLibraryPackageFromMarketplaceRequest;
            this.EvteFen.LibraryPackageManager.InstallProfileFromFileRequest += this.OnInstallProfileFromFileRequest;
            this.EvteFen.LibraryPackageManager.InstallLibraryPackageFromFileRequest += this.OnInstallLibraryPackageFromFileRequest;
            this.EvteFen.UrlProtocolHandler.Finished += this.OnUrlProtocolHandlerFinished;
            this.EvteFen.ConfigurationWindow.Activated += this.OnConfigurationWindowActivated;
            this.EvteFen.ConfigurationWindow.SendEvent += this.OnConfigurationWindowSendEvent;
            this.EvteFen.ConfigurationWindow.Stopped += this.OnConfigurationWindowStopped;
            this.EvteFen.PluginManager.PluginInstaller.InstallationStarted += this.OnPluginInstallationStarted;
            this.EvteFen.PluginManager.PluginInstaller.InstallationFinished += this.OnPluginInstallationFinished;
            // Listens to the installer's list of applications to close, a separate object from the
            // installer itself, so changes to that list arrive through their own event.
            this.EvteFen.PluginManager.PluginInstaller.ApplicationsToClose.AplicationListChanged += this.OnPluginApplicationsToCloseListChanged;
            this.EvteFen.LibraryPackageManager.InstallationStarted += this.OnLibraryPackageInstallationStarted;
            this.EvteFen.LibraryPackageManager.InstallationFinished += this.OnLibraryPackageInstallationFinished;
            this.EvteFen.LibraryPackageManager.LibraryPackageUpdatesAvailable += this.OnLibraryPackageUpdatesAvailable;

            this.EvteFen.PluginManager.PluginUnloaded += this.OnPluginUnloaded;
            this.EvteFen.ProfileManager.ApplicationListChanged += this.OnApplicationListChanged;
            this.EvteFen.ProfileManager.ApplicationChanged += this.OnApplicationChanged;
            this.EvteFen.ProfileManager.ApplicationDefaultProfileChanged += this.OnApplicationDefaultProfileChanged;
            this.EvteFen.ProfileManager.ApplicationProfileChanged += this.OnApplicationProfileChanged;
            // Without this subscription the client would not be told about logins and logouts made
            // outside LoginUser and LogoutUser.
            this.EvteFen.CloudManager.UserLoginStatusChanged += this.OnCloudUserLoginStatusChanged;

            this.EvteFen.StateManager.DeviceStateChanged += this.OnDeviceStateChanged;
            this.EvteFen.StateManager.DeviceSyncRequest += this.OnDeviceSyncRequest;
            // These four subscriptions feed the update and firmware handlers defined above, which
            // pass the events on to the client.
            this.EvteFen.SoftwareUpdateManager.ZalbevanUpdateAvailable += this.OnZalbevanUpdateAvailable;
            this.EvteFen.SoftwareUpdateManager.FirmwareUpdateAvailable += this.OnFirmwareUpdateAvailable;
            this.EvteFen.SoftwareUpdateManager.FirmwareUpdateProgress += this.OnFirmwareUpdateProgress;
            this.EvteFen.SoftwareUpdateManager.FirmwareUpdateCompleted += this.OnFirmwareUpdateCompleted;

            this.EvteFen.PluginManager.PluginAdjustmentValueChanged += this.OnPluginAdjustmentValueChanged;
            this.EvteFen.PluginManager.PluginActionStateChanged += this.OnPluginActionStateChanged;
            this.EvteFen.PluginManager.PluginLoaded += this.OnPluginLoaded;
            this.EvteFen.PluginManager.PluginStatusChanged += this.OnPluginStatusChanged;
            this.EvteFen.PluginManager.PluginActionsChanged += this.OnPluginActionsChanged;
            this.EvteFen.PluginManager.PluginPreferenceChanged += this.OnPluginPreferenceChanged;
            this.EvteFen.PluginManager.ActionEditorControlsInvalidated += this.OnActionEditorControlsInvalidated;
            this.EvteFen.PluginManager.ActionEditorControlValueChanged += this.OnActionEditorControlValueChanged;
            this.EvteFen.PluginManager.ActionEditorControlPropertyValueChanged += this.OnActionEditorControlPropertyValueChanged;
            this.EvteFen.PluginManager.ActionEditorListboxItemsChanged += this.OnActionEditorListboxItemsChanged;
            this.EvteFen.LocalizationManager.LanguageChanged += this.OnCurrentLanguageChanged;
            this.EvteFen.MacAccessibility.PermissionRequired += this.OnMacAccessibilityPermissionRequired;
            this.EvteFen.PluginManager.PluginInstaller.InstallPluginFromMarketplaceRequest += this.OnInstallPluginFromMarketplaceRequest;
            this.EvteFen.PluginManager.PluginInstaller.ParsePluginPackageFileRequest += this.OnParsePluginPackageFileRequest;

            // HttpDownloader.Instance is a single shared object, so this handler receives download
            // events for every download it reports, not only ones started through this channel.
            HttpDownloader.Instance.DownloadStarted += this.OnDownloadStarted;
            HttpDownloader.Instance.ProgressChanged += this.OnDownloadProgress;
            HttpDownloader.Instance.DownloadFinished += this.OnDownloadFinished;

            return true;
        }
    }
}
