namespace EvteFen
{
    using System;
    using System.Collections.Generic;

    public partial class PluginManager
    {
        /// <summary>
        /// Subscriptions go straight to the handler field that OnActionEditorListboxItemsChanged
        /// invokes.
        /// </summary>
        public event EventHandler<PluginActionEditorListboxItemsChangedEventArgs> ActionEditorListboxItemsChanged
        {
            add => this.actionEditorListboxItemsChangedHandler += value;
            remove => this.actionEditorListboxItemsChangedHandler -= value;
        }

        public event EventHandler<PluginActionEditorControlsInvalidatedEventArgs> ActionEditorControlsInvalidated
        {
            add => this.actionEditorControlsInvalidated += value;
            remove => this.actionEditorControlsInvalidated -= value;
        }

        public event EventHandler<PluginActionEditorControlValueChangedEventArgs> ActionEditorControlValueChanged
        {
            add => this.actionEditorControlValueChangedHandler += value;
            remove => this.actionEditorControlValueChangedHandler -= value;
        }

        public event EventHandler<PluginActionEditorControlPropertyValueChangedEventArgs> ActionEditorControlPropertyValueChanged
        {
            add => this.actionEditorControlPropertyValueChangedHandler += value;
            remove => this.actionEditorControlPropertyValueChangedHandler -= value;
        }

        /// <summary>
        /// The original sender and arguments are forwarded unchanged. With no subscribers, the
        /// null-conditional call does nothing.
        /// </summary>
        private void OnActionEditorListboxItemsChanged(Object _, PluginActionEditorListboxItemsChangedEventArgs __) => this.actionEditorListboxItemsChangedHandler?.Invoke(_, __);

        private void OnActionEditorControlsInvalidated(Object _, PluginActionEditorControlsInvalidatedEventArgs __) => this.actionEditorControlsInvalidated?.Invoke(_, __);

        private void OnActionEditorControlValueChanged(Object _, PluginActionEditorControlValueChangedEventArgs __) => this.actionEditorControlValueChangedHandler?.Invoke(_, __);

        private void OnActionEditorControlPropertyValueChanged(Object _, PluginActionEditorControlPropertyValueChangedEventArgs __) => this.actionEditorControlPropertyValueChangedHandler?.Invoke(_, __);

        /// <summary>
        /// Executed an action based on the provided action string.
        /// </summary>
        /// <param name="actionString">The action action string containing the name of the plugin and action, and optionally an action parameter.</param>
        /// <param name="valueDiff">A discrete value adjustment (positive or negative) to use if the action is something like a dial.</param>
        /// <remarks>
        /// The valueDiff is used for actions that can be related to dials.
        /// If no adjustment is made with the dial the diff is 0. 
        /// If the dial is turned a positive amount, the diff is positive and vice versa.
        /// </remarks>
        public void ExecuteAction(ActionString actionString, Int32 valueDiff)
        {
            Tracer.Trace($"{StringResources.GetString(43284)}{actionString}{StringResources.GetString(43268)}{valueDiff}");

            if (!this.TryGetPluginAndAction(actionString, out var plugin, out var action))
            {
                Tracer.Error($"{StringResources.GetString(43321)}{actionString}{StringResources.GetString(43334)}");
                return;
            }

            this.evteFen.LogiEventTracer.AddEvent(global::StringResources.GetString(43201), (LogiEventTracerEventType)global::NumericConstants.azw(13), (LogiEventTracerEventId)global::NumericConstants.azw(13));

            // Commands ignore valueDiff. Running immediately is tried first, and the command is
            // queued on the plugin only when that fails, so it runs once either way.
            if (action.IsCommand)
            {
                if (!this.TryRunCommand(actionString, null))
                {
                    plugin.EnqueueCommand(actionString, null);
                }
            }
            else if (valueDiff == 0)
            {
                // This branch only logs, then falls through, so the executed notification at the
                // end is still raised for a non-command with a zero diff.
                Tracer.Error($"{StringResources.GetString(43137)}{actionString}{StringResources.GetString(43334)}");
            }
            // Adjustments can be enqueued, or sometimes just immediately evaluated
            else if (!this.TryApplyAdjustment(actionString, null, valueDiff))
            {
                plugin.EnqueueAdjustment(actionString, null, valueDiff);
            }

            // This is reached on every path except an unresolved plugin or action, which returned
            // early above.
            this.InvokePluginActionExecuted(actionString.ToString(), valueDiff);
        }

        /// <summary>
        /// Executed an action based on a template action string and provided action parameters.
        /// </summary>
        /// <param name="templateActionString">The template for the action string that can contain label tokens in the action parameter.</param>
        /// <param name="actionParameters">The action parameters to replace the tokens in the template action string's action parameter.</param>
        /// <param name="valueDiff">A discrete value adjustment (positive or negative) to use if the action is something like a dial.</param>
        /// <remarks>
        /// The valueDiff is used for actions that can be related to dials.
        /// If no adjustment is made with the dial the diff is 0. 
        /// If the dial is turned a positive amount, the diff is positive and vice versa.
        /// </remarks>
        public void ExecuteAction(ActionString templateActionString, ActionEditorActionParameters actionParameters, Int32 valueDiff)
        {
            Tracer.Trace($"{StringResources.GetString(43102)}{templateActionString}{StringResources.GetString(44944)}{actionParameters?.Count}{StringResources.GetString(44849)}{valueDiff}");

            if (!this.TryGetPluginAndAction(templateActionString, out var plugin, out var action))
            {
                Tracer.Error($"{StringResources.GetString(44495)}{templateActionString}{StringResources.GetString(44528)}");
                return;
            }

            // Unlike the overload without parameters, this one returns early on every path, so it
            // records no tracer event and raises no executed notification.
            if (action.IsCommand)
            {
                if (!this.TryRunCommand(templateActionString, actionParameters))
                {
                    plugin.EnqueueCommand(templateActionString, actionParameters);
                }
                return;
            }

            if (valueDiff == 0)
            {
                Tracer.Error($"{StringResources.GetString(44425)}{templateActionString}{StringResources.GetString(44528)}");
                return;
            }

            // Adjustments can be enqueued, or sometimes just immediately evaluated
            if (!this.TryApplyAdjustment(templateActionString, actionParameters, valueDiff))
            {
                plugin.EnqueueAdjustment(templateActionString, actionParameters, valueDiff);
            }
        }

        public Boolean TryProcessButtonEvent(ActionString actionString, DeviceButtonEvent2 deviceButtonEvent)
        {
            Plugin plugin;
            if (this.TryGetPlugin(actionString, out plugin))
            {
                PluginAction action;
                // A repeat press of an auto-repeat command goes to the action executor and is
                // never passed to the plugin. The action string is rebuilt with the resolved
                // plugin's name, keeping the original action name and parameter.
                if (plugin.TryGetAction(actionString.ActionName, out action) && action.AutoRepeatOnLongPress && deviceButtonEvent.IsRepeatPress() && action.IsCommand)
                {
                    this.evteFen.ActionExecutor.ExecuteAction(new ActionString(plugin.Name, actionString.ActionName, actionString.ActionParameter), 0, -1);
                    return true;
                }
                // The wrapper is consulted only when a plugin was found and declined the event.
                // With no plugin at all, the method returns false without trying a wrapper.
                if (!plugin.TryProcessButtonEvent(actionString.ActionName, actionString.ActionParameter, deviceButtonEvent))
                {
                    PluginWrapper pluginWrapper;
                    if (this.TryGetPluginWrapper(actionString, out pluginWrapper))
                    {
                        return pluginWrapper.TryProcessButtonEvent(actionString, deviceButtonEvent);
                    }
                    return false;
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Tries the process button event, using provided action parameters
        /// </summary>
        /// <param name="actionString">The template action string.</param>
        /// <param name="actionParameters">The action parameters.</param>
        /// <param name="deviceButtonEvent">The device button event.</param>
        /// <returns>True if succeeded, false otherwise.</returns>
        /// <remarks>
        /// The actionParameters here is a collection of user's choices of actions that are needed to process the button event.
        /// </remarks>
        public Boolean TryProcessButtonEvent(ActionString actionString, ActionEditorActionParameters actionParameters, DeviceButtonEvent2 deviceButtonEvent)
        {
            Plugin plugin;
            if (this.TryGetPlugin(actionString, out plugin))
            {
                ActionEditorAction action;
                if (plugin.TryGetActionEditorAction(actionString.ActionName, out action))
                {
                    // With action parameters, a repeat press queues the command directly on the
                    // plugin instead of going through the action executor. There is no wrapper
                    // fallback in this overload.
                    if (action.IsCommand && action.AutoRepeatOnLongPress && deviceButtonEvent.IsRepeatPress())
                    {
                        plugin.EnqueueCommand(actionString, actionParameters);
                        return true;
                    }
                }
                return plugin.TryProcessButtonEvent(actionString.ActionName, actionParameters, deviceButtonEvent);
            }
            return false;
        }

        public Boolean TryProcessEncoderEvent(ActionString actionString, DeviceEncoderEvent deviceEncoderEvent)
        {
            Plugin plugin;
            // Unlike button and touch events, the wrapper is tried here even when no plugin
            // matches the action string.
            if (this.TryGetPlugin(actionString, out plugin) && plugin.TryProcessEncoderEvent(actionString.ActionName, actionString.ActionParameter, deviceEncoderEvent))
            {
                return true;
            }
            PluginWrapper pluginWrapper;
            if (this.TryGetPluginWrapper(actionString, out pluginWrapper))
            {
                return pluginWrapper.TryProcessEncoderEvent(actionString, deviceEncoderEvent);
            }
            return false;
        }

        /// <summary>
        /// Tries the process encoder event, using provided action parameters.
        /// </summary>
        /// <param name="actionString">The template action string.</param>
        /// <param name="actionParameters">The action parameters.</param>
        /// <param name="deviceEncoderEvent">The device encoder event.</param>
        /// <returns>True if succeeded, false otherwise.</returns>
        /// <remarks>
        /// The actionParameters here is a collection of user's choices of actions that are needed to process the encoder event.
        /// </remarks>
        public Boolean TryProcessEncoderEvent(ActionString actionString, ActionEditorActionParameters actionParameters, DeviceEncoderEvent deviceEncoderEvent)
        {
            Plugin plugin;
            if (this.TryGetPlugin(actionString, out plugin))
            {
                return plugin.TryProcessEncoderEvent(actionString.ActionName, actionParameters, deviceEncoderEvent);
            }
            return false;
        }

        public Boolean TryProcessTouchEvent(ActionString actionString, DeviceTouchEvent deviceTouchEvent)
        {
            Plugin plugin;
            if (this.TryGetPlugin(actionString, out plugin))
            {
                PluginAction action;
                // For auto-repeat commands, a press starts the repeater and touch-up stops it.
                // Both are keyed by the action string's Knuth hash, so Stop only cancels a repeat
                // started for an equal action string. Other touch events fall through to the
                // plugin.
                if (plugin.TryGetAction(actionString.ActionName, out action) && action.IsCommand && action.AutoRepeatOnLongPress)
                {
                    if (deviceTouchEvent.IsPress())
                    {
                        // The action string is passed as repeater state, and
                        // OnButtonPressRepeaterEvent reads it back to execute the action. The
                        // press itself does not execute anything here.
                        this.devicePressEventRepeater.Start(deviceTouchEvent.TimeStamp, actionString.GetKnuthHash(), actionString);
                        return true;
                    }
                    if (deviceTouchEvent.IsTouchUp())
                    {
                        this.devicePressEventRepeater.Stop(actionString.GetKnuthHash());
                        return true;
                    }
                }
                if (plugin.TryProcessTouchEvent(actionString.ActionName, actionString.ActionParameter, deviceTouchEvent))
                {
                    return true;
                }
                PluginWrapper pluginWrapper;
                if (this.TryGetPluginWrapper(actionString, out pluginWrapper))
                {
                    return pluginWrapper.TryProcessTouchEvent(actionString, deviceTouchEvent);
                }
                return false;
            }
            return false;
        }

        /// <summary>
        /// Tries the process touch event.
        /// </summary>
        /// <param name="actionString">The template action string.</param>
        /// <param name="actionParameters">The action parameters.</param>
        /// <param name="deviceTouchEvent">The device touch event.</param>
        /// <returns>True if succeeded, false otherwise.</returns>
        /// <remarks>
        /// The actionParameters here is a collection of user's choices of actions that are needed to process the touch event.
        /// </remarks>
        public Boolean TryProcessTouchEvent(ActionString actionString, ActionEditorActionParameters actionParameters, DeviceTouchEvent deviceTouchEvent)
        {
            Plugin plugin;
            if (this.TryGetPlugin(actionString, out plugin))
            {
                ActionEditorAction action;
                if (plugin.TryGetActionEditorAction(actionString.ActionName, out action))
                {
                    if (action.IsCommand && action.AutoRepeatOnLongPress)
                    {
                        // Same rule as the overload without parameters: press starts, touch-up
                        // stops, and any other touch event reaches the plugin with the action
                        // parameters.
                        if (!deviceTouchEvent.IsPress())
                        {
                            if (deviceTouchEvent.IsTouchUp())
                            {
                                this.devicePressEventRepeater.Stop(actionString.GetKnuthHash());
                                return true;
                            }
                        }
                        else
                        {
                            this.devicePressEventRepeater.Start(deviceTouchEvent.TimeStamp, actionString.GetKnuthHash(), actionString);
                            return true;
                        }
                    }
                }
                return plugin.TryProcessTouchEvent(actionString.ActionName, actionParameters, deviceTouchEvent);
            }
            return false;
        }

        private void OnButtonPressRepeaterEvent(UInt64 systemMilliseconds, Boolean isLongPress, Boolean isRepeating, Int32 repeatTick, Object state)
        {
            // Only repeating ticks execute the action; the first tick and a long-press tick that
            // is not yet repeating do nothing. State that is not an ActionString is ignored.
            if (isRepeating && state is ActionString actionString)
            {
                this.evteFen.ActionExecutor.ExecuteAction(actionString, 0, -1);
            }
        }

        public Boolean PluginExists(String pluginName)
        {
            // A null or empty name returns false without reaching the dictionary lookup.
            if (!String.IsNullOrEmpty(pluginName))
            {
                return this.pluginsByName.ContainsKey(pluginName);
            }
            return false;
        }

        /// <summary>
        /// Gets the plugin containing all of the generic actions.
        /// </summary>
        /// <returns>The generic plugin.</returns>
        public Plugin GetGenericPlugin()
        {
            // The lookup runs only while the cached field is null. Once set, the same instance is
            // returned without another lookup. While it stays null, every call looks it up again
            // and logs the error again.
            if (this.genericPlugin == null)
            {
                if (!this.TryGetPlugin(CommonStrings.GenericPluginName, out this.genericPlugin))
                {
                    Tracer.Error(global::StringResources.GetString(44400));
                }
            }
            return this.genericPlugin;
        }

        /// <summary>
        /// Gets the default system plugin.
        /// </summary>
        /// <returns>Default system plugin.</returns>
        public Plugin GetDefaultPlugin()
        {
            // Cached the same way as the generic plugin. A failed lookup is retried and logged
            // again on each call.
            if (this.defaultPlugin == null)
            {
                if (!this.TryGetPlugin(ServiceStrings.GetDefaultPluginName(), out this.defaultPlugin))
                {
                    Tracer.Error(global::StringResources.GetString(44383));
                }
            }
            return this.defaultPlugin;
        }

        /// <summary>
        /// Gets the plugin by name.
        /// </summary>
        /// <param name="pluginName">Name of the plugin.</param>
        /// <returns>Plugin if found, otherwise null.</returns>
        public Plugin GetPlugin(String pluginName)
        {
            Plugin plugin;
            // The warning is only logged; the caller still receives whatever TryGetPlugin
            // returned, null per this method's contract.
            if (!this.TryGetPlugin(pluginName, out plugin))
            {
                Tracer.Warning(global::StringResources.GetString(44312) + pluginName + global::StringResources.GetString(44311));
            }
            return plugin;
        }

        public List<Plugin> GetPlugins(IEnumerable<String> pluginNames)
        {
            List<Plugin> plugins = new List<Plugin>();
            // All or nothing: one unknown name makes the whole result null rather than a partial
            // list. An empty sequence gives an empty list, and a null sequence throws in foreach.
            foreach (String pluginName in pluginNames)
            {
                // Each missing name also logs a warning through GetPlugin before the early return.
                Plugin plugin = this.GetPlugin(pluginName);
                if (plugin == null)
                {
                    return null;
                }
                plugins.Add(plugin);
            }
            return plugins;
        }
    }
}
