/*
 * Base class for actions that a plugin writes as classes, with the derived command and adjustment
 * kinds. The base keeps a locked list of parameter values and has protected virtual hooks for
 * load, unload, run and device events. The internal Invoke members are how the service reaches
 * those hooks; the run, apply and event members return false without calling the hook when the
 * action is disabled. Commands and adjustments differ in the flag passed to the base and in which
 * hooks supply names, images and values. Change notifications go through Plugin and do nothing
 * until Plugin is set.
 */
namespace Zalbevan
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// An action written as a class of the plugin: it runs its own code, gives its own names and
    /// images, and can have parameters that it adds and removes while it runs.
    /// </summary>
    public abstract class PluginDynamicAction : PluginAction
    {
        /// <summary>
        /// Guards _parameters, which can be changed by the plugin while the service reads the list.
        /// </summary>
        private readonly Object _parametersLock = new Object();

        private readonly List<PluginActionParameter> _parameters = new List<PluginActionParameter>();

        /// <summary>
        /// The base receives a null name; the name is taken from the class below.
        /// </summary>
        protected PluginDynamicAction(Boolean isCommand, String displayName, String description, String groupName, Boolean hasReset, DeviceType supportedDevices)
            : base(isCommand, null, displayName, description, groupName, false, hasReset, null, null, supportedDevices)
        {
            // GetType gives the runtime subclass, e.g. a class MuteCommand gets the Name
            // "MuteCommand".
            this.Name = this.GetType().Name;
            if (String.IsNullOrEmpty(displayName))
            {
                this.DisplayName = this.Name;
            }
        }

        /// <summary>
        /// The name of the command that changes workspaces.
        /// </summary>
        public const String ChangeWorkspaceCommand = "ChangeWorkspace";

        /// <summary>
        /// Set from within the assembly; until then ParametersChanged and ActionImageChanged do
        /// nothing.
        /// </summary>
        public Plugin Plugin { get; internal set; }

        /// <summary>
        /// Goes through the virtual GetParameters, so an override also replaces the list returned
        /// here.
        /// </summary>
        public override IEnumerable<PluginActionParameter> GetActionParameters() => this.GetParameters();

        /// <summary>
        /// The parameters; false when the action has none.
        /// </summary>
        public Boolean TryGetParameters(out PluginActionParameter[] parameters)
        {
            // Uses the virtual GetParameters, so an override's result counts, and a null from an
            // override gives false.
            parameters = this.GetParameters();
            return parameters != null && parameters.Length > 0;
        }

        /// <summary>
        /// Adds a parameter value the action can be assigned with.
        /// </summary>
        public PluginActionParameter AddParameter(String name, String displayName, String groupName)
        {
            // Built before taking the lock; the constructor falls back to the name when
            // displayName is null or empty.
            var parameter = new PluginActionParameter(name, displayName, groupName);
            lock (this._parametersLock)
            {
                // Removes any parameter whose name differs only in case, so adding "Mute" and then
                // "mute" leaves one entry, the newer one, at the end.
                this._parameters.RemoveAll(p => String.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
                this._parameters.Add(parameter);
            }

            // Set only here; the removal methods do not change it.
            this.HasParameter = true;
            return parameter;
        }

        public Boolean RemoveParameter(String name)
        {
            lock (this._parametersLock)
            {
                // True only when at least one parameter matched, ignoring case.
                return this._parameters.RemoveAll(p => String.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)) > 0;
            }
        }

        public void RemoveAllParameters()
        {
            lock (this._parametersLock)
            {
                this._parameters.Clear();
            }
        }

        /// <summary>
        /// Tells the service that the parameter list changed.
        /// </summary>
        public void ParametersChanged() => this.Plugin?.PluginActionsChanged(true, true);

        /// <summary>
        /// Tells the service to draw the action's image again (all parameters' with null).
        /// </summary>
        public void ActionImageChanged(String actionParameter = null) => this.Plugin?.OnActionImageChanged(this.Name, actionParameter, actionParameter == null);

        /// <summary>
        /// Returns a copy taken under the lock, so callers can enumerate it while other threads add
        /// or remove parameters.
        /// </summary>
        protected virtual PluginActionParameter[] GetParameters()
        {
            lock (this._parametersLock)
            {
                return this._parameters.ToArray();
            }
        }

        protected virtual Boolean OnLoad() => true;

        protected virtual Boolean OnUnload() => true;

        protected virtual void RunCommand(String actionParameter)
        {
        }

        /// <summary>
        /// The defaults of these event hooks return false, so an action that does not override them
        /// reports the event as not handled.
        /// </summary>
        protected virtual Boolean ProcessButtonEvent2(String actionParameter, DeviceButtonEvent2 buttonEvent) => false;

        protected virtual Boolean ProcessEncoderEvent(String actionParameter, DeviceEncoderEvent encoderEvent) => false;

        protected virtual Boolean ProcessTouchEvent(String actionParameter, DeviceTouchEvent touchEvent) => false;

        protected virtual PluginProfileActionData GetProfileActionData() => null;

        internal abstract String InvokeGetDisplayName(String actionParameter, PluginImageSize imageSize);

        internal abstract BitmapImage InvokeGetImage(String actionParameter, PluginImageSize imageSize);

        internal abstract LibraryImage InvokeGetLibraryImage(String actionParameter);

        /// <summary>
        /// These wrappers let code inside the assembly call protected hooks of plugin subclasses.
        /// </summary>
        internal Boolean InvokeOnLoad() => this.OnLoad();

        internal Boolean InvokeOnUnload() => this.OnUnload();

        internal PluginActionParameter[] InvokeGetParameters() => this.GetParameters();

        /// <summary>
        /// Runs the command (for an adjustment its reset); false for a disabled action.
        /// </summary>
        internal Boolean InvokeRunCommand(String actionParameter)
        {
            // A disabled action reports false and its RunCommand is not called.
            if (!this.IsEnabled)
            {
                return false;
            }

            this.RunCommand(actionParameter);
            return true;
        }

        /// <summary>
        /// &amp;&amp; short-circuits, so the hook is not called at all while the action is
        /// disabled.
        /// </summary>
        internal Boolean InvokeProcessButtonEvent(String actionParameter, DeviceButtonEvent2 buttonEvent) => this.IsEnabled && this.ProcessButtonEvent2(actionParameter, buttonEvent);

        internal Boolean InvokeProcessEncoderEvent(String actionParameter, DeviceEncoderEvent encoderEvent) => this.IsEnabled && this.ProcessEncoderEvent(actionParameter, encoderEvent);

        internal Boolean InvokeProcessTouchEvent(String actionParameter, DeviceTouchEvent touchEvent) => this.IsEnabled && this.ProcessTouchEvent(actionParameter, touchEvent);

        internal PluginProfileActionData InvokeGetProfileActionData() => this.GetProfileActionData();
    }

    /// <summary>
    /// A command written as a class of the plugin.
    /// </summary>
    public abstract class PluginDynamicCommand : PluginDynamicAction
    {
        protected PluginDynamicCommand()
            : this(null, null, null, DeviceType.All)
        {
        }

        protected PluginDynamicCommand(DeviceType supportedDevices)
            : this(null, null, null, supportedDevices)
        {
        }

        protected PluginDynamicCommand(String displayName, String description, String groupName)
            : this(displayName, description, groupName, DeviceType.All)
        {
        }

        /// <summary>
        /// Commands pass isCommand true and hasReset false to the base, so a command never has a
        /// reset.
        /// </summary>
        protected PluginDynamicCommand(String displayName, String description, String groupName, DeviceType supportedDevices)
            : base(true, displayName, description, groupName, false, supportedDevices)
        {
        }

        /// <summary>
        /// Each of these returns null unless the subclass overrides it.
        /// </summary>
        protected virtual String GetCommandDisplayName(String actionParameter, PluginImageSize imageSize) => null;

        protected virtual BitmapImage GetCommandImage(String actionParameter, PluginImageSize imageSize) => null;

        protected virtual LibraryImage GetCommandLibraryImage(String actionParameter) => null;

        internal override String InvokeGetDisplayName(String actionParameter, PluginImageSize imageSize) => this.GetCommandDisplayName(actionParameter, imageSize);

        internal override BitmapImage InvokeGetImage(String actionParameter, PluginImageSize imageSize) => this.GetCommandImage(actionParameter, imageSize);

        internal override LibraryImage InvokeGetLibraryImage(String actionParameter) => this.GetCommandLibraryImage(actionParameter);
    }

    /// <summary>
    /// An adjustment written as a class of the plugin; its reset command runs RunCommand.
    /// </summary>
    public abstract class PluginDynamicAdjustment : PluginDynamicAction
    {
        protected PluginDynamicAdjustment(Boolean hasReset)
            : this(null, null, null, hasReset, DeviceType.All)
        {
        }

        protected PluginDynamicAdjustment(Boolean hasReset, DeviceType supportedDevices)
            : this(null, null, null, hasReset, supportedDevices)
        {
        }

        protected PluginDynamicAdjustment(String displayName, String description, String groupName, Boolean hasReset)
            : this(displayName, description, groupName, hasReset, DeviceType.All)
        {
        }

        /// <summary>
        /// Adjustments pass isCommand false and hand hasReset through unchanged.
        /// </summary>
        protected PluginDynamicAdjustment(String displayName, String description, String groupName, Boolean hasReset, DeviceType supportedDevices)
            : base(false, displayName, description, groupName, hasReset, supportedDevices)
        {
        }

        /// <summary>
        /// The lowest and highest value the adjustment reaches, when it has limits.
        /// </summary>
        public Double? AdjustmentMinValue { get; protected set; }

        public Double? AdjustmentMaxValue { get; protected set; }

        protected virtual void ApplyAdjustment(String actionParameter, Int32 diff)
        {
        }

        protected virtual String GetAdjustmentDisplayName(String actionParameter, PluginImageSize imageSize) => null;

        protected virtual BitmapImage GetAdjustmentImage(String actionParameter, PluginImageSize imageSize) => null;

        protected virtual LibraryImage GetAdjustmentLibraryImage(String actionParameter) => null;

        /// <summary>
        /// The value shown beside the adjustment; null for none.
        /// </summary>
        protected virtual String GetAdjustmentValue(String actionParameter) => null;

        /// <summary>
        /// Tells the service that the shown value changed.
        /// </summary>
        public void AdjustmentValueChanged(String actionParameter = null)
            => this.Plugin?.OnAdjustmentValueChanged(this.Name, actionParameter, this.GetAdjustmentValue(actionParameter) is { } value ? new PluginAdjustmentValue(value) : null);

        /// <summary>
        /// As with InvokeRunCommand, a disabled action returns false and ApplyAdjustment is not
        /// called; the diff is passed as given.
        /// </summary>
        internal Boolean InvokeApplyAdjustment(String actionParameter, Int32 diff)
        {
            if (!this.IsEnabled)
            {
                return false;
            }

            this.ApplyAdjustment(actionParameter, diff);
            return true;
        }

        /// <summary>
        /// Unlike the apply path, this is not gated by IsEnabled.
        /// </summary>
        internal String InvokeGetAdjustmentValue(String actionParameter) => this.GetAdjustmentValue(actionParameter);

        internal override String InvokeGetDisplayName(String actionParameter, PluginImageSize imageSize) => this.GetAdjustmentDisplayName(actionParameter, imageSize);

        internal override BitmapImage InvokeGetImage(String actionParameter, PluginImageSize imageSize) => this.GetAdjustmentImage(actionParameter, imageSize);

        internal override LibraryImage InvokeGetLibraryImage(String actionParameter) => this.GetAdjustmentLibraryImage(actionParameter);
    }
}
