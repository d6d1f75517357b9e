/*
 * Relays notifications raised by loaded plugins to subscribers of the manager, and answers
 * requests that plugins make for settings and online files. Each private On... handler receives a
 * plugin-level event and usually merges its plugin name, action name and parameter into one action
 * string via ActionString.ToString. It then raises a manager-level event with this manager as
 * sender. Public events keep subscribers in delegate fields through explicit add/remove accessors,
 * and the raising code uses null-conditional calls so nothing fires without subscribers.
 * Adjustment value and action state changes also raise the image-changed event, and adjustment
 * values also update the secondary text of both overlays.
 */
namespace EvteFen
{
    using System;

    public partial class PluginManager
    {
        /// <summary>
        /// Subscribers are combined into a private delegate field instead of a compiler-generated
        /// one, so the raising methods below invoke that field directly.
        /// </summary>
        public event EventHandler<PluginActionImageChangedEventArgs> PluginActionImageChanged
        {
            add { this.actionImageChangedHandler += value; }
            remove { this.actionImageChangedHandler -= value; }
        }

        public event EventHandler<PluginAdjustmentValueChangedEventArgs> PluginAdjustmentValueChanged
        {
            add { this.adjustmentValueChangedHandler += value; }
            remove { this.adjustmentValueChangedHandler -= value; }
        }

        public event EventHandler<PluginActionExecutedEventArgs> PluginActionExecuted
        {
            add { this.actionExecutedHandler += value; }
            remove { this.actionExecutedHandler -= value; }
        }

        public event EventHandler<PluginActionStateChangedEventArgs> PluginActionStateChanged
        {
            add { this.actionStateChangedHandler += value; }
            remove { this.actionStateChangedHandler -= value; }
        }

        public event EventHandler<PluginDynamicPageActionsChangedEventArgs> PluginDynamicPageActionsChanged
        {
            add { this.dynamicPageActionsChangedHandler += value; }
            remove { this.dynamicPageActionsChangedHandler -= value; }
        }

        public event EventHandler<PluginDynamicFolderActionNamesChangedEventArgs> PluginDynamicFolderActionNamesChanged
        {
            add { this.dynamicFolderActionNamesChangedHandler += value; }
            remove { this.dynamicFolderActionNamesChangedHandler -= value; }
        }

        /// <summary>
        /// Public so the image-changed notification can also be raised with an action name that is
        /// already built, outside the plugin event path.
        /// </summary>
        public void OnPluginActionImageChanged(string actionName, bool affectsAllParameters)
        {
            this.actionImageChangedHandler?.Invoke(this, new PluginActionImageChangedEventArgs(actionName, affectsAllParameters));
        }

        private void OnPluginActionImageChanged(object plugin, ActionImageChangedEventArgs args)
        {
            var actionName = ActionString.ToString(args.PluginName, args.ActionName, args.ActionParameter);
            this.OnPluginActionImageChanged(actionName, args.AffectsAllParameters);
        }

        /// <summary>
        /// Order matters: value subscribers are notified first, then the image-changed event, and
        /// only then the overlays, which are skipped when no printable value exists.
        /// </summary>
        private void OnPluginAdjustmentValueChanged(object plugin, AdjustmentValueChangedEventArgs args)
        {
            var actionName = ActionString.ToString(args.PluginName, args.ActionName, args.ActionParameter);

            // Copying the delegate into a local makes the null check and the call use the same
            // subscriber list, even if a handler unsubscribes in between.
            var eventHandler = this.adjustmentValueChangedHandler;

            if (eventHandler != null)
            {
                eventHandler(this, new PluginAdjustmentValueChangedEventArgs(actionName, args.AffectsAllParameters, args.AdjustmentValue));
            }

            this.OnPluginActionImageChanged(plugin, new ActionImageChangedEventArgs(args.PluginName, args.ActionName, args.ActionParameter, args.AffectsAllParameters));

            var adjustmentValue = default(string);

            // The assignment inside the condition runs only when AdjustmentValue is not null. A
            // null value or an empty GetValueString result returns early, so the image-changed
            // event has still fired but the overlays keep their old text.
            if ((args.AdjustmentValue == null) || String.IsNullOrEmpty(adjustmentValue = args.AdjustmentValue.GetValueString()))
            {
                return;
            }

            // Both overlays receive the same text and action name.
            this.evteFen.Overlay.UpdateSecondaryText(adjustmentValue, actionName);
            this.evteFen.Overlay72.UpdateSecondaryText(adjustmentValue, actionName);
        }

        private void InvokePluginActionExecuted(String actionName, Int32 value)
        {
            this.actionExecutedHandler?.Invoke(this, new PluginActionExecutedEventArgs(actionName, value));
        }

#pragma warning disable CA1822
        private void OnPluginActionStateChanged(object plugin, ActionStateChangedEventArgs args)
        {
            var actionName = ActionString.ToString(args.PluginName, args.ActionName, args.ActionParameter);
            this.actionStateChangedHandler?.Invoke(this, new PluginActionStateChangedEventArgs(actionName, args.ActionStateIndex, args.ActionState));
            // An action state change without a parameter is reported as affecting all parameters;
            // one with a parameter affects only that parameter.
            this.OnPluginActionImageChanged(plugin, new ActionImageChangedEventArgs(args.PluginName, args.ActionName, args.ActionParameter, args.ActionParameter == null));
        }
#pragma warning restore CA1822

        private void OnPluginDynamicPageActionsChanged(object plugin, DynamicPageActionsChangedEventArgs args)
        {
            this.dynamicPageActionsChangedHandler?.Invoke(this, new PluginDynamicPageActionsChangedEventArgs(args.PluginName, args.PageName));
        }

        private void OnActionNamesChanged(object plugin, PluginDynamicFolderActionNamesChangedEventArgs e)
        {
            this.dynamicFolderActionNamesChangedHandler?.Invoke(this, e);
        }

        /// <summary>
        /// Requests naming a plugin that has no wrapper are ignored, and the event args are left
        /// untouched.
        /// </summary>
        private void OnPluginPluginSettingRequest(object plugin, PluginSettingRequestEventArgs e)
        {
            if (!this.TryGetPluginWrapper(e.PluginName, out var wrapper))
            {
                return;
            }

            switch (e.RequestType)
            {
                case PluginSettingRequestType.GetValue:
                    // The found flag and the value are returned together; when the key is missing,
                    // setting is null, so the caller gets false and a null value.
                    e.SetValue(wrapper.PluginSettings.TryGetValue(e.SettingName, out var setting), setting?.SettingValue);
                    break;

                case PluginSettingRequestType.SetValue:
                    wrapper.PluginSettings.SetValue(e.SettingName, e.SettingValue, e.BackupOnline);
                    break;

                case PluginSettingRequestType.RemoveValue:
                    wrapper.PluginSettings.RemoveValue(e.SettingName);
                    break;

                case PluginSettingRequestType.GetNames:
                    e.SetNames(wrapper.PluginSettings.GetKeys());
                    break;

                // Unknown request types are only traced, and the request gets no answer.
                default:
                    Tracer.Trace($"EvteFen.OnPluginPluginSettingRequest: Invalid type of PluginSettingRequestEventArgs {e.RequestType}");
                    break;
            }
        }

        public event EventHandler<PluginStatusChangedEventArgs> PluginStatusChanged
        {
            add { this.pluginStatusChangedHandler += value; }
            remove { this.pluginStatusChangedHandler -= value; }
        }

        private void OnPluginStatusChanged(object plugin, PluginStatusChangedEventArgs e)
        {
            this.pluginStatusChangedHandler?.Invoke(this, e);
        }

        public event EventHandler<PluginPreferenceChangedEventArgs> PluginPreferenceChanged
        {
            add { this.pluginPreferenceChangedHandler += value; }
            remove { this.pluginPreferenceChangedHandler -= value; }
        }

        private void OnPluginPreferenceChanged(object plugin, PluginPreferenceChangedEventArgs e)
        {
            this.pluginPreferenceChangedHandler?.Invoke(this, e);
        }

        /// <summary>
        /// Calls GetPluginWithRetries, which may block the calling thread for seconds. It then
        /// builds the download address from the cloud configuration base URL, the plugin name and
        /// the file name.
        /// </summary>
        private void OnGetOnlineFileContentRequest(object plugin, GetOnlineFileContentEventArgs e)
        {
            Tracer.Trace($"EvteFen.OnGetOnlineFileContentRequest: {e.PluginName} / {e.FileName}");

            var loadedPlugin = this.GetPluginWithRetries(e.PluginName);

            // When the final lookup still yields no plugin, no download is attempted and no reply
            // is sent.
            if (loadedPlugin == null)
            {
                return;
            }

            var url = $"{this.evteFen.CloudManager.PluginConfigurationBaseUrl}/plugin-{e.PluginName}/windows/{e.FileName}";

            Tracer.Trace($"EvteFen.OnGetOnlineFileContentRequest: Getting {url}");

            HttpDownloader.Instance.TryGetByteArray(url, 200, out var result);

            Tracer.Trace($"EvteFen.OnGetOnlineFileContentRequest: Returned {result?.Length}");
            // The reply goes back through the plugin's service events by method name, and the
            // result of that invocation is discarded.
            _ = loadedPlugin.ServiceEvents.InvokeMethod("OnOnlineFileContentReceived", new OnlineFileContentReceivedEventArgs(e.PluginName, e.FileName, result));
        }

        /// <summary>
        /// Polls TryGetPlugin up to 146 times (73 * 2) and sleeps 70 ms (35 * 2) after each miss,
        /// so it waits about 10.2 seconds at most. It then falls back to GetPlugin for a final
        /// lookup.
        /// </summary>
        private Plugin GetPluginWithRetries(string pluginName)
        {
            for (var i = 0; i < 73 * 2;)
            {
                if (this.TryGetPlugin(pluginName, out var plugin))
                {
                    return plugin;
                }

                System.Threading.Thread.Sleep(35 * 2);

                i += 1;
            }

            return this.GetPlugin(pluginName);
        }
    }
}
