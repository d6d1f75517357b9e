/*
 * Wraps a PluginDynamicFolder so the host can drive it through Boolean or null-returning calls.
 * Each forwarding method routes through the base class's TryCallSafe and treats a false result or
 * a null value as failure. Init must run first: it stores the Plugin and passes the host callbacks
 * into the folder by a reflected call, including a callback that re-raises
 * ExecuteGenericActionRequest. Activate and Deactivate are reference-counted. Button-press name
 * lists can gain navigation entries per page, which sets _hasMoreNavigation. Encoder navigation
 * reads that flag, so a button list built for the device first decides whether left/right entries
 * appear.
 */
namespace EvteFen
{
    using System;
    using System.Collections.Generic;

    public class PluginWrapperDynamicFolder : PluginWrapperBase
    {
        private readonly PluginDynamicFolder _pluginDynamicFolder;
        /// <summary>
        /// The constructor always overwrites this initializer, so All is never the value a caller
        /// sees.
        /// </summary>
        private readonly DeviceType _supportedDevices = DeviceType.All;
        private readonly ZalbevanOperatingSystem _supportedOs;

        /// <summary>
        /// Number of Activate calls not yet matched by Deactivate; the folder itself is activated
        /// only on the 0 to 1 step and deactivated on the 1 to 0 step.
        /// </summary>
        private Int32 _activeCount;
        /// <summary>
        /// True when the last button list built by AddButtonNavigation held more than one page;
        /// stays false until such a list has been built.
        /// </summary>
        private Boolean _hasMoreNavigation;

        /// <summary>
        /// Raised with the wrapped folder, not this wrapper, as the sender.
        /// </summary>
        public event EventHandler<ExecuteGenericActionRequestEventArgs> ExecuteGenericActionRequest;

        public Plugin Plugin { get; private set; }

        public String Name => this._pluginDynamicFolder.Name;
        public String DisplayName => this._pluginDynamicFolder.DisplayName;
        public String Description => this._pluginDynamicFolder.Description;
        public String GroupName => this._pluginDynamicFolder.GroupName;
        public DeviceType SupportedDevices => this._supportedDevices;
        public ZalbevanOperatingSystem SupportedOs => this._supportedOs;
        public IEnumerable<String> SupportedModes => this._pluginDynamicFolder.SupportedModes;

        /// <summary>
        /// Device support is the folder's supported set with its unsupported bits cleared, e.g.
        /// Supported = A|B|C and Unsupported = B gives A|C.
        /// </summary>
        public PluginWrapperDynamicFolder(PluginDynamicFolder pluginDynamicFolder) => //
            (this._pluginDynamicFolder, this._supportedDevices, this._supportedOs) =
            (pluginDynamicFolder, pluginDynamicFolder.SupportedDevices & ~pluginDynamicFolder.UnsupportedDevices, pluginDynamicFolder.SupportedOs);

        /// <summary>
        /// Plugin is assigned before the try, so it stays set even when the reflected call fails
        /// and false is returned.
        /// </summary>
        public Boolean Init(Plugin plugin, Action<String, String, DeviceControlType> actionActionNamesChanged, Action<String, String, String> actionImageChanged, Action<String, String, String> actionAdjustmentValueChanged)
        {
            this.Plugin = plugin;

            try
            {
                // Only five slots of the argument array are filled; the rest stay null for the
                // reflected method.
                var arguments = new Object[NumericConstants.GetValue(19)];
                arguments[0] = this.Plugin;
                arguments[NumericConstants.GetValue(1)] = actionActionNamesChanged;
                arguments[NumericConstants.GetValue(9)] = actionImageChanged;
                arguments[NumericConstants.GetValue(13)] = actionAdjustmentValueChanged;
                // Hands the folder a callback into this wrapper, which is how folder-side generic
                // actions reach ExecuteGenericActionRequest subscribers.
                arguments[NumericConstants.GetValue(18)] = new Action<String, String, Int32>(this.OnExecuteGenericAction);

                _ = new ReflectionClass<PluginDynamicFolder>(this._pluginDynamicFolder).CallMethod(StringResources.GetString(43068), arguments);

                return true;
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, $"Unable to init dynamic folder {this._pluginDynamicFolder?.Name}");

                return false;
            }
        }

        /// <summary>
        /// With no subscribers the call does nothing; otherwise the event args carry the Plugin
        /// stored by Init.
        /// </summary>
        private void OnExecuteGenericAction(String actionName, String parameter, Int32 eventType) =>
            this.ExecuteGenericActionRequest?.Invoke(this._pluginDynamicFolder, new ExecuteGenericActionRequestEventArgs(this.Plugin, actionName, parameter, eventType));

        public Boolean Load() =>
            this.TryCallSafe(() => this._pluginDynamicFolder.Load());

        public Boolean Unload() =>
            this.TryCallSafe(() => this._pluginDynamicFolder.Unload());

        /// <summary>
        /// The count rises even if the folder's Activate fails. Example: two calls activate the
        /// folder once and leave the count at 2.
        /// </summary>
        public Boolean Activate()
        {
            var activating = this._activeCount++ == 0;

            return activating ? this.TryCallSafe(() => this._pluginDynamicFolder.Activate()) : true;
        }

        public Boolean Deactivate()
        {
            // The loop body always returns, so this acts as a single check. It decrements only a
            // positive count and forwards only when the count reaches zero. Example: 2 becomes 1
            // and returns true; 1 becomes 0 and deactivates; 0 stays 0 and returns true.
            while ((this._activeCount > 0) && (--this._activeCount == 0))
            {
                return this.TryCallSafe(() => this._pluginDynamicFolder.Deactivate());
            }

            return true;
        }

        /// <summary>
        /// Success here and in the other Try getters needs both a successful call and a non-null
        /// value.
        /// </summary>
        public Boolean TryGetButtonDisplayName(PluginImageSize imageSize, out String displayName) =>
            this.TryCallSafe(() => this._pluginDynamicFolder.GetButtonDisplayName(imageSize), out displayName) && (displayName != null);

        public Boolean TryGetButtonLibraryImage(out LibraryImage libraryImage) =>
            this.TryCallSafe(() => this._pluginDynamicFolder.GetButtonLibraryImage(), out libraryImage) && (libraryImage != null);

        public Boolean TryGetButtonImage(PluginImageSize imageSize, out BitmapImage image) =>
            this.TryCallSafe(() => this._pluginDynamicFolder.GetButtonImage(imageSize), out image) && (image != null);

        /// <summary>
        /// A failed folder call or a None answer falls back to the device default, which throws for
        /// device types it does not list.
        /// </summary>
        public virtual PluginDynamicFolderNavigation GetNavigationArea(DeviceType deviceType)
        {
            var navigationArea = default(PluginDynamicFolderNavigation);

            return this.TryCallSafe(() => this._pluginDynamicFolder.GetNavigationArea(deviceType), out navigationArea) && (navigationArea != PluginDynamicFolderNavigation.None) ? navigationArea : this.GetDeviceDefaultNavigationArea(deviceType);
        }

        /// <summary>
        /// Navigation is added only to a non-null list; a failed call or null list yields null.
        /// Called outside TryCallSafe, so an exception from the default navigation area reaches the
        /// caller.
        /// </summary>
        public IEnumerable<String> GetButtonPressActionNames() =>
            this.TryCallSafe(() => this._pluginDynamicFolder.GetButtonPressActionNames(), out var actionNames) && (actionNames != null) ? this.AddButtonNavigation(actionNames) : null;

        public IEnumerable<String> GetButtonPressActionNames(DeviceType deviceType) =>
            this.TryCallSafe(() => this._pluginDynamicFolder.GetButtonPressActionNames(deviceType), out var actionNames) && (actionNames != null) ? this.AddButtonNavigation(actionNames, deviceType) : null;

        public IEnumerable<String> GetEncoderRotateActionNames() =>
            this.TryCallSafe(() => this._pluginDynamicFolder.GetEncoderRotateActionNames(), out var actionNames) && (actionNames != null) ? actionNames : null;

        public IEnumerable<String> GetEncoderRotateActionNames(DeviceType deviceType) =>
            this.TryCallSafe(() => this._pluginDynamicFolder.GetEncoderRotateActionNames(deviceType), out var actionNames) && (actionNames != null) ? actionNames : null;

        /// <summary>
        /// Unlike button names, a non-null folder list is returned unchanged. Generated encoder
        /// navigation is used only when the folder fails or returns null.
        /// </summary>
        public IEnumerable<String> GetEncoderPressActionNames() =>
            this.TryCallSafe(() => this._pluginDynamicFolder.GetEncoderPressActionNames(), out var actionNames) && (actionNames != null) ? actionNames : this.AddEncoderNavigation();

        public IEnumerable<String> GetEncoderPressActionNames(DeviceType deviceType) =>
            this.TryCallSafe(() => this._pluginDynamicFolder.GetEncoderPressActionNames(deviceType), out var actionNames) && (actionNames != null) ? actionNames : this.AddEncoderNavigation(deviceType);

        public IEnumerable<String> GetWheelToolNames() =>
            this.TryCallSafe(() => this._pluginDynamicFolder.GetWheelToolNames(), out var actionNames) && (actionNames != null) ? actionNames : null;

        public IEnumerable<String> GetWheelToolNames(DeviceType deviceType) =>
            this.TryCallSafe(() => this._pluginDynamicFolder.GetWheelToolNames(deviceType), out var actionNames) && (actionNames != null) ? actionNames : null;

        /// <summary>
        /// Command and adjustment lookups pass only the ActionParameter part of the ActionString to
        /// the folder.
        /// </summary>
        public Boolean TryGetCommandDisplayName(ActionString actionString, PluginImageSize imageSize, out String displayName) =>
            this.TryCallSafe(() => this._pluginDynamicFolder.GetCommandDisplayName(actionString.ActionParameter, imageSize), out displayName) && (displayName != null);

        public Boolean TryGetCommandLibraryImage(ActionString actionString, out LibraryImage libraryImage) =>
            this.TryCallSafe(() => this._pluginDynamicFolder.GetCommandLibraryImage(actionString.ActionParameter), out libraryImage) && (libraryImage != null);

        public Boolean TryGetCommandImage(ActionString actionString, PluginImageSize imageSize, out BitmapImage image) =>
            this.TryCallSafe(() => this._pluginDynamicFolder.GetCommandImage(actionString.ActionParameter, imageSize), out image) && (image != null);

        public Boolean TryGetAdjustmentDisplayName(ActionString actionString, PluginImageSize imageSize, out String displayName) =>
            this.TryCallSafe(() => this._pluginDynamicFolder.GetAdjustmentDisplayName(actionString.ActionParameter, imageSize), out displayName) && (displayName != null);

        public Boolean TryGetAdjustmentLibraryImage(ActionString actionString, out LibraryImage libraryImage) =>
            this.TryCallSafe(() => this._pluginDynamicFolder.GetAdjustmentLibraryImage(actionString.ActionParameter), out libraryImage) && (libraryImage != null);

        public Boolean TryGetAdjustmentImage(ActionString actionString, PluginImageSize imageSize, out BitmapImage image) =>
            this.TryCallSafe(() => this._pluginDynamicFolder.GetAdjustmentImage(actionString.ActionParameter, imageSize), out image) && (image != null);

        public Boolean TryGetAdjustmentValue(String actionParameter, out PluginAdjustmentValue adjustmentValue)
        {
            // Tries the structured value first. If that fails or is null, it asks for the string
            // form and wraps it. The final != null test is always true once the constructor has
            // run, so it only lets the assignment sit inside the expression.
            return this.TryCallSafe(() => this._pluginDynamicFolder.GetAdjustmentValueData(actionParameter), out adjustmentValue) && (adjustmentValue != null) ? true : (this.TryCallSafe(() => this._pluginDynamicFolder.GetAdjustmentValue(actionParameter), out var adjustmentString) && (adjustmentString != null) && (adjustmentValue = new PluginAdjustmentValue(adjustmentString)) != null);
        }

        public Boolean TryRunCommand(String actionParameter) =>
            this.TryCallSafe(() => this._pluginDynamicFolder.RunCommand(actionParameter));

        public Boolean TryApplyAdjustment(String actionParameter, Int32 diff) =>
            this.TryCallSafe(() => this._pluginDynamicFolder.ApplyAdjustment(actionParameter, diff));

        /// <summary>
        /// Short-circuit order: the legacy ProcessButtonEvent, fed a converted event, runs only
        /// when ProcessButtonEvent2 returns false. The result is true only when the call succeeds
        /// and one of them reports the event as handled.
        /// </summary>
        public Boolean TryProcessButtonEvent(String actionParameter, DeviceButtonEvent2 buttonEvent) =>
            this.TryCallSafe(() => this._pluginDynamicFolder.ProcessButtonEvent2(actionParameter, buttonEvent) || this._pluginDynamicFolder.ProcessButtonEvent(actionParameter, new DeviceButtonEvent(buttonEvent)), out var processed) && processed;

        public Boolean TryProcessEncoderEvent(String actionParameter, DeviceEncoderEvent encoderEvent) =>
            this.TryCallSafe(() => this._pluginDynamicFolder.ProcessEncoderEvent(actionParameter, encoderEvent), out var processed) && processed;

        public Boolean TryProcessTouchEvent(String actionParameter, DeviceTouchEvent touchEvent) =>
            this.TryCallSafe(() => this._pluginDynamicFolder.ProcessTouchEvent(actionParameter, touchEvent), out var processed) && processed;

        /// <summary>
        /// The parameterless overloads use one fixed device type taken from NumericConstants.
        /// </summary>
        private IEnumerable<String> AddButtonNavigation(IEnumerable<String> actionNames) =>
            this.AddButtonNavigation(actionNames, (DeviceType)(UInt32)NumericConstants.GetValue(123));

        /// <summary>
        /// In a button-area folder, every page of numButtons entries is made to start with
        /// NavigateUp. Otherwise the original list is returned, though the page flag is still
        /// computed.
        /// </summary>
        private IEnumerable<String> AddButtonNavigation(IEnumerable<String> actionNames, DeviceType deviceType)
        {
            var numButtons = EvteFen.SupportedDevices.GetNumberOfTouchButtons(deviceType);
            var buttonNames = new List<String>(actionNames);
            var isButtonArea = this.GetNavigationArea(deviceType) == PluginDynamicFolderNavigation.ButtonArea;
            if (isButtonArea)
            {
                if (buttonNames.Count == 0)
                {
                    buttonNames.Insert(0, PluginDynamicFolder.NavigateUpActionName);
                }
                else
                {
                    // Count is re-read after each insert, so inserts shift later names onto the
                    // next page. Example with 4 buttons and [a,b,c,d,e,f]: at i=0 insert Up; at
                    // i=4 d is found, insert Up; giving [Up,a,b,c,Up,d,e,f]. At i=8 the loop ends.
                    for (var i = 0; i < buttonNames.Count; i += numButtons)
                    {
                        // The comparison ignores case, so a folder that already starts a page with
                        // NavigateUp gets no duplicate.
                        if (!buttonNames[i].EqualsNoCase(PluginDynamicFolder.NavigateUpActionName))
                        {
                            buttonNames.Insert(i, PluginDynamicFolder.NavigateUpActionName);
                        }
                    }
                }
            }

            // More entries than one page means paging is needed; the example above has 8 > 4,
            // giving true.
            this._hasMoreNavigation = buttonNames.Count > numButtons;

            return isButtonArea ? buttonNames : actionNames;
        }

        private IEnumerable<String> AddEncoderNavigation() =>
            this.AddEncoderNavigation((DeviceType)(UInt32)NumericConstants.GetValue(123));

        /// <summary>
        /// Null unless the navigation area is the encoder area. Otherwise six slots: Up at index 0,
        /// and Left at 2 and Right at 5 only when the last button list spans several pages; all
        /// other slots are null.
        /// </summary>
        private IEnumerable<String> AddEncoderNavigation(DeviceType deviceType) =>
            this.GetNavigationArea(deviceType) != PluginDynamicFolderNavigation.EncoderArea ? null : new List<String>(NumericConstants.GetValue(20)) { PluginDynamicFolder.NavigateUpActionName, null, this._hasMoreNavigation ? PluginDynamicFolder.NavigateLeftActionName : null, null, null, this._hasMoreNavigation ? PluginDynamicFolder.NavigateRightActionName : null };

        private PluginDynamicFolderNavigation GetDeviceDefaultNavigationArea(DeviceType deviceType)
        {
            // The detour through UInt32 gives the signed value that the constants are compared
            // against.
            var deviceValue = (Int32)(UInt32)deviceType;

            if ((deviceValue == NumericConstants.GetValue(73)) || (deviceValue == NumericConstants.GetValue(123)) || (deviceValue == NumericConstants.GetValue(114)))
            {
                return PluginDynamicFolderNavigation.EncoderArea;
            }

            if ((deviceValue == NumericConstants.GetValue(121)) || (deviceValue == NumericConstants.GetValue(111)) || (deviceValue == NumericConstants.GetValue(117)))
            {
                return PluginDynamicFolderNavigation.ButtonArea;
            }

            // Device types not listed above have no default, so they get a not-supported exception
            // instead of None.
            throw EvteFen.SupportedDevices.GetNotSupportedException(deviceType, StringResources.GetString(44637));
        }
    }
}
