/*
 * Declares the events through which the plugin notifies its host, and the methods that raise them
 * with the plugin's name as the first event argument. Each raise method runs the attached handlers
 * synchronously on the caller's thread and does nothing when no handler is attached.
 * PluginActionsChangedRequest is raised by RaisePluginActionsChanged in the action code.
 */
namespace Zalbevan
{
    using System;

    public abstract partial class Plugin
    {
        public event EventHandler<ActionImageChangedEventArgs> ActionImageChanged;

        public event EventHandler<ActionStateChangedEventArgs> ActionStateChanged;

        public event EventHandler<AdjustmentValueChangedEventArgs> AdjustmentValueChanged;

        public event EventHandler<PluginActionEditorControlsInvalidatedEventArgs> ActionEditorControlsInvalidated;

        public event EventHandler<PluginActionEditorListboxItemsChangedEventArgs> ActionEditorListboxItemsChanged;

        public event EventHandler<DynamicPageActionsChangedEventArgs> DynamicPageActionsChanged;

        public event EventHandler<ExecuteGenericActionRequestEventArgs> ExecuteGenericActionRequest;

        public event EventHandler<PluginSettingRequestEventArgs> PluginSettingRequest;

        public event EventHandler<PluginStatusChangedEventArgs> PluginStatusChanged;

        public event EventHandler<PluginModeChangedEventArgs> ModeChanged;

        public event EventHandler<PluginActionsChangedEventArgs> PluginActionsChangedRequest;

        /// <summary>
        /// Tells the service to draw an action's image again (every parameter's with a null
        /// parameter).
        /// </summary>
        public void OnActionImageChanged(String actionName, String actionParameter, Boolean affectsAllParameters = false)
            => this.ActionImageChanged?.Invoke(this, new ActionImageChangedEventArgs(this.Name, actionName, actionParameter, affectsAllParameters || actionParameter == null));

        /// <summary>
        /// The state index and state text go to handlers as given; nothing is checked here.
        /// </summary>
        public void OnActionStateChanged(String actionName, String actionParameter, Int32 actionStateIndex, String actionState)
            => this.ActionStateChanged?.Invoke(this, new ActionStateChangedEventArgs(this.Name, actionName, actionParameter, actionStateIndex, actionState));

        /// <summary>
        /// There is no all-parameters flag here: only a null parameter marks every parameter of the
        /// action.
        /// </summary>
        public void OnAdjustmentValueChanged(String actionName, String actionParameter, PluginAdjustmentValue adjustmentValue)
            => this.AdjustmentValueChanged?.Invoke(this, new AdjustmentValueChangedEventArgs(this.Name, actionName, actionParameter, actionParameter == null, adjustmentValue));

        public void OnDynamicPageActionsChanged(String pageName)
            => this.DynamicPageActionsChanged?.Invoke(this, new DynamicPageActionsChangedEventArgs(this.Name, pageName));

        /// <summary>
        /// Internal, so these two events are raised only by code in this assembly.
        /// </summary>
        internal void OnActionEditorControlsInvalidated(String actionEditorName)
            => this.ActionEditorControlsInvalidated?.Invoke(this, new PluginActionEditorControlsInvalidatedEventArgs(this.Name, actionEditorName));

        internal void OnActionEditorListboxItemsChanged(String actionEditorName, String controlName)
            => this.ActionEditorListboxItemsChanged?.Invoke(this, new PluginActionEditorListboxItemsChangedEventArgs(this.Name, actionEditorName, controlName));
    }
}
