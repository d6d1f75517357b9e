/*
 * Adds to the plugin manager the plugin color persistence, the trust decisions for plugin
 * packages, developer-mode switching and the relay between the service and plugin action editors.
 * Trust checks combine the protection flag, developer mode, pending installs and per-hash
 * approvals held in approvalState. Granting or revoking an approval, or changing developer mode,
 * leads to reloads through ReloadSecondaryPlugin. Developer-mode reloads run on a background task,
 * and subscribers learn the outcome through DeveloperModeChanged. Action editor calls share the
 * actionEditorSessions dictionary: the started event replaces its sessions, and the finished event
 * stops and clears them.
 */
namespace EvteFen
{
    using System;
    using System.Collections;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Collections.Immutable;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Xml.Serialization;

    public partial class PluginManager
    {
        /// <summary>
        /// Reads the saved color lists from the user settings file and replaces the in-memory
        /// lists. The file path is stored in a field here, and SavePluginColors reuses that field,
        /// so this has to run before any save.
        /// </summary>
        private void LoadPluginColors()
        {
            this.pluginColorsFilePath = ServiceHelpers.GetUserSettingsFilePath("plugin_colors.json");

            // If deserialization fails, the three lists keep their current contents and the
            // failure is only traced.
            if (JsonHelpers.TryDeserializeAnyObjectFromFile<ColorSettings>(this.pluginColorsFilePath, out var allPluginColors))
            {
                // Each list is cleared before its AddRange, so loaded colors replace the existing
                // entries rather than being merged with them.
                this.textColors.Clear();
                this.textColors.AddRange(allPluginColors.TextColors);

                this.foregroundColors.Clear();
                this.foregroundColors.AddRange(allPluginColors.ForegroundColors);

                this.backgroundColors.Clear();
                this.backgroundColors.AddRange(allPluginColors.BackgroundColors);

                // The trace records the foreground, text and background counts and the file path.
                Tracer.Trace($"{this.foregroundColors.Count}{StringResources.GetString(51277)}{this.textColors.Count}{StringResources.GetString(51277)}{this.backgroundColors.Count}{StringResources.GetString(51267)}{this.pluginColorsFilePath}{StringResources.GetString(51449)}");
            }
            else
            {
                Tracer.Error("Could not load plugin colors from " + this.pluginColorsFilePath + " (ignoring error)");
            }
        }

        /// <summary>
        /// Writes the three lists back to the path set by LoadPluginColors. The method returns
        /// nothing, so a failed write is visible only in the trace.
        /// </summary>
        private void SavePluginColors()
        {
            // The constructor takes foreground, text, background in that order, which differs from
            // the order the lists are loaded in.
            var allPluginColors = new ColorSettings(this.foregroundColors, this.textColors, this.backgroundColors);
            if (!JsonHelpers.SerializeAnyObjectToFile(allPluginColors, this.pluginColorsFilePath))
            {
                Tracer.Error("Could not save plugin colors to " + this.pluginColorsFilePath + " (ignoring error)");
            }
        }

        /// <summary>
        /// Yields the values of the pluginContexts dictionary, not a copy of them, and AsEnumerable
        /// exposes them only as a sequence.
        /// </summary>
        public IEnumerable<PluginContext> PluginContexts => this.pluginContexts.Values.AsEnumerable();

        public bool TryGetPluginContext(string pluginName, out PluginContext pluginContext) => 
            this.pluginContexts.TryGetValue(pluginName, out pluginContext);

        /// <summary>
        /// Looks up the context by the plugin name parsed into the action string, so the action
        /// part plays no role in the lookup.
        /// </summary>
        public bool TryGetPluginContext(ActionString actionString, out PluginContext pluginContext) =>
            this.pluginContexts.TryGetValue(actionString.PluginName, out pluginContext);

        /// <summary>
        /// Returns false in two cases: no context exists for the name, or the context has no
        /// package metadata. In both cases metadata is set to null.
        /// </summary>
        public bool TryGetPluginLibraryPackageMetadata(string pluginName, out PluginLibraryPackageMetadata metadata)
        {
            metadata = this.TryGetPluginContext(pluginName, out var pluginContext) ? pluginContext.LibraryPackageMetadata : null;
            return metadata != null;
        }

        public bool IsPluginProtectionEnabled => this.isPluginProtectionEnabled;

        /// <summary>
        /// Reads the flag from ServiceHelpers on every access rather than caching it, so
        /// SetDeveloperMode can check here whether a change has taken effect.
        /// </summary>
        public bool IsDeveloperMode => ServiceHelpers.IsDeveloperMode;

        /// <summary>
        /// The accessors update the handler field without a lock, using a compare-and-swap loop.
        /// </summary>
        public event EventHandler<DeveloperModeChangedEventArgs> DeveloperModeChanged
        {
            add
            {
                // Delegates are immutable, so each attempt builds a new combined delegate from the
                // snapshot. CompareExchange stores it only if the field still holds that snapshot.
                // If another thread changed the field first, the returned value differs from the
                // snapshot and the loop retries with the newer handler.
                var handler = this.developerModeChangedHandler;
                EventHandler<DeveloperModeChangedEventArgs> original;
                do
                {
                    original = handler;
                    var combined = (EventHandler<DeveloperModeChangedEventArgs>)Delegate.Combine(original, value);
                    handler = Interlocked.CompareExchange(ref this.developerModeChangedHandler, combined, original);
                }
                while (handler != original);
            }
            remove
            {
                // Works like the add accessor, but each attempt removes the handler from the
                // latest snapshot. A lost race therefore cannot bring back a handler another
                // thread has just removed.
                var handler = this.developerModeChangedHandler;
                EventHandler<DeveloperModeChangedEventArgs> original;
                do
                {
                    original = handler;
                    var reduced = (EventHandler<DeveloperModeChangedEventArgs>)Delegate.Remove(original, value);
                    handler = Interlocked.CompareExchange(ref this.developerModeChangedHandler, reduced, original);
                }
                while (handler != original);
            }
        }

        /// <summary>
        /// Called when the user grants permission for a single usage of an unsafe plugin. 
        /// </summary>
        internal bool AllowUnsafePlugin(string pluginPackageName)
        {
            Tracer.Trace($"Plugin \"{pluginPackageName}\": Request to allow unsafe plugin");

            // The package directory is found through the loaded context, so a plugin with no
            // context cannot be approved through this overload.
            if (!this.TryGetPluginContext(pluginPackageName, out var pluginContext))
            {
                Tracer.Error($"Plugin \"{pluginPackageName}\": Could not get PluginContext");
                return false;
            }

            // Hashes the package directory and hands the hash to the two-argument overload. The
            // approval is then tied to the package contents at the time of hashing.
            if (LibraryPackageHashFile.TryCreateQuickHash(pluginContext.Plugin.PluginPackage.PluginPackageDirectoryPath, out var pluginPackageHash))
            {
                return this.AllowUnsafePlugin(pluginPackageName, pluginPackageHash);
            }

            Tracer.Error($"Plugin \"{pluginPackageName}\": Could not create quick hash");
            return false;
        }

        /// <summary>
        /// Called when the user grants permission for a single usage of an unsafe plugin with a certain plugin hash. 
        /// </summary>
        internal bool AllowUnsafePlugin(string pluginPackageName, string pluginPackageHash)
        {
            // Only the first 16 characters of the hash are traced. SubstringSafe is used for this
            // cut.
            Tracer.Trace(
                $"Plugin \"{pluginPackageName}\": Request to allow unsafe plugin ({pluginPackageHash.SubstringSafe(0, 16)}...)"
            );

            if (!this.TryGetPluginContext(pluginPackageName, out var pluginContext))
            {
                Tracer.Error($"Plugin \"{pluginPackageName}\": Could not get PluginContext");
                return false;
            }

            // A plugin that is loaded and already safe needs no approval, so the method returns
            // true without changing approval state or reloading. A plugin that is not loaded
            // always goes on to record the approval.
            if (pluginContext.PluginCondition.IsPluginLoaded)
            {
                if (pluginContext.PluginCondition.IsPluginSafe)
                {
                    Tracer.Trace($"Plugin \"{pluginPackageName}\": Tried to allow unsafe plugin, but the plugin was already trusted - just ignoring this");
                    return true;
                }
            }

            // The approval is recorded first, so the reload that follows can find it when the
            // trust check calls back into this method. The result is then the result of the
            // reload.
            if (this.approvalState.AllowUnsafePlugin(pluginPackageName, pluginPackageHash))
            {
                return this.ReloadSecondaryPlugin(pluginPackageName);
            }

            return false;
        }

        /// <summary>
        /// Called when loading a plugin (before PluginAssemblyLoader.TryLoadPluginFromDirectory is called)
        /// </summary>
        internal bool IsPluginPackageTrusted(string pluginIdentifier, string pluginHash)
        {
            // Both callbacks are lambdas, so the pending-install lookup and the approval step run
            // only if the static check reaches them.
            var isPluginPackageTrustedCd = IsPluginPackageTrusted(
                this.IsPluginProtectionEnabled, 
                this.IsDeveloperMode, 
                () => this.IsPluginInstallPending(pluginIdentifier), 
                () => this.AllowUnsafePlugin(pluginIdentifier, pluginHash));

            if (!isPluginPackageTrustedCd)
            {
                Tracer.Warning($"Plugin \"{pluginIdentifier}\" (hash {pluginHash}) is currently not trusted");
            }

            return isPluginPackageTrustedCd;
        }

        /// <summary>
        /// Decides trust in a fixed order. Disabled protection or developer mode wins at once, and
        /// neither callback is invoked. Otherwise a pending install is checked first, and the
        /// approval callback runs only if no install is pending. For example, with protection on,
        /// developer mode off, no pending install and an approval callback returning false, the
        /// result is false.
        /// </summary>
        internal static bool IsPluginPackageTrusted(
            bool isPluginProtectionEnabled,
            bool isDeveloperMode,
            Func<bool> isInstallPluginDialog,
            Func<bool> isAllowUnsafePluginsDialog)
        {
            if (isPluginProtectionEnabled == false || isDeveloperMode)
            {
                return true;
            }

            // The || operator short-circuits, so isAllowUnsafePluginsDialog is never called when
            // an install is pending.
            if (isInstallPluginDialog() || isAllowUnsafePluginsDialog())
            {
                return true;
            }

            return false;
        }

        internal bool IsPluginInstallPending(string pluginName)
        {
            return this.approvalState.IsInstallPending(pluginName);
        }

        internal bool SetPluginInstallPending(string pluginName, bool isInstallPending)
        {
            return this.approvalState.SetInstallPending(pluginName, isInstallPending);
        }

        /// <summary>
        /// Loads the package in a temporary context only to run the plugin's Install method, then
        /// unloads it. The pending flag is cleared only after the install succeeds.
        /// </summary>
        private bool InvokePendingPluginInstall(string pluginPackageDirectoryPath, PluginLibraryPackageMetadata? pluginPackageMetadata, PluginLogFile pluginLogFile, out Exception? exception)
        {
            Tracer.Trace($"Unloading previously trusted version of plugin \"{pluginPackageMetadata.Name}\"");

            // A load failure leaves the install pending, and any load exception is passed back
            // through the out parameter.
            if (!PluginAssemblyLoader.TryLoadPluginFromDirectory(pluginPackageDirectoryPath, false, this.nativeApi, out var pluginContext, out exception))
            {
                pluginLogFile.Error("Could not load plugin \"" + pluginPackageMetadata.Name + "\" as \"Safe\" for installation. Is it signed?");
                return false;
            }

            // The finally block unloads the temporary context whether InvokeInstall succeeds,
            // fails or throws.
            try
            {
                if (!pluginContext.InvokeInstall(out exception))
                {
                    pluginLogFile.Error("Could not run Install() method of plugin \"" + pluginPackageMetadata.Name + "\"");
                    return false;
                }
            }
            finally
            {
                pluginContext.Unload();
            }

            // This line is reached only after a successful install. The return value of the flag
            // update is discarded.
            _      = this.SetPluginInstallPending(pluginPackageMetadata.Name, false);
            return true;
        }

        /// <summary>
        /// Called when the user wishes to revoke an unsafe plugin
        /// </summary>
        internal bool DisallowUnsafePlugin(string pluginPackageName)
        {
            Tracer.Trace($"Plugin \"{pluginPackageName}\": Request to revoke");

            // Returns false when approvalState reports that no approval for this name was removed.
            // In that case no reload is attempted.
            if (!this.approvalState.DisallowUnsafePlugin(pluginPackageName))
            {
                Tracer.Trace($"Plugin \"{pluginPackageName}\": Was not saved in Permitting collection");
                return false;
            }

            if (this.TryGetPluginContext(pluginPackageName, out var pluginContext))
            {
                // Only a loaded plugin that is not safe is reloaded, so that it no longer runs
                // under the removed approval. A safe plugin is left running.
                if (pluginContext.PluginCondition.IsPluginSafe == false)
                {
                    return this.ReloadSecondaryPlugin(pluginPackageName);
                }

                return true;
            }

            // Plugin is not in use, so it can be considered to be revoked safely
            return true;
        }

        internal bool SetDeveloperMode(bool isDeveloperMode)
        {
            return this.SetDeveloperMode(isDeveloperMode, out _);
        }

        /// <summary>
        /// isActionSuccessful is true when developer mode already matches the request, or when the
        /// change was stored and took effect. It stays false when storing the change fails.
        /// </summary>
        internal bool SetDeveloperMode(bool isDeveloperMode, out bool isActionSuccessful)
        {
            isActionSuccessful = false;

            Tracer.Trace($"Trying to change Developer Mode {this.IsDeveloperMode} to {isDeveloperMode}");

            // When the mode already matches, the method returns true without reloading plugins or
            // raising DeveloperModeChanged.
            if (this.IsDeveloperMode != isDeveloperMode)
            {
                if (this.approvalState.SetDeveloperMode(isDeveloperMode))
                {
                    UrlProtocolHandler.PersistDeveloperMode(isDeveloperMode);
                    // Reads IsDeveloperMode again through ServiceHelpers to confirm the stored
                    // change is actually reported. If it is not, the method falls through to the
                    // error and returns false, even though the change was persisted.
                    if (this.IsDeveloperMode == isDeveloperMode)
                    {
                        isActionSuccessful = true;

                        // Run on background thread - avoid blocking the Main thread when setting Developer Mode
                        Helpers.StartNewTask(() => this.ReloadPluginsOnDeveloperModeChanged(isDeveloperMode),
                            TaskCreationOptions.LongRunning);

                        // Returns before any plugin has been reloaded. The reload outcome is
                        // reported later through DeveloperModeChanged.
                        return true;
                    }
                }

                Tracer.Error("Could not set developer mode");
                return false;
            }

            // No plugin reloads, since no change
            isActionSuccessful = true;
            return true;
        }

        /// <summary>
        /// Reloads every active plugin so that each one passes the trust check again under the new
        /// mode. Subscribers are then notified once with the combined result.
        /// </summary>
        private void ReloadPluginsOnDeveloperModeChanged(bool isDeveloperMode)
        {
            var isActionSuccessful = true;

            try
            {
                var timeElapsed = new TimeElapsed();

                // ToList takes the names up front, so the loop walks a fixed list rather than the
                // live dictionary values while plugins are being reloaded.
                var activePluginPackageNames = this.PluginContexts
                    .Where(cd => cd.PluginCondition.IsPluginActive) // Reload only active plugins
                    .Select(cd => cd.LibraryPackageMetadata.Name)
                    .ToList();

                foreach (var activePluginPackageName in activePluginPackageNames)
                {
                    // A failed reload only marks the overall result as failed, and the loop
                    // continues with the remaining plugins.
                    if (!this.TryReloadPluginOnDeveloperModeChanged(activePluginPackageName))
                    {
                        isActionSuccessful = false;
                    }
                }

                Tracer.Trace($"Refresh of plugins complete in {timeElapsed.TotalSeconds}s. PluginInfo count={this.PluginContexts.Count()} Developer Mode={this.IsDeveloperMode}");
            }
            catch (Exception exception)
            {
                isActionSuccessful = false;
                Tracer.Error(exception, "Could not refresh plugins for Developer Mode");
            }

            // The event is raised after the try/catch, so subscribers are told even when listing
            // or reloading throws. In that case isActionSuccessful is false.
            this.developerModeChangedHandler?.Invoke(this, new DeveloperModeChangedEventArgs(isDeveloperMode, isActionSuccessful));
        }

        /// <summary>
        /// Turns both a false result and an exception from ReloadSecondaryPlugin into false. This
        /// keeps one plugin from stopping the reload loop.
        /// </summary>
        private bool TryReloadPluginOnDeveloperModeChanged(string pluginPackageName)
        {
            try
            {
                if (this.ReloadSecondaryPlugin(pluginPackageName))
                {
                    return true;
                }

                Tracer.Error($"Plugin \"{pluginPackageName}\". Are there log errors hinting why this happened?");
                return false;
            }
            catch (Exception exception)
            {
                Tracer.Error(exception, $"Plugin \"{pluginPackageName}\". Are there log errors hinting why this happened?");
                return false;
            }
        }

        internal string GetActionEditorControlPropertyValue(string actionString, string controlName, string propertyName, string propertyType)
        {
            // Looks up the session by control name alone and returns null when no session is
            // registered under that name.
            return this.actionEditorSessions.TryGetValue(controlName, out var actionEditorControl) ? actionEditorControl.GetPropertyValue(propertyName, propertyType) : null;
        }

        internal bool SetActionEditorControlPropertyValue(string actionString, string controlName, string propertyName, string propertyType, string valueString)
        {
            // Returns false when no session exists for the control name; otherwise it returns
            // whatever the session's setter returns.
            return this.actionEditorSessions.TryGetValue(controlName, out var actionEditorControl) && actionEditorControl.SetPropertyValue(propertyName, propertyType, valueString);
        }

        internal List<ActionEditorMessage> InvokeActionEditorStartedEvent(string actionString, ActionEditorControlState[] stateFromService)
        {
            // The relay is created on first use and then shared by every session created
            // afterwards.
            if (this.actionEditorRelay == null)
            {
                this.actionEditorRelay = new ActionEditorEventRelay(this);
            }

            if (!this.TryGetActionEditorActionAndState(actionString, stateFromService, out var actionEditorAction, out var actionEditorState))
            {
                // A failed action lookup returns an empty list here, whereas the other action
                // editor calls and a failed started event return null.
                return new List<ActionEditorMessage>();
            }

            // Sessions from any earlier editor are stopped and dropped before the ones for this
            // editor are registered.
            foreach (var previousSession in this.actionEditorSessions.Values)
            {
                previousSession.Stop();
            }

            this.actionEditorSessions.Clear();

            // Is there any custom controls in the Action Editor?
            if (actionEditorAction.ActionEditor.TryInvokeMethod<IEnumerable<ActionEditorControlBase>>(nameof(ActionEditor.GetControlsInternal), out var actionEditorControlBases))
            {
                foreach (var actionEditorControlBase in actionEditorControlBases)
                {
                    if (actionEditorControlBase is ActionEditorKeyboardKey actionEditorKeyboardKey)
                    {
                        // One action editor could be using multiple keyboard keys
                        var actionEditorControl = new ActionEditorSession(actionString, actionEditorKeyboardKey, this.actionEditorRelay);

                        // Start action editor control
                        actionEditorControl.Start();

                        // Add new keyboard key
                        this.actionEditorSessions[actionEditorControlBase.Name] = actionEditorControl;
                    }
                }
            }

            // The plugin's handler fills actionEditorState, and GetMessages then reads the
            // messages from that same object. A false result from the invocation returns null.
            if (actionEditorAction.ActionEditor.TryInvokeBooleanMethodWithTimeout(nameof(ActionEditor.InvokeActionEditorStartedEvent), PluginAction.DefaultTimeout, actionEditorState))
            {
                return ActionEditorExtensions.GetMessages(actionEditorState);
            }

            return null;
        }

        internal void InvokeActionEditorFinishedEvent(string actionString, bool propertiesChanged)
        {
            // A null state is passed, since the finished event needs only the propertiesChanged
            // flag. The event's own result is discarded.
            if (this.TryGetActionEditorActionAndState(actionString, null, out var actionEditorAction, out _))
            {
                _ = actionEditorAction.ActionEditor.TryInvokeBooleanMethodWithTimeout(nameof(ActionEditor.InvokeActionEditorFinishedEvent), PluginAction.DefaultTimeout, propertiesChanged);
            }

            // Stop all keyboard keys
            foreach (var actionEditorControl in this.actionEditorSessions.Values)
            {
                // One action editor could be using multiple keyboard keys
                actionEditorControl.Stop();
            }

            // Remove all keyboard keys
            this.actionEditorSessions.Clear();
        }

        internal List<ActionEditorMessage> InvokeActionEditorControlValueChangedEvent(string actionString, ActionEditorControlState[] stateFromService, string controlName)
        {
            if (!this.TryGetActionEditorActionAndState(actionString, stateFromService, out var actionEditorAction, out var actionEditorState))
            {
                return null;
            }

            // Returns the messages collected in the state object only when the invocation reports
            // success; otherwise it returns null.
            return actionEditorAction.ActionEditor.TryInvokeBooleanMethodWithTimeout(nameof(ActionEditor.InvokeActionEditorControlValueChangedEvent), PluginAction.DefaultTimeout, actionEditorState, controlName) ? ActionEditorExtensions.GetMessages(actionEditorState) : null;
        }

        internal ActionEditorListboxItemsRequestedEventArgs InvokeActionEditorListboxItemsRequestedEvent(string actionString, ActionEditorControlState[] stateFromService, string controlName)
        {
            // Null is returned both when the action cannot be found and when the plugin method
            // call fails. Otherwise the event arguments produced by the plugin are returned.
            return !this.TryGetActionEditorActionAndState(actionString, stateFromService, out var actionEditorAction, out var actionEditorState)
                ? null
                : actionEditorAction.ActionEditor.TryInvokeMethodWithTimeout<ActionEditorListboxItemsRequestedEventArgs>(nameof(ActionEditor.InvokeActionEditorListboxItemsRequestedEvent),
                    PluginAction.DefaultTimeout,
                    out var actionEditorListboxItemsRequestedEventArgs,
                    actionEditorState,
                    controlName)
                    ? actionEditorListboxItemsRequestedEventArgs
                    : null;
        }

        internal List<ActionEditorMessage> InvokeActionEditorControlsStateRequestedEvent(string actionString, ActionEditorControlState[] stateFromService)
        {
            if (!this.TryGetActionEditorActionAndState(actionString, stateFromService, out var actionEditorAction, out var actionEditorState))
            {
                return null;
            }

            // Follows the same pattern as the value-changed event: the plugin updates the state it
            // is given, and the messages are read from that state on success.
            return actionEditorAction.ActionEditor.TryInvokeBooleanMethodWithTimeout(nameof(ActionEditor.InvokeActionEditorControlsStateRequestedEvent), PluginAction.DefaultTimeout, actionEditorState) ? ActionEditorExtensions.GetMessages(actionEditorState) : null;
        }

        // Utility methods
        private bool TryGetActionEditorActionAndState(string actionString, ActionEditorControlState[] stateFromService, out ActionEditorAction actionEditorAction, out ActionEditorState actionEditorState)
        {
            actionEditorAction = null;
            // Splits the action string into a plugin name and an action name. The plugin is found
            // by the first and the editor action by the second.
            var parsedActionString = new ActionString(actionString);
            var plugin = this.GetPlugin(parsedActionString.PluginName);
            if (plugin != null)
            {
                actionEditorAction = plugin.GetActionEditorAction(parsedActionString.ActionName);
                if (actionEditorAction != null)
                {
                    // A new state is built from the service's control states on each call, so no
                    // state is carried over between calls.
                    actionEditorState = new ActionEditorState(stateFromService);
                    return true;
                }
            }

            // Both out values are null whenever the plugin or its editor action is missing.
            actionEditorState = null;
            return false;
        }
    }
}
