/*
 * Handles wizard-mode requests for a device (drawing a display image and setting LED colours),
 * forwards that device's raw button, encoder and touch input to the config client, and returns
 * devices to application mode when the wizard ends. Each wizard request first checks that wizard
 * mode is possible at all and then that the target device is in it, before touching the device.
 * The rest is helpers for preparing profile layouts, copying profile actions with their colour,
 * image and metadata, resolving group names and action images, and building plugin action models,
 * plus plain data models sent to the client.
 */
namespace EvteFen {
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;
    using System.Text;
    
    using EvteFen.Devices;
    using EvteFen.Devices.Zalbevan2Devices;
    using EvteFen = global::Zalbevan.EvteFen;

    public partial class ZalbevanConfigMessageHandler : EvteFenMessageHandler {

        #region Methods

        /// <summary>
        /// Copies pendingNames to an array and clears it while holding its lock, then unsubscribes
        /// and resets each device outside the lock, so device calls never run under it. A device ID
        /// with no state is still unsubscribed; only the mode switch and redraw are skipped.
        /// </summary>
        private void RemoveWizardDevices() {
            String[] wizardDevices;
            lock (this.pendingNames) {
                wizardDevices = this.pendingNames.ToArray();
                this.pendingNames.Clear();
            }
            foreach (var deviceId in wizardDevices) {
                this.UnsubscribeWizardDevice(deviceId);
                DeviceState ds = null;
                if ((ds = this.EvteFen.StateManager.GetDeviceState(deviceId)) != null) {
                    // Switching back to Application mode ends wizard mode for this device, so
                    // EnsureWizardMode will reject later wizard requests for it.
                    ds.SetDeviceMode(DeviceMode.Application);
                }
                // The redraw repaints the device for application mode. It runs only when a state
                // was found.
                ds?.RedrawDevice();
            }
        }

        #endregion
        #region Wizard Methods

        /// <summary>
        /// Gives back false, without throwing, when wizard mode is not possible at all. It throws
        /// NotInWizardMode when wizard mode is possible but this device is not in it. On success it
        /// returns whatever DrawDisplay returns.
        /// </summary>
        private Object SetDeviceDisplayImage(ZalbevanMessageRequest request) {
            if (!this.IsWizardModePossible()) {
                return false;
            }
            this.EnsureWizardMode(request);

            var device = this.GetDevice(request);
            var displayType = request.GetRequiredParameterString("display");
            // The display name is parsed ignoring case. A name that matches no member is rejected
            // with InvalidParameter before the image is read.
            if (!Enum.TryParse<Zalbevan2DeviceDisplayType>(displayType, true, out var type)) {
                throw new ZalbevanException($"Unknown display type '{displayType}'", ZalbevanErrorCodes.InvalidParameter);
            }
            // The using declaration disposes the image when the method returns, after DrawDisplay
            // has used it.
            using var image = request.GetImage("image");
            return device.DrawDisplay(type, image, false);
        }

        /// <summary>
        /// Each entry is checked as it is queued. A bad entry throws partway through the loop,
        /// after earlier entries were added to the sender but before SendAll, so none of the
        /// colours are sent.
        /// </summary>
        private Object SetDeviceLeds(ZalbevanMessageRequest request) {
            if (!this.IsWizardModePossible()) {
                return false;
            }
            this.EnsureWizardMode(request);

            var device = this.GetDevice(request);

            var leds = request.GetDataAsArray<ControlColorInfo>();
            // An empty data array is an error rather than a no-op that reports success.
            if (leds.Length == 0) {
                throw new ZalbevanException($"Expecting at least one LED color in 'data'", ZalbevanErrorCodes.InvalidParameter);
            }
            var rgbSender = device.CreateRgbSender();
            foreach (var l in leds) {
                // Casting to the enum does not check the value, so the explicit numeric check
                // below is what limits IDs to 0..69 inclusive. For example, 70 is rejected.
                var controlId = (Zalbevan2DeviceControlCode)l.ControlId;
                if ((Int32)controlId < 0 || (Int32)controlId > 69) {
                    throw new ZalbevanException($"Unknown LED control ID {l.ControlId}", ZalbevanErrorCodes.InvalidParameter);
                }
                // Colours must fit in 24 bits. 0xFFFFFF passes, and 0x1000000 (16777216) is
                // rejected.
                if (l.Color > 0xFFFFFF) {
                    throw new ZalbevanException($"Color {l.Color} is out of range [0x000000..0xFFFFFF]", ZalbevanErrorCodes.InvalidParameter);
                }
                rgbSender.AddOne(controlId, l.Color);
            }
            // One SendAll after the loop pushes the whole batch together, instead of one send per
            // LED.
            rgbSender.SendAll(true);
            return true;
        }

        /// <summary>
        /// Repeat presses are dropped, so the client sees only the non-repeat button events.
        /// Encoder and touch events below are forwarded without filtering.
        /// </summary>
        private void OnWizardDeviceButtonEvent(Object sender, DeviceButtonEventArgs e) {
            if (!e.IsRepeatPress()) {
                this.SendEvent(ConfigMessageEvents.WizardDeviceButtonEvent, new WizardDeviceButtonEventModel(e));
            }
        }

        private void OnWizardDeviceEncoderEvent(Object sender, DeviceEncoderEventArgs e) {
            this.SendEvent(ConfigMessageEvents.WizardDeviceEncoderEvent, new WizardDeviceEncoderEventModel(e));
        }

        private void OnWizardDeviceTouchEvent(Object sender, DeviceTouchEventArgs e) {
            this.SendEvent(ConfigMessageEvents.WizardDeviceTouchEvent, new WizardDeviceTouchEventModel(e));
        }

        /// <summary>
        /// Looks up the state of the device named in the request. It throws with NotInWizardMode
        /// unless that state's mode reports wizard mode.
        /// </summary>
        private void EnsureWizardMode(ZalbevanMessageRequest request) {
            var ds = this.GetDeviceState(request);
            if (!ds.DeviceMode.IsWizardMode()) {
                throw new ZalbevanException($"Device '{ds.DeviceInfo.DeviceId}' is not in wizard mode", ZalbevanErrorCodes.NotInWizardMode);
            }
        }

        #endregion
        #region Application Profile Layout Utilities

        /// <summary>
        /// Removes the non-customizable layout modes first and then includes dynamic pages, in that
        /// order.
        /// </summary>
        private void PrepareProfileLayouts(SupportedApplication supportedApplication, ApplicationProfile applicationProfile) {
            this.RemoveNonCustmizableLayoutModes(applicationProfile);
            this.IncludeDynamicPages(applicationProfile);
        }

        private void AddLayoutModeActions(SupportedApplication supportedApplication, ApplicationProfile applicationProfile, ProfileLayoutMode layoutMode) {
            this.IncludeLayoutModeActions(supportedApplication, applicationProfile, layoutMode);
        }

        private void AddProfileImages(SupportedApplication supportedApplication, ApplicationProfile applicationProfile) {
            this.IncludeProfileImages(supportedApplication, applicationProfile);
        }

        /// <summary>
        /// Passes the request's device type and its three text values to the profile manager with
        /// no flags. The string the profile manager returns is handed back unchanged.
        /// </summary>
        private String CreateApplicationProfileFromRequest(Boolean asDefaultApplicationProfile, ref ApplicationProfileRequest request) {

            return this.EvteFen.ProfileManager.CreateApplicationProfile(request.DeviceType4, request.FirstText, request.SecondText, request.ThirdText, ApplicationProfileFlags.None, asDefaultApplicationProfile);
        }

        #endregion
        #region Profile Actions Utilities

        /// <summary>
        /// All three writers follow the same pattern. Each stores the result of
        /// CreateDeepCopy(true), not the source action itself, in one slot of a new
        /// ActionStateData. It then fills the entry from the source profile, the source action's
        /// name and the target name in nameHolder, and writes it. They differ only in which slot is
        /// used and how the source name is read.
        /// </summary>
        private void WriteProfileMacroAction(ApplicationProfileMacro action, ref CopyContext copyContext, ref CopyWriterHolder writerHolder, ref ActionNameHolder nameHolder) {
            var profileAction = new ActionStateData();
            profileAction.ProfileMacro = action.CreateDeepCopy(true);
            this.PopulateProfileActionCopy(profileAction, copyContext.profile, action.GetActionName(), nameHolder.name);
            writerHolder.item.WriteProfileAction(profileAction);
        }

        private void WriteProfileAction(ApplicationAction action, ref CopyContext copyContext, ref CopyWriterHolder writerHolder, ref ActionNameHolder nameHolder) {
            var profileAction = new ActionStateData();
            profileAction.ProfileAction1 = action.CreateDeepCopy(true);
            this.PopulateProfileActionCopy(profileAction, copyContext.profile, action.Name, nameHolder.name);
            writerHolder.item.WriteProfileAction(profileAction);
        }

        private void WriteProfileActionEntry(ApplicationProfileAction action, ref CopyContext copyContext, ref CopyWriterHolder writerHolder, ref ActionNameHolder nameHolder) {
            var profileAction = new ActionStateData();
            profileAction.ProfileAction2 = action.CreateDeepCopy(true);
            this.PopulateProfileActionCopy(profileAction, copyContext.profile, action.Name, nameHolder.name);
            writerHolder.item.WriteProfileAction(profileAction);
        }

        /// <summary>
        /// Returns "" when ProfileName2 is null or empty. Otherwise, say ProfileName2 is "A" and
        /// the separator is S. A group "A"+S+"B"+S+"C" yields everything after the root, "B"+S+"C".
        /// Any other group yields only its last segment, so "X"+S+"Y" gives "Y". A name with no
        /// separator is returned whole.
        /// </summary>
        private static String ExtractSubgroupName(String groupName, ref ActionMetadataContext context) {

            if (!String.IsNullOrEmpty(context.ProfileName2)) {
                var rootGroupForDisplayNames = context.ProfileName2 + CommonStrings.SubgroupSeparator;
                var subGroups = groupName.Split(CommonStrings.SubgroupSeparator);
                if (groupName.StartsWithExactly(rootGroupForDisplayNames) && !groupName.EqualsExactly(context.ProfileName2)) {
                    return groupName.Substring(rootGroupForDisplayNames.Length);
                }
                return subGroups[subGroups.Length - 1];
            }
            return "";
        }

        /// <summary>
        /// Copies the action's colour, image and every metadata entry from context.Profile into
        /// context.Source, under the new name instead of actionName. Each item is added only when
        /// its lookup succeeds. A metadata name whose value lookup fails is skipped.
        /// </summary>
        private static void CopyActionProperties(String actionName, String name, ref ActionMetadataContext context) {
            if (context.Profile.TryGetActionColor(actionName, null, out var actionColor)) {
                context.Source.AddColor(name, actionColor);
            }
            if (context.Profile.TryGetActionImage(actionName, null, out var actionImage)) {
                context.Source.AddImage(name, actionImage);
            }

            // The names are enumerated first, and each value is then fetched one by one.
            foreach (var metadataName in context.Profile.EnumerateActionMetadataNames(actionName)) {
                if (context.Profile.TryGetActionMetadata(actionName, metadataName, out var metadataValue)) {
                    context.Source.AddMetadata(name, metadataName, metadataValue);
                }
            }
        }
        #endregion
        #region Profile Action Groups Utilities

        /// <summary>
        /// Picks the prefix for a group name. If the looked-up group's name ends with groupName,
        /// Name5 from nameHolder is combined with it. Otherwise groupContext.Text is used. For
        /// example, a looked-up name "RootG" with groupName "G" takes the Name5 branch.
        /// </summary>
        private static String ResolveActionGroup(String groupName, ref GroupNameHolder nameHolder, ref GroupLookupContext lookupContext, ref ActionGroupContext groupContext) {
            if (lookupContext.Value.GroupName.EndsWithExactly(groupName)) {
                return ApplicationProfileActionGroup.Combine(nameHolder.Name5, groupName);
            }
            return ApplicationProfileActionGroup.Combine(groupContext.Text, groupName);
        }

        /// <summary>
        /// Wraps each raw string in an ActionString and pastes it into the captured profile, in
        /// list order.
        /// </summary>
        private void PastePluginActions(List<String> pluginActions, ref HandlerProfileCapture capture) {
            foreach (var pluginAction in pluginActions) {
                this.PasteProfileActionPlugin(capture.Profile, new ActionString(pluginAction));
            }
        }

        #endregion
        #region Touch Point Images Collection Utilities

        /// <summary>
        /// Finds the action bound to the control action type and caches its 60-pixel image in the
        /// profile's ActionImages60 map. It returns early when no action is bound or the action
        /// already has a cached image, so an earlier entry is never replaced or rendered twice.
        /// </summary>
        private static void ResolveActionImage(DeviceControlActionType type, ref ActionImageCache imageCache, ref ActionImageRenderer imageRenderer, ref ActionLookup actionLookup) {
            var actionId = actionLookup.Encoder.GetAction(type);
            if (String.IsNullOrEmpty(actionId) || imageCache.Profile.ActionImages60.ContainsKey(actionId)) {
                return;
            }

            var actionImage = imageRenderer.ModeActions.GetActionImage(actionId, PluginImageSize.Width60, ActionImageBuilderFlags.None);
            // An empty render result is not stored, so a later call for the same action tries
            // again.
            if (!String.IsNullOrEmpty(actionImage)) {
                imageCache.Profile.ActionImages60[actionId] = actionImage;
            }
        }
        #endregion
        #region Adding Action Fields Utilities

        /// <summary>
        /// Does nothing when the plugin is not found. The found pages are appended to the layout
        /// mode's existing lists, so calling this twice for the same plugin adds the pages twice.
        /// </summary>
        private void AddDynamicPagesFromPlugin(String pluginName, String pluginModeName, ref LayoutModeCapture capture) {
            var plugin = this.EvteFen.PluginManager.GetPlugin(pluginName);
            if (plugin != null) {
                // A null mode name falls back to the plugin's first mode. That lookup needs the
                // plugin to have at least one mode.
                pluginModeName = pluginModeName ?? plugin.Modes[0].Name;
                capture.LayoutMode.DynamicButtonPages.AddRange(plugin.DynamicButtonPages.GetVisiblePages(pluginModeName));
                capture.LayoutMode.DynamicEncoderPages.AddRange(plugin.DynamicEncoderPages.GetVisiblePages(pluginModeName));
            }
        }

        /// <summary>
        /// Delegates to the model factory, passing the host object along with the action.
        /// </summary>
        private ProfileActionModel CreateProfileActionModel2(ApplicationAction action) {
            return ActionModelFactory.CreateProfileActionModel(this.EvteFen, action);
        }

        /// <summary>
        /// Sends the ActionFields event to the client with the captured Language2 value as its
        /// payload.
        /// </summary>
        private void NotifyProfileActionChanged(ref HandlerLanguageCapture capture) {
            this.SendEvent(ConfigMessageEvents.ActionFields, capture.Language2);
        }

        /// <summary>
        /// Returns a lazy sequence. Nothing about the plugin is read until a caller enumerates it.
        /// The enumerator is given this handler and the plugin to work from.
        /// </summary>
        private IEnumerable<ActionItemModel> EnumeratePluginActions(Plugin plugin) {
            return new PluginActionEnumerator(-2) {
                handler = this,
                pluginSeed = plugin
            };
        }

        /// <summary>
        /// The order of the checks matters. An action that is both multi-state and a command
        /// becomes a MultiStateActionModel. Only actions that are neither get the plain
        /// ActionModel. Every model carries the plugin's name from the context.
        /// </summary>
        private static ActionItemModel CreatePluginActionModel(PluginAction action, PluginActionParameter actionParameter, ref ActionPluginContext context) {
            ActionItemModel actionModel;
            if (action.IsMultiStateAction()) {
                actionModel = new MultiStateActionModel(context.Plugin.Name, action, actionParameter);
            }
            else if (action.IsCommand) {
                actionModel = new CommandActionModel(context.Plugin.Name, action, actionParameter);
            }
            else {
                actionModel = new ActionModel(context.Plugin.Name, action, actionParameter);
            }
            
            return actionModel;
        }
        #endregion

        /// <summary>
        /// Mutable description of one supported application as sent to the client. Besides the
        /// parameterless constructor, it can be filled in one step from a SupportedApplication.
        /// </summary>
        private class ApplicationEntry {
            private String name;
            private String displayName;
            private String defaultProfileName;
            /// <summary>
            /// Starts as true, so an entry built with the parameterless constructor counts as
            /// enabled until set otherwise.
            /// </summary>
            private Boolean isEnabled = true;
            private String applicationIcon;
            private SupportedApplicationInstallationStatus installationStatus;
            private Boolean hasNativePlugin;
            private String nativePluginName;
            private Boolean hasDefaultProfile;

            public String Name {
                get { return this.name; }
                set { this.name = value; }
            }

            public String DisplayName {
                get { return this.displayName; }
                set { this.displayName = value; }
            }

            public String DefaultProfileName {
                get { return this.defaultProfileName; }
                set { this.defaultProfileName = value; }
            }

            public Boolean IsEnabled {
                get { return this.isEnabled; }
                set { this.isEnabled = value; }
            }

            public String ApplicationIcon {
                get { return this.applicationIcon; }
                set { this.applicationIcon = value; }
            }

            public SupportedApplicationInstallationStatus InstallationStatus {
                get { return this.installationStatus; }
                set { this.installationStatus = value; }
            }

            public Boolean HasNativePlugin {
                get { return this.hasNativePlugin; }
                set { this.hasNativePlugin = value; }
            }

            public String NativePluginName {
                get { return this.nativePluginName; }
                set { this.nativePluginName = value; }
            }

            public Boolean HasDefaultProfile {
                get { return this.hasDefaultProfile; }
                set { this.hasDefaultProfile = value; }
            }

            public ApplicationEntry() {
            }

            public ApplicationEntry(SupportedApplication supportedApplication, EvteFen evteFen) {
                this.Name = supportedApplication.Name;
                this.DisplayName = supportedApplication.DisplayName;
                this.DefaultProfileName = supportedApplication.DefaultProfileName;
                this.IsEnabled = supportedApplication.IsEnabled;
                // The icon is sent as a 48-pixel base64 bitmap string, or as null when the
                // application has no icon.
                this.ApplicationIcon = supportedApplication.TryGetIcon(out var icon) ? icon.ToBitmapBase64String(PluginImageSize.Width48) : null;
                this.InstallationStatus = SupportedApplicationInstallationStatusHelpers.GetInstallationStatus(supportedApplication, evteFen);
                this.HasNativePlugin = supportedApplication.HasNativePlugin;
                // The plugin name is cleared to null unless the application has a native plugin,
                // so clients can rely on the flag and the name agreeing.
                this.NativePluginName = this.HasNativePlugin ? supportedApplication.NativePluginName : null;
                // Short-circuits in this order: without a native plugin, the plugin lookup never
                // runs. The package's default profile path is tried before the embedded default
                // profile file. Either non-empty path makes the flag true, and an unknown plugin
                // name makes it false.
                this.HasDefaultProfile = this.HasNativePlugin
                    && evteFen.PluginManager.TryGetPlugin(supportedApplication.NativePluginName, out var plugin)
                    && (!String.IsNullOrEmpty(plugin.PluginPackage.FindDefaultProfileFilePath(supportedApplication.DeviceType))
                        || !String.IsNullOrEmpty(ApplicationProfile.FindEmbeddedProfileFilePath(plugin, supportedApplication.DeviceType, CommonStrings.DefaultProfileFileName)));
            }
        }

        /// <summary>
        /// Pairs an application name with the enabled state it should get. Enable defaults to false
        /// until it is set.
        /// </summary>
        private class ApplicationEnableModel {
            private String applicationName;
            private Boolean enable;

            public String ApplicationName {
                get { return this.applicationName; }
                set { this.applicationName = value; }
            }

            public Boolean Enable {
                get { return this.enable; }
                set { this.enable = value; }
            }

            public ApplicationEnableModel() {
            }
        }

        public partial class ServiceStateModel {
            /// <summary>
            /// Per-device-type values such as current, locked and last seen applications are
            /// exposed as dictionaries keyed by DeviceType. Scalar settings sit in the fields here.
            /// </summary>
            private String softwareVersion;
            private String pendingLabel;
            private Int32 softwareType;
            private String softwareCopyright;
            private String lastSeenDevice;
            private String defaultApplicationName;
            private Boolean isBluetoothEnabled;
            private UserInfoModel userInfo;
            private OverlaySettingsModel overlaySettings;
            private ApplicationBackupSettingsModel applicationBackupSettings;
            private SoftwareUpdateInfo softwareUpdateInfo;
            private String currentLanguage;
            private String[] supportedLanguages;
            private Boolean isUpdateAvailable;
            private Boolean isTelemetryEnabled;
            private Boolean isAutoUpdateEnabled;
            private Boolean isDeveloperMode;
            private String baseMarketplaceUrl;
            private Boolean includePrereleases;
            private Boolean alwaysShowEncoderPage;
            private String iconsDirectoryPath;
            private String serviceBuild;
            private Boolean isDeveloperMode2;
            private Boolean accessibilityPermissionGranted;

            public String SoftwareVersion {
                get { return this.softwareVersion; }
                set { this.softwareVersion = value; }
            }

            /// <summary>
            /// Reads and writes pendingLabel, not softwareVersion, so this value and
            /// SoftwareVersion are stored separately and can differ.
            /// </summary>
            public String SoftwareVersionString {
                get { return this.pendingLabel; }
                set { this.pendingLabel = value; }
            }

            public Int32 SoftwareType {
                get { return this.softwareType; }
                set { this.softwareType = value; }
            }

            public String SoftwareCopyright {
                get { return this.softwareCopyright; }
                set { this.softwareCopyright = value; }
            }

            public List<ZalbevanDeviceInfoModel> ConnectedDevices {
                get { return this.connectedDevices; }
                set { this.connectedDevices = value; }
            }

            public String LastSeenDevice {
                get { return this.lastSeenDevice; }
                set { this.lastSeenDevice = value; }
            }

            public Dictionary<DeviceType, String> LastSeenApplications {
                get { return this.lastSeenApplications; }
                set { this.lastSeenApplications = value; }
            }

            /// <summary>
            /// Its values are typed Object, unlike the sibling dictionaries that hold strings or
            /// booleans, so any model can be placed here per device type.
            /// </summary>
            public Dictionary<DeviceType, Object> LastSeenApplicationProfiles {
                get { return this.lastSeenApplicationProfiles; }
                set { this.lastSeenApplicationProfiles = value; }
            }

            public Dictionary<DeviceType, Boolean> FollowActiveApplications {
                get { return this.followActiveApplications; }
                set { this.followActiveApplications = value; }
            }

            public Dictionary<DeviceType, String> CurrentApplications {
                get { return this.currentApplications; }
                set { this.currentApplications = value; }
            }

            public List<DeviceStateModel> DeviceStates {
                get { return this.deviceStates; }
                set { this.deviceStates = value; }
            }

            public String DefaultApplicationName {
                get { return this.defaultApplicationName; }
                set { this.defaultApplicationName = value; }
            }

            public Dictionary<DeviceType, String> DefaultApplicationProfileNames {
                get { return this.defaultApplicationProfileNames; }
                set { this.defaultApplicationProfileNames = value; }
            }

            public Dictionary<DeviceType, String> LockedApplications {
                get { return this.lockedApplications; }
                set { this.lockedApplications = value; }
            }

            public Boolean IsBluetoothEnabled {
                get { return this.isBluetoothEnabled; }
                set { this.isBluetoothEnabled = value; }
            }

            public List<String> PairedBluetoothDevices {
                get { return this.pairedBluetoothDevices; }
                set { this.pairedBluetoothDevices = value; }
            }

            public UserInfoModel UserInfo {
                get { return this.userInfo; }
                set { this.userInfo = value; }
            }

            public OverlaySettingsModel OverlaySettings {
                get { return this.overlaySettings; }
                set { this.overlaySettings = value; }
            }
        }
    }
}
