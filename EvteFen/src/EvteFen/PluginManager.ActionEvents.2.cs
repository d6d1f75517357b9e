/*
 * Exposes plugin-level events on the manager and relays notifications from individual plugins into
 * them, replacing the sender with the manager itself. For most relays, the plugin name, action
 * name and parameter are first joined into one action string by ActionString.ToString. Each
 * event's add and remove accessors update the backing delegate field through a compare-and-swap
 * loop instead of a lock. Adjustment-value and action-state changes also raise the image-changed
 * event, and adjustment values with non-empty text are pushed to both overlays. Plugin setting
 * requests are answered by looking up the plugin's wrapper and reading or writing its settings
 * store.
 */
using System;
using System.Threading;

namespace EvteFen {
    public partial class PluginManager {
        /// <summary>
        /// Combines the new handler with the delegate last read, then stores the result only if the
        /// field still holds that delegate. If another thread changed the field in between,
        /// CompareExchange returns the newer delegate, and the loop retries with it, so a
        /// concurrent subscription is not overwritten.
        /// </summary>
        private static void AddEventHandler<T>(ref EventHandler<T> field, EventHandler<T> value) {
            var current = field;
            EventHandler<T> original;
            do {
                original = current;
                var combined = (EventHandler<T>)Delegate.Combine(original, value);
                current = Interlocked.CompareExchange(ref field, combined, original);
            } while (current != original);
        }
        /// <summary>
        /// Same retry loop as AddEventHandler but with Delegate.Remove; removing a handler that was
        /// never added leaves the list unchanged, and removing the last one stores null.
        /// </summary>
        private static void RemoveEventHandler<T>(ref EventHandler<T> field, EventHandler<T> value) {
            var current = field;
            EventHandler<T> original;
            do {
                original = current;
                var reduced = (EventHandler<T>)Delegate.Remove(original, value);
                current = Interlocked.CompareExchange(ref field, reduced, original);
            } while (current != original);
        }
        public event EventHandler<PluginActionsChangedEventArgs> PluginActionsChanged {
            add => AddEventHandler(ref actionsChangedHandler, value);
            remove => RemoveEventHandler(ref actionsChangedHandler, value);
        }
        /// <summary>
        /// The null-conditional invoke reads the field once, so a concurrent unsubscribe cannot
        /// empty it between the null check and the call.
        /// </summary>
        private void OnPluginActionsChanged(Object o, PluginActionsChangedEventArgs e) => actionsChangedHandler?.Invoke(this, e);
        public event EventHandler<PluginActionImageChangedEventArgs> PluginActionImageChanged {
            add => AddEventHandler(ref actionImageChangedHandler, value);
            remove => RemoveEventHandler(ref actionImageChangedHandler, value);
        }
        /// <summary>
        /// Public overload for callers that already have a formatted action name; the private
        /// overload below funnels plugin events into it.
        /// </summary>
        public void OnPluginActionImageChanged(string actionName, bool affectsAllParameters) =>
                actionImageChangedHandler?.Invoke(this, new PluginActionImageChangedEventArgs(actionName, affectsAllParameters));
        private void OnPluginActionImageChanged(Object o, ActionImageChangedEventArgs e) {
            // Joins the three parts so subscribers receive one action string rather than separate
            // plugin, action and parameter values.
            var actionName = ActionString.ToString(e.PluginName, e.ActionName, e.ActionParameter);
            OnPluginActionImageChanged(actionName, e.AffectsAllParameters);
        }
        public event EventHandler<PluginAdjustmentValueChangedEventArgs> PluginAdjustmentValueChanged {
            add => AddEventHandler(ref adjustmentValueChangedHandler, value);
            remove => RemoveEventHandler(ref adjustmentValueChangedHandler, value);
        }
        private void OnPluginAdjustmentValueChanged(object o, AdjustmentValueChangedEventArgs e) {
            var actionName = ActionString.ToString(e.PluginName, e.ActionName, e.ActionParameter);

            adjustmentValueChangedHandler?.Invoke(this, new PluginAdjustmentValueChangedEventArgs(actionName, e.AffectsAllParameters, e.AdjustmentValue));
            // The same arguments are passed on as an image change, so the button image is
            // refreshed for the same plugin, action, parameter and AffectsAllParameters flag after
            // value subscribers run.
            OnPluginActionImageChanged(o, e);
            string valueText = null;
            if (e.AdjustmentValue != null) {
                valueText = e.AdjustmentValue.GetValueString();
                // A null value or empty text leaves both overlays untouched; otherwise each
                // overlay gets the same text keyed by the action string.
                if (!string.IsNullOrEmpty(valueText)) {
                    evteFen.Overlay.UpdateSecondaryText(valueText, actionName);
                    evteFen.Overlay72.UpdateSecondaryText(valueText, actionName);
                }
            }
        }
        public event EventHandler<PluginActionExecutedEventArgs> PluginActionExecuted {
            add => AddEventHandler(ref actionExecutedHandler, value);
            remove => RemoveEventHandler(ref actionExecutedHandler, value);
        }
        private void InvokePluginActionExecuted(string actionName, int actionParametersCount) =>
                actionExecutedHandler?.Invoke(this, new PluginActionExecutedEventArgs(actionName, actionParametersCount));
        public event EventHandler<PluginActionStateChangedEventArgs> PluginActionStateChanged {
            add => AddEventHandler(ref actionStateChangedHandler, value);
            remove => RemoveEventHandler(ref actionStateChangedHandler, value);
        }
        private void OnPluginActionStateChanged(Object o, ActionStateChangedEventArgs e) {
            var actionName = ActionString.ToString(e.PluginName, e.ActionName, e.ActionParameter);

            actionStateChangedHandler?.Invoke(this, new PluginActionStateChangedEventArgs(actionName, e.ActionStateIndex, e.ActionState));
            // AffectsAllParameters is derived from the parameter: a null ActionParameter means
            // every parameter variant of the action is refreshed, while a value such as "vol"
            // limits the refresh to that one.
            OnPluginActionImageChanged(o, new ActionImageChangedEventArgs(e.PluginName, e.ActionName, e.ActionParameter, e.ActionParameter == null));
        }
        public event EventHandler<PluginDynamicPageActionsChangedEventArgs> PluginDynamicPageActionsChanged {
            add => AddEventHandler(ref dynamicPageActionsChangedHandler, value);
            remove => RemoveEventHandler(ref dynamicPageActionsChangedHandler, value);
        }
        private void OnPluginDynamicPageActionsChanged(Object o, DynamicPageActionsChangedEventArgs e) =>
                dynamicPageActionsChangedHandler?.Invoke(this, new PluginDynamicPageActionsChangedEventArgs(e.PluginName, e.PageName));
        public event EventHandler<PluginDynamicFolderActionNamesChangedEventArgs> PluginDynamicFolderActionNamesChanged {
            add => AddEventHandler(ref dynamicFolderActionNamesChangedHandler, value);
            remove => RemoveEventHandler(ref dynamicFolderActionNamesChangedHandler, value);
        }
        /// <summary>
        /// Passes the plugin's arguments through unchanged; only the sender is replaced with the
        /// manager.
        /// </summary>
        private void OnActionNamesChanged(Object o, PluginDynamicFolderActionNamesChangedEventArgs e) => dynamicFolderActionNamesChangedHandler?.Invoke(this, e);
        private void OnPluginPluginSettingRequest(object o, PluginSettingRequestEventArgs e) {
            // Requests naming a plugin with no wrapper are dropped without any SetValue or
            // SetNames call on the arguments.
            if (!TryGetPluginWrapper(e.PluginName, out var pluginWrapper)) {
                return;
            }
            switch (e.RequestType) {
                case PluginSettingRequestType.Get: {
                        // Get the setting value and give it to PluginSettingRequestEventArgs
                        if (pluginWrapper.PluginSettings.TryGetValue(e.SettingName, out var setting)) {
                            e.SetValue(true, setting.SettingValue);
                        } else {
                            // Reporting false with a null value lets the requester tell a missing
                            // setting apart from one stored as null.
                            e.SetValue(false, null);
                        }
                        break;
                    }
                case PluginSettingRequestType.Set: {
                        // Set the setting value.
                        pluginWrapper.PluginSettings.SetValue(e.SettingName, e.SettingValue, e.BackupOnline);
                        break;
                    }
                case PluginSettingRequestType.Remove: {
                        // Remove the setting value.
                        pluginWrapper.PluginSettings.RemoveValue(e.SettingName);
                        break;
                    }
                case PluginSettingRequestType.GetKeys: {
                        // Get the setting keys and give it to PluginSettingRequestEventArgs
                        e.SetNames(pluginWrapper.PluginSettings.GetKeys());
                        break;
                    }
                default: {
                        // Logs the numeric request type; the arguments are left unanswered, as
                        // with an unknown plugin.
                        Zalbevan.Tracer.Trace($"Unknown PluginSettingRequestType: {(int)e.RequestType}");
                        break;
                    }
            }
        }
        public event EventHandler<PluginStatusChangedEventArgs> PluginStatusChanged {
            add => AddEventHandler(ref pluginStatusChangedHandler, value);
            remove => RemoveEventHandler(ref pluginStatusChangedHandler, value);
        }
        /// <summary>
        /// Relays the plugin's status arguments unchanged, with the manager as sender.
        /// </summary>
        private void OnPluginStatusChanged(Object o, PluginStatusChangedEventArgs e) => pluginStatusChangedHandler?.Invoke(this, e);
        public event EventHandler<PluginPreferenceChangedEventArgs> PluginPreferenceChanged {
            add => AddEventHandler(ref pluginPreferenceChangedHandler, value);
            remove => RemoveEventHandler(ref pluginPreferenceChangedHandler, value);
        }
        /// <summary>
        /// Relays preference changes the same way as status changes.
        /// </summary>
        private void OnPluginPreferenceChanged(Object o, PluginPreferenceChangedEventArgs e) => pluginPreferenceChangedHandler?.Invoke(this, e);
    }
}
