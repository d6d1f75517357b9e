/*
 * Handles a WebSocket request that writes LED colors to a device in Zalbevan Wizard mode, and
 * forwards the device's button, encoder and touch events to clients as named events. It also holds
 * helpers for application profiles: a list item model for applications, JSON settings without type
 * names, copying and pasting profile actions and groups, adding plugin dynamic pages, and choosing
 * which action model to build. Most helpers work through the shared `evteFen` service field or
 * through `SendEvent`. A plain service state model with get/set pass-through properties closes the
 * file. Request handlers check Wizard mode before they touch the device.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;


using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using WebSocketSharp;
using WebSocketSharp.Net.WebSockets;
using WebSocketSharp.Server;

namespace EvteFen
{
    using EvteFen.Devices;
    using EvteFen.Devices.Zalbevan2Devices;


    using DeviceModeExtensions = EvteFen.DeviceModeExtensions;
    using EvteFen = global::Zalbevan.EvteFen;

    public partial class ZalbevanWebSocketServer
    {
        #region Serivce methods for configuring Zalbevan Wizard hardware

        /// <summary>
        /// Returns false without throwing when Wizard mode is not possible at all. When it is
        /// possible but this device is not in Wizard mode, it throws instead. Otherwise it
        /// validates each requested LED, queues it on one RGB sender, and returns true after a
        /// single batched send.
        /// </summary>
        [WebSocketServerMethod]
        private object SetDeviceLeds(WebSocketRequest request)
        {
            if (!IsWizardModePossible())
            {
                return false;
            }

            // This must run before the device is looked up and written to. It throws a
            // RequestException rather than returning false, so the client gets the
            // DeviceIsNotWizardMode code.
            this.EnsureWizardMode(request);

            // Get the device object
            var device = this.GetDevice(request);

            // Parse requested LEDs from request data
            var firmwareLeds = request.GetDataAsArray<ControlColorInfo>();
            // An empty array counts as an error, so a request that would change nothing is
            // rejected with NoLedDataUpdated.
            if (firmwareLeds.Length == 0)
            {
                throw new RequestException("No LED values to set", ZalbevanErrorCodes.NoLedDataUpdated);
            }

            var sender = device.CreateRgbSender();
            
            foreach (var firmwareLed in firmwareLeds)
            {
                // The cast only reinterprets the integer, so it cannot fail here. The range check
                // below still decides whether the value is accepted.
                var controlId = (Zalbevan2DeviceControlCode)firmwareLed.ControlId;
                // Control IDs are accepted from 0 to 70 inclusive. For example, 70 passes and 71
                // throws.
                if (firmwareLed.ControlId is < 0 or > 70)
                {
                    throw new RequestException(
                        $"Zalbevan Wizard does not support set LED on control ID {firmwareLed.ControlId}.",
                        ZalbevanErrorCodes.NoLedDataUpdated);
                }
                // Color is an index into the LED color lookup table, and valid indexes run from 0
                // to 105 inclusive.
                if (firmwareLed.Color is < 0 or > 105)
                {
                    throw new RequestException(
                        $"LED Color Lookup Table has no color with index {firmwareLed.Color}.",
                        ZalbevanErrorCodes.NoLedDataUpdated);
                }

                // Entries are only queued here. A bad entry later in the array throws before
                // SendAll, so the sender is never flushed for that request.
                sender.AddOne(controlId, firmwareLed.Color);
            }
            // All queued LEDs go out in one call after the loop, not one send per LED.
            sender.SendAll(true);

            return true;
        }

        #endregion

        #region Event handler for Zalbevan Wizard re-directed events

        /// <summary>
        /// Only the button handler filters repeats. The encoder and touch handlers below forward
        /// every event they receive.
        /// </summary>
        private void OnWizardDeviceButtonEvent(object _, DeviceButtonEventArgs e)
        {
            // Ignore repeat press events
            if (e.IsRepeatPress())
            {
                return;
            }

            // The raw event args are wrapped in a model before SendEvent, so clients receive the
            // model's shape, not the device's args type.
            this.SendEvent(EventNameWizardDeviceButton, new WizardDeviceButtonEventModel(e));
        }

        private void OnWizardDeviceEncoderEvent(object _, DeviceEncoderEventArgs e)
        {
            this.SendEvent(EventNameWizardDeviceEncoder, new WizardDeviceEncoderEventModel(e));
        }

        private void OnWizardDeviceTouchEvent(object _, DeviceTouchEventArgs e)
        {
            this.SendEvent(EventNameWizardDeviceTouch, new WizardDeviceTouchEventModel(e));
        }

        /// <summary>
        /// Reads the device state resolved from the request and throws when its mode is not a
        /// Wizard mode. Callers use it as a guard and ignore any return value.
        /// </summary>
        private void EnsureWizardMode(WebSocketRequest request)
        {
            var deviceState = this.GetDeviceState(request);
            if (deviceState.DeviceMode.IsWizardMode() == false)
            {
                throw new RequestException(
                    $@"Device {deviceState.DeviceInfo.DeviceId} does not support Zalbevan Wizard mode. 
 This may either be because your device does not support Zalbevan Wizard mode or the device is currently being used by another application.
 Please close LogiPluginService application and try again.",
                    ZalbevanErrorCodes.DeviceIsNotWizardMode);
            }
        }

        #endregion

        #region Service methods for application profiles

        /// <summary>
        /// Describes one supported application for a client-facing list. The constructor flattens
        /// data from the application and from the plugin manager into plain values that can be
        /// serialized.
        /// </summary>
        private class ApplicationListItem
        {
            public string Name { get; set; }
            public string DisplayName { get; set; }
            public string DefaultProfileName { get; set; }
            public bool IsEnabled { get; set; }
            public string ApplicationIcon { get; set; }
            public SupportedApplicationInstallationStatus InstallationStatus { get; set; }
            public bool HasNativePlugin { get; set; }
            public string NativePluginName { get; set; }
            public bool HasDefaultProfile { get; set; }

            public ApplicationListItem()
            {
                // The parameterless constructor starts an item as enabled, so an item built
                // without a source application defaults to enabled.
                this.IsEnabled = true;
            }

            public ApplicationListItem(SupportedApplication supportedApplication, EvteFen service)
            {
                this.IsEnabled = true;
                this.Name = supportedApplication.Name;
                this.DisplayName = supportedApplication.DisplayName;
                this.DefaultProfileName = supportedApplication.DefaultProfileName;
                this.IsEnabled = supportedApplication.IsEnabled;
                // The icon is sent as a Base64 string. It is null when the application has no
                // icon.
                this.ApplicationIcon = supportedApplication.TryGetIcon(out var icon) ? icon.ToBase64String() : null;
                this.InstallationStatus = supportedApplication.GetInstallationStatus(service);
                this.HasNativePlugin = supportedApplication.HasNativePlugin;
                // The plugin name is cleared to null when there is no native plugin, so clients
                // can rely on the flag and the name agreeing.
                this.NativePluginName = this.HasNativePlugin ? supportedApplication.NativePluginName : null;

                // The && chain short-circuits. The plugin lookup runs only when a native plugin is
                // declared, and the path checks run only when the lookup succeeds. The item has a
                // default profile if either the package's default profile file or an embedded
                // default profile file resolves to a non-empty path.
                this.HasDefaultProfile =
                    this.HasNativePlugin &&
                    service.PluginManager.TryGetPlugin(supportedApplication.NativePluginName, out var nativePlugin) &&
                    (!string.IsNullOrEmpty(nativePlugin.PluginPackage.FindDefaultProfileFilePath(supportedApplication.DeviceType)) ||
                     !string.IsNullOrEmpty(ApplicationProfile.FindEmbeddedProfileFilePath(nativePlugin, supportedApplication.DeviceType, CommonStrings.DefaultProfileFileName)));
            }
        }

        /// <summary>
        /// Request body that names an application and whether to enable or disable it.
        /// </summary>
        private class ApplicationEnableRequest
        {
            public string ApplicationName { get; set; }
            public bool Enable { get; set; }
        }

        /// <summary>
        /// JSON settings that reuse the Zalbevan serializer settings but turn off type-name
        /// handling, so no type metadata is written or honored.
        /// </summary>
        private class SerializerSettingsHolder : ZalbevanJsonSerializerSettings
        {
            /// <summary>
            /// Lazy&lt;T&gt; with no arguments builds the instance through the public parameterless
            /// constructor on first access, using the default thread-safe mode. Every caller of
            /// This then shares that one settings object.
            /// </summary>
            private static readonly Lazy<SerializerSettingsHolder> lazyInstance = new Lazy<SerializerSettingsHolder>();

            public static SerializerSettingsHolder This => lazyInstance.Value;

            public SerializerSettingsHolder() : base()
            {
                this.TypeNameHandling = TypeNameHandling.None;
            }
        }

        /// <summary>
        /// Non-customizable layout modes are removed first, and dynamic pages are added afterwards.
        /// In this order the pages are added only to the modes that remain.
        /// </summary>
        private void PrepareApplicationProfile(SupportedApplication supportedApplication, ApplicationProfile profile)
        {
            this.RemoveNonCustmizableLayoutModes(profile);
            this.IncludeDynamicPages(profile);
        }

        private void AddLayoutModeActions(SupportedApplication supportedApplication, ApplicationProfile profile, ProfileLayoutMode layoutMode)
        {
            this.IncludeLayoutModeActions(supportedApplication, profile, layoutMode);
        }

        private void AddProfileImages(SupportedApplication supportedApplication, ApplicationProfile profile)
        {
            this.IncludeProfileImages(supportedApplication, profile);
        }

        /// <summary>
        /// Forwards the fields of the request context to the profile manager with no extra flags.
        /// `loadable` is passed through unchanged.
        /// </summary>
        private string CreateProfile(bool loadable, ref DeviceRequestContext data)
        {
            return this.evteFen.ProfileManager.CreateApplicationProfile(data.deviceType, data.serialNumber, data.profileName, data.applicationName, ApplicationProfileFlags.None, loadable);
        }

        private string HandleMessage(string request)
        {
            return this.ProcessMessage(request);
        }

        /// <summary>
        /// This and the next two writers differ only in which slot of ProfileActionData they fill:
        /// macro, ProfileAction1 or ProfileAction2. Each one deep-copies the source first, so the
        /// written action does not share objects with the source profile. It then fills in name and
        /// group details and emits the action through the session's writer.
        /// </summary>
        private void WriteProfileMacroAction(ApplicationProfileMacro profileMacro, ref CopyProfileActionsContext stateData, ref CopySessionHolder profileStateData, ref ActionCopyState copyStateData)
        {
            var actionModel = new ProfileActionData();

            actionModel.ProfileMacro = profileMacro.CreateDeepCopy(true);
            // The macro's action name, not a display name, goes in with the copied group name, so
            // the copy keeps its link to the original group.
            this.PopulateProfileActionCopy(actionModel, stateData.profile, profileMacro.GetActionName(), copyStateData.copiedGroupName);
            profileStateData.writer.WriteProfileAction(actionModel);
        }

        private void WriteProfileActionEntry(ApplicationAction profileAction, ref CopyProfileActionsContext stateData, ref CopySessionHolder profileStateData, ref ActionCopyState copyStateData)
        {
            var actionModel = new ProfileActionData();

            actionModel.ProfileAction1 = profileAction.CreateDeepCopy(true);
            this.PopulateProfileActionCopy(actionModel, stateData.profile, profileAction.Name, copyStateData.copiedGroupName);
            profileStateData.writer.WriteProfileAction(actionModel);
        }

        private void WriteApplicationProfileAction(ApplicationProfileAction profileAction, ref CopyProfileActionsContext stateData, ref CopySessionHolder profileStateData, ref ActionCopyState copyStateData)
        {
            var actionModel = new ProfileActionData();

            actionModel.ProfileAction2 = profileAction.CreateDeepCopy(true);
            this.PopulateProfileActionCopy(actionModel, stateData.profile, profileAction.Name, copyStateData.copiedGroupName);
            profileStateData.writer.WriteProfileAction(actionModel);
        }

        private static string ExtractSubgroupName(string groupName, ref ActionLookupContext stateData)
        {
            // With no copied group name in the context the result is always an empty string.
            if (!string.IsNullOrEmpty(stateData.copiedGroupName))
            {
                // For example, with copied group "A", a group "A" + separator + "B" + separator +
                // "C" yields "B" + separator + "C". A group "X" + separator + "Y" yields just "Y".
                var copiedGroupPrefix = stateData.copiedGroupName + CommonStrings.SubgroupSeparator;
                var nameTokens = groupName.Split(CommonStrings.SubgroupSeparator, StringSplitOptions.None);
                // A group name equal to the copied group name itself is not stripped; one starting
                // with that name plus separator yields everything after that prefix, keeping any
                // further separators.
                if (groupName.StartsWithExactly(copiedGroupPrefix) && !groupName.EqualsExactly(stateData.copiedGroupName))
                {
                    return groupName.Substring(copiedGroupPrefix.Length);
                }

                // Otherwise only the last separator-delimited token is returned; a group name with
                // no separator comes back whole.
                return nameTokens[nameTokens.Length - 1];
            }

            return "";
        }

        /// <summary>
        /// Copies the color, the image and every named metadata entry from the source action onto
        /// the new state name. Each item is added only if the profile lookup succeeds, so missing
        /// items are skipped rather than stored as defaults.
        /// </summary>
        private static void CopyActionMetadata(string actionName, string stateName, ref ActionLookupContext stateData)
        {
            if (stateData.profile.TryGetActionColor(actionName, null, out uint color))
            {
                stateData.actionData.AddColor(stateName, color);
            }

            if (stateData.profile.TryGetActionImage(actionName, null, out BitmapImage image))
            {
                stateData.actionData.AddImage(stateName, image);
            }

            // Each metadata key is looked up again before it is added, so a key that is listed but
            // cannot be read is dropped silently.
            foreach (var metadataKey in stateData.profile.EnumerateActionMetadataNames(actionName))
            {
                if (stateData.profile.TryGetActionMetadata(actionName, metadataKey, out var metadataValue))
                {
                    stateData.actionData.AddMetadata(stateName, metadataKey, metadataValue);
                }
            }
        }

        private static string CombineActionGroup(string name, ref PasteState pasteState, ref CallSiteHolder callSiteHolder, ref DefaultGroupHolder defaultGroupHolder)
        {
            // When the transfer's group name does not end with this name, the action goes under
            // the pasted group instead of the target group.
            if (callSiteHolder.transfer.GroupName.EndsWithExactly(name) == false)
            {
                return ApplicationProfileActionGroup.Combine(defaultGroupHolder.pastedGroupName, name);
            }

            // The transfer's group name ends with this name, so it is placed under the paste
            // target group.
            return ApplicationProfileActionGroup.Combine(pasteState.targetGroupName, name);
        }

        /// <summary>
        /// Pastes the plugin for each action name in list order. An empty list does nothing.
        /// </summary>
        private void PasteProfileActionPlugins(List<string> actionNames, ref MacroPasteState stateData)
        {
            foreach (var actionName in actionNames)
            {
                this.PasteProfileActionPlugin(stateData.profile, new ActionString(actionName));
            }
        }

        /// <summary>
        /// Fills in a 60-pixel image for one encoder action at a time. Images already in the
        /// profile are never overwritten.
        /// </summary>
        private static void CopyActionImage(DeviceControlActionType controlActionType, ref ProfileHolder stateData, ref ModeActionsHolder profileStateData, ref EncoderHolder pluginStateData)
        {
            var actionName = pluginStateData.encoder.GetAction(controlActionType);
            // Returns early when the encoder has no action for this control type or an image
            // already exists. Calling it twice for the same action does no further work.
            if (string.IsNullOrEmpty(actionName) || (stateData.profile.ActionImages60.ContainsKey(actionName)))
            {
                return;
            }

            var backgroundImage = profileStateData.modeActions.GetActionImage(actionName, PluginImageSize.Width60, ActionImageBuilderFlags.None);
            // The builder can return an empty string. In that case nothing is stored, so an empty
            // entry never blocks a later attempt.
            if (!string.IsNullOrEmpty(backgroundImage))
            {
                stateData.profile.ActionImages60[actionName] = backgroundImage;
            }
        }

        private void AddPluginPages(string pluginName, string modeName, ref DynamicPagesHolder stateData)
        {
            // The property pattern `{ }` matches only a non-null plugin, so an unknown plugin name
            // adds no pages and raises no error.
            if (this.evteFen.PluginManager.GetPlugin(pluginName) is { } loadedPlugin)
            {
                // With no mode given the plugin's first mode is used (none for a plugin without
                // modes, such as the default plugin).
                modeName = modeName ?? loadedPlugin.Modes.FirstOrDefault()?.Name;

                // Only pages visible for the chosen mode are added. They are appended to the
                // existing lists, so calling this again for the same plugin adds them again.
                stateData.mode.DynamicButtonPages.AddRange(loadedPlugin.DynamicButtonPages.GetVisiblePages(modeName));
                stateData.mode.DynamicEncoderPages.AddRange(loadedPlugin.DynamicEncoderPages.GetVisiblePages(modeName));
            }
        }

        /// <summary>
        /// Builds the client model for an action through the shared model factory, using this
        /// server's service.
        /// </summary>
        private ProfileActionModel CreateActionModel(ApplicationAction profileAction)
        {
            return ModelFactory.CreateProfileActionModel(this.evteFen, profileAction);
        }

        private void SendActionEvent(ref EventPayloadHolder stateData)
        {
            // Sends the prepared payload as a profile-restored event to connected clients.
            this.SendEvent(EventNameProfileRestoredEvents, stateData.payload);
        }

        // Create the correct instance of action model
        private static Action2 CreatePluginActionModel(PluginAction pluginAction, PluginActionParameter pluginActionParameter, ref PluginHolder stateData)
        {
            Action2 actionModel;

            //  1. If it is a multi-state action
            if (pluginAction.IsMultiStateAction())
            {
                actionModel = new MultiStateActionModel(stateData.plugin.Name, pluginAction, pluginActionParameter);
            }
            else
            // 2. If it is a command
            if (pluginAction.IsCommand)
            {
                actionModel = new CommandActionModel(stateData.plugin.Name, pluginAction, pluginActionParameter);
            }
            else
            {
                actionModel = new ResetActionDescriptor(stateData.plugin.Name, pluginAction, pluginActionParameter);
            }

            return actionModel;
        }

        #endregion
    }

    // Non Backup & Restore
    partial class ZalbevanWebSocketServer
    {
        #region Service state model
        public partial class ServiceStateModel
        {
            /// <summary>
            /// Backing fields for the serialized service state. Each property below reads and
            /// writes its field directly, with no validation or change notification.
            /// </summary>
            private int webSocketPort;
            private string serviceName;
            private string softwareVersionString;
            private int softwareType;
            private string softwareCopyright;
            private string lastSeenDevice;
            private string defaultApplicationName;
            private bool isBluetoothEnabled;
            private UserInfoModel userInfo;
            private OverlaySettingsModel overlaySettings;
            private ApplicationBackupSettingsModel applicationBackupSettings;
            private SoftwareUpdateInfo softwareUpdateInfo;
            private string currentLanguage;
            private string[] supportedLanguages;
            private bool telemetryEnabled;
            private bool personalDataConsent;
            private bool serviceAutoStartupEnabled;
            private bool isProduction;
            private string baseMarketplaceUrl;
            private bool includePrereleases;
            private bool alwaysShowEncoderPage;
            private string iconsDirectoryPath;
            private string releaseChannel;
            private bool isDeveloperMode;
            private bool accessibilityPermissionGranted;

            public int WebSocketPort { get => this.webSocketPort; set => this.webSocketPort = value; }
            public string SoftwareVersion { get => this.serviceName; set => this.serviceName = value; }
            public string SoftwareVersionString { get => this.softwareVersionString; set => this.softwareVersionString = value; }
            public int SoftwareType { get => this.softwareType; set => this.softwareType = value; }
            public string SoftwareCopyright { get => this.softwareCopyright; set => this.softwareCopyright = value; }
            public List<ZalbevanDeviceInfoModel> ConnectedDevices { get => this.connectedDeviceList; set => this.connectedDeviceList = value; }
            public string LastSeenDevice { get => this.lastSeenDevice; set => this.lastSeenDevice = value; }
            public Dictionary<DeviceType, string> LastSeenApplications { get => this.lastSeenApplicationMap; set => this.lastSeenApplicationMap = value; }
            public Dictionary<DeviceType, object> LastSeenApplicationProfiles { get => this.lastSeenApplicationProfiles; set => this.lastSeenApplicationProfiles = value; }
            public Dictionary<DeviceType, bool> FollowActiveApplications { get => this.followActiveApplications; set => this.followActiveApplications = value; }
            public Dictionary<DeviceType, string> CurrentApplications { get => this.currentApplicationMap; set => this.currentApplicationMap = value; }
            public List<DeviceStateModel> DeviceStates { get => this.deviceStateList; set => this.deviceStateList = value; }
            public string DefaultApplicationName { get => this.defaultApplicationName; set => this.defaultApplicationName = value; }
            public Dictionary<DeviceType, string> DefaultApplicationProfileNames { get => this.defaultApplicationProfileNames; set => this.defaultApplicationProfileNames = value; }
            public Dictionary<DeviceType, string> LockedApplications { get => this.lockedApplicationMap; set => this.lockedApplicationMap = value; }
            public bool IsBluetoothEnabled { get => this.isBluetoothEnabled; set => this.isBluetoothEnabled = value; }
            public List<string> PairedBluetoothDevices { get => this.bluetoothDeviceList; set => this.bluetoothDeviceList = value; }
            public UserInfoModel UserInfo { get => this.userInfo; set => this.userInfo = value; }
            public OverlaySettingsModel OverlaySettings { get => this.overlaySettings; set => this.overlaySettings = value; }
            public ApplicationBackupSettingsModel ApplicationBackupSettings { get => this.applicationBackupSettings; set => this.applicationBackupSettings = value; }
            public SoftwareUpdateInfo SoftwareUpdateInfo { get => this.softwareUpdateInfo; set => this.softwareUpdateInfo = value; }
            public string CurrentLanguage { get => this.currentLanguage; set => this.currentLanguage = value; }
            public string[] SupportedLanguages { get => this.supportedLanguages; set => this.supportedLanguages = value; }
            public bool TelemetryEnabled { get => this.telemetryEnabled; set => this.telemetryEnabled = value; }
            public bool PersonalDataConsent { get => this.personalDataConsent; set => this.personalDataConsent = value; }
            public List<ZalbevanMessageCenterItem> MessageCenterItems { get => this.messageCenterItems; set => this.messageCenterItems = value; }
            public bool ServiceAutoStartupEnabled { get => this.serviceAutoStartupEnabled; set => this.serviceAutoStartupEnabled = value; }
            public bool IsProduction { get => this.isProduction; set => this.isProduction = value; }
            public string BaseMarketplaceUrl { get => this.baseMarketplaceUrl; set => this.baseMarketplaceUrl = value; }
            public bool IncludePrereleases { get => this.includePrereleases; set => this.includePrereleases = value; }
        }
        #endregion
    }
}
