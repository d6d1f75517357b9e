namespace EvteFen
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;

    using EvteFen.Devices.Zalbevan2Devices;

    using Newtonsoft.Json;
    using Newtonsoft.Json.Converters;
    using Newtonsoft.Json.Linq;

    using WebSocketSharp;
    using WebSocketSharp.Server;
    using EvteFen = global::Zalbevan.EvteFen;

    public partial class ZalbevanWebSocketServer
    {
        #region Private code

        /// <summary>
        /// Executes the exportApplicationProfile API method.
        /// </summary>
        /// <param name="request">The corresponding request object.</param>
        /// <returns>This method can return a value that will be serialized and is included in the resulting WebSocket response message. To return an empty response, simply return null.</returns>
        [WebSocketServerMethod]
        private Object ExportApplicationProfile(WebSocketRequest request)
        {
            DeviceType deviceType = request.GetDeviceType();
            String applicationName = request.GetApplicationName();
            String profileName = request.GetProfileName();
            String fileName = request.GetFileName();
            // When the client omits keepIntegrityFile it defaults to false.
            Boolean keepIntegrityFile = request.GetParameterBoolean("keepIntegrityFile", false);

            return evteFen.ProfileManager.ExportApplicationProfile(deviceType, applicationName, profileName, fileName, keepIntegrityFile);
        }

        /// <summary>
        /// Executes the importApplicationProfile API method.
        /// </summary>
        /// <param name="request">The corresponding request object.</param>
        /// <returns>This method can return a value that will be serialized and is included in the resulting WebSocket response message. To return an empty response, simply return null.</returns>
        [WebSocketServerMethod]
        private Object ImportApplicationProfile(WebSocketRequest request)
        {
            String fileName = request.GetFileName();
            DeviceType deviceType = request.GetDeviceType();
            String applicationName = request.GetApplicationName();
            String profileDisplayName = request.GetProfileDisplayName();
            // The profile name is optional and passed on as null when absent, unlike the display
            // name, which goes through its own getter.
            String profileName = request.GetParameterString("profileName", null);

            return evteFen.ProfileManager.ImportApplicationProfile(fileName, deviceType, applicationName, profileDisplayName, profileName);
        }

        /// <summary>
        /// Executes the importNewApplicationProfile API method.
        /// </summary>
        /// <param name="request">The corresponding request object.</param>
        /// <returns>This method can return a value that will be serialized and is included in the resulting WebSocket response message. To return an empty response, simply return null.</returns>
        [WebSocketServerMethod]
        private Object ImportNewApplicationProfile(WebSocketRequest request)
        {
            String fileName = request.GetFileName();
            DeviceType deviceType = request.GetDeviceType();
            String processOrBundleName = request.GetProcessOrBundleName();
            String applicationDisplayName = request.GetApplicationDisplayName();
            String profileDisplayName = request.GetProfileDisplayName();

            return evteFen.ProfileManager.ImportNewApplicationProfile(fileName, deviceType, processOrBundleName, applicationDisplayName, profileDisplayName);
        }

        /// <summary>
        /// Executes the parseApplicationProfileFile API method.
        /// </summary>
        /// <param name="request">The corresponding request object.</param>
        /// <returns>This method can return a value that will be serialized and is included in the resulting WebSocket response message. To return an empty response, simply return null.</returns>
        [WebSocketServerMethod]
        private Object ParseApplicationProfileFile(WebSocketRequest request)
        {
            String fileName = request.GetFileName();

            return evteFen.ProfileManager.ParseApplicationProfileFile(fileName);
        }

        /// <summary>
        /// Executes the createApplicationProfileSnapshot API method.
        /// </summary>
        /// <param name="request">The corresponding request object.</param>
        /// <returns>This method can return a value that will be serialized and is included in the resulting WebSocket response message. To return an empty response, simply return null.</returns>
        [WebSocketServerMethod]
        private Object CreateApplicationProfileSnapshot(WebSocketRequest request)
        {
            DeviceType deviceType = request.GetDeviceType();
            String applicationName = request.GetApplicationName();
            String profileName = request.GetProfileName();

            return evteFen.ProfileManager.CreateApplicationProfileSnapshot(deviceType, applicationName, profileName);
        }

        /// <summary>
        /// Executes the deleteApplicationProfileSnapshot API method.
        /// </summary>
        /// <param name="request">The corresponding request object.</param>
        /// <returns>This method can return a value that will be serialized and is included in the resulting WebSocket response message. To return an empty response, simply return null.</returns>
        [WebSocketServerMethod]
        private Object DeleteApplicationProfileSnapshot(WebSocketRequest request)
        {
            String snapshotId = request.GetSnapshotId();

            return evteFen.ProfileManager.DeleteApplicationProfileSnapshot(snapshotId);
        }

        /// <summary>
        /// Executes the deleteApplicationProfileSnapshots API method.
        /// </summary>
        /// <param name="request">The corresponding request object.</param>
        /// <returns>This method can return a value that will be serialized and is included in the resulting WebSocket response message. To return an empty response, simply return null.</returns>
        [WebSocketServerMethod]
        private Object DeleteApplicationProfileSnapshots(WebSocketRequest request)
        {
            // The whole request data is taken as the id array, not a named parameter.
            String[] snapshotIds = request.GetDataAsStringArray();

            return evteFen.ProfileManager.DeleteApplicationProfileSnapshots(snapshotIds);
        }

        /// <summary>
        /// Executes the restoreApplicationProfileSnapshot API method.
        /// </summary>
        /// <param name="request">The corresponding request object.</param>
        /// <returns>This method can return a value that will be serialized and is included in the resulting WebSocket response message. To return an empty response, simply return null.</returns>
        [WebSocketServerMethod]
        private Object RestoreApplicationProfileSnapshot(WebSocketRequest request)
        {
            String snapshotId = request.GetSnapshotId();

            return evteFen.ProfileManager.RestoreApplicationProfileSnapshot(snapshotId);
        }

        /// <summary>
        /// Executes the deleteAllApplicationProfileSnapshots API method.
        /// </summary>
        /// <param name="request">The corresponding request object.</param>
        /// <returns>This method can return a value that will be serialized and is included in the resulting WebSocket response message. To return an empty response, simply return null.</returns>
        [WebSocketServerMethod]
        private Object DeleteAllApplicationProfileSnapshots(WebSocketRequest request)
        {
            return evteFen.ProfileManager.DeleteAllApplicationProfileSnapshots();
        }

        /// <summary>
        /// Executes the getNativeApplications API method.
        /// </summary>
        /// <param name="request">The corresponding request object.</param>
        /// <returns>This method can return a value that will be serialized and is included in the resulting WebSocket response message. To return an empty response, simply return null.</returns>
        [WebSocketServerMethod]
        private Object GetNativeApplications(WebSocketRequest request)
        {
            DeviceType deviceType = request.GetDeviceType();
            // When the client omits state, only installed applications are listed.
            String state = request.GetParameterString("state", nameof(NativeApplicationState.Installed));

            var applications = new List<NativeApplication>();
            // The state parameter is matched against enum member names as exact, case-sensitive
            // strings. For example "Running" is accepted, but "running" falls through to the
            // default case and fails the request.
            switch (state)
            {
                case nameof(NativeApplicationState.All):
                    applications.AddRange(this.nativeMethods.GetInstalledApplications());
                    applications.AddRange(this.nativeMethods.GetRunningApplications());
                    break;

                case nameof(NativeApplicationState.Installed):
                    applications.AddRange(this.nativeMethods.GetInstalledApplications());
                    break;

                case nameof(NativeApplicationState.Running):
                    applications.AddRange(this.nativeMethods.GetRunningApplications());
                    break;

                default:
                    throw new ZalbevanException($"Cannot get native applications. Invalid native application state '{state}'.", ZalbevanErrorCodes.RequestFailed);
            }

            // Keeps only applications with an icon, then removes duplicates by process or bundle
            // name, keeping the first occurrence. Because installed applications are added before
            // running ones, an application that is both installed and running is reported from its
            // installed entry when state is All. The result is sorted by the model name after
            // mapping, so the order does not depend on the native enumeration order.
            return applications
                .Where(application => application.HasIcon == true)
                .DistinctBy(application => application.GetProcessOrBundleName())
                .Select(application => this.CreateNativeApplicationModel(deviceType, application))
                .OrderBy(application => application.DisplayName);
        }

        /// <summary>
        /// Executes the getNativeApplication API method.
        /// </summary>
        /// <param name="request">The corresponding request object.</param>
        /// <returns>This method can return a value that will be serialized and is included in the resulting WebSocket response message. To return an empty response, simply return null.</returns>
        [WebSocketServerMethod]
        private Object GetNativeApplication(WebSocketRequest request)
        {
            DeviceType deviceType = request.GetDeviceType();
            // The name is required, and a missing value fails before any native lookup is made.
            String processOrBundleName = request.GetRequiredParameterString("processOrBundleName");

            var nativeApplication = this.nativeMethods.GetNativeApplication(processOrBundleName);
            // An unknown name is reported to the client as InvalidArgument, not as a generic
            // request failure.
            if (nativeApplication is null)
            {
                throw new ZalbevanException($"Cannot get native application. No application with process name or bundle name '{processOrBundleName}' found.", ZalbevanErrorCodes.InvalidArgument);
            }

            return this.CreateNativeApplicationModel(deviceType, nativeApplication);
        }

        /// <summary>
        /// Creates a NativeApplicationModel based on a NativeApplication object.
        /// </summary>
        /// <param name="deviceType">The device type.</param>
        /// <param name="nativeApplication">The native application object.</param>
        private NativeApplicationModel CreateNativeApplicationModel(DeviceType deviceType, NativeApplication nativeApplication)
        {
            // The application name is null either when no supported application matches the
            // process or bundle name and executable path, or when a match is reported with a null
            // application. The model is still created in both cases, so unsupported programs also
            // appear in the list.
            var applicationName = this.evteFen.ProfileManager.TryGetApplicationByProcessName(deviceType, nativeApplication.GetProcessOrBundleName(), nativeApplication.ExecutablePath, out var supportedApplication)
                                    ? supportedApplication?.Name
                                    : null;

            return new NativeApplicationModel(nativeApplication, applicationName);
        }

        /// <summary>
        /// Handles updateAvailable event sent from SoftwareUpdateManager.
        /// </summary>
        /// <param name="sender">The sender of the event.</param>
        /// <param name="e">The event arguments.</param>
        private void OnZalbevanUpdateAvailable(object sender, SoftwareUpdateAvailableEventArgs e)
        {
            this.SendEvent("zalbevanUpdateAvailable", e.UpdateInfo);
        }

        /// <summary>
        /// Handles firmwareUpdateAvailable event sent from SoftwareUpdateManager.
        /// </summary>
        /// <param name="sender">The sender of the event.</param>
        /// <param name="e">The event arguments.</param>
        private void OnFirmwareUpdateAvailable(object sender, SoftwareUpdateAvailableEventArgs e)
        {
            // Firmware availability reuses the zalbevanUpdateAvailable event name with the literal
            // payload "Firmware" instead of the event arguments. Clients therefore tell firmware
            // apart from service updates by the payload alone, and renaming either side breaks
            // that distinction.
            this.SendEvent("zalbevanUpdateAvailable", "Firmware");
        }

        /// <summary>
        /// Handles firmwareUpdateProgress event sent from SoftwareUpdateManager.
        /// </summary>
        /// <param name="sender">The sender of the event.</param>
        /// <param name="e">The event arguments.</param>
        private void OnFirmwareUpdateProgress(object sender, SoftwareUpdateProgressEventArgs e)
        {
            this.SendEvent("firmwareUpdateProgress", e);
        }

        /// <summary>
        /// Handles firmwareUpdateCompleted event sent from SoftwareUpdateManager.
        /// </summary>
        /// <param name="sender">The sender of the event.</param>
        /// <param name="e">The event arguments.</param>
        private void OnFirmwareUpdateCompleted(object sender, SoftwareUpdateCompletedEventArgs e)
        {
            this.SendEvent("firmwareUpdateCompleted", e);
        }

        /// <summary>
        /// Executes the getFirmwareUpdateInfo API method.
        /// </summary>
        /// <param name="request">The corresponding request object.</param>
        /// <returns>This method can return a value that will be serialized and is included in the resulting WebSocket response message. To return an empty response, simply return null.</returns>
        [WebSocketServerMethod]
        private object GetFirmwareUpdateInfo(WebSocketRequest request)
        {
            return this.evteFen.SoftwareUpdateManager.GetFirmwareUpdateInfo();
        }

        /// <summary>
        /// Executes the startFirmwareUpdate API method.
        /// </summary>
        /// <param name="request">The corresponding request object.</param>
        /// <returns>This method can return a value that will be serialized and is included in the resulting WebSocket response message. To return an empty response, simply return null.</returns>
        [WebSocketServerMethod]
        private object StartFirmwareUpdate(WebSocketRequest request)
        {
            var deviceMcuId = request.GetDeviceMcuId();
            return this.evteFen.SoftwareUpdateManager.StartFirmwareUpdate(deviceMcuId);
        }

        /// <summary>
        /// Executes the isFirmwareUpdateAvailable API method.
        /// </summary>
        /// <param name="request">The corresponding request object.</param>
        [WebSocketServerMethod]
        private object IsFirmwareUpdateAvailable(WebSocketRequest request)
        {
            var deviceMcuId = request.GetDeviceMcuId();
            // An unknown MCU id gives no device, which ends in a null response rather than an error.
            var zalbevan = this.evteFen.EvteFen2.DeviceManager.GetDeviceByMcuId(deviceMcuId);
            if (zalbevan is null)
            {
                return null;
            }

            // Both the regular and the forced update info are queried for the same device, so the
            // client receives the two independently and can tell an optional update from a
            // required one.
            return new FirmwareUpdateInfoModel
            {
                DeviceId = zalbevan.DeviceId,
                DeviceMcuId = zalbevan.McuIdString,
                FirmwareVersion = zalbevan.FirmwareVersionString,
                AvailableUpdate = this.evteFen.SoftwareUpdateManager.GetFirmwareUpdateInfo(zalbevan, forForcedUpdate: false),
                ForcedUpdate = this.evteFen.SoftwareUpdateManager.GetFirmwareUpdateInfo(zalbevan, forForcedUpdate: true)
            };
        }

        /// <summary>
        /// Executes the loginUser API method.
        /// </summary>
        /// <param name="request">The corresponding request object.</param>
        [WebSocketServerMethod]
        private object LoginUser(WebSocketRequest request)
        {
            // Errors from the cloud call are turned into exceptions here, so a failed login
            // reaches the client as an error response rather than as a normal return value.
            return this.evteFen.CloudManager.Login().RaiseExceptionOnError();
        }

        /// <summary>
        /// Executes the logoutUser API method.
        /// </summary>
        /// <param name="request">The corresponding request object.</param>
        [WebSocketServerMethod]
        private object LogoutUser(WebSocketRequest request)
        {
            // Errors are raised as exceptions here in the same way as for login.
            return this.evteFen.CloudManager.Logout().RaiseExceptionOnError();
        }

        /// <summary>
        /// Executes the getUserInfo API method.
        /// </summary>
        /// <param name="request">The corresponding request object.</param>
        [WebSocketServerMethod]
        private object GetUserInfo(WebSocketRequest request)
        {
            var userInfo = this.evteFen.CloudManager.UserInfo;
            // The cast to object is needed so that both branches of the conditional share a type.
            // A missing user yields an empty response rather than an error.
            return userInfo is not null
                 ? new UserInfoModel(userInfo)
                 : (object)null;
        }

        /// <summary>
        /// Handles userLoginStatusChanged event sent from CloudManager.
        /// </summary>
        /// <param name="sender">The sender of the event.</param>
        /// <param name="e">The event arguments.</param>
        private void OnCloudUserLoginStatusChanged(object sender, CloudUserLoginStatusEventArgs e)
        {
            this.SendEvent("userStateChanged", e.UserInfo);
        }

        /// <summary>
        /// Throws an exception if not logged in to Zalbevan Cloud.
        /// </summary>
        private void RequireLogin()
        {
            // Call this at the start of any API method that needs a cloud session. The error code
            // NeedToLogIn lets the client prompt the user to log in.
            if (!this.evteFen.CloudManager.IsUserLoggedIn)
            {
                throw new ZalbevanException("Please log in to the Zalbevan cloud", ZalbevanErrorCodes.NeedToLogIn);
            }
        }

        private readonly List<CopiedMacro> copiedMacros = new List<CopiedMacro>();
        private readonly List<string> eventNames = new List<string>();

        /// <summary>
        /// Handles sendAppInsightsEvent request from client.
        /// </summary>
        /// <param name="request">The corresponding request object.</param>
        /// <returns>This method can return a value that will be serialized and is included in the resulting WebSocket response message. To return an empty response, simply return null.</returns>
        [WebSocketServerMethod]
        private Object SendAppInsightsEvent(WebSocketRequest request)
        {
            var name = request.GetRequiredParameterString("name");
            var properties = request.GetDataAsStringDictionary();

            // The properties are read but never forwarded. Only their count is traced, and the
            // method always reports success.
            Tracer.Trace($"WebSocket server: Sent {properties.Count} App Insights events of type '{name}'");
            return true;
        }

        #endregion

        /// <summary>
        /// Gets IP port where WebSocket server is listening on.
        /// </summary>
        public Int32 Port { get => this.webSocketServer?.Port ?? 0; }

        #region Internal code

        internal ZalbevanWebSocketServer(INativeApi nativeApi, EvteFen service)
        {
            this.nativeApi = nativeApi;
            this.evteFen = service;
            this.nativeMethods = this.nativeApi.GetNativeMethods();

            // The empty image is read and base64-encoded once at construction, so every later use
            // works on the same in-memory copy.
            this.embeddedResourceBase64 = EmbeddedResources.ReadBinaryFile("transparent.png").ToBase64String();
        }

        internal void Start()
        {
            try
            {
                var callbackSetter = new CallbackSetter();
                callbackSetter.server = this;

                Tracer.Trace("WebSocketServer: Starting up");
                // 9000 is the preferred port. The helper either returns it or a free port, and
                // returns 0 when neither can be obtained.
                callbackSetter.port = 9000;

                callbackSetter.port = ServiceHelpers.GetFixedOrFreeTcpPort(callbackSetter.port);
                // With no port available the server is not created and no event handlers are
                // attached. Port then stays 0.
                if (callbackSetter.port == 0)
                {
                    Tracer.Warning("WebSocket server: Could not allocate port");
                    return;
                }

                Tracer.Trace($"WebSocket server: Try listening on port #{callbackSetter.port}");

                // From here on isRunning holds whether WebSocket logging is enabled, not whether
                // the server is listening. The catch block resets it to false on failure.
                this.isRunning = Tracer.IsWebSocketLoggingEnabled();
                this.logDirectory = System.IO.Path.Combine(Tracer.GetLogFileDirectory(), "webSocket");
                // WebSocket logs from the previous run are removed before the server starts, so
                // the directory only holds logs from this session.
                IoHelpers.DeleteDirectory(this.logDirectory);

                // Binding to the loopback address limits the API to clients on the same machine.
                this.webSocketServer = new WebSocketServer(IPAddress.Loopback, callbackSetter.port);
                this.webSocketServer.Log.EnableTraces();
                // All API traffic goes through the single path /api/v1. The callback setter
                // configures each new ApiBehavior session so that it can reach this server.
                this.webSocketServer.AddWebSocketService<ApiBehavior>("/api/v1", callbackSetter.ConfigureCallbacks);

                // The port file is written only after Start succeeds, so a client reading the file
                // finds a listening server. Port is read from the running server, not from the
                // requested value.
                this.webSocketServer.Start();

                var portFilename = GetPortFileName();
                var portText = this.Port.ToString();
                IoHelpers.WriteTextFile(portFilename, portText);

                // A leftover copy-paste temp file from an earlier run is deleted before any client
                // can connect.
                CopyPasteTempFile.Delete();

                // Event subscriptions are made only after the server is listening and the port
                // file exists, so forwarded events always have a server to go to. If an earlier
                // step throws, none of these handlers are attached, and Start has no code that
                // detaches them, so calling it twice would attach every handler twice.
                this.evteFen.ProfileManager.ApplicationListChanged += this.OnApplicationListChanged;
                this.evteFen.ProfileManager.ApplicationChanged += this.OnApplicationChanged;
                this.evteFen.ProfileManager.ApplicationDefaultProfileChanged += this.OnApplicationDefaultProfileChanged;

                this.evteFen.ProfileManager.ApplicationProfileChanged += this.OnApplicationProfileChanged;
                this.evteFen.CloudManager.UserLoginStatusChanged += this.OnCloudUserLoginStatusChanged;
                this.evteFen.SoftwareUpdateManager.ZalbevanUpdateAvailable += this.OnZalbevanUpdateAvailable;

                this.evteFen.SoftwareUpdateManager.FirmwareUpdateAvailable += this.OnFirmwareUpdateAvailable;
                this.evteFen.SoftwareUpdateManager.FirmwareUpdateProgress += this.OnFirmwareUpdateProgress;
                this.evteFen.SoftwareUpdateManager.FirmwareUpdateCompleted += this.OnFirmwareUpdateCompleted;

                this.evteFen.PluginManager.PluginActionsChanged += this.OnPluginActionsChanged;
                this.evteFen.PluginManager.PluginStatusChanged += this.OnPluginStatusChanged;
                this.evteFen.PluginManager.PluginPreferenceChanged += this.OnPluginPreferenceChanged;

                this.evteFen.PluginManager.PluginAdjustmentValueChanged += this.OnPluginAdjustmentValueChanged;
                this.evteFen.PluginManager.PluginActionStateChanged += this.OnPluginActionStateChanged;
                this.evteFen.PluginManager.PluginLoaded += this.OnPluginLoaded;

                this.evteFen.PluginManager.PluginUnloaded += this.OnPluginUnloaded;
                this.evteFen.PluginManager.PluginInstaller.ParsePluginPackageFileRequest += this.OnParsePluginPackageFileRequest;
                this.evteFen.PluginManager.PluginInstaller.InstallPluginFromMarketplaceRequest += this.OnInstallPluginFromMarketplaceRequest;

                this.evteFen.PluginManager.PluginInstaller.InstallationStarted += this.OnPluginInstallationStarted;
                this.evteFen.PluginManager.PluginInstaller.InstallationFinished += this.OnPluginInstallationFinished;
                this.evteFen.PluginManager.PluginInstaller.ApplicationsToClose.AplicationListChanged += this.OnPluginApplicationsToCloseListChanged;

                this.evteFen.LocalizationManager.LanguageChanged += this.OnCurrentLanguageChanged;
                this.evteFen.StateManager.DeviceStateChanged += this.OnDeviceStateChanged;
                this.evteFen.StateManager.DeviceSyncRequest += this.OnDeviceSyncRequest;

                this.evteFen.StateManager.DeviceStateAdded += this.OnDeviceStateAdded;
                this.evteFen.StateManager.DeviceStateRemoved += this.OnDeviceStateRemoved;
                this.evteFen.StateManager.FollowActiveApplicationModeChanged += this.OnFollowActiveApplicationModeChanged;

                this.evteFen.MessageCenter.ItemAdded += this.OnMessageCenterItemAdded;
                this.evteFen.LibraryPackageManager.LibraryPackageListChanged += this.OnLibraryPackageListChanged;
                this.evteFen.LibraryPackageManager.LibraryPackageContentChanged += this.OnLibraryPackageContentChanged;

                this.evteFen.LibraryPackageManager.InstallLibraryPackageFromMarketplaceRequest += this.OnInstallLibraryPackageFromMarketplaceRequest;
                this.evteFen.LibraryPackageManager.InstallProfileFromFileRequest += this.OnInstallProfileFromFileRequest;
                this.evteFen.LibraryPackageManager.InstallLibraryPackageFromFileRequest += this.OnInstallLibraryPackageFromFileRequest;

                this.evteFen.LibraryPackageManager.BlobDownloader.DownloadStarted += this.OnDownloadStarted;
                this.evteFen.LibraryPackageManager.BlobDownloader.ProgressChanged += this.OnDownloadProgress;
                this.evteFen.LibraryPackageManager.BlobDownloader.DownloadFinished += this.OnDownloadFinished;

                this.evteFen.LibraryPackageManager.InstallationStarted += this.OnLibraryPackageInstallationStarted;
                this.evteFen.LibraryPackageManager.InstallationFinished += this.OnLibraryPackageInstallationFinished;
                this.evteFen.LibraryPackageManager.LibraryPackageUpdatesAvailable += this.OnLibraryPackageUpdatesAvailable;

                this.evteFen.UrlProtocolHandler.Finished += this.OnUrlProtocolHandlerFinished;
                this.evteFen.ConfigurationWindow.SendEvent += this.OnConfigurationWindowSendEvent;
                this.evteFen.ConfigurationWindow.Stopped += this.OnConfigurationWindowStopped;

                this.evteFen.MacAccessibility.PermissionRequired += this.OnMacAccessibilityPermissionRequired;
                this.evteFen.PluginManager.ActionEditorListboxItemsChanged += this.OnActionEditorListboxItemsChanged;
                this.evteFen.PluginManager.ActionEditorControlsInvalidated += this.OnActionEditorControlsInvalidated;

                this.evteFen.PluginManager.ActionEditorControlValueChanged += this.OnActionEditorControlValueChanged;
                this.evteFen.PluginManager.ActionEditorControlPropertyValueChanged += this.OnActionEditorControlPropertyValueChanged;
                Tracer.LoggingEnabledChanged += this.OnLoggingEnabledChanged;

                Tracer.Trace($"WebSocket server: Started on port #{this.Port}");

                // The telemetry connection context is updated only when startup reached this
                // point. It is skipped on early return and on exception.
                ServiceTelemetrySender.UpdateConnectionContext(0, this.Port, true);
            }
            catch (Exception ex)
            {
                // Any startup failure is logged and swallowed, so the service keeps running
                // without the WebSocket API. Port reports 0 only if the server was never created.
                Tracer.Error("WebSocket server: Cannot start server", ex);
                this.isRunning = false;
            }
        }

        #endregion
    }
}
