/*
 * Routes plugin action execution and device input events (buttons, encoders, touch) to the plugin
 * that owns each action. It also forwards action-editor notifications from plugins to subscribers
 * of four public events. Those events keep their handlers in delegate fields that are updated with
 * a lock-free compare-and-swap loop, so concurrent subscriptions do not overwrite each other. Each
 * execution or input method first resolves the plugin from the action string. Commands and
 * adjustments are tried directly and queued on the plugin if that fails. Input events pass through
 * auto-repeat interception, then the plugin's own handler, then (for the variants without editor
 * parameters) a plugin wrapper. Online file requests look up the plugin with retries, download the
 * file and send its content back to that plugin.
 */
namespace EvteFen
{
    using System;
    using System.Collections.Generic;
    using System.Threading;

    public partial class PluginManager
    {
        /// <summary>
        /// The custom accessors send subscriptions through the shared compare-and-swap helpers
        /// below instead of a compiler-generated field; the same backing field is read by
        /// OnActionEditorListboxItemsChanged when the event is raised.
        /// </summary>
        public event EventHandler<PluginActionEditorListboxItemsChangedEventArgs> ActionEditorListboxItemsChanged
        {
            add => AddEventHandler(ref this.listboxItemsChangedHandlers, value);
            remove => RemoveEventHandler(ref this.listboxItemsChangedHandlers, value);
        }

        public event EventHandler<PluginActionEditorControlsInvalidatedEventArgs> ActionEditorControlsInvalidated
        {
            add => AddEventHandler(ref this.controlsInvalidatedHandlers, value);
            remove => RemoveEventHandler(ref this.controlsInvalidatedHandlers, value);
        }

        public event EventHandler<PluginActionEditorControlValueChangedEventArgs> ActionEditorControlValueChanged
        {
            add => AddEventHandler(ref this.controlValueChangedHandlers, value);
            remove => RemoveEventHandler(ref this.controlValueChangedHandlers, value);
        }

        public event EventHandler<PluginActionEditorControlPropertyValueChangedEventArgs> ActionEditorControlPropertyValueChanged
        {
            add => AddEventHandler(ref this.controlPropertyValueChangedHandlers, value);
            remove => RemoveEventHandler(ref this.controlPropertyValueChangedHandlers, value);
        }

        /// <summary>
        /// Delegates are immutable, so each attempt builds a new combined list from the snapshot in
        /// previous. It publishes that list only if the field still holds the same snapshot. If
        /// another thread changed the field in between, the loop retries from the newer list, so
        /// neither handler is lost.
        /// </summary>
        private static void AddEventHandler<TEventArgs>(ref EventHandler<TEventArgs> handlers, EventHandler<TEventArgs> value)
        {
            EventHandler<TEventArgs> current = handlers;
            EventHandler<TEventArgs> previous;
            do
            {
                previous = current;
                var combined = (EventHandler<TEventArgs>)Delegate.Combine(previous, value);
                // CompareExchange returns whatever was in the field before the call; the swap took
                // effect only when that equals previous, which ends the loop.
                current = Interlocked.CompareExchange(ref handlers, combined, previous);
            }
            while (current != previous);
        }

        /// <summary>
        /// Uses the same retry pattern as AddEventHandler. Delegate.Remove drops the last matching
        /// entry; if value was never subscribed the list comes back unchanged and the loop exits
        /// after one swap. Removing the final handler leaves null, which is why the raisers use
        /// ?.Invoke.
        /// </summary>
        private static void RemoveEventHandler<TEventArgs>(ref EventHandler<TEventArgs> handlers, EventHandler<TEventArgs> value)
        {
            EventHandler<TEventArgs> current = handlers;
            EventHandler<TEventArgs> previous;
            do
            {
                previous = current;
                var remaining = (EventHandler<TEventArgs>)Delegate.Remove(previous, value);
                current = Interlocked.CompareExchange(ref handlers, remaining, previous);
            }
            while (current != previous);
        }

        /// <summary>
        /// Handles a plugin's request for a support file. The blob path is built from the backend
        /// storage account name, then PluginSupport, the plugin name and the file name, e.g. plugin
        /// Foo and file a.json give {account}/PluginSupport/Foo/a.json. If no plugin is found,
        /// nothing is sent back.
        /// </summary>
        private void OnGetOnlineFileContentRequest(object sender, GetOnlineFileContentEventArgs e)
        {
            Tracer.Trace("PluginManager.OnGetOnlineFileContentRequest " + e.PluginName + " " + e.FileName);
            Plugin plugin = this.GetPluginWithRetries(e.PluginName);
            if (plugin != null)
            {
                String pluginPath = $"{this.evteFen.CloudManager.BackendStorageAccountName}/PluginSupport/{e.PluginName}/{e.FileName}";
                Tracer.Trace("PluginManager.OnGetOnlineFileContentRequest: Downloading " + pluginPath);
                // The downloaded array may be null, as the ?.Length in the next trace allows; it
                // is passed to the plugin as is.
                Byte[] fileContent = this.evteFen.CloudManager.BackendDownloader.GetByteArray(pluginPath);
                Tracer.Trace($"PluginManager.OnGetOnlineFileContentRequest: Sending file, content size: {fileContent?.Length}");
                // The reply goes back through the plugin's own ServiceEvents by invoking
                // OnlineFileContentReceived by name, carrying the plugin name, file name and
                // content.
                plugin.ServiceEvents.InvokeMethod(nameof(PluginServiceEvents.OnlineFileContentReceived), [new OnlineFileContentReceivedEventArgs(e.PluginName, e.FileName, fileContent)]);
            }
        }

        /// <summary>
        /// Polls TryGetPlugin on the calling thread, sleeping between attempts; the full loop can
        /// block for about 139 × 71 ms ≈ 9.9 s. Only after every attempt fails does it make one
        /// final GetPlugin call.
        /// </summary>
        private Plugin GetPluginWithRetries(String pluginName)
        {
            // Retry up to 139 times with 71ms delay
            for (Int32 i = 0; i < 139; i++)
            {
                if (this.TryGetPlugin(pluginName, out var plugin))
                {
                    return plugin;
                }
                Thread.Sleep(71);
            }

            return this.GetPlugin(pluginName);
        }

        /// <summary>
        /// The null-conditional reads the handler field once, so a concurrent removal that sets it
        /// to null cannot cause a null call between the check and Invoke.
        /// </summary>
        private void OnActionEditorListboxItemsChanged(object sender, PluginActionEditorListboxItemsChangedEventArgs e)
            => this.listboxItemsChangedHandlers?.Invoke(sender, e);

        private void OnActionEditorControlsInvalidated(object sender, PluginActionEditorControlsInvalidatedEventArgs e)
            => this.controlsInvalidatedHandlers?.Invoke(sender, e);

        private void OnActionEditorControlValueChanged(Object sender, PluginActionEditorControlValueChangedEventArgs e)
        {
            this.controlValueChangedHandlers?.Invoke(sender, e);
        }

        private void OnActionEditorControlPropertyValueChanged(Object sender, PluginActionEditorControlPropertyValueChangedEventArgs e) => this.controlPropertyValueChangedHandlers?.Invoke(sender, e);

        /// <summary>
        /// A command ignores valueDiff. A non-command needs a nonzero valueDiff to act as an
        /// adjustment, and zero only logs an error. Once the plugin and action resolve, the usage
        /// event and the executed notification at the end are issued in every branch.
        /// </summary>
        public void ExecuteAction(ActionString actionString, int valueDiff)
        {
            Tracer.Trace($"PluginManager.ExecuteAction(): '{actionString}', valueDiff = {valueDiff}");

            if (!this.TryGetPluginAndAction(actionString, out var plugin, out var action))
            {
                Tracer.Error($"PluginManager.ExecuteAction(): TryGetPluginAndAction == false for actionString: '{actionString}'");

                return;
            }

            this.evteFen.LogiEventTracer.AddEvent("plugin", LogiEventTracerEventType.Command, LogiEventTracerEventId.UserCommandExecutedPlugin);
            if (action.IsCommand)
            {
                // TryRunCommand is tried first with no editor parameters; only when it returns
                // false is the command queued on the plugin for later execution.
                if (!this.TryRunCommand(actionString, null))
                {
                    plugin.EnqueueCommand(actionString);
                }
            }
            else if (valueDiff != 0)
            {
                // Adjustments follow the same pattern: direct application first, and the queue on
                // the plugin only as a fallback, carrying valueDiff, e.g. -1 for one step down.
                if (!this.TryApplyAdjustment(actionString, null, valueDiff))
                {
                    plugin.EnqueueAdjustment(actionString, null, valueDiff);
                }
            }
            else
            {
                Tracer.Error($"PluginManager.ExecuteAction(): valueDiff == 0 and action is not command for actionString: '{actionString}'");
            }
            this.InvokePluginActionExecuted($"{actionString}", valueDiff);
        }

        /// <summary>
        /// Works like the overload above but carries editor parameters, which may be null (the
        /// trace uses ?.Count) and are passed on unchanged. Unlike that overload, it records no
        /// tracer event and raises no executed notification.
        /// </summary>
        public void ExecuteAction(ActionString templateActionString, ActionEditorActionParameters actionParameters, int valueDiff)
        {
            Tracer.Trace($"PluginManager.ExecuteAction(): '{templateActionString}', actionParameters.Count = {actionParameters?.Count}, valueDiff = {valueDiff}");

            if (!this.TryGetPluginAndAction(templateActionString, out var plugin, out var action))
            {
                Tracer.Error($"PluginManager.ExecuteAction(): TryGetPluginAndAction == false for templateActionString: '{templateActionString}'");

                return;
            }

            if (action.IsCommand)
            {
                if (!this.TryRunCommand(templateActionString, actionParameters))
                {
                    plugin.EnqueueCommand(templateActionString, actionParameters);
                }
            }
            else if (valueDiff != 0)
            {
                if (!this.TryApplyAdjustment(templateActionString, actionParameters, valueDiff))
                {
                    plugin.EnqueueAdjustment(templateActionString, actionParameters, valueDiff);
                }
            }
            else
            {
                Tracer.Error($"PluginManager.ExecuteAction(): valueDiff == 0 and action is not command for templateActionString: '{templateActionString}'");
            }
        }

        /// <summary>
        /// Returns true when the event is consumed. The checks run in order: auto-repeat
        /// interception for commands flagged AutoRepeatOnLongPress, then the plugin's own handler,
        /// then the plugin wrapper.
        /// </summary>
        public Boolean TryProcessButtonEvent(ActionString actionString, DeviceButtonEvent2 deviceButtonEvent)
        {
            Tracer.Trace($"PluginManager.TryProcessButtonEvent(): actionString: '{actionString}', bE.Id = {deviceButtonEvent.DeviceId} bE.iP = '{deviceButtonEvent.isPressed}' {deviceButtonEvent.TimeStamp}");

            if (this.TryGetPlugin(actionString, out var plugin))
            {
                // Intercept button event for auto repeat logic
                if (plugin.TryGetAction(actionString.ActionName, out var action) &&
                    action.AutoRepeatOnLongPress &&
                    action.IsCommand)
                {
                    // Always run the command for the initial button press as we start the repeat timer after executing the command
                    // For repeat button events, only execute the command if repeat is allowed
                    if (!deviceButtonEvent.IsRepeatPress() || this.evteFen.DeviceManager.DeviceButtonKeyPressRepeater.AutoRepeatEnabled)
                    {
                        // The command runs through the host ActionExecutor with an action string
                        // rebuilt from plugin.Name rather than being run on the plugin directly.
                        this.evteFen.ActionExecutor.ExecuteAction(new ActionString(plugin.Name, actionString.ActionName, actionString.ActionParameter));
                    }
                    // The event counts as consumed even when a repeat press is suppressed, so the
                    // plugin and wrapper never see button events for auto-repeat commands.
                    return true;
                }

                if (plugin.TryProcessButtonEvent(actionString.ActionName, actionString.ActionParameter, deviceButtonEvent))
                {
                    return true;
                }
                if (this.TryGetPluginWrapper(actionString, out var pluginWrapper))
                {
                    return pluginWrapper.TryProcessButtonEvent(actionString, deviceButtonEvent);
                }
                return false;
            }
            return false;
        }

        /// <summary>
        /// The editor variant resolves the action through TryGetActionEditorAction and intercepts
        /// any PluginAction with AutoRepeatOnLongPress without checking IsCommand. It queues the
        /// command on the plugin with the editor parameters. It has no wrapper fallback.
        /// </summary>
        public Boolean TryProcessButtonEvent(ActionString actionString, ActionEditorActionParameters actionParameters, DeviceButtonEvent2 deviceButtonEvent)
        {
            if (this.TryGetPlugin(actionString, out var plugin))
            {
                // Intercept button event for auto repeat logic
                if (plugin.TryGetActionEditorAction(actionString.ActionName, out var action))
                {
                    if (action is PluginAction pluginAction && pluginAction.AutoRepeatOnLongPress)
                    {
                        if (!deviceButtonEvent.IsRepeatPress() || this.evteFen.DeviceManager.DeviceButtonKeyPressRepeater.AutoRepeatEnabled)
                        {
                            plugin.EnqueueCommand(actionString, actionParameters);
                        }
                        return true;
                    }
                }

                return plugin.TryProcessButtonEvent(actionString.ActionName, actionParameters, deviceButtonEvent);
            }

            return false;
        }

        /// <summary>
        /// Encoder events skip auto-repeat handling. They go to the plugin's handler first and to
        /// the plugin wrapper only if the plugin declines.
        /// </summary>
        public Boolean TryProcessEncoderEvent(ActionString actionString, DeviceEncoderEvent deviceEncoderEvent)
        {
            Tracer.Trace($"PluginManager.TryProcessEncoderEvent(): actionString: '{actionString}' eE.Id = {deviceEncoderEvent.DeviceId} eE.source {deviceEncoderEvent.Source} {deviceEncoderEvent.TimeStamp}");

            if (this.TryGetPlugin(actionString, out var plugin))
            {
                if (plugin.TryProcessEncoderEvent(actionString.ActionName, actionString.ActionParameter, deviceEncoderEvent))
                {
                    return true;
                }
                if (this.TryGetPluginWrapper(actionString, out var pluginWrapper))
                {
                    return pluginWrapper.TryProcessEncoderEvent(actionString, deviceEncoderEvent);
                }
                return false;
            }
            return false;
        }

        /// <summary>
        /// The editor-parameter variant only asks the plugin; if the plugin declines, the result is
        /// false with no wrapper fallback.
        /// </summary>
        public Boolean TryProcessEncoderEvent(ActionString actionString, ActionEditorActionParameters actionParameters, DeviceEncoderEvent deviceEncoderEvent)
        {
            if (this.TryGetPlugin(actionString, out var plugin))
            {
                return plugin.TryProcessEncoderEvent(actionString.ActionName, actionParameters, deviceEncoderEvent);
            }
            return false;
        }

        /// <summary>
        /// For auto-repeat commands, touch repeat is driven by devicePressEventRepeater rather than
        /// the button repeater. A press starts repeating and a touch-up stops it. Other touch kinds
        /// on such actions fall through to the plugin and wrapper handlers.
        /// </summary>
        public Boolean TryProcessTouchEvent(ActionString actionString, DeviceTouchEvent deviceTouchEvent)
        {
            if (this.TryGetPlugin(actionString, out var plugin))
            {
                // Intercept touch event for auto repeat logic
                if (plugin.TryGetAction(actionString.ActionName, out var action) &&
                    action.AutoRepeatOnLongPress &&
                    action.IsCommand)
                {
                    if (deviceTouchEvent.IsPress())
                    {
                        // Start and Stop are keyed by the same GetKnuthHash of the action string,
                        // so the touch-up for an action stops the repeat its press started.
                        this.devicePressEventRepeater.Start((DateTime)deviceTouchEvent.TimeStamp, actionString.GetKnuthHash(), actionString);
                        return true;
                    }
                    else if (deviceTouchEvent.IsTouchUp())
                    {
                        this.devicePressEventRepeater.Stop(actionString.GetKnuthHash());
                        return true;
                    }
                }

                if (plugin.TryProcessTouchEvent(actionString.ActionName, actionString.ActionParameter, deviceTouchEvent))
                {
                    return true;
                }
                else if (this.TryGetPluginWrapper(actionString, out var pluginWrapper))
                {
                    return pluginWrapper.TryProcessTouchEvent(actionString, deviceTouchEvent);
                }

                return false;
            }
            return false;
        }
    }
}
