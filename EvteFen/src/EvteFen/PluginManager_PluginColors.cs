/*
 * Resolves per-plugin foreground, text and background colors, gives access to plugin contexts,
 * relays action-editor events to plugins, and builds wheel tools and their templates. Each color
 * lookup first checks the colors loaded from the user settings file, then a per-plugin cache, then
 * the plugin instance's own Info, and stores what it finds in that cache. The plugin load and
 * unload handlers empty the caches for that plugin, while LoadPluginColors and SavePluginColors
 * move only the file-backed color sets. The action-editor methods share the actionEditorSessions
 * dictionary, which the started event fills with running sessions and the finished event stops and
 * empties. Wheel tool types and templates are found by reflection in the plugin API assembly, the
 * executing assembly and plugin assemblies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Zalbevan.Devices.Zalbevan2Devices;

#region EvteFen

namespace EvteFen
{
    public partial class PluginManager
    {
        /// <summary>
        /// A file color that fails BitmapColor.IsValid does not end the search, but any cached
        /// entry does, even an invalid one. An invalid color read from the plugin is cached too, so
        /// later calls return false without asking the plugin again until RemovePluginColors clears
        /// the entry.
        /// </summary>
        public Boolean TryGetPluginForegroundColor(String pluginName, out UInt32 color)
        {
            // First, attempt to retrieve the color from the loaded plugin colors.
            // This path bypasses the actual Plugin instance.
            if (foregroundColors.TryGetValueSafe(pluginName, out color) && BitmapColor.IsValid(color))
                return true;

            // If not found there, check the cache.
            if (foregroundColorCache.TryGetValueSafe(pluginName, out color))
                return BitmapColor.IsValid(color);

            // If still not found, try to retrieve the plugin instance to get its actual color,
            // which is then cached for future lookups.
            if (this.TryGetPlugin(pluginName, out var plugin))
            {
                color = plugin.Info.ForegroundColor;
                // Stored whether or not it is valid. The entry stays until the plugin's load or
                // unload event removes it.
                foregroundColorCache[pluginName] = color; // Cache the retrieved color
            }

            return BitmapColor.IsValid(color); // Check if the retrieved color is valid
        }

        /// <summary>
        /// Sets color to 0 first so the out value is assigned on the early return for an invalid
        /// action string.
        /// </summary>
        public Boolean TryGetPluginTextColor(ActionString actionString, out UInt32 color)
        {
            color = 0;
            if (!actionString.IsValid())
            {
                return false;
            }

            if (ServiceStrings.IsAdjustmentAsCommand(actionString))
            {
                // An adjustment used as a command carries the real action string in its parameter,
                // so the color is taken from the plugin named there rather than from the wrapper.
                actionString = new ActionString(actionString.ActionParameter);
            }

            return this.TryGetPluginTextColor(actionString.PluginName, out color);
        }

        /// <summary>
        /// Same three-step lookup as the foreground color, using textColors for file colors and
        /// pluginTextColors as the cache.
        /// </summary>
        public Boolean TryGetPluginTextColor(String pluginName, out UInt32 color)
        {
            // First, attempt to retrieve the color from the loaded plugin colors.
            if (textColors.TryGetValueSafe(pluginName, out color) && BitmapColor.IsValid(color))
                return true;

            // If not found there, check the cache.
            if (pluginTextColors.TryGetValueSafe(pluginName, out color))
                return BitmapColor.IsValid(color);

            // If still not found, try to retrieve the plugin instance to get its actual color,
            // which is then cached for future lookups.
            if (this.TryGetPlugin(pluginName, out var plugin))
            {
                color = plugin.Info.TextColor;
                // Like the other caches, it keeps invalid colors too, until the plugin's load or
                // unload event clears the entry.
                pluginTextColors[pluginName] = color; // Cache the retrieved color
            }

            return BitmapColor.IsValid(color); // Check if the retrieved color is valid
        }

        /// <summary>
        /// Mirrors the text-color overload: invalid action strings give false with color 0, and an
        /// adjustment-as-command is unwrapped to its parameter first.
        /// </summary>
        public Boolean TryGetPluginBackgroundColor(ActionString actionString, out UInt32 color)
        {
            color = 0;
            if (!actionString.IsValid())
            {
                return false;
            }

            if (ServiceStrings.IsAdjustmentAsCommand(actionString))
            {
                actionString = new ActionString(actionString.ActionParameter);
            }

            return this.TryGetPluginBackgroundColor(actionString.PluginName, out color);
        }

        /// <summary>
        /// Same three-step lookup, using backgroundColors and backgroundColorCache.
        /// </summary>
        public Boolean TryGetPluginBackgroundColor(String pluginName, out UInt32 color)
        {
            // First, attempt to retrieve the color from the loaded plugin colors.
            if (backgroundColors.TryGetValueSafe(pluginName, out color) && BitmapColor.IsValid(color))
                return true;

            // If not found there, check the cache.
            if (backgroundColorCache.TryGetValueSafe(pluginName, out color))
                return BitmapColor.IsValid(color);

            // If still not found, try to retrieve the plugin instance to get its actual color,
            // which is then cached for future lookups.
            if (this.TryGetPlugin(pluginName, out var plugin))
            {
                color = plugin.Info.BackgroundColor;
                backgroundColorCache[pluginName] = color; // Cache the retrieved color
            }

            return BitmapColor.IsValid(color); // Check if the retrieved color is valid
        }

        /// <summary>
        /// Get all three colors for a plugin efficiently in one call
        /// </summary>
        public (UInt32 ForegroundColor, UInt32 TextColor, UInt32 BackgroundColor) GetAllPluginColors(String pluginName)
        {
            // Each of the three lookups can fill its own cache from the plugin's Info as a side
            // effect.
            var hasForeground = this.TryGetPluginForegroundColor(pluginName, out var foreground);
            var hasText = this.TryGetPluginTextColor(pluginName, out var text);
            var hasBackground = this.TryGetPluginBackgroundColor(pluginName, out var background);
                
            // Any color that fails its lookup or validity check is replaced by the fixed default
            // on its line, so callers always get three values.
            return (
                hasForeground ? foreground : 0xFFFFFFFF, // Default foreground
                hasText ? text : 0xFFFFFFFF,             // Default text
                hasBackground ? background : 0x454545FF      // Default background
            );
        }

        /// <summary>
        /// Convenience method that returns BitmapColors directly
        /// </summary>
        public (BitmapColor Foreground, BitmapColor Text, BitmapColor Background) GetAllPluginBitmapColors(String pluginName)
        {
            // Wraps the same three values, defaults included, in BitmapColor instances.
            var colors = this.GetAllPluginColors(pluginName);
            return (
                new BitmapColor(colors.ForegroundColor),
                new BitmapColor(colors.TextColor),
                new BitmapColor(colors.BackgroundColor)
            );
        }

        /// <summary>
        /// A newly loaded plugin may report different Info colors, so its cached entries are
        /// dropped and read again on the next lookup.
        /// </summary>
        private void OnPluginColorsPluginLoaded(Object sender, PluginLoadedEventArgs e)
        {
            this.RemovePluginColors(e.PluginName);
        }

        /// <summary>
        /// Drops the cache entries so they do not stay behind after the plugin is gone.
        /// </summary>
        private void OnPluginColorsPluginUnloaded(Object sender, PluginUnloadedEventArgs e)
        {
            this.RemovePluginColors(e.PluginName);
        }

        /// <summary>
        /// Clears only the three caches. Colors loaded from the settings file stay and still take
        /// precedence.
        /// </summary>
        private void RemovePluginColors(String pluginName)
        {
            this.foregroundColorCache.Remove(pluginName);
            this.pluginTextColors.Remove(pluginName);
            this.backgroundColorCache.Remove(pluginName);
        }

        private void LoadPluginColors()
        {
            // The path is stored even if reading fails, so SavePluginColors later writes to the
            // same file.
            this.colorsFilePath = ServiceHelpers.GetUserSettingsFilePath("PluginColors.json");

            // On success the file contents replace the current file-backed sets entirely. On
            // failure the existing sets are kept and only an error is traced.
            if (JsonHelpers.TryDeserializeAnyObjectFromFile(this.colorsFilePath, out
                ColorScheme colors))
            {
                // Clear existing colors before loading new ones
                this.foregroundColors.Clear();
                this.textColors.Clear();
                this.backgroundColors.Clear();

                // Taken from the file, these entries are checked before the caches in every color
                // lookup.
                this.foregroundColors.AddRange(colors.ForegroundColors);
                this.textColors.AddRange(colors.TextColors);
                this.backgroundColors.AddRange(colors.BackgroundColors);

                Tracer.Trace(
                    $"{this.foregroundColors.Count} / {this.textColors.Count} / {this.backgroundColors.Count} plugin foreground / text / background colors loaded from {this.colorsFilePath}.");
            }
            else
            {
                Tracer.Error(
                    $"PluginManager.LoadPluginColors failed to load valid plugin colors from {this.colorsFilePath}.");
            }
        }

        /// <summary>
        /// Writes only the file-backed sets, not the caches filled from plugin Info. It relies on
        /// LoadPluginColors having set colorsFilePath first.
        /// </summary>
        private void SavePluginColors()
        {
            if (!JsonHelpers.SerializeAnyObjectToFile(
                    new ColorScheme(this.foregroundColors, this.textColors, this.backgroundColors),
                    this.colorsFilePath))
            {
                Tracer.Error(
                    $"PluginManager.SavePluginColors failed to save plugin colors to {this.colorsFilePath}.");
            }
        }

        /// <summary>
        /// Exposes the live dictionary values, not a copy.
        /// </summary>
        public System.Collections.Generic.IEnumerable<PluginContext> PluginContexts => this.pluginContexts.Values;

        public Boolean TryGetPluginContext(String pluginName, out PluginContext pluginContext)
        {
            return pluginContexts.TryGetValue(pluginName, out pluginContext);
        }

        public Boolean TryGetPluginContext(ActionString actionString, out PluginContext pluginContext)
        {
            // Uses only the plugin-name part of the action string.
            return pluginContexts.TryGetValue(actionString.PluginName, out pluginContext);
        }

        /// <summary>
        /// Returns false both when no context exists and when the context has no library package
        /// metadata. In either case metadata is null.
        /// </summary>
        public Boolean TryGetPluginLibraryPackageMetadata(String pluginName, out PluginLibraryPackageMetadata metadata)
        {
            metadata = TryGetPluginContext(pluginName, out var pluginContext)
                ? pluginContext.LibraryPackageMetadata
                : null;
            return metadata != null;
        }

        internal String GetActionEditorControlPropertyValue(String actionId, String uniqueId, String propertyName, String paramName)
        {
            // Sessions are stored by control name, so uniqueId is matched against the control
            // names used in InvokeActionEditorStartedEvent. Returns null when no session matches.
            return actionEditorSessions.TryGetValue(uniqueId, out var control) ? control.GetPropertyValue(propertyName, paramName) : null;
        }

        internal Boolean SetActionEditorControlPropertyValue(String actionId, String uniqueId, String propertyName, String paramName, String value)
        {
            // Returns false when no session matches or when the session rejects the value.
            return actionEditorSessions.TryGetValue(uniqueId, out var control) && control.SetPropertyValue(propertyName, paramName, value);
        }

        /// <summary>
        /// Returns an empty list when the action cannot be resolved, and null when the plugin's
        /// ActionEditorStarted call fails or returns false. Otherwise it returns the messages the
        /// plugin left on the state.
        /// </summary>
        internal List<ActionEditorMessage> InvokeActionEditorStartedEvent(String actionId, ActionEditorControlState[] controlStates)
        {
            // The cache is created once, on the first editor start, and shared by every session
            // made afterwards.
            if (actionCache == null)
            {
                actionCache = new ActionCache(this);
            }

            // This check comes before the session cleanup, so on failure the sessions from an
            // earlier start keep running.
            if (!this.TryGetActionEditorActionAndState(actionId, controlStates, out var action, out var state))
            {
                return new List<ActionEditorMessage>();
            }

            // Sessions from a previous editor start are stopped and discarded.
            foreach (var wrapper in actionEditorSessions.Values)
            {
                wrapper.Stop();
            }

            actionEditorSessions.Clear();
            // Only keyboard-key controls returned by ActionEditorRuntimeOnly get a live session.
            // Other control types are skipped.
            if (action.ActionEditor.TryInvokeMethod("ActionEditorRuntimeOnly", out IEnumerable<ActionEditorControlBase> controls))
            {
                foreach (var control in controls)
                {
                    if (!(control is ActionEditorKeyboardKey key))
                    {
                        continue;
                    }

                    var wrapper = new ActionEditorSession(actionId, key, actionCache);
                    wrapper.Start();
                    // A later control with the same name replaces the earlier entry.
                    actionEditorSessions[control.Name] = wrapper;
                }
            }

            // Sessions are started before the plugin is notified, so they are already running
            // while it handles the event.
            if (action.ActionEditor.TryInvokeBooleanMethodWithTimeout("ActionEditorStarted", PluginAction.DefaultTimeout, state))
            {
                return ActionEditorExtensions.GetMessages(state);
            }

            return null;
        }

        internal void InvokeActionEditorFinishedEvent(String actionId, Boolean validActionConfiguration)
        {
            // Passes null control states, since only the action is needed here.
            if (this.TryGetActionEditorActionAndState(actionId, null, out var action, out var state))
            {
                action.ActionEditor.TryInvokeBooleanMethodWithTimeout("ActionEditorFinished", PluginAction.DefaultTimeout, validActionConfiguration);
            }

            // Sessions are stopped and cleared even when the action cannot be resolved.
            foreach (var wrapper in actionEditorSessions.Values)
            {
                wrapper.Stop();
            }

            actionEditorSessions.Clear();
        }

        /// <summary>
        /// Returns null if the action cannot be resolved or the plugin call fails or returns false.
        /// Otherwise it returns the messages the plugin added to the state.
        /// </summary>
        internal List<ActionEditorMessage> InvokeActionEditorControlValueChangedEvent(String actionId, ActionEditorControlState[] controlStates, String controlName)
        {
            if (!this.TryGetActionEditorActionAndState(actionId, controlStates, out var action, out var state))
            {
                return null;
            }

            if (!action.ActionEditor.TryInvokeBooleanMethodWithTimeout("ActionEditorControlValueChanged", PluginAction.DefaultTimeout, state, controlName))
            {
                return null;
            }

            return ActionEditorExtensions.GetMessages(state);
        }

        internal ActionEditorListboxItemsRequestedEventArgs InvokeActionEditorListboxItemsRequestedEvent(String actionId, ActionEditorControlState[] controlStates, String controlName)
        {
            if (!this.TryGetActionEditorActionAndState(actionId, controlStates, out var action, out var state))
            {
                return null;
            }

            // Unlike the other events, the plugin's return value is the result itself rather than
            // messages on the state.
            if (!action.ActionEditor.TryInvokeMethodWithTimeout("ActionEditorListboxItemsRequested", PluginAction.DefaultTimeout, out ActionEditorListboxItemsRequestedEventArgs result, state, controlName))
            {
                return null;
            }

            return result;
        }

        /// <summary>
        /// Asks the plugin to refresh control states. Returns null on any failure, as the
        /// value-changed event does.
        /// </summary>
        internal List<ActionEditorMessage> InvokeActionEditorControlsStateRequestedEvent(String actionId, ActionEditorControlState[] controlStates)
        {
            if (!this.TryGetActionEditorActionAndState(actionId, controlStates, out var action, out var state))
            {
                return null;
            }

            if (!action.ActionEditor.TryInvokeBooleanMethodWithTimeout("ActionEditorControlsStateRequested", PluginAction.DefaultTimeout, state))
            {
                return null;
            }

            return ActionEditorExtensions.GetMessages(state);
        }

        /// <summary>
        /// The action id is parsed twice: its plugin name picks the plugin and its action name
        /// picks the editor action.
        /// </summary>
        private Boolean TryGetActionEditorActionAndState(String actionId, ActionEditorControlState[] controlStates, out ActionEditorAction action, out ActionEditorState state)
        {
            action = null;
            state = null;
            // A name that resolves to no Plugin instance makes the method return false with both
            // outputs null.
            if (this.GetPlugin(new ActionString(actionId).PluginName) is Plugin plugin)
            {
                if ((action = plugin.GetActionEditorAction(new ActionString(actionId).ActionName)) == null)
                {
                    return false;
                }

                // The state wraps whatever control states were given, including null from the
                // finished event.
                state = new ActionEditorState(controlStates);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns null, with a warning traced, when the type is not found, cannot be instantiated
        /// as a WheelTool, or any step throws.
        /// </summary>
        public WheelTool CreateWheelTool(String pluginName, String templateName, Dictionary<String, String> parameters, ApplicationProfile applicationProfile, Object owner)
        {
            // The context supplies the action lookup, image and display-name callbacks handed to
            // the tool through SetActions.
            var actionContext = new ProfileActionContext();
            actionContext.manager = this;
            actionContext.profile = applicationProfile;

            WheelTool wheelTool;
            try
            {
                Type wheelToolType = null;
                CombinedString commandParameters = new CombinedString(templateName);

                // A one-part name is searched in the plugin API assembly, then the executing
                // assembly, then the named plugin, and the first match wins. A two-part name names
                // the plugin and the tool directly, with no fallback.
                if (commandParameters.PartsCount == 1)
                {
                    // First search the class in the PluginApi assembly
                    wheelToolType = FindWheelToolInAssembly(templateName, Helpers.GetPluginApiAssembly()) ??

                    // then search in the executing assembly
                    FindWheelToolInAssembly(templateName, Assembly.GetExecutingAssembly()) ??

                    // then search in the given plugin
                    FindWheelToolInPlugin(pluginName, templateName);
                }
                else
                {
                    // Overrides the pluginName argument, so the plugin given to Init and named in
                    // the warnings is the one from the template name.
                    pluginName = commandParameters.String1;
                    wheelToolType = this.FindWheelToolInPlugin(pluginName, commandParameters.String2);
                }

                if (null == wheelToolType)
                {
                    Tracer.Warning($"PluginManager.CreateWheelTool was unable to find the {templateName} WheelTool of the {pluginName} plugin.");
                    wheelTool = null;
                }
                else
                {
                    wheelTool = wheelToolType.CreateInstance() as WheelTool;

                    if (wheelTool == null)
                    {
                        Tracer.Warning($"PluginManager.CreateWheelTool failed to create the {templateName} WheelTool of the {pluginName} plugin.");
                    }
                    else
                    {
                        wheelTool.SetActions(actionContext.GetPluginAction2, actionContext.CreateActionImage, actionContext.GetActionDisplayName);

                       // A tool found in a shared assembly still receives the plugin when a name
                       // is given. With an empty name it receives null.
                       var plugin = String.IsNullOrEmpty(pluginName) ? null : this.GetPlugin(pluginName);

                        wheelTool.Init(this.nativeApi, plugin, owner, parameters);
                    }
                }
            }
            catch (Exception exc)
            {
                Tracer.Warning(exc, $"PluginManager.CreateWheelTool failed to create the {templateName} WheelTool for the {pluginName} plugin.");
                wheelTool = null;
            }

            return wheelTool;
        }

        private Type FindWheelToolInAssembly(String wheelToolName, Assembly pluginApiOrLibraryAssembly)
        {
            // A null assembly gives null instead of throwing. Only classes matched against
            // WheelTool's full name are considered.
            return pluginApiOrLibraryAssembly?.GetClass(wheelToolName, typeof(WheelTool).FullName);
        }

        private Type FindWheelToolInPlugin(String pluginName, String wheelToolName)
        {
            // An unknown plugin name gives null, so the caller treats it as not found.
            if (!this.TryGetPlugin(pluginName, out var plugin))
            {
                return null;
            }

            return this.FindWheelToolInAssembly(wheelToolName, plugin.Assembly);
        }

        /// <summary>
        /// Templates are gathered into a dictionary keyed by name, in order: generic templates, the
        /// native plugin's assembly, then each additional plugin. An exception stops gathering, but
        /// the templates collected so far are still returned.
        /// </summary>
        public WheelToolTemplate[] GetWheelToolTemplates(String nativePluginName, String modeName, List<String> additionalNativePluginNames)
        {
            Dictionary<String, WheelToolTemplate> retval = new Dictionary<String, WheelToolTemplate>();

            try
            {
                var plugin = this.GetPlugin(nativePluginName);
                // Runs even when the native plugin is not found, so generic templates are returned
                // on their own in that case.
                this.GetGenericWheelToolTemplates(retval, plugin);
                if (!ReferenceEquals(plugin, null))
                {
                    this.GetAssemblyWheelToolTemplates(plugin.Assembly, nativePluginName, retval, plugin);
                }

                // Suppprt for additional plugins to share template sets
                if (additionalNativePluginNames != null)
                {
                    foreach (String additionalNativePluginName in additionalNativePluginNames)
                    {
                        // Unknown additional plugin names are skipped silently.
                        if (this.TryGetPlugin(additionalNativePluginName, out plugin))
                        {
                            this.GetAssemblyWheelToolTemplates(plugin.Assembly, additionalNativePluginName, retval, plugin);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, "PluginManager.GetWheelToolTemplates exceptioned.");
            }

            var result = retval.Values.ToArray();

            return result;
        }

        /// <summary>
        /// The plugin API and executing assemblies are scanned with a null plugin name. Exceptions
        /// are traced and leave whatever was already gathered.
        /// </summary>
        private void GetGenericWheelToolTemplates(Dictionary<String, WheelToolTemplate> accumulator, Plugin plugin)
        {
            try
            {
                var pluginApiAssembly = Helpers.GetPluginApiAssembly();
                this.GetAssemblyWheelToolTemplates(pluginApiAssembly, null, accumulator, plugin);

                var executingAssembly = Assembly.GetExecutingAssembly();
                this.GetAssemblyWheelToolTemplates(executingAssembly, null, accumulator, plugin);

                // These names are removed after both shared assemblies are scanned but before any
                // plugin assembly. A plugin template with one of these names is therefore still
                // kept.
                var excludedTemplateNames = new String[] { "GenericTemplate1", "GenericTemplate2", "GenericTemplate3", "GenericTemplate4" };
                foreach (var excludedTemplateName in excludedTemplateNames)
                {
                    accumulator.Remove(excludedTemplateName);
                }
            }
            catch (Exception e)
            {
                Tracer.Warning(e, "PluginManager.GetGenericWheelToolTemplates exception.");
            }
        }
    }
}

#endregion
