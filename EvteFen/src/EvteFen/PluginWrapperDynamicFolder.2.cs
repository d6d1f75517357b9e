/*
 * Wraps a PluginDynamicFolder so the host can drive it without its exceptions escaping: lifecycle,
 * display, action-list and event calls are forwarded through TryCallSafe, and most getters also
 * treat a null result as failure. Init reaches the folder's Init by reflection and hands it host
 * callbacks plus OnExecuteGenericAction, which re-raises folder requests as the
 * ExecuteGenericActionRequest event. Activation is reference counted, so only the first Activate
 * and the last matching Deactivate reach the folder. Button action lists get navigate-up entries
 * inserted per page and record _hasPagination, which the encoder navigation list reads later, so
 * button names must be fetched before encoder press names for the left and right entries to
 * reflect paging.
 */
namespace EvteFen
{
    using System;
    using System.Collections.Generic;

    public class PluginWrapperDynamicFolder : PluginWrapperBase
    {
        private readonly PluginDynamicFolder _pluginDynamicFolder;
        /// <summary>
        /// These initial values are always replaced in the constructor, so the initializers only
        /// matter as the declared defaults.
        /// </summary>
        private readonly DeviceType _supportedDevices = DeviceType.All;
        private readonly ZalbevanOperatingSystem _supportedOs = ZalbevanOperatingSystem.macOS | ZalbevanOperatingSystem.Windows;
        private Plugin _plugin;
        /// <summary>
        /// Number of outstanding Activate calls not yet matched by Deactivate; it never goes below
        /// zero.
        /// </summary>
        private int _activateCount;
        /// <summary>
        /// Written by AddButtonNavigation and read by AddEncoderNavigation; it keeps the value from
        /// the most recent button list, for whichever device type that was.
        /// </summary>
        private Boolean _hasPagination;

        public Plugin Plugin
        {
            get => this._plugin;
            private set => this._plugin = value;
        }

        public String Name => this._pluginDynamicFolder.Name;

        public String DisplayName => this._pluginDynamicFolder.DisplayName;

        public String Description => this._pluginDynamicFolder.Description;

        public String GroupName => this._pluginDynamicFolder.GroupName;

        public DeviceType SupportedDevices => this._supportedDevices;

        public ZalbevanOperatingSystem SupportedOs => this._supportedOs;

        public IEnumerable<String> SupportedModes => this._pluginDynamicFolder.SupportedModes;

        public event EventHandler<ExecuteGenericActionRequestEventArgs> ExecuteGenericActionRequest;

        public PluginWrapperDynamicFolder(PluginDynamicFolder pluginDynamicFolder)
        {
            this._pluginDynamicFolder = pluginDynamicFolder;
            // Clears unsupported bits from the supported set, so a folder declaring All with one
            // device marked unsupported ends up with every device except that one.
            this._supportedDevices = (this._pluginDynamicFolder.SupportedDevices & ~this._pluginDynamicFolder.UnsupportedDevices);
            this._supportedOs = this._pluginDynamicFolder.SupportedOs;
        }

        /// <summary>
        /// Plugin is stored before the reflective call so that OnExecuteGenericAction already sees
        /// it if the folder calls back during Init; it stays set even when Init fails. The argument
        /// array must match the folder's Init parameters in order and type, and any exception,
        /// including a missing method, is logged as a warning and reported as false.
        /// </summary>
        public Boolean Init(Plugin plugin, Action<String, String, DeviceControlType> actionActionNamesChanged, Action<String, String, String> actionImageChanged, Action<String, String, String> actionAdjustmentValueChanged)
        {
            this.Plugin = plugin;
            try
            {
                var reflectionClass = new ReflectionClass<PluginDynamicFolder>(this._pluginDynamicFolder);
                reflectionClass.CallMethod("Init", new Object[] { this.Plugin, actionActionNamesChanged, actionImageChanged, actionAdjustmentValueChanged, new Action<String, String, Int32>(this.OnExecuteGenericAction) });
                return true;
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, $"Failed to call Init for '{this._pluginDynamicFolder?.Name}' plugin");
                return false;
            }
        }

        /// <summary>
        /// The event's sender is the wrapped folder rather than this wrapper, and the args carry
        /// the plugin passed to Init.
        /// </summary>
        private void OnExecuteGenericAction(String actionParameter, String alternativeName, Int32 buttonIndex)
        {
            this.ExecuteGenericActionRequest?.Invoke(this._pluginDynamicFolder, new ExecuteGenericActionRequestEventArgs(this.Plugin, actionParameter, alternativeName, buttonIndex));
        }

        public Boolean Load() => this.TryCallSafe(() => this._pluginDynamicFolder.Load());

        public Boolean Unload() => this.TryCallSafe(() => this._pluginDynamicFolder.Unload());

        public Boolean Activate()
        {
            // Post-increment makes first true only when the count was zero before this call; the
            // count rises even if the folder's Activate then fails.
            var first = this._activateCount++ == 0;
            // Nested activations return true without calling the folder again.
            return !first || this.TryCallSafe(() => this._pluginDynamicFolder.Activate());
        }

        public Boolean Deactivate()
        {
            // Deactivate with no outstanding activation is a no-op returning true; only the step
            // from one to zero calls the folder, e.g. after two Activate calls the second
            // Deactivate is the one that reaches it.
            if (this._activateCount > 0)
            {
                this._activateCount--;

                if (this._activateCount == 0)
                {
                    return this.TryCallSafe(() => this._pluginDynamicFolder.Deactivate());
                }
            }
            return true;
        }

        /// <summary>
        /// A successful call that returns null still yields false, so callers can rely on a
        /// non-null displayName only when true is returned.
        /// </summary>
        public Boolean TryGetButtonDisplayName(PluginImageSize imageSize, out String displayName) => this.TryCallSafe<String>(() => this._pluginDynamicFolder.GetButtonDisplayName(imageSize), out displayName) && displayName != null;

        public Boolean TryGetButtonLibraryImage(out LibraryImage libraryImage) => this.TryCallSafe<LibraryImage>(() => this._pluginDynamicFolder.GetButtonLibraryImage(), out libraryImage) && libraryImage != null;

        public Boolean TryGetButtonImage(PluginImageSize imageSize, out BitmapImage image) => this.TryCallSafe<BitmapImage>(() => this._pluginDynamicFolder.GetButtonImage(imageSize), out image) && image != null;

        /// <summary>
        /// Zero counts as no preference, as does a failed call, and both fall back to the
        /// per-device default, which throws for device types it does not list.
        /// </summary>
        public virtual PluginDynamicFolderNavigation GetNavigationArea(DeviceType deviceType) => this.TryCallSafe<PluginDynamicFolderNavigation>(() => this._pluginDynamicFolder.GetNavigationArea(deviceType), out var navigationArea) && navigationArea != 0 ? navigationArea : this.GetDeviceDefaultNavigationArea(deviceType);

        /// <summary>
        /// On failure or null the result is null and _hasPagination is left as it was.
        /// </summary>
        public IEnumerable<String> GetButtonPressActionNames() => this.TryCallSafe<IEnumerable<String>>(() => this._pluginDynamicFolder.GetButtonPressActionNames(), out var actionNames) && actionNames != null ? this.AddButtonNavigation(actionNames) : null;

        public IEnumerable<String> GetButtonPressActionNames(DeviceType deviceType) => this.TryCallSafe<IEnumerable<String>>(() => this._pluginDynamicFolder.GetButtonPressActionNames(deviceType), out var actionNames) && actionNames != null ? this.AddButtonNavigation(actionNames, deviceType) : null;

        public IEnumerable<String> GetEncoderRotateActionNames() => this.TryCallSafe<IEnumerable<String>>(() => this._pluginDynamicFolder.GetEncoderRotateActionNames(), out var actionNames) && actionNames != null ? actionNames : null;

        public IEnumerable<String> GetEncoderRotateActionNames(DeviceType deviceType) => this.TryCallSafe<IEnumerable<String>>(() => this._pluginDynamicFolder.GetEncoderRotateActionNames(deviceType), out var actionNames) ? actionNames : null;

        /// <summary>
        /// When the folder supplies no encoder press names, default navigation entries are
        /// generated instead, which are themselves null unless navigation lives in the encoders
        /// area.
        /// </summary>
        public IEnumerable<String> GetEncoderPressActionNames() => this.TryCallSafe<IEnumerable<String>>(() => this._pluginDynamicFolder.GetEncoderPressActionNames(), out var actionNames) && actionNames != null ? actionNames : this.AddEncoderNavigation();

        public IEnumerable<String> GetEncoderPressActionNames(DeviceType deviceType) => this.TryCallSafe<IEnumerable<String>>(() => this._pluginDynamicFolder.GetEncoderPressActionNames(deviceType), out var actionNames) && actionNames != null ? actionNames : this.AddEncoderNavigation(deviceType);

        public IEnumerable<String> GetWheelToolNames() => this.TryCallSafe<IEnumerable<String>>(() => this._pluginDynamicFolder.GetWheelToolNames(), out var actionNames) && actionNames != null ? actionNames : null;

        public IEnumerable<String> GetWheelToolNames(DeviceType deviceType) => this.TryCallSafe<IEnumerable<String>>(() => this._pluginDynamicFolder.GetWheelToolNames(deviceType), out var actionNames) ? actionNames : null;

        public Boolean TryGetCommandDisplayName(ActionString actionString, PluginImageSize imageSize, out String displayName) => this.TryCallSafe<String>(() => this._pluginDynamicFolder.GetCommandDisplayName(actionString.ActionParameter, imageSize), out displayName) && displayName != null;

        public Boolean TryGetCommandLibraryImage(ActionString actionString, out LibraryImage libraryImage) => this.TryCallSafe<LibraryImage>(() => this._pluginDynamicFolder.GetCommandLibraryImage(actionString.ActionParameter), out libraryImage) && libraryImage != null;

        public Boolean TryGetCommandImage(ActionString actionString, PluginImageSize imageSize, out BitmapImage image) => this.TryCallSafe<BitmapImage>(() => this._pluginDynamicFolder.GetCommandImage(actionString.ActionParameter, imageSize), out image) && image != null;

        public Boolean TryGetAdjustmentDisplayName(ActionString actionString, PluginImageSize imageSize, out String displayName) => this.TryCallSafe<String>(() => this._pluginDynamicFolder.GetAdjustmentDisplayName(actionString.ActionParameter, imageSize), out displayName) && displayName != null;

        public Boolean TryGetAdjustmentLibraryImage(ActionString actionString, out LibraryImage libraryImage) => this.TryCallSafe<LibraryImage>(() => this._pluginDynamicFolder.GetAdjustmentLibraryImage(actionString.ActionParameter), out libraryImage) && libraryImage != null;

        public Boolean TryGetAdjustmentImage(ActionString actionString, PluginImageSize imageSize, out BitmapImage image) => this.TryCallSafe<BitmapImage>(() => this._pluginDynamicFolder.GetAdjustmentImage(actionString.ActionParameter, imageSize), out image) && image != null;

        /// <summary>
        /// The structured value from GetAdjustmentValueData is preferred; only if that fails or is
        /// null is the plain string form tried and wrapped, e.g. a folder returning only "50"
        /// yields new PluginAdjustmentValue("50").
        /// </summary>
        public Boolean TryGetAdjustmentValue(String actionParameter, out PluginAdjustmentValue adjustmentValue)
        {
            if (this.TryCallSafe<PluginAdjustmentValue>(() => this._pluginDynamicFolder.GetAdjustmentValueData(actionParameter), out adjustmentValue) && adjustmentValue != null)
            {
                return true;
            }

            if (!this.TryCallSafe<String>(() => this._pluginDynamicFolder.GetAdjustmentValue(actionParameter), out var adjustmentString) || adjustmentString == null)
            {
                return false;
            }

            adjustmentValue = new PluginAdjustmentValue(adjustmentString);
            return true;
        }

        public Boolean TryRunCommand(String actionParameter) => this.TryCallSafe(() => this._pluginDynamicFolder.RunCommand(actionParameter));

        public Boolean TryApplyAdjustment(String actionParameter, Int32 diff) => this.TryCallSafe(() => this._pluginDynamicFolder.ApplyAdjustment(actionParameter, diff));

        /// <summary>
        /// The newer ProcessButtonEvent2 is tried first and the older ProcessButtonEvent, with the
        /// event converted, runs only when it returns false; the result is true only if the call
        /// succeeded and one of them reported the event as handled.
        /// </summary>
        public Boolean TryProcessButtonEvent(String actionParameter, DeviceButtonEvent2 buttonEvent) => this.TryCallSafe<Boolean>(() => this._pluginDynamicFolder.ProcessButtonEvent2(actionParameter, buttonEvent) || this._pluginDynamicFolder.ProcessButtonEvent(actionParameter, new DeviceButtonEvent(buttonEvent)), out var processed) && processed;

        public Boolean TryProcessEncoderEvent(String actionParameter, DeviceEncoderEvent encoderEvent) => this.TryCallSafe<Boolean>(() => this._pluginDynamicFolder.ProcessEncoderEvent(actionParameter, encoderEvent), out var processed) && processed;

        public Boolean TryProcessTouchEvent(String actionParameter, DeviceTouchEvent touchEvent) => this.TryCallSafe<Boolean>(() => this._pluginDynamicFolder.ProcessTouchEvent(actionParameter, touchEvent), out var processed) && processed;

        /// <summary>
        /// The parameterless overloads use the layout of DeviceType.Zalbevan3.
        /// </summary>
        private IEnumerable<String> AddButtonNavigation(IEnumerable<String> actionNames) => this.AddButtonNavigation(actionNames, DeviceType.Zalbevan3);

        /// <summary>
        /// Uses the device's touch button count as the page size and puts a navigate-up entry at
        /// the start of every page. With a page size of 4 and names a,b,c,d,e, index 0 gains Up
        /// giving Up,a,b,c,d,e, index 4 holds d so Up goes there giving Up,a,b,c,Up,d,e, and index
        /// 8 ends the loop; 7 entries exceed 4, so pagination is set.
        /// </summary>
        private IEnumerable<String> AddButtonNavigation(IEnumerable<String> actionNames, DeviceType deviceType)
        {
            var count = global::EvteFen.SupportedDevices.GetNumberOfTouchButtons(deviceType);
            var collection = new List<String>(actionNames);
            if (this.GetNavigationArea(deviceType) == PluginDynamicFolderNavigation.ButtonsArea)
            {
                // An empty list still gets a single Up entry so the folder can always be left.
                if (collection.Count == 0)
                {
                    collection.Insert(0, PluginDynamicFolder.NavigateUpActionName);
                }
                else
                {
                    // The loop bound re-reads Count, so entries inserted earlier shift later pages
                    // and are included in the walk.
                    for (var index = 0; index < collection.Count; index += count)
                    {
                        // A page that already starts with Up is left as is, so folder-supplied Up
                        // entries are not duplicated.
                        if (!collection[index].EqualsNoCase(PluginDynamicFolder.NavigateUpActionName))
                        {
                            collection.Insert(index, PluginDynamicFolder.NavigateUpActionName);
                        }
                    }
                }
                this._hasPagination = collection.Count > count;
                return collection;
            }
            // Outside the buttons area the original sequence is returned untouched, but pagination
            // is still recorded for the encoder list.
            this._hasPagination = collection.Count > count;
            return actionNames;
        }

        private IEnumerable<String> AddEncoderNavigation() => this.AddEncoderNavigation(DeviceType.Zalbevan3);

        /// <summary>
        /// Produces six encoder slots with Up in slot 0 and, only when the last button list spanned
        /// more than one page, Left in slot 2 and Right in slot 5; null slots stay empty. Outside
        /// the encoders area the whole list is null.
        /// </summary>
        private IEnumerable<String> AddEncoderNavigation(DeviceType deviceType) => this.GetNavigationArea(deviceType) != PluginDynamicFolderNavigation.EncodersArea ? null : new List<String>(6)
        {
            PluginDynamicFolder.NavigateUpActionName,
            null,
            this._hasPagination ? PluginDynamicFolder.NavigateLeftActionName : null,
            null,
            null,
            this._hasPagination ? PluginDynamicFolder.NavigateRightActionName : null
        };

        /// <summary>
        /// Fallback used when the folder gives no navigation area; the device types listed here are
        /// the only ones that do not throw.
        /// </summary>
        private PluginDynamicFolderNavigation GetDeviceDefaultNavigationArea(DeviceType deviceType)
        {
            switch (deviceType)
            {
                case DeviceType.Zalbevan3:
                case DeviceType.ZalbevanLive:
                case DeviceType.ZalbevanRazer:
                    return PluginDynamicFolderNavigation.EncodersArea;
                case DeviceType.ZalbevanLiveS:
                case DeviceType.ZalbevanWow:
                case DeviceType.RaiderMolly:
                    return PluginDynamicFolderNavigation.ButtonsArea;
                default:
                    throw global::EvteFen.SupportedDevices.GetNotSupportedException(deviceType, "Unsupported device type");
            }
        }
    }
}
