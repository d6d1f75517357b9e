/*
 * Serves configuration-window requests: each handler takes a ZalbevanMessageRequest, reads typed
 * values from it through ZalbevanMessageRequestExtensions, and passes them to the StateManager,
 * ProfileManager, PluginManager, SoftwareUpdateManager, UserAccount or native methods of the
 * shared EvteFen object. Whatever that call returns goes back to the caller as an Object. The
 * event handlers go the other way, pushing update, firmware and user-status changes to the window
 * through SendEvent. The constructor sets up the native-method object and the fallback image
 * before any handler can use them. Native application entries become NativeApplicationModel
 * values, matched against the applications ProfileManager already supports.
 */
namespace EvteFen
{
    using EvteFen.Devices;
    using EvteFen.Devices.Zalbevan2Devices;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.CompilerServices;
    using EvteFen = global::Zalbevan.EvteFen;

    public partial class ConfigurationWindowMessageHandler : EvteFenMessageHandler
    {
        /// <summary>
        /// These three collections are created along with the handler and, being readonly, are
        /// never reassigned, though their contents can still change.
        /// </summary>
        private readonly ZalbevanMessageRequestQueue requestQueue = new ZalbevanMessageRequestQueue();
        
        private readonly List<CopiedMacro> copiedMacros = new List<CopiedMacro>();

        private readonly List<String> applicationNames = new List<String>();

        /// <summary>
        /// Passes null as the second base-constructor argument, then sets the channel name and the
        /// state the handlers read.
        /// </summary>
        public ConfigurationWindowMessageHandler(EvteFen evteFen)
            : base(evteFen, null)
        {
#pragma warning disable ZALBEVAN001
            this.ChannelName = Constants.ConfigurationWindowChannelName;
#pragma warning restore ZALBEVAN001
            // GetNativeApplications, GetNativeApplication and CreateNativeApplicationModel's
            // callers all query the operating system through this object.
            this.nativeMethods = NativeApi.GetNativeMethods();
            // The embedded transparent.png is read once here and kept as a Base64 string.
            this.FallbackImageBase64 = EmbeddedResources.ReadBinaryFile("transparent.png").ToBase64String();
        }

        /// <summary>
        /// Switches follow-active-application mode and reports success as a Boolean. If
        /// StateManager refuses the switch, the error is traced and false is returned. If the mode
        /// was turned on, true is returned at once. If it was turned off, the current application
        /// is pinned to the request's ApplicationName, and that call's result becomes the answer.
        /// For example, enable=false with name "Editor" turns the mode off and then sets "Editor"
        /// as current.
        /// </summary>
        private object SetFollowActiveApplicationMode(ZalbevanMessageRequest request)
        {
            var deviceType = request.GetDeviceType();
            var enable = ZalbevanMessageRequestExtensions.GetEnable(request);

            if (!this.EvteFen.StateManager.SetFollowActiveApplicationMode(deviceType, enable))
            {
                Tracer.Error($"Failed to switch follow active application mode to {enable} for {deviceType}.");
                return false;
            }

            if (enable)
            {
                return true;
            }

            // A name is needed only when the mode is turned off, so it is read after the enable
            // check and not before.
            var applicationName = request.GetRequiredParameterString(Constants.ConfigurationWindowParameterNames.ApplicationName);
            return this.EvteFen.StateManager.SetCurrentApplicationName(deviceType, applicationName);
        }

        /// <summary>
        /// Sets the current application name directly, with no mode switch and no error trace on
        /// failure.
        /// </summary>
        private Object SetCurrentApplication(ZalbevanMessageRequest request)
        {
            DeviceType deviceType = ZalbevanMessageRequestExtensions.GetDeviceType(request);
            String applicationName = ZalbevanMessageRequestExtensions.GetApplicationName(request);

            return this.EvteFen.StateManager.SetCurrentApplicationName(deviceType, applicationName);
        }

        /// <summary>
        /// Locking needs an application name; unlocking below needs only the device type.
        /// </summary>
        private Object LockApplication(ZalbevanMessageRequest request)
        {
            DeviceType deviceType = ZalbevanMessageRequestExtensions.GetDeviceType(request);
            String applicationName = ZalbevanMessageRequestExtensions.GetApplicationName(request);

            return this.EvteFen.StateManager.LockApplication(deviceType, applicationName);
        }

        private Object UnlockApplication(ZalbevanMessageRequest request)
        {
            DeviceType deviceType = ZalbevanMessageRequestExtensions.GetDeviceType(request);
            return this.EvteFen.StateManager.UnlockApplication(deviceType);
        }

        /// <summary>
        /// Enables or disables one application's profile support; EnableApplicationList repeats
        /// this call for many entries.
        /// </summary>
        private Object EnableApplication(ZalbevanMessageRequest request)
        {
            DeviceType deviceType = ZalbevanMessageRequestExtensions.GetDeviceType(request);
            String applicationName = ZalbevanMessageRequestExtensions.GetApplicationName(request);
            Boolean enable = ZalbevanMessageRequestExtensions.GetEnable(request);

            return this.EvteFen.ProfileManager.EnableApplication(deviceType, applicationName, enable);
        }

        /// <summary>
        /// Applies every entry in the request data and returns true only if each call succeeded. An
        /// empty array makes no calls and returns true. With three entries whose calls return true,
        /// false and true, all three still run and the result is false.
        /// </summary>
        private Object EnableApplicationList(ZalbevanMessageRequest request)
        {
            DeviceType deviceType = ZalbevanMessageRequestExtensions.GetDeviceType(request);
            ApplicationEnableEntry[] applications = request.GetDataAsArray<ApplicationEnableEntry>();

            {
                Boolean result = true;

                for (Int32 i = 0; i < applications.Length; i++)
                {
                    ApplicationEnableEntry entry = applications[i];
                    // Uses &= and not && so that one failed entry does not skip the entries after
                    // it.
                    result &= this.EvteFen.ProfileManager.EnableApplication(deviceType, entry.ApplicationName, entry.Enable);
                }

                return result;
            }
        }

        /// <summary>
        /// Profile templates come from the plugin named by the application's NativePluginName. A
        /// missing application or an empty plugin name throws a Failed error that names the
        /// application and device type.
        /// </summary>
        private Object GetApplicationProfileTemplates(ZalbevanMessageRequest request)
        {
            DeviceType deviceType = ZalbevanMessageRequestExtensions.GetDeviceType(request);
            String applicationName = ZalbevanMessageRequestExtensions.GetApplicationName(request);
            String nativePluginName = GetApplication(request)?.NativePluginName;

            if (String.IsNullOrEmpty(nativePluginName))
            {
                throw new ZalbevanException($"Application {applicationName} does not support the {deviceType} profile template feature.", ZalbevanErrorCodes.Failed);
            }

            GetPlugin(nativePluginName);
            return this.EvteFen.PluginManager.GetProfileTemplates(nativePluginName, deviceType);
        }

        /// <summary>
        /// Fills a context from the request and calls CreateProfile with the requested copy mode. A
        /// non-null result is returned as is. If copying was requested, no retry is made and the
        /// null result is returned. If a fresh profile was requested and failed, a warning is
        /// traced and CreateProfile runs again with copying on. The context is passed by ref, so
        /// both calls see the same values.
        /// </summary>
        private Object CreateApplicationProfile(ZalbevanMessageRequest request)
        {
            ApplicationProfileContext context = default;
            context.Handler = this;
            context.DeviceType3 = ZalbevanMessageRequestExtensions.GetDeviceType(request);
            context.Name4 = ZalbevanMessageRequestExtensions.GetApplicationName(request);
            context.Application = ZalbevanMessageRequestExtensions.GetProfileDisplayName(request);
            context.Profile = request.GetParameterString(Constants.ConfigurationWindowParameterNames.OriginalApplicationProfile);
            // CopyExisting defaults to false when the request does not carry it.
            Boolean copyExisting = request.GetParameterBoolean(Constants.ConfigurationWindowParameterNames.CopyExisting, false);

            String result = CreateProfile(copyExisting, ref context);
            if (result != null)
            {
                return result;
            }

            if (copyExisting)
            {
                return result;
            }

            Tracer.Warning("Failed to create application profile");
            return CreateProfile(true, ref context);
        }

        /// <summary>
        /// Unlike the handlers that act on an existing application, this one names the application
        /// by process or bundle name, adds both display names, and passes no flags.
        /// </summary>
        private Object CreateNewApplicationProfile(ZalbevanMessageRequest request)
        {
            DeviceType deviceType = ZalbevanMessageRequestExtensions.GetDeviceType(request);
            String applicationName = ZalbevanMessageRequestExtensions.GetProcessOrBundleName(request);
            String applicationDisplayName = ZalbevanMessageRequestExtensions.GetApplicationDisplayName(request);
            String profileDisplayName = ZalbevanMessageRequestExtensions.GetProfileDisplayName(request);

            return this.EvteFen.ProfileManager.CreateNewApplicationProfile(deviceType, applicationName, applicationDisplayName, profileDisplayName, ApplicationProfileFlags.None);
        }

        /// <summary>
        /// Copies the profile named by the request under a new display name and description;
        /// ModifyApplicationProfile below takes the same values but changes the profile in place.
        /// </summary>
        private Object DuplicateApplicationProfile(ZalbevanMessageRequest request)
        {
            DeviceType deviceType = ZalbevanMessageRequestExtensions.GetDeviceType(request);
            String applicationName = ZalbevanMessageRequestExtensions.GetApplicationName(request);
            String originalProfileName = ZalbevanMessageRequestExtensions.GetProfileName(request);
            String displayName = ZalbevanMessageRequestExtensions.GetDisplayName(request);
            String description = ZalbevanMessageRequestExtensions.GetDescription(request);

            return this.EvteFen.ProfileManager.DuplicateApplicationProfile(deviceType, applicationName, originalProfileName, displayName, description);
        }

        private Object DeleteApplicationProfile(ZalbevanMessageRequest request)
        {
            DeviceType deviceType = ZalbevanMessageRequestExtensions.GetDeviceType(request);
            String applicationName = ZalbevanMessageRequestExtensions.GetApplicationName(request);
            String profileName = ZalbevanMessageRequestExtensions.GetProfileName(request);

            return this.EvteFen.ProfileManager.DeleteApplicationProfile(deviceType, applicationName, profileName);
        }

        private Object ModifyApplicationProfile(ZalbevanMessageRequest request)
        {
            DeviceType deviceType = ZalbevanMessageRequestExtensions.GetDeviceType(request);
            String applicationName = ZalbevanMessageRequestExtensions.GetApplicationName(request);
            String profileName = ZalbevanMessageRequestExtensions.GetProfileName(request);
            String displayName = ZalbevanMessageRequestExtensions.GetDisplayName(request);
            String description = ZalbevanMessageRequestExtensions.GetDescription(request);

            return this.EvteFen.ProfileManager.ModifyApplicationProfile(deviceType, applicationName, profileName, displayName, description);
        }

        private Object ExportApplicationProfile(ZalbevanMessageRequest request)
        {
            DeviceType deviceType = ZalbevanMessageRequestExtensions.GetDeviceType(request);
            String applicationName = ZalbevanMessageRequestExtensions.GetApplicationName(request);
            String profileName = ZalbevanMessageRequestExtensions.GetProfileName(request);
            String fileName = request.GetFileName();
            // MakeDefault defaults to false when absent, so a plain export leaves the profile's
            // default status alone.
            Boolean makeDefault = request.GetParameterBoolean(Constants.ConfigurationWindowParameterNames.MakeDefault, false);

            return this.EvteFen.ProfileManager.ExportApplicationProfile(deviceType, applicationName, profileName, fileName, makeDefault);
        }

        /// <summary>
        /// Imports a file into an application that already exists, passing along the optional
        /// original-profile parameter that CreateApplicationProfile also reads.
        /// </summary>
        private Object ImportApplicationProfile(ZalbevanMessageRequest request)
        {
            String fileName = request.GetFileName();
            DeviceType deviceType = request.GetDeviceType();
            String applicationName = request.GetApplicationName();
            String profileName = ZalbevanMessageRequestExtensions.GetProfileDisplayName(request);
            String applicationProfile = request.GetParameterString(Constants.ConfigurationWindowParameterNames.OriginalApplicationProfile);

            return this.EvteFen.ProfileManager.ImportApplicationProfile(fileName, deviceType, applicationName, profileName, applicationProfile);
        }

        /// <summary>
        /// Imports a file as a profile for a new application, named by process or bundle name in
        /// the same way as CreateNewApplicationProfile.
        /// </summary>
        private Object ImportNewApplicationProfile(ZalbevanMessageRequest request)
        {
            String fileName = request.GetFileName();
            DeviceType deviceType = request.GetDeviceType();
            String applicationName = request.GetProcessOrBundleName();
            String applicationDisplayName = request.GetApplicationDisplayName();
            String profileDisplayName = request.GetProfileDisplayName();

            return this.EvteFen.ProfileManager.ImportNewApplicationProfile(fileName, deviceType, applicationName, applicationDisplayName, profileDisplayName);
        }

        /// <summary>
        /// Only parses the file and returns what ProfileManager makes of it; nothing is imported.
        /// </summary>
        private Object ParseApplicationProfileFile(ZalbevanMessageRequest request)
        {
            String fileName = request.GetFileName();
            return this.EvteFen.ProfileManager.ParseApplicationProfileFile(fileName);
        }

        private Object CreateApplicationProfileSnapshot(ZalbevanMessageRequest request)
        {
            DeviceType deviceType = ZalbevanMessageRequestExtensions.GetDeviceType(request);
            String applicationName = ZalbevanMessageRequestExtensions.GetApplicationName(request);
            String profileName = ZalbevanMessageRequestExtensions.GetProfileName(request);

            return this.EvteFen.ProfileManager.CreateApplicationProfileSnapshot(deviceType, applicationName, profileName);
        }

        /// <summary>
        /// The single-snapshot handlers read one id from the request parameters, while the plural
        /// form below reads an array of ids from the request data.
        /// </summary>
        private Object DeleteApplicationProfileSnapshot(ZalbevanMessageRequest request)
        {
            String snapshotId = ZalbevanMessageRequestExtensions.GetSnapshotId(request);

            return this.EvteFen.ProfileManager.DeleteApplicationProfileSnapshot(snapshotId);
        }

        private Object DeleteApplicationProfileSnapshots(ZalbevanMessageRequest request)
        {
            String[] snapshotIds = request.GetDataAsStringArray();

            return this.EvteFen.ProfileManager.DeleteApplicationProfileSnapshots(snapshotIds);
        }

        private Object RestoreApplicationProfileSnapshot(ZalbevanMessageRequest request)
        {
            String snapshotId = ZalbevanMessageRequestExtensions.GetSnapshotId(request);

            return this.EvteFen.ProfileManager.RestoreApplicationProfileSnapshot(snapshotId);
        }

        private Object DeleteAllApplicationProfileSnapshots(ZalbevanMessageRequest request)
        {
            return this.EvteFen.ProfileManager.DeleteAllApplicationProfileSnapshots();
        }

        private Object GetNativeApplications(ZalbevanMessageRequest request)
        {
            DeviceType deviceType = request.GetDeviceType();
            // The type defaults to "all". The comparisons below are exact and case-sensitive, so
            // "Running" is not matched and ends in the exception.
            String type = request.GetParameterString(Constants.ConfigurationWindowParameterNames.NativeApplicationsType, "all");
            List<NativeApplication> applicationList = new List<NativeApplication>();

            if (type == "all")
            {
                // Installed applications are added before running ones, which decides which entry
                // survives the duplicate removal below.
                applicationList.AddRange(this.nativeMethods.GetInstalledApplications());
                applicationList.AddRange(this.nativeMethods.GetRunningApplications());
            }
            else if (type == "running")
            {
                applicationList.AddRange(this.nativeMethods.GetRunningApplications());
            }
            else if (type == "installed")
            {
                applicationList.AddRange(this.nativeMethods.GetInstalledApplications());
            }
            else
            {
                throw new ZalbevanException("Unknown native application type '" + type + "'", ZalbevanErrorCodes.Failed);
            }

            // Nameless entries are dropped, and entries with the same process or bundle name
            // collapse to the first one seen. For "all", that means the installed entry wins
            // over the running one. The query is returned unevaluated: the native lists are
            // already gathered, but the models are built and sorted only when the caller
            // enumerates the result.
            return applicationList.Where((application) => !String.IsNullOrEmpty(application.Name)).DistinctBy((application) => application.GetProcessOrBundleName()).Select((application) => this.CreateNativeApplicationModel(deviceType, application)).OrderBy((model) => model.ApplicationName);
        }

        /// <summary>
        /// Looks up one application by its required process or bundle name. An unknown name throws
        /// NoDataAvailable and does not return null.
        /// </summary>
        private Object GetNativeApplication(ZalbevanMessageRequest request)
        {
            String processOrBundleName = request.GetRequiredParameterString(Constants.ConfigurationWindowParameterNames.NativeApplicationProcess);
            NativeApplication nativeApplication = this.nativeMethods.GetNativeApplication(processOrBundleName);

            if (nativeApplication == null)
            {
                throw new ZalbevanException("Application process " + processOrBundleName + " was not found", ZalbevanErrorCodes.NoDataAvailable);
            }

            return this.CreateNativeApplicationModel(request.GetDeviceType(), nativeApplication);
        }

        /// <summary>
        /// Matches the native entry to a supported application by process or bundle name and
        /// executable path. The model gets that application's name, or null when no match is found.
        /// </summary>
        private NativeApplicationModel CreateNativeApplicationModel(DeviceType deviceType, NativeApplication nativeApplication)
        {
            var supportedApplicationExists = this.EvteFen.ProfileManager.TryGetApplicationByProcessName(deviceType, nativeApplication.GetProcessOrBundleName(), nativeApplication.ExecutablePath, out var supportedApplication);
            // The ?. also covers a lookup that reports success but yields a null application.
            var nativeApplicationName = supportedApplicationExists ? supportedApplication?.Name : null;
            return new NativeApplicationModel(nativeApplication, nativeApplicationName);
        }

        private void OnZalbevanUpdateAvailable(Object sender, SoftwareUpdateAvailableEventArgs e)
        {
            this.SendEvent(Constants.Events.ZalbevanUpdateAvailable, e.UpdateInfo);
        }

        /// <summary>
        /// The event payload is the constant McuId, not data taken from the event arguments.
        /// </summary>
        private void OnFirmwareUpdateAvailable(Object sender, SoftwareUpdateAvailableEventArgs e)
        {
            this.SendEvent(Constants.Events.FirmwareUpdateAvailable, Constants.McuId);
        }

        /// <summary>
        /// Progress and completion arguments are forwarded to the window unchanged.
        /// </summary>
        private void OnFirmwareUpdateProgress(Object sender, SoftwareUpdateProgressEventArgs e)
        {
            this.SendEvent(Constants.Events.FirmwareUpdateProgress, e);
        }

        private void OnFirmwareUpdateCompleted(Object sender, SoftwareUpdateCompletedEventArgs e)
        {
            this.SendEvent(Constants.Events.FirmwareUpdateCompleted, e);
        }

        private Object GetFirmwareUpdateInfo(ZalbevanMessageRequest request)
        {
            return this.EvteFen.SoftwareUpdateManager.GetFirmwareUpdateInfo();
        }

        private Object StartFirmwareUpdate(ZalbevanMessageRequest request)
        {
            String deviceMcuId = request.GetDeviceMcuId();
            return this.EvteFen.SoftwareUpdateManager.StartFirmwareUpdate(deviceMcuId);
        }

        /// <summary>
        /// Returns null when no connected device has the given MCU id. Otherwise the model holds
        /// the device's current firmware version and two separate update queries, one with the
        /// second argument false and one with it true.
        /// </summary>
        private Object IsFirmwareUpdateAvailable(ZalbevanMessageRequest request)
        {
            String deviceMcuId = request.GetDeviceMcuId();
            Zalbevan2Device device = this.EvteFen.EvteFen2.DeviceManager.GetDeviceByMcuId(deviceMcuId);

            if (device == null)
            {
                return null;
            }

            return new FirmwareUpdateInfoModel
            {
                DeviceId = device.DeviceId,
                DeviceMcuId = device.McuIdString,
                FirmwareVersion = device.FirmwareVersionString,
                AvailableUpdate = this.EvteFen.SoftwareUpdateManager.GetFirmwareUpdateInfo(device, false),
                ForcedUpdate = this.EvteFen.SoftwareUpdateManager.GetFirmwareUpdateInfo(device, true)
            };
        }

        /// <summary>
        /// Returns true once Login returns; LogoutUser below follows the same pattern with Logout.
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

        /// <summary>
        /// The same UserInfoModel shape is used here for the current account and in
        /// OnUserAccountStatusChanged for status-change events.
        /// </summary>
        private Object GetUserInfo(ZalbevanMessageRequest request)
        {
            return UserInfoModel.Create(this.EvteFen.UserAccount);
        }

        private void OnUserAccountStatusChanged(Object sender, UserAccountStatusChangedEventArgs e)
        {
            this.SendEvent(Constants.Events.UserStatusChanged, UserInfoModel.Create(e));
        }

        private void RequireLogin()
        {
            var loggedIn = this.EvteFen.UserAccount.IsLoggedIn;
        }

        /// <summary>
        /// Requires an event name and reads the request data as a string dictionary. It traces only
        /// the name and the number of properties: "Open" with two properties gives
        /// AppInsightsEvent{Open|2}. It then returns true.
        /// </summary>
        private object SendAppInsightsEvent(ZalbevanMessageRequest request)
        {
            var eventName = request.GetRequiredParameterString(Constants.ConfigurationWindowParameterNames.AppInsightsEventName);
            var properties = request.GetDataAsStringDictionary();

            Tracer.Trace($"AppInsightsEvent{{{eventName}|{properties.Count}}}");

            return true;
        }
    }
}
