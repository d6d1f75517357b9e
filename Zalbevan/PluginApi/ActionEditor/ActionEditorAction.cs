/*
 * Ties each action to an ActionEditor and marks it with the action-editor profile action type.
 * ActionEditorCommand and ActionEditorAdjustment map the internal Invoke calls onto protected
 * virtual methods a plugin overrides; those methods default to false or null. Run and adjust calls
 * swap a null parameter set for an empty one, while display-name, image and device-event calls
 * pass parameters through as given.
 */
namespace Zalbevan
{
    using System;

    /// <summary>
    /// An action whose values the user sets in an action editor: each assignment keeps its own
    /// values (ActionEditorActionParameters), and the action runs with them.
    /// </summary>
    public abstract class ActionEditorAction : PluginAction
    {
        protected ActionEditorAction(Boolean isCommand, DeviceType supportedDevices)
            : base(isCommand, null, null, null, null, true, false, null, null, supportedDevices)
        {
            // Name comes from the runtime type name, so it is the same for every instance of one
            // class; DisplayName starts equal to it.
            this.Name = this.GetType().Name;
            this.DisplayName = this.Name;
            // The editor gets this action as its owner and reaches the plugin through Plugin.
            this.ActionEditor = new ActionEditor(this);
            this.MakeProfileAction(PluginAction.ActionEditorProfileActionType);
        }

        public ActionEditor ActionEditor { get; }

        /// <summary>
        /// Until this is set, the editor's ControlsInvalidated and ListboxItemsChanged calls do
        /// nothing, because they go through Plugin with null-conditional access.
        /// </summary>
        public Plugin Plugin { get; internal set; }

        /// <summary>
        /// All three defaults return false; a subclass overrides only the device events its action
        /// takes.
        /// </summary>
        protected virtual Boolean ProcessButtonEvent2(ActionEditorActionParameters actionParameters, DeviceButtonEvent2 buttonEvent) => false;

        protected virtual Boolean ProcessEncoderEvent(ActionEditorActionParameters actionParameters, DeviceEncoderEvent encoderEvent) => false;

        protected virtual Boolean ProcessTouchEvent(ActionEditorActionParameters actionParameters, DeviceTouchEvent touchEvent) => false;

        /// <summary>
        /// The three abstract hooks below are implemented by each subclass, which forwards them to
        /// its own protected overrides.
        /// </summary>
        internal abstract Boolean InvokeRunCommand(ActionEditorActionParameters actionParameters);

        internal abstract String InvokeGetDisplayName(ActionEditorActionParameters actionParameters);

        internal abstract BitmapImage InvokeGetImage(ActionEditorActionParameters actionParameters, PluginImageSize imageSize);

        /// <summary>
        /// Device events are forwarded with the parameters unchanged, so a null set arrives as
        /// null.
        /// </summary>
        internal Boolean InvokeProcessButtonEvent(ActionEditorActionParameters actionParameters, DeviceButtonEvent2 buttonEvent) => this.ProcessButtonEvent2(actionParameters, buttonEvent);

        internal Boolean InvokeProcessEncoderEvent(ActionEditorActionParameters actionParameters, DeviceEncoderEvent encoderEvent) => this.ProcessEncoderEvent(actionParameters, encoderEvent);

        internal Boolean InvokeProcessTouchEvent(ActionEditorActionParameters actionParameters, DeviceTouchEvent touchEvent) => this.ProcessTouchEvent(actionParameters, touchEvent);
    }

    /// <summary>
    /// A command with an action editor.
    /// </summary>
    public abstract class ActionEditorCommand : ActionEditorAction
    {
        /// <summary>
        /// Without an argument the command supports DeviceType.All.
        /// </summary>
        protected ActionEditorCommand()
            : this(DeviceType.All)
        {
        }

        protected ActionEditorCommand(DeviceType supportedDevices)
            : base(true, supportedDevices)
        {
        }

        /// <summary>
        /// Runs the command with an assignment's values; false when it failed.
        /// </summary>
        protected virtual Boolean RunCommand(ActionEditorActionParameters actionParameters) => false;

        protected virtual String GetCommandDisplayName(ActionEditorActionParameters actionParameters) => null;

        protected virtual BitmapImage GetCommandImage(ActionEditorActionParameters actionParameters, Int32 imageWidth, Int32 imageHeight) => null;

        /// <summary>
        /// A null set becomes an empty one, so RunCommand can call GetString directly; GetString
        /// then returns null for every control name.
        /// </summary>
        internal override Boolean InvokeRunCommand(ActionEditorActionParameters actionParameters) => this.RunCommand(actionParameters ?? new ActionEditorActionParameters());

        /// <summary>
        /// Unlike run, display name and image receive the parameters as they come, so overrides
        /// must allow for null.
        /// </summary>
        internal override String InvokeGetDisplayName(ActionEditorActionParameters actionParameters) => this.GetCommandDisplayName(actionParameters);

        internal override BitmapImage InvokeGetImage(ActionEditorActionParameters actionParameters, PluginImageSize imageSize) => this.GetCommandImage(actionParameters, imageSize.GetWidth(), imageSize.GetWidth());
    }

    /// <summary>
    /// An adjustment with an action editor; its reset runs RunCommand.
    /// </summary>
    public abstract class ActionEditorAdjustment : ActionEditorAction
    {
        protected ActionEditorAdjustment(Boolean hasReset)
            : this(hasReset, DeviceType.All)
        {
        }

        /// <summary>
        /// Passes false as isCommand to the base and keeps hasReset in HasReset.
        /// </summary>
        protected ActionEditorAdjustment(Boolean hasReset, DeviceType supportedDevices)
            : base(false, supportedDevices)
        {
            this.HasReset = hasReset;
        }

        protected virtual Boolean ApplyAdjustment(ActionEditorActionParameters actionParameters, Int32 diff) => false;

        protected virtual Boolean RunCommand(ActionEditorActionParameters actionParameters) => false;

        protected virtual String GetAdjustmentDisplayName(ActionEditorActionParameters actionParameters) => null;

        protected virtual BitmapImage GetAdjustmentImage(ActionEditorActionParameters actionParameters, Int32 imageWidth, Int32 imageHeight) => null;

        /// <summary>
        /// Like the reset, the adjustment swaps a null parameter set for an empty one and hands
        /// diff on unchanged.
        /// </summary>
        internal Boolean InvokeApplyAdjustment(ActionEditorActionParameters actionParameters, Int32 diff) => this.ApplyAdjustment(actionParameters ?? new ActionEditorActionParameters(), diff);

        internal override Boolean InvokeRunCommand(ActionEditorActionParameters actionParameters) => this.RunCommand(actionParameters ?? new ActionEditorActionParameters());

        internal override String InvokeGetDisplayName(ActionEditorActionParameters actionParameters) => this.GetAdjustmentDisplayName(actionParameters);

        internal override BitmapImage InvokeGetImage(ActionEditorActionParameters actionParameters, PluginImageSize imageSize) => this.GetAdjustmentImage(actionParameters, imageSize.GetWidth(), imageSize.GetWidth());
    }
}
