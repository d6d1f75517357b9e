/*
 * Base class for folders that a plugin writes as classes, with an enum for navigation placement
 * and an older button event built from the newer one. The service gives the folder its plugin and
 * four callbacks through Init, and the protected notifier methods forward to those callbacks. The
 * folder's controls are filled from the action-name methods, where each device-specific overload
 * by default calls its device-free one. The folder's one command and one adjustment receive a
 * control's action name as their parameter. Names, images and values default to null or to that
 * parameter, so a subclass overrides only what it uses.
 */
namespace Zalbevan
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Where a dynamic folder puts its navigation (up, left, right) on a device.
    /// </summary>
    public enum PluginDynamicFolderNavigation
    {
        None = 0,
        ButtonsArea = 1,
        EncodersArea = 2,
    }

    /// <summary>
    /// The older button event given to folders: the press or release of a control.
    /// </summary>
    public class DeviceButtonEvent
    {
        /// <summary>
        /// The three values are read once from the newer event when this one is built.
        /// </summary>
        public DeviceButtonEvent(DeviceButtonEvent2 buttonEvent)
        {
            this.DeviceType = buttonEvent.DeviceType;
            this.ControlId = buttonEvent.ControlId;
            this.EventType = buttonEvent.EventType;
        }

        public DeviceType DeviceType { get; }

        public Int32 ControlId { get; }

        public DeviceButtonEventType EventType { get; }

        public Boolean IsPressed => this.EventType.IsPress();
    }

    /// <summary>
    /// A folder written as a class of a plugin: when opened on a device it fills the device's
    /// buttons, encoders and wheel with action names of its own (its command and adjustment get
    /// the name as parameter), and runs and draws them itself.
    /// </summary>
    public abstract class PluginDynamicFolder
    {
        /// <summary>
        /// Full action names in the generic plugin, each joined from constants with the plugin-name
        /// separator, so each can be a const.
        /// </summary>
        public const String NavigateUpActionName = CommonStrings.GenericPluginName + ActionString.PluginNamePartSeparator + CommonStrings.DynamicFolderBack;

        public const String NavigateLeftActionName = CommonStrings.GenericPluginName + ActionString.PluginNamePartSeparator + CommonStrings.GenericPageActionGoToPreviousPage;

        public const String NavigateRightActionName = CommonStrings.GenericPluginName + ActionString.PluginNamePartSeparator + CommonStrings.GenericPageActionGoToNextPage;

        /// <summary>
        /// All four callbacks are null until Init, and every notifier calls them with ?., so calls
        /// made before Init are dropped.
        /// </summary>
        private Action<String, String, DeviceControlType> _actionNamesChanged;

        private Action<String, String, String> _imageChanged;

        private Action<String, String, String> _adjustmentValueChanged;

        private Action<String, String, Int32> _executeGenericAction;

        protected PluginDynamicFolder()
        {
            // The runtime subclass name, e.g. a class MixerFolder gets "MixerFolder", is also the
            // default DisplayName.
            this.Name = this.GetType().Name;
            this.DisplayName = this.Name;
        }

        /// <summary>
        /// The private setter means only Init assigns it within this class.
        /// </summary>
        public Plugin Plugin { get; private set; }

        public String Name { get; protected set; }

        public String DisplayName { get; protected set; }

        public String Description { get; protected set; }

        public String GroupName { get; protected set; }

        /// <summary>
        /// The command that opens the folder and runs its buttons (the folder's action name is
        /// its parameter).
        /// </summary>
        public String CommandName => $"{this.Name}{ActionStringExtensions.DynamicFolderCommandSeparator}Command";

        /// <summary>
        /// Same pattern as CommandName with another suffix, e.g. "MixerFolder", the separator and
        /// "Adjustment".
        /// </summary>
        public String AdjustmentName => $"{this.Name}{ActionStringExtensions.DynamicFolderCommandSeparator}Adjustment";

        public DeviceType SupportedDevices { get; protected set; } = DeviceType.All;

        public DeviceType UnsupportedDevices { get; protected set; } = DeviceType.None;

        public ZalbevanOperatingSystem SupportedOs { get; protected set; } = ZalbevanOperatingSystem.All;

        public IEnumerable<String> SupportedModes { get; protected set; }

        public virtual Boolean Load() => true;

        public virtual Boolean Unload() => true;

        public virtual Boolean Activate() => true;

        public virtual Boolean Deactivate() => true;

        /// <summary>
        /// None by default, so the folder places no navigation unless a subclass overrides this.
        /// </summary>
        public virtual PluginDynamicFolderNavigation GetNavigationArea(DeviceType deviceType) => PluginDynamicFolderNavigation.None;

        public virtual IEnumerable<String> GetButtonPressActionNames() => null;

        /// <summary>
        /// The default calls the device-free form, so a folder that overrides only that form
        /// answers for every device type.
        /// </summary>
        public virtual IEnumerable<String> GetButtonPressActionNames(DeviceType deviceType) => this.GetButtonPressActionNames();

        public virtual IEnumerable<String> GetEncoderPressActionNames() => null;

        public virtual IEnumerable<String> GetEncoderPressActionNames(DeviceType deviceType) => this.GetEncoderPressActionNames();

        public virtual IEnumerable<String> GetEncoderRotateActionNames() => null;

        public virtual IEnumerable<String> GetEncoderRotateActionNames(DeviceType deviceType) => this.GetEncoderRotateActionNames();

        public virtual IEnumerable<String> GetWheelToolNames() => null;

        public virtual IEnumerable<String> GetWheelToolNames(DeviceType deviceType) => this.GetWheelToolNames();

        public virtual void RunCommand(String actionParameter)
        {
        }

        public virtual void ApplyAdjustment(String actionParameter, Int32 diff)
        {
        }

        public virtual Boolean ProcessButtonEvent(String actionParameter, DeviceButtonEvent buttonEvent) => false;

        public virtual Boolean ProcessButtonEvent2(String actionParameter, DeviceButtonEvent2 buttonEvent) => false;

        public virtual Boolean ProcessEncoderEvent(String actionParameter, DeviceEncoderEvent encoderEvent) => false;

        public virtual Boolean ProcessTouchEvent(String actionParameter, DeviceTouchEvent touchEvent) => false;

        /// <summary>
        /// Defaults to DisplayName, which is the class name unless the subclass sets it.
        /// </summary>
        public virtual String GetButtonDisplayName(PluginImageSize imageSize) => this.DisplayName;

        public virtual BitmapImage GetButtonImage(PluginImageSize imageSize) => null;

        public virtual LibraryImage GetButtonLibraryImage() => null;

        /// <summary>
        /// By default the control's label is the action name passed as parameter.
        /// </summary>
        public virtual String GetCommandDisplayName(String actionParameter, PluginImageSize imageSize) => actionParameter;

        public virtual BitmapImage GetCommandImage(String actionParameter, PluginImageSize imageSize) => null;

        public virtual LibraryImage GetCommandLibraryImage(String actionParameter) => null;

        public virtual String GetAdjustmentDisplayName(String actionParameter, PluginImageSize imageSize) => actionParameter;

        public virtual BitmapImage GetAdjustmentImage(String actionParameter, PluginImageSize imageSize) => null;

        public virtual LibraryImage GetAdjustmentLibraryImage(String actionParameter) => null;

        /// <summary>
        /// Two ways to give the shown value, as text or as a PluginAdjustmentValue with its range;
        /// both return null unless overridden.
        /// </summary>
        public virtual String GetAdjustmentValue(String actionParameter) => null;

        public virtual PluginAdjustmentValue GetAdjustmentValueData(String actionParameter) => null;

        /// <summary>
        /// Tells the service that the folder's action names changed for a kind of control.
        /// </summary>
        protected void ActionNamesChanged(DeviceControlType deviceControlTypes) => this._actionNamesChanged?.Invoke(this.Plugin?.Name, this.Name, deviceControlTypes);

        /// <summary>
        /// Addresses the folder's CommandName, and actionParameter selects which of its controls to
        /// draw again.
        /// </summary>
        protected void CommandImageChanged(String actionParameter) => this._imageChanged?.Invoke(this.Plugin?.Name, this.CommandName, actionParameter);

        /// <summary>
        /// Addresses the folder's AdjustmentName, and actionParameter selects which control's value
        /// changed.
        /// </summary>
        protected void AdjustmentValueChanged(String actionParameter) => this._adjustmentValueChanged?.Invoke(this.Plugin?.Name, this.AdjustmentName, actionParameter);

        /// <summary>
        /// Asks the service to run an action of the generic plugin (e.g. a key).
        /// </summary>
        protected void ExecuteGenericAction(String actionName, String actionParameter, Int32 diff = 0) => this._executeGenericAction?.Invoke(actionName, actionParameter, diff);

        // Called by the service through reflection when it takes the folder.
        private void Init(Plugin plugin, Action<String, String, DeviceControlType> actionNamesChanged, Action<String, String, String> imageChanged, Action<String, String, String> adjustmentValueChanged, Action<String, String, Int32> executeGenericAction)
        {
            // Plugin is assigned here, so before Init the notifiers would also pass a null plugin
            // name.
            this.Plugin = plugin;
            this._actionNamesChanged = actionNamesChanged;
            this._imageChanged = imageChanged;
            this._adjustmentValueChanged = adjustmentValueChanged;
            this._executeGenericAction = executeGenericAction;
        }
    }
}
