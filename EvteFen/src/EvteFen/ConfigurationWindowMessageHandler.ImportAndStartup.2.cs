/*
 * Serves requests on the configuration channel, mostly by reading typed values from a
 * ZalbevanMessageRequest and passing them to StateManager, ProfileManager, PluginManager,
 * SoftwareUpdateManager or UserAccount, then returning that call's result as the reply. The
 * native-application handlers enumerate applications through the platform methods resolved in the
 * constructor and tag each with the supported application name that ProfileManager finds for its
 * process or bundle name. Update and account event handlers push outgoing events through SendEvent
 * instead of answering a request. Exceptions from the request getters or the managers are not
 * caught here, so they reach whoever dispatches the request.
 */
namespace EvteFen
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;

    public partial class ConfigurationWindowMessageHandler : EvteFenMessageHandler
    {
        private readonly ZalbevanMessageRequestQueue requestQueue = new ZalbevanMessageRequestQueue();

        private readonly List<ApplicationRecord> CopiedMacros = new List<ApplicationRecord>();

        private readonly List<String> knownNames = new List<String>();

        /// <summary>
        /// The base constructor gets null as its second argument, and the channel name and native
        /// methods are set here, so later handlers can rely on nativeMethods being present.
        /// </summary>
        public ConfigurationWindowMessageHandler(EvteFen evteFen) : base(evteFen, null)
        {
            this.ChannelName = "configuration";
            this.nativeMethods = NativeApi.GetNativeMethods();
            // The embedded empty image is stored as base64 text, not as raw bytes.
            this.basePath = EmbeddedResources.ReadBinaryFile("transparent.png").ToBase64String();
        }

        #region Message Handling

        /// <summary>
        /// Returns whatever StateManager reports for setting the current application on the given
        /// device type, without checking it first.
        /// </summary>
        private Object SetCurrentApplication(ZalbevanMessageRequest request)
        {
            var deviceType = request.GetDeviceType();
            var applicationName = request.GetApplicationName();
            return this.EvteFen.StateManager.SetCurrentApplicationName(deviceType, applicationName);
        }

        private Object LockApplication(ZalbevanMessageRequest request)
        {
            var deviceType = request.GetDeviceType();
            var applicationName = request.GetApplicationName();
            return this.EvteFen.StateManager.LockApplication(deviceType, applicationName);
        }

        /// <summary>
        /// Unlike LockApplication, only the device type is read, so the unlock applies per device
        /// type rather than per application.
        /// </summary>
        private Object UnlockApplication(ZalbevanMessageRequest request)
        {
            var deviceType = request.GetDeviceType();
            return this.EvteFen.StateManager.UnlockApplication(deviceType);
        }

        private Object EnableApplication(ZalbevanMessageRequest request)
        {
            var deviceType = request.GetDeviceType();
            var appName = request.GetApplicationName();
            var enable = request.GetEnable();
            return this.EvteFen.ProfileManager.EnableApplication(deviceType, appName, enable);
        }

        /// <summary>
        /// Every item is attempted even after one fails, because &amp;= does not short-circuit. The
        /// result is false if any call returned false: results true, false, true give false. An
        /// empty array returns true.
        /// </summary>
        private Object EnableApplicationList(ZalbevanMessageRequest request)
        {
            var deviceType = request.GetDeviceType();
            var apps = request.GetDataAsArray<ApplicationEnableItem>();

            var success = true;
            foreach (var app in apps)
            {
                success &= this.EvteFen.ProfileManager.EnableApplication(deviceType, app.ApplicationName, app.Enable);
            }

            return success;
        }

        private Object GetApplicationProfileTemplates(ZalbevanMessageRequest request)
        {
            var deviceType = request.GetDeviceType();
            var appName = request.GetApplicationName();
            // Both an unknown application and an application without a native plugin name give a
            // null or empty plugin name, and either case throws the same exception.
            var pluginName = this.GetApplication(request)?.NativePluginName;
            if (String.IsNullOrEmpty(pluginName))
            {
                throw new ZalbevanException($"Failed to get profile templates. Application '{appName}' not found on {deviceType}.");
            }

            // GetPlugin is called with the plugin name before the template lookup, and its return
            // value is not used.
            this.GetPlugin(pluginName);
            return this.EvteFen.PluginManager.GetProfileTemplates(pluginName, deviceType);
        }

        private Object CreateApplicationProfile(ZalbevanMessageRequest request)
        {
            // Region carries the requested template name, which defaults to null when the request
            // omits "TemplateName".
            ProfileCreationArgs args = default;
            args.Handler = this;
            args.DeviceType2 = request.GetDeviceType();
            args.ApplicationName2 = request.GetApplicationName();
            args.ProfileName2 = request.GetProfileDisplayName();
            args.Region = request.GetParameterString("TemplateName", null);
            // UseTemplate defaults to true, so a request has to set it to false explicitly to try
            // creating the profile without a template.
            var useTemplate = request.GetParameterBoolean("UseTemplate", true);
            // Because args is passed by ref, a retry sees the args as the first CreateProfile call
            // left them.
            var profileName = this.CreateProfile(useTemplate, ref args);
            // There is only one fallback. If creation fails with useTemplate false, it is retried
            // once with a template. If it fails with useTemplate already true, null is returned to
            // the caller without a retry.
            if (profileName is null && !useTemplate)
            {
                Tracer.Warning("Failed to create application profile, retrying with template");
                profileName = this.CreateProfile(true, ref args);
            }

            return profileName;
        }

        private Object CreateNewApplicationProfile(ZalbevanMessageRequest request)
        {
            var deviceType = request.GetDeviceType();
            var processName = request.GetProcessOrBundleName();
            var applicationDisplayName = request.GetApplicationDisplayName();
            var profileDisplayName = request.GetProfileDisplayName();

            return this.EvteFen.ProfileManager.CreateNewApplicationProfile(deviceType, processName, applicationDisplayName, profileDisplayName, ApplicationProfileFlags.None);
        }

        private Object DuplicateApplicationProfile(ZalbevanMessageRequest request)
        {
            var deviceType = request.GetDeviceType();
            var applicationName = request.GetApplicationName();
            var profileName = request.GetProfileName();
            var displayName = request.GetDisplayName();
            var description = request.GetDescription();
            return this.EvteFen.ProfileManager.DuplicateApplicationProfile(deviceType, applicationName, profileName, displayName, description);
        }

        private Object DeleteApplicationProfile(ZalbevanMessageRequest request)
        {
            var deviceType = request.GetDeviceType();
            var applicationName = request.GetApplicationName();
            var profileName = request.GetProfileName();
            return this.EvteFen.ProfileManager.DeleteApplicationProfile(deviceType, applicationName, profileName);
        }

        private Object ModifyApplicationProfile(ZalbevanMessageRequest request)
        {
            var deviceType = request.GetDeviceType();
            var applicationName = request.GetApplicationName();
            var profileName = request.GetProfileName();
            var profileDisplayName = request.GetDisplayName();
            var profileDescription = request.GetDescription();
            return this.EvteFen.ProfileManager.ModifyApplicationProfile(deviceType, applicationName, profileName, profileDisplayName, profileDescription);
        }

        private Object ExportApplicationProfile(ZalbevanMessageRequest request)
        {
            var deviceType = request.GetDeviceType();
            var applicationName = request.GetApplicationName();
            var profileName = request.GetProfileName();
            var fileName = request.GetFileName();
            // Plugin information is included in the export unless the request sets
            // "IncludePluginInfo" to false.
            var includePluginInfo = request.GetParameterBoolean("IncludePluginInfo", true);
            return this.EvteFen.ProfileManager.ExportApplicationProfile(deviceType, applicationName, profileName, fileName, includePluginInfo);
        }

        private Object ImportApplicationProfile(ZalbevanMessageRequest request)
        {
            var fileName = request.GetFileName();
            var deviceType = request.GetDeviceType();
            var applicationName = request.GetApplicationName();
            var displayName = request.GetProfileDisplayName();
            // The profile description is optional and is passed on as null when absent.
            var profileDescription = request.GetParameterString("ProfileDescription", null);
            return this.EvteFen.ProfileManager.ImportApplicationProfile(fileName, deviceType, applicationName, displayName, profileDescription);
        }

        private Object ImportNewApplicationProfile(ZalbevanMessageRequest request)
        {
            var fileName = request.GetFileName();
            var deviceType = request.GetDeviceType();
            var processName = request.GetProcessOrBundleName();
            var applicationDisplayName = request.GetApplicationDisplayName();
            var profileDisplayName = request.GetProfileDisplayName();
            return this.EvteFen.ProfileManager.ImportNewApplicationProfile(fileName, deviceType, processName, applicationDisplayName, profileDisplayName);
        }

        private Object ParseApplicationProfileFile(ZalbevanMessageRequest request)
        {
            var fileName = request.GetFileName();
            return this.EvteFen.ProfileManager.ParseApplicationProfileFile(fileName);
        }

        private Object CreateApplicationProfileSnapshot(ZalbevanMessageRequest request)
        {
            var deviceType = request.GetDeviceType();
            var applicationName = request.GetApplicationName();
            var profileName = request.GetProfileName();

            return this.EvteFen.ProfileManager.CreateApplicationProfileSnapshot(deviceType, applicationName, profileName);
        }

        private Object DeleteApplicationProfileSnapshot(ZalbevanMessageRequest request)
        {
            var snapshotId = request.GetSnapshotId();
            return this.EvteFen.ProfileManager.DeleteApplicationProfileSnapshot(snapshotId);
        }

        private Object DeleteApplicationProfileSnapshots(ZalbevanMessageRequest request)
        {
            // The request data is read as a string array of snapshot ids and handed to
            // ProfileManager as a whole, not one delete call per id.
            var snapshotIds = request.GetDataAsStringArray();
            return this.EvteFen.ProfileManager.DeleteApplicationProfileSnapshots(snapshotIds);
        }

        private Object RestoreApplicationProfileSnapshot(ZalbevanMessageRequest request)
        {
            var snapshotId = request.GetSnapshotId();
            return this.EvteFen.ProfileManager.RestoreApplicationProfileSnapshot(snapshotId);
        }

        private Object DeleteAllApplicationProfileSnapshots(ZalbevanMessageRequest request)
        {
            return this.EvteFen.ProfileManager.DeleteAllApplicationProfileSnapshots();
        }

        private Object GetNativeApplications(ZalbevanMessageRequest request)
        {
            var deviceType = request.GetDeviceType();
            // "installed" is the default when no parameter is given. The comparisons below are
            // exact and case-sensitive, so for example "Running" falls through to the exception.
            var parameter = request.GetParameterString("Parameter", "installed");
            List<NativeApplication> applications = new List<NativeApplication>();

            // For "all", installed applications are added before running ones. That order matters
            // because DistinctBy keeps the first entry for each process or bundle name: with
            // installed A, B and running B, C, the result holds A, the installed B, and C.
            if (parameter == "all")
            {
                applications.AddRange(this.nativeMethods.GetInstalledApplications());
                applications.AddRange(this.nativeMethods.GetRunningApplications());
            }
            else if (parameter == "running")
            {
                applications.AddRange(this.nativeMethods.GetRunningApplications());
            }
            else if (parameter == "installed")
            {
                applications.AddRange(this.nativeMethods.GetInstalledApplications());
            }
            else
            {
                throw new ZalbevanException($"Failed to get native applications. Unsupported parameter '{parameter}'.");
            }

            // Non-GUI applications are dropped before duplicates are removed. Each remaining
            // application is labelled with the supported application name when
            // TryGetApplicationByProcessName succeeds, and null otherwise. The list is sorted by
            // display name.
            var appModels = applications
                .Where(a => a.IsGuiApplication())
                .DistinctBy(a => a.GetProcessOrBundleName())
                .Select(a => new NativeApplicationModel(a, this.EvteFen.ProfileManager.TryGetApplicationByProcessName(deviceType, a.GetProcessOrBundleName(), a.ExecutablePath, out var supportedApplication) ? supportedApplication?.Name : null))
                .OrderBy(a => a.DisplayName);
            // The query is returned unevaluated, so the enumeration, the ProfileManager lookups
            // and the sorting run only when the caller enumerates the result.
            return appModels;
        }

        private Object GetNativeApplication(ZalbevanMessageRequest request)
        {
            var deviceType = request.GetDeviceType();
            // "NameOrId" is required, and it is passed to the native lookup as given.
            var processOrPackageName = request.GetRequiredParameterString("NameOrId");
            var nativeApplication = nativeMethods.GetNativeApplication(processOrPackageName);
            if (nativeApplication is null)
            {
                throw new ZalbevanException($"Failed to get native application '{processOrPackageName}'. Application not found.", ZalbevanErrorCodes.ApplicationNotFound);
            }

            return this.CreateNativeApplicationModel(deviceType, nativeApplication);
        }

        /// <summary>
        /// Uses the same labelling as the GetNativeApplications query. The name is null both when
        /// the application is unsupported and when the lookup succeeds but yields no application.
        /// </summary>
        private NativeApplicationModel CreateNativeApplicationModel(DeviceType deviceType, NativeApplication nativeApplication)
        {
            String appName;
            if (this.EvteFen.ProfileManager.TryGetApplicationByProcessName(deviceType, nativeApplication.GetProcessOrBundleName(), nativeApplication.ExecutablePath, out var supportedApplication))
            {
                appName = supportedApplication?.Name;
            }
            else
            {
                appName = null; // Application not supported
            }

            return new NativeApplicationModel(nativeApplication, appName);
        }

        private void OnZalbevanUpdateAvailable(Object sender, SoftwareUpdateAvailableEventArgs e)
        {
            // The update info from the event arguments is sent as the event payload.
            this.SendEvent("ZalbevanUpdateAvailable", e.UpdateInfo);
        }

        private void OnFirmwareUpdateAvailable(Object sender, SoftwareUpdateAvailableEventArgs e)
        {
            // Only the string "True" is sent, not the event arguments, so listeners learn that an
            // update exists but not which one.
            this.SendEvent("FirmwareUpdateAvailable", "True");
        }

        private void OnFirmwareUpdateProgress(Object sender, SoftwareUpdateProgressEventArgs e)
        {
            this.SendEvent("FirmwareUpdateProgress", e);
        }

        private void OnFirmwareUpdateCompleted(Object sender, SoftwareUpdateCompletedEventArgs e)
        {
            this.SendEvent("FirmwareUpdateCompleted", e);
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

        private Object IsFirmwareUpdateAvailable(ZalbevanMessageRequest request)
        {
            var deviceMcuId = request.GetDeviceMcuId();
            // The device is found by its MCU id through the nested DeviceManager. An unknown id
            // returns null instead of throwing, unlike StartFirmwareUpdate, which passes the id on
            // directly.
            var device = this.EvteFen.EvteFen2.DeviceManager.GetDeviceByMcuId(deviceMcuId);
            if (device is null)
            {
                return null;
            }

            // The same lookup is made twice for the device: false fills AvailableUpdate and true
            // fills ForcedUpdate.
            return new FirmwareUpdateInfoModel
            {
                DeviceId = device.DeviceId,
                DeviceMcuId = device.McuIdString,
                FirmwareVersion = device.FirmwareVersionString,
                AvailableUpdate = this.EvteFen.SoftwareUpdateManager.GetFirmwareUpdateInfo(device, false),
                ForcedUpdate = this.EvteFen.SoftwareUpdateManager.GetFirmwareUpdateInfo(device, true),
            };
        }

        /// <summary>
        /// Returns true whenever Login returns without throwing. Any failure reaches the caller as
        /// an exception, not as false.
        /// </summary>
        private Object LoginUser(ZalbevanMessageRequest request)
        {
            this.EvteFen.UserAccount.Login();
            return true;
        }

        private Object LogoutUser(ZalbevanMessageRequest request)
        {
            this.EvteFen.UserAccount.Logout();
            return true;
        }

        private Object GetUserInfo(ZalbevanMessageRequest request)
        {
            return UserInfoModel.Create(this.EvteFen.UserAccount);
        }

        private void OnUserAccountStatusChanged(Object sender, UserAccountStatusChangedEventArgs e)
        {
            this.SendEvent("UserAccountStatusChanged", UserInfoModel.Create(e));
        }

        private void RequireLogin()
        {
            // The value read here is discarded, so the only effect of this method is whatever
            // evaluating the IsLoggedIn getter does.
            _ = this.EvteFen.UserAccount.IsLoggedIn;
        }

        private Object SendAppInsightsEvent(ZalbevanMessageRequest request)
        {
            var eventName = request.GetRequiredParameterString("EventName");
            var attrDict = request.GetDataAsStringDictionary();
            // Only the event name and the number of attributes go into the trace, and the
            // attribute values are not written. The method returns true once the trace call
            // returns.
            Tracer.Trace($"trace: AppInsights event '{eventName}' with {attrDict.Count} attributes.");
            return true;
        }

        #endregion Message Handling
    }
}
