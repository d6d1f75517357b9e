/*
 * Routes action strings from devices, macros, profile actions and registered IDs to plugins,
 * mostly through the private ExecuteAction(ActionRequest) dispatcher. That dispatcher normalizes
 * the action string, handles generic-plugin macro and adjustment actions, and then resolves the
 * plugin and plugin action. A request ends in a device-specific handler, a generic handler, a
 * double-action re-dispatch, a keyboard shortcut, or PluginManager.ExecuteAction. Macro and
 * profile-action lookups are cached by ID, and the caches are emptied per application when the
 * profile manager raises its events. Registered actions live in a dictionary backed by a lazily
 * opened SQLite file. Start must run before events and the shortcut clicker take effect, and Stop
 * undoes it in reverse.
 */
namespace EvteFen
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Threading;
    using System.Threading.Tasks;

    using Zalbevan;

    using Microsoft.Data.Sqlite;

    /// <summary>
    /// Owns the shared state for action dispatch: both lookup caches, the registered-action
    /// dictionary and its database connection, and the two click helpers. The helpers are shared by
    /// every request, so adjustment click counts are tracked per adjustment name across all
    /// devices.
    /// </summary>
    public class ActionExecutor
    {
        /// <summary>
        /// Depth given to requests that enter from outside. ActionRequest.ShowOverlay is true only
        /// at this depth, so nested macro steps never show overlays.
        /// </summary>
        private const Int32 DefaultRecursionCount = 0;
        /// <summary>
        /// ExceedsRecursionCount rejects a request only when its depth is strictly greater than
        /// this. A macro that lists itself therefore nests until a step at depth 257 is dropped,
        /// which ends the chain.
        /// </summary>
        private const Int32 MaxRecursionCount = 256;

        private readonly EvteFen _service;
        private readonly global::PluginUsageManager _pluginUsageManager;
        /// <summary>
        /// Decides whether accumulated wheel clicks for a macro adjustment or a profile adjustment
        /// may run yet. Its counters are keyed by adjustment name.
        /// </summary>
        private readonly AdjustmentClickRateLimiter _adjustmentClickRateLimiter = new AdjustmentClickRateLimiter();
        /// <summary>
        /// Queues clicks for virtual-plugin adjustments and replays them one step per timer tick.
        /// Its callback is wired in Start and removed in Stop.
        /// </summary>
        private readonly ShortcutAdjustmentClicker _shortcutAdjustmentClicker = new ShortcutAdjustmentClicker();
        /// <summary>
        /// Maps macro IDs, case-insensitively, to the macro, the device it was found on and its
        /// application name. The application name lets RemoveMacroCacheItems drop every entry
        /// belonging to a changed application.
        /// </summary>
        private readonly FastMemoryCacheNoCase<MacroCacheEntry> _macroCache = new FastMemoryCacheNoCase<MacroCacheEntry>(global::NumericConstants.azw(73));
        /// <summary>
        /// Maps profile action IDs to the action and its application name. Entries are evicted per
        /// application in the same way as the macro cache.
        /// </summary>
        private readonly FastMemoryCacheNoCase<ProfileActionCacheEntry> _applicationProfileActionCache = new FastMemoryCacheNoCase<ProfileActionCacheEntry>(global::NumericConstants.azw(73));
        /// <summary>
        /// In-memory copy of registered actions keyed by ID. It is filled by RegisterAction and by
        /// database hits in ExecuteRegisteredAction, and it is checked before the database.
        /// </summary>
        private readonly DictionaryNoCase<RegisteredAction> _registeredActions = new DictionaryNoCase<RegisteredAction>();
        /// <summary>
        /// Table name interpolated into the DELETE and SELECT statements below. The bracket quoting
        /// is needed because of the leading @ character.
        /// </summary>
        private const String RegisteredActionTableName = "@RegisteredAction";
        /// <summary>
        /// Null until OpenRegisteredActionDatabase succeeds, and reset to null on failure or close.
        /// The open method treats any non-null value as already open.
        /// </summary>
        private SqliteConnection _registeredActionDatabaseConnection;

        /// <summary>
        /// Only stores dependencies. Nothing is subscribed and no file is opened until Start is
        /// called.
        /// </summary>
        internal ActionExecutor(EvteFen service, global::PluginUsageManager pluginUsageManager)
        {
            this._service = service;
            this._pluginUsageManager = pluginUsageManager;
        }

        /// <summary>
        /// Parses the name only to obtain the plugin name for the usage counter, which is increased
        /// by the click count. It then passes the parsed string and parameters straight to
        /// PluginManager, skipping the dispatch in ExecuteAction. Profile actions, macro
        /// action-editor commands and registered actions all end here.
        /// </summary>
        internal void ExecuteActionEditorAction(String actionName, ActionEditorActionParameters actionParameters, Int32 clicks)
        {
            var actionString = new ActionString(actionName);
            this._pluginUsageManager.IncreaseActionCounter(actionString.PluginName, clicks);
            this._service.PluginManager.ExecuteAction(actionString, actionParameters, clicks);
        }

        /// <summary>
        /// Wraps a plain dictionary, such as one read back from JSON, into
        /// ActionEditorActionParameters before executing.
        /// </summary>
        internal void ExecuteActionEditorAction(String actionName, IReadOnlyDictionary<String, String> actionParameters, Int32 clicks)
        {
            this.ExecuteActionEditorAction(actionName, new ActionEditorActionParameters(actionParameters), clicks);
        }

        /// <summary>
        /// The database is opened first. Its result is ignored here because a failed open leaves
        /// the connection null, and every later register, unregister or execute call retries it.
        /// </summary>
        internal void Start()
        {
            this.OpenRegisteredActionDatabase();
            // All three profile events evict cached macro and profile-action entries for the named
            // application, so stale profile objects are not executed after a change.
            this._service.ProfileManager.ApplicationProfileReplaced += this.OnApplicationProfileReplaced;
            this._service.ProfileManager.ApplicationChanged += this.OnApplicationChanged;
            this._service.ProfileManager.ApplicationListChanged += this.OnApplicationChanged;
            // Steps replayed by the shortcut clicker go directly to PluginManager.ExecuteAction.
            // They are not routed back through this class's dispatcher.
            this._shortcutAdjustmentClicker.SetCallbacks(this._service.PluginManager.ExecuteAction);
        }

        /// <summary>
        /// Undoes Start in reverse order.
        /// </summary>
        internal void Stop()
        {
            this._service.ProfileManager.ApplicationChanged -= this.OnApplicationChanged;
            this._service.ProfileManager.ApplicationListChanged -= this.OnApplicationChanged;
            this._service.ProfileManager.ApplicationProfileReplaced -= this.OnApplicationProfileReplaced;
            // Clearing the callbacks also stops and disposes the clicker's timers, so no queued
            // click fires after Stop.
            this._shortcutAdjustmentClicker.ClearCallbacks();
            this.CloseRegisteredActionDatabase();
        }

        private void OnApplicationChanged(Object sender, ApplicationChangedEventArgs e)
        {
            this.RemoveProfileCacheItems(e.ApplicationName);
        }

        private void OnApplicationProfileReplaced(Object sender, ApplicationProfileReplacedEventArgs e)
        {
            this.RemoveProfileCacheItems(e.ApplicationName);
        }

        /// <summary>
        /// Both caches are keyed by ID rather than by application, so each one is scanned for
        /// entries whose stored application name matches, ignoring case.
        /// </summary>
        private void RemoveProfileCacheItems(String applicationName)
        {
            this.RemoveMacroCacheItems(applicationName);
            this.RemoveApplicationProfileActionCacheItems(applicationName);
        }

        /// <summary>
        /// Thin forwarder. A true allPlugins flag asks PluginManager to refresh this action image
        /// more broadly than for a single plugin.
        /// </summary>
        private void OnPluginActionImageChanged(String action, Boolean allPlugins)
        {
            this._service.PluginManager.OnPluginActionImageChanged(action, allPlugins);
        }

        /// <summary>
        /// Returns true when the request was consumed. Generic-plugin actions with a device state
        /// are matched by exact action name against resource strings: macro commands, macro
        /// adjustments and profile actions are delegated, and the application lock, default-lock
        /// and follow-active modes are changed. A few further names are accepted but only logged.
        /// Any other action carrying the legacy profile parameter prefix is re-dispatched with its
        /// stored parameter. Whatever remains is offered to the device's own fallback.
        /// </summary>
        private Boolean ExecuteDeviceStateAction(ActionRequest arguments)
        {
            // Handle functions specific to the device

            if ((arguments.DeviceState != null) && ServiceStrings.IsGenericPlugin(arguments.ActionString))
            {
                // Only the action name is compared here, because the plugin name was already
                // checked as generic. Comparisons use == and are therefore case-sensitive.
                var actionName = arguments.ActionString.ActionName;

                if ((actionName == global::StringResources.GetString(25666)) || (actionName == global::StringResources.GetString(25658)))
                {
                    this.ExecuteMacroCommand(arguments);
                    return true;
                }

                if ((actionName == global::StringResources.GetString(23394)) || (actionName == global::StringResources.GetString(23409)))
                {
                    this.ExecuteMacroAdjustment(arguments);
                    return true;
                }

                if (actionName == global::StringResources.GetString(23390))
                {
                    this.ExecuteProfileAction(arguments);
                    return true;
                }

                // Toggles the lock for this device type. A locked type is unlocked, and an
                // unlocked one is locked to the device's current application name.
                if (actionName == global::StringResources.GetString(23343))
                {
                    if (arguments.DeviceState != null)
                    {
                        if (this._service.StateManager.IsApplicationLocked(arguments.DeviceState.DeviceInfo.Type))
                        {
                            this._service.StateManager.UnlockApplication(arguments.DeviceState.DeviceInfo.Type);
                        }
                        else
                        {
                            this._service.StateManager.LockApplication(arguments.DeviceState.DeviceInfo.Type, arguments.DeviceState.Application.Name);
                        }

                        // The image refresh uses the action string without its parameter, so every
                        // parameterized variant of this action is redrawn to show the new lock
                        // state.
                        this.OnPluginActionImageChanged(ActionString.ToString(arguments.ActionString.PluginName, arguments.ActionString.ActionName, null), true);
                    }
                    return true;
                }

                if (actionName == global::StringResources.GetString(23297))
                {
                    this._service.StateManager.UnlockApplication(arguments.DeviceState.DeviceInfo.Type);
                    return true;
                }

                if (actionName == global::StringResources.GetString(23274))
                {
                    this._service.StateManager.LockDefaultApplication(arguments.DeviceState.DeviceInfo.Type);
                    return true;
                }

                // Flips the follow-active-application flag for the device type. The overlay is
                // shown again so the user sees the toggle take effect.
                if (actionName == global::StringResources.GetString(23290))
                {
                    var deviceType = arguments.DeviceState.DeviceInfo.Type;
                    var active = this._service.StateManager.GetFollowActiveApplicationMode(deviceType);
                    this._service.StateManager.SetFollowActiveApplicationMode(deviceType, !active);
                    this.ShowOverlay(arguments);
                    return true;
                }

                // These names are consumed, returning true, only so they do not reach the device
                // fallback. Their sole effect is a warning in the log.
                if ((actionName == global::StringResources.GetString(23237)) ||
                    (actionName == global::StringResources.GetString(23000)) ||
                    (actionName == global::StringResources.GetString(22950)))
                {
                    Tracer.Warning($"{(global::StringResources.GetString(22896))}{arguments.ActionString}{(global::StringResources.GetString(22902))}");
                    return true;
                }
            }

            // This check is not limited to generic plugins or to requests with a device state.
            // ExecuteLegacyProfileAction repeats the device and profile checks itself and logs a
            // warning when they fail.
            if (arguments.ActionString.ActionParameter.StartsWithNoCase(ApplicationAction.LegacyProfileActionParameterPrefix))
            {
                this.ExecuteLegacyProfileAction(arguments);
                return true;
            }

            // Without a device state this yields false, and ExecuteAction goes on to the generic
            // handlers and the plugin lookup.
            return arguments.DeviceState?.CallActionFallback(arguments.ActionString, arguments.Clicks) ?? false;
        }

        /// <summary>
        /// Public entry by action name. There is no device state, so no overlay or device-specific
        /// handling applies.
        /// </summary>
        public void ExecuteAction(String actionName, Int32 clicks)
        {
            this.ExecuteAction(new ActionString(actionName), clicks);
        }

        /// <summary>
        /// A clickRateLimit of -1 means unset. Later stages then fall back to their defaults or to
        /// the profile's own limit.
        /// </summary>
        public void ExecuteAction(ActionString actionString, Int32 clicks, Int32 clickRateLimit = -1)
        {
            this.ExecuteAction(null, actionString, clicks, clickRateLimit);
        }

        /// <summary>
        /// Starts a top-level request at recursion depth zero, which is the only depth that can
        /// show an overlay.
        /// </summary>
        internal void ExecuteAction(DeviceState deviceState, ActionString actionString, Int32 clicks, Int32 clickRateLimit = -1)
        {
            var arguments = new ActionRequest(actionString, clicks, deviceState, DefaultRecursionCount, clickRateLimit);

            this.ExecuteAction(arguments);
        }

        private Boolean ExecuteAction(String pluginName, String actionName, String actionParameter, Int32 clicks)
        {
            return this.ExecuteAction(new ActionRequest(pluginName, actionName, actionParameter, clicks));
        }

        /// <summary>
        /// Central dispatcher; the returned value reports whether the action was found and handled.
        /// The order matters: the string is normalized first, then generic macro and adjustment
        /// names are intercepted, then the plugin and plugin action must exist. Zero-click presses
        /// on adjustments go to the contextual wheel. Anything else is tried as a device action,
        /// then a generic action, then the plugin's own action.
        /// </summary>
        private Boolean ExecuteAction(ActionRequest arguments)
        {
            // Rejected requests return before the idle timer is reset, so malformed strings do not
            // count as user activity.
            if (arguments == null || !arguments.ActionString.IsAction())
            {
                return false;
            }

            // Runs for every accepted request, including each nested macro step, so long macros
            // keep the idle timer from expiring.
            this._service.IdleTimer.Reset();

            // ExceedsRecursionCount logs its own warning, so an over-deep request produces two
            // warnings before it is dropped.
            if (arguments.ExceedsRecursionCount())
            {
                Tracer.Warning($"{(global::StringResources.GetString(22574))}{arguments.ActionString}{(global::StringResources.GetString(24130))}");
                return false;
            }

            // Adjustments as commands
            var adjustmentAsCommand = ServiceStrings.IsAdjustmentAsCommand(arguments.ActionString);
            // For adjustment-as-command strings the real adjustment is stored in the action
            // parameter, so the request is re-parsed from that parameter. The local flag is kept
            // so the wheel path is taken later even when clicks are non-zero.
            if (adjustmentAsCommand)
            {
                arguments.SetActionString(new ActionString(arguments.ActionString.ActionParameter));
            }

            // Generic plugins may omit the plugin name
            if (arguments.ActionString.ActionName.StartsWith((Char)global::NumericConstants.azw(124)) && (ServiceStrings.IsGenericPlugin(arguments.ActionString) == false))
            {
                // Rewrites a non-generic string whose action name starts with the marker character
                // so it uses CommonStrings.GenericPluginName. After this, every IsGenericPlugin
                // check below sees it as generic.
                arguments.SetActionString(new ActionString(CommonStrings.GenericPluginName, arguments.ActionString.ActionName, arguments.ActionString.ActionParameter));
            }

            // Handle generic action commands
            if (ServiceStrings.IsGenericPlugin(arguments.ActionString))
            {
                // Read after normalization, so short-form generic actions rewritten above are
                // matched here too.
                var genericActionName = arguments.ActionString.ActionName;
                // This branch only rewrites the parameter to the device type name and does not
                // return. The request then continues through the normal plugin lookup below with
                // the new parameter.
                if (genericActionName == global::StringResources.GetString(24026))
                {
                    // Change the mode action parameter to the device type
                    var deviceType = arguments.DeviceState.DeviceInfo.Type;
                    var actionString = ActionString.SetActionParameter(arguments.ActionString, deviceType.ToString());
                    arguments.SetActionString(actionString);
                }
                else if ((genericActionName == global::StringResources.GetString(23973)) || (genericActionName == global::StringResources.GetString(23735)))
                {
                    // Returns true whether or not a macro with that ID was found; a missing macro
                    // is only logged inside ExecuteMacroCommandOrAdjustment.
                    this.ExecuteMacroCommand(arguments);
                    return true;
                }
                else if ((genericActionName == global::StringResources.GetString(23692)) || (genericActionName == global::StringResources.GetString(21090)))
                {
                    // A press (zero clicks) or an adjustment-as-command is handed to the
                    // contextual wheel. A turn with non-zero clicks runs the macro adjustment
                    // through the rate limiter.
                    if (adjustmentAsCommand || arguments.Clicks == 0)
                    {
                        this.ExecuteAdjustmentActionAsCommandOrClickShortcut(ref arguments);
                    }
                    else
                    {
                        this.ExecuteMacroAdjustment(arguments);
                    }
                    return true;
                }
            }

            // Handle other actions

            var pluginName = arguments.ActionString.PluginName;
            // These locals capture the normalized values before the double-action branch replaces
            // arguments. The fallback calls further down still use the original clicks and
            // parameter.
            var actionName = arguments.ActionString.ActionName;
            var actionParameter = arguments.ActionString.ActionParameter;
            var clicks = arguments.Clicks;

            // Unknown plugins are rejected before the usage counter is touched, so only resolvable
            // plugins are counted.
            if (!this._service.PluginManager.TryGetPlugin(pluginName, out Plugin plugin))
            {
                Tracer.Warning($"{(global::StringResources.GetString(21081))}{arguments.ActionString}{(global::StringResources.GetString(24130))}");
                return false;
            }

            // The raw click count is passed, so a turn of -3 and a turn of +3 report the same
            // magnitude with opposite signs, and a press reports zero.
            this._pluginUsageManager.IncreaseActionCounter(pluginName, arguments.Clicks);

            // The lookup uses the full action string, including the parameter, and decides whether
            // this is a command and whether it is enabled.
            if (!this._service.PluginManager.TryGetPluginAction(arguments.ActionString, out PluginAction pluginAction))
            {
                Tracer.Error($"{(global::StringResources.GetString(20922))}{arguments.ActionString}{(global::StringResources.GetString(24130))}");
                return false;
            }

            if (pluginAction is PluginDynamicAction dynamicAction && !dynamicAction.IsEnabled)
            {
                Tracer.Error($"{(global::StringResources.GetString(20804))}{arguments.ActionString}{(global::StringResources.GetString(24130))}");
                return false;
            }

            // Example: a press with Clicks 0 on an adjustment (IsCommand false) goes to the wheel
            // here. A press on a command continues to actual execution below.
            if (adjustmentAsCommand || ((arguments.Clicks == 0) && !pluginAction.IsCommand))
            {
                this.ExecuteAdjustmentActionAsCommandOrClickShortcut(ref arguments);
                return true;
            }

            // The overlay is shown before any of the handlers below run, so it appears even when a
            // later lookup fails and false is returned.
            this.ShowOverlay(arguments);

            // Device handlers take priority over generic ones, so a device-level name cannot be
            // shadowed by a plugin-level action of the same name.
            if (this.ExecuteDeviceStateAction(arguments))
            {
                return true;
            }

            if (this.ExecuteGenericAction(arguments, plugin))
            {
                return true;
            }

            // Unlike the earlier lookup, this one uses only the action name. A parameterized
            // action string therefore resolves to the base action's definition.
            if (!plugin.TryGetAction(actionName, out PluginAction action))
            {
                Tracer.Warning($"{(global::StringResources.GetString(20798))}{arguments.ActionString}{(global::StringResources.GetString(24130))}");
                return false;
            }

            // Double actions are not executed directly. They are rewritten to one of their
            // underlying commands and sent through ExecuteAction again.
            if (action is PluginDoubleAction doubleAction)
            {
                // double action
                if (PluginAction.IsResetAction(actionName))
                {
                    // A parameter supplied by the caller overrides the reset parameter configured
                    // on the double action.
                    var resetParameter = String.IsNullOrEmpty(actionParameter) ? doubleAction.ParameterReset : actionParameter;
                    // The replacement request has no device state, recursion depth zero and a
                    // click count of zero. It therefore never shows an overlay and never reaches
                    // device-specific handlers.
                    arguments = new ActionRequest(plugin.Name, doubleAction.CommandReset, resetParameter, DefaultRecursionCount);
                }
                else
                {
                    // Direction comes from the sign of clicks. For example, clicks = -2 with no
                    // parameter selects CommandDown with ParameterDown, and clicks = 0 also
                    // selects the down pair.
                    var parameter = String.IsNullOrEmpty(actionParameter)
                                              ? (clicks > 0) ? doubleAction.ParameterUp : doubleAction.ParameterDown
                                              : actionParameter;
                    arguments = new ActionRequest(plugin.Name,
                                                  (clicks > 0) ? doubleAction.CommandUp : doubleAction.CommandDown,
                                                  parameter,
                                                  DefaultRecursionCount);
                }

                return this.ExecuteAction(arguments);
            }

            // A keyboard-shortcut action sends exactly one shortcut regardless of the click count.
            // A command or a non-negative count sends KeyboardKey1, and a negative count sends
            // KeyboardKey2.
            var keyboardShortcut = action?.KeyboardShortcut;
            if (keyboardShortcut != null)
            {
                // keyboard shortcut
                plugin.ClientApplication.SendKeyboardShortcut((action.IsCommand || (clicks >= 0))
                                                         ? keyboardShortcut.KeyboardKey1
                                                         : keyboardShortcut.KeyboardKey2);
                // The shortcut is sent without the activation step below, so its target is
                // whatever window currently has focus.
                return true;
            }

            // Exceptions from activation or execution are only traced. The method still returns
            // true, so callers cannot tell a thrown failure from success.
            try
            {
                // Do not activate hidden plugins, plugins using the application API only or plugins without an application
                if (!plugin.IsHiddenPlugin &&
                    !plugin.UsesApplicationApiOnly &&
                    !plugin.HasNoApplication &&
                    !ServiceStrings.IsSystemPlugin(plugin) &&
                    !plugin.ClientApplication.IsActive())
                {
                    // The plugin's application is brought to the foreground first, so the action
                    // lands in that application rather than in whatever is focused.
                    Tracer.Trace(global::StringResources.GetString(22489));
                    plugin.ClientApplication.Activate();
                }

                // Virtual-plugin adjustments are queued and spread over time by the shortcut
                // clicker instead of being executed all at once with the full click count.
                if (VirtualPluginExtensions.IsVirtualPluginAdjustment(arguments.ActionString))
                {
                    this._shortcutAdjustmentClicker.AddClicks(arguments.ActionString, clicks, arguments.ClickRateLimit);
                }
                else
                {
                    // A fresh action string is built from the resolved plugin name, so any
                    // short-form or legacy plugin name in the request is not passed on.
                    this._service.PluginManager.ExecuteAction((new ActionString(plugin.Name, actionName, actionParameter)), clicks);
                }
            }
            catch (Exception ex)
            {
                Tracer.Trace(global::StringResources.GetString(22457), ex);
            }
            return true;
        }

        /// <summary>
        /// Handles four generic names, whatever the plugin: opening the configuration window,
        /// activating this plugin's application, starting or activating another plugin's
        /// application named by the parameter, and setting this plugin's mode. It returns false for
        /// any other name, so the caller falls through to the plugin's own action.
        /// </summary>
        private Boolean ExecuteGenericAction(ActionRequest arguments, Plugin plugin)
        {
            // Handle generic actions

            var actionName = arguments.ActionString.ActionName;

            if (actionName == global::StringResources.GetString(19277))
            {
                this._service.ConfigurationWindow.Open();
                return true;
            }

            if (actionName == global::StringResources.GetString(21764))
            {
                plugin.ClientApplication.Activate();
                return true;
            }

            if (actionName == global::StringResources.GetString(19299))
            {
                // The target plugin is named by the action parameter. An unknown name leaves
                // clientApplication null, and the action is still reported as handled.
                var clientApplication = this._service.PluginManager.GetPlugin(arguments.ActionString.ActionParameter)?.ClientApplication;
                if (clientApplication != null)
                {
                    if (!clientApplication.IsRunning())
                    {
                        clientApplication.Start();
                    }
                    else
                    {
                        clientApplication.Activate();
                    }
                }
                return true;
            }

            if (actionName == global::StringResources.GetString(21796))
            {
                plugin.SetCurrentMode(arguments.ActionString.ActionParameter);
                return true;
            }

            return false;
        }

        private void RemoveMacroCacheItems(String applicationName)
        {
            // Matching keys are collected first and removed in a second pass, so the cache is not
            // modified while it is being enumerated.
            var keys = new List<String>();
            foreach (var cacheItem in this._macroCache)
            {
                if (cacheItem.Value.ApplicationName.EqualsNoCase(applicationName))
                {
                    keys.Add(cacheItem.Key);
                }
            }
            foreach (var key in keys)
            {
                this._macroCache.Remove(key);
            }
        }

        /// <summary>
        /// T appears only in the not-found warning. The lookup by ID does not filter by macro type,
        /// and ExecuteMacroAction picks the behavior from the macro's runtime type.
        /// </summary>
        private void ExecuteMacroCommand(ActionRequest arguments)
        {
            this.ExecuteMacroCommandOrAdjustment<ApplicationProfileMacroCommandBase>(arguments);
        }

        private void ExecuteMacroAdjustment(ActionRequest arguments)
        {
            this.ExecuteMacroCommandOrAdjustment<ApplicationProfileMacroAdjustment>(arguments);
        }

        /// <summary>
        /// The macro ID is the action parameter. The search goes from the cache, to the requesting
        /// device's profile, to each known device's profile, and finally to every profile of every
        /// application without a device. The first match runs and is cached.
        /// </summary>
        private void ExecuteMacroCommandOrAdjustment<T>(ActionRequest arguments) where T : ApplicationProfileMacro
        {
            var macroId = arguments.ActionString.ActionParameter;

            MacroCacheEntry macroCacheItem = null;
            // A cache hit is used only while its device still exists. The request is then moved
            // onto that device's state, which may differ from the device that sent it.
            if (this._macroCache.TryGetValue(macroId, ref macroCacheItem))
            {
                if (this._service.StateManager.TryGetDeviceState(macroCacheItem.DeviceId, out var cachedDeviceState))
                {
                    arguments.SetDeviceState(cachedDeviceState);
                    this.ExecuteMacroAction<ApplicationProfileMacro>(arguments, macroCacheItem.Macro);
                    return;
                }

                // The device that owned the cached entry is gone, so the entry is dropped and a
                // full search follows.
                this._macroCache.Remove(macroId);
            }

            // The requesting device's own profile is tried before any other, so a macro ID shared
            // between profiles resolves to the active one.
            var bestMatchApplicationProfile = arguments.DeviceState?.ApplicationProfile;
            if ((bestMatchApplicationProfile != null) && this.TryExecuteMacroCommandOrAdjustment(bestMatchApplicationProfile, arguments.DeviceState, arguments, macroId))
            {
                return;
            }

            foreach (var deviceState in this._service.StateManager.GetDeviceStates())
            {
                if (this.TryExecuteMacroCommandOrAdjustment(deviceState.ApplicationProfile, deviceState, arguments, macroId))
                {
                    return;
                }
            }

            // A macro found here is cached with a null device ID, and the request keeps whatever
            // device state it already had.
            foreach (var supportedApplication in this._service.ProfileManager.GetApplications())
            {
                foreach (var profile in supportedApplication.Profiles)
                {
                    if (this.TryExecuteMacroCommandOrAdjustment(profile, deviceState: null, arguments, macroId))
                    {
                        return;
                    }
                }
            }

            // Nothing runs and nothing is returned when no profile knows the ID; the only trace is
            // this warning.
            Tracer.Warning($"{(global::StringResources.GetString(19054))}{typeof(T).Name}{(global::StringResources.GetString(19132))}{macroId}{(global::StringResources.GetString(19048))}");
        }

        /// <summary>
        /// Shows the overlay, then runs the macro on a long-running task so the caller's thread is
        /// not blocked by delays between steps. A plain command runs its action list. A
        /// multi-command runs its current step and then advances. An adjustment is rate-limited and
        /// runs its before-list followed by the right or left list. Other macro types stop after
        /// the overlay.
        /// </summary>
        private void ExecuteMacroAction<T>(ActionRequest arguments, T macro) where T : ApplicationProfileMacro
        {
            this.ShowOverlay(arguments);

            var deviceState = arguments.DeviceState;
            if (macro is ApplicationProfileMacroCommand applicationProfileMacroCommand)
            {
                // Command macros run their items with zero clicks, and each item gets depth
                // recursionCount + 1 in ExecuteMacroActionItems.
                var recursionCount = arguments.RecursionCount;
                Helpers.StartNewTask(
                    () => this.ExecuteMacroActionItems(deviceState, applicationProfileMacroCommand.Actions, 0, recursionCount, applicationProfileMacroCommand.ActionEditorCommands),
                    TaskCreationOptions.LongRunning);
            }
            else
            {
                if (macro is ApplicationProfileMacroMultiCommand applicationProfileMacroMultiCommand)
                {
                    Helpers.StartNewTask(() =>
                    {
                        // The multi-command state lives in the device's profile state. When no
                        // state is found, no actions run, but the index is still advanced and the
                        // image refreshed.
                        if (deviceState.ProfileState.TryGetMacroMultiCommandState(applicationProfileMacroMultiCommand, out var applicationProfileMacroMultiCommandState))
                        {
                            this.ExecuteMacroActionItems(deviceState, applicationProfileMacroMultiCommandState.Actions, 0, arguments.RecursionCount, applicationProfileMacroMultiCommandState.ActionEditorCommands);
                        }

                        // The index moves on only after the current step's actions finish. A
                        // second press during a long step therefore runs the same step again.
                        deviceState.ProfileState.IncrementGetMacroMultiCommandStateIndex(applicationProfileMacroMultiCommand);
                        // Refreshes only this action's image so the button can show the next step
                        // of the multi-command.
                        this.OnPluginActionImageChanged(arguments.ActionString.ToString(), false);
                    },
                    TaskCreationOptions.LongRunning);
                }
                else if (macro is ApplicationProfileMacroAdjustment applicationProfileMacroAdjustment)
                {
                    // The limiter runs synchronously on the caller's thread before the task
                    // starts. Clicks are therefore accumulated in arrival order, and a rejected
                    // turn starts no task.
                    if (!this._adjustmentClickRateLimiter.CanExecute(applicationProfileMacroAdjustment, arguments.Clicks, out var clicksToExecute))
                    {
                        return;
                    }

                    // Example: a turn that the limiter turns into clicksToExecute = 2 runs
                    // ActionsBefore with zero clicks, then each ActionsRight item with 2 clicks. A
                    // result of -1 selects ActionsLeft with -1.
                    Helpers.StartNewTask(() =>
                    {
                        // actions before rotation

                        this.ExecuteMacroActionItems(deviceState, applicationProfileMacroAdjustment.ActionsBefore, 0, arguments.RecursionCount, applicationProfileMacroAdjustment.ActionEditorCommands);

                        // right actions for positive clicks, left actions for negative clicks

                        var actions = clicksToExecute > 0
                                          ? applicationProfileMacroAdjustment.ActionsRight
                                          : applicationProfileMacroAdjustment.ActionsLeft;

                        // Passing the signed count lets each item adjust by the full batch in one
                        // call instead of being repeated.
                        this.ExecuteMacroActionItems(deviceState, actions, clicksToExecute, arguments.RecursionCount, applicationProfileMacroAdjustment.ActionEditorCommands);
                    },
                    TaskCreationOptions.LongRunning);
                }
            }
        }

        /// <summary>
        /// Runs the items in order on the current thread. Each non-empty item is a delay action, a
        /// named action-editor command, or an action string re-dispatched one level deeper with the
        /// same device and clicks. A null list runs nothing.
        /// </summary>
        private void ExecuteMacroActionItems(DeviceState deviceState, IEnumerable<String> actionStrings, Int32 clicks, Int32 recursionCount, List<MacroActionEditorCommand> actionEditorCommands)
        {
            if (actionStrings == null)
            {
                return;
            }

            foreach (var actionString in actionStrings)
            {
                var actionParts = actionString;

                // Logged before the empty check, so blank items also appear in the verbose trace.
                Tracer.Verbose(global::StringResources.GetString(19005) + actionParts + global::StringResources.GetString(18958));

                // Blank items are skipped without the pause at the end of the loop.
                if (String.IsNullOrEmpty(actionParts))
                {
                    continue;
                }

                var action = new ActionString(actionParts);

                // Delay items are consumed by TrySleep and never reach the dispatcher.
                if (this.TrySleep(action) == false)
                {
                    // The whole raw item text is compared, ignoring case, with the command names.
                    // An item that names an action-editor command runs that command instead of
                    // being parsed as a plugin action.
                    var match = actionEditorCommands.Find(x => x.Name.EqualsNoCase(actionParts));
                    if (match != null)
                    {
                        this.ExecuteMacroActionEditorCommandItem(match, clicks);
                    }
                    else
                    {
                        // The boolean result is ignored. A failing step is only logged by
                        // ExecuteAction, and the macro continues with the next item.
                        this.ExecuteAction(new ActionRequest(action, clicks, deviceState, recursionCount + 1));
                    }
                }

                // A fixed pause follows every non-empty item, including delay items, so steps are
                // spaced even when they return at once.
                Helpers.Sleep(global::NumericConstants.azw(82));
            }
        }

        /// <summary>
        /// Requires a name, a template name and a parameter set. The template name is used as the
        /// action name for ExecuteActionEditorAction.
        /// </summary>
        private void ExecuteMacroActionEditorCommandItem(MacroActionEditorCommand macroActionEditorCommand, Int32 clicks)
        {
            if (String.IsNullOrEmpty(macroActionEditorCommand?.Name) ||
                String.IsNullOrEmpty(macroActionEditorCommand?.TemplateName) ||
                macroActionEditorCommand?.ActionParameters == null)
            {
                return;
            }

            var actionEditorActionParameters = new ActionEditorActionParameters(macroActionEditorCommand.ActionParameters);

            this.ExecuteActionEditorAction(macroActionEditorCommand.TemplateName, actionEditorActionParameters, clicks);
        }

        /// <summary>
        /// Returns true when the item is the generic delay action, whether or not it actually
        /// slept, so the caller never dispatches it. The parameter is parsed as milliseconds, and
        /// the delay blocks the macro task rather than any UI thread. Example: "250" sleeps 250 ms,
        /// while "0" or "abc" only logs a warning.
        /// </summary>
        private Boolean TrySleep(ActionString actionString)
        {
            if (ServiceStrings.IsGenericPlugin(actionString))
            {
                if (actionString.ActionName.EqualsNoCase(global::StringResources.GetString(18934)))
                {
                    if (Int32.TryParse(actionString.ActionParameter, out var delayInmilliseconds) && (delayInmilliseconds > 0))
                    {
                        Thread.Sleep(delayInmilliseconds);
                    }
                    else
                    {
                        Tracer.Warning(global::StringResources.GetString(18560) + actionString.ActionParameter + global::StringResources.GetString(20415));
                    }

                    return true;
                }
            }

            return false;
        }

        private void ShowOverlay(ActionRequest arguments, String displayName)
        {
            this.ShowOverlay(arguments, displayName, null);
        }

        private void ShowOverlay(ActionRequest arguments, String displayName, BitmapImage bitmapImage)
        {
            this.ShowOverlay(arguments, displayName, bitmapImage, null, ZalbevanOverlaySecondaryIcon.None, null);
        }

        /// <summary>
        /// Turns a signed click count into an arrow with no value text. For example, -3 gives
        /// ArrowDown, 4 gives ArrowUp and 0 gives no icon.
        /// </summary>
        private void ShowOverlay(ActionRequest arguments, String displayName, BitmapImage bitmapImage, Int32 value, String actionString = null)
        {
            this.ShowOverlay(arguments, displayName, bitmapImage, null, ((value == 0) ? ZalbevanOverlaySecondaryIcon.None : ((value < 0) ? ZalbevanOverlaySecondaryIcon.ArrowDown : ZalbevanOverlaySecondaryIcon.ArrowUp)), actionString);
        }

        /// <summary>
        /// Shows an overlay message on the screen for the action.
        /// </summary>
        private void ShowOverlay(ActionRequest arguments)
        {
            if (arguments?.DeviceState == null)
            {
                return;
            }

            // The display name is looked up in the device's current application profile. An action
            // without a display name shows no overlay at all.
            var actionString = arguments.ActionString.ToString();
            var displayName = ApplicationProfileImages.GetActionDisplayName(this._service, arguments.DeviceState.ApplicationProfile, actionString, PluginImageSize.Width90, null);
            if (String.IsNullOrEmpty(displayName))
            {
                return;
            }

            // The image comes from the device's profile state, so state-dependent images, such as
            // a multi-command step, are reflected.
            var bitmapImage = ApplicationProfileImages.GetActionImageAndResize(this._service, arguments.DeviceState.ProfileState, actionString, PluginImageSize.Width60);

            // A press shows no arrow. A turn on an adjustment whose plugin reports a value shows
            // that value text. Any other turn shows an arrow that follows the click direction.
            if (arguments.Clicks == 0)
            {
                this.ShowOverlay(arguments, displayName, bitmapImage, 0, actionString);
            }
            else if (this._service.PluginManager.TryGetPluginAdjustmentValue(actionString, out var pluginAdjustmentValue))
            {
                this.ShowOverlay(arguments, displayName, bitmapImage, pluginAdjustmentValue?.GetValueString(), ZalbevanOverlaySecondaryIcon.None, actionString);
            }
            else
            {
                this.ShowOverlay(arguments, displayName, bitmapImage, arguments.Clicks, actionString);
            }
        }

        /// <summary>
        /// Last gate before display: the request must allow overlays, at least one of the two
        /// overlay outputs must be enabled, and the action must not be on the ignore list.
        /// </summary>
        private void ShowOverlay(ActionRequest arguments, String displayName, BitmapImage bitmapImage, String value, ZalbevanOverlaySecondaryIcon secondaryIcon, String actionString)
        {
            if (arguments.DeviceState == null)
            {
                return;
            }

            // arguments.ShowOverlay is false for nested macro steps and for re-dispatched legacy
            // profile actions.
            if (arguments.ShowOverlay &&
                (this._service.Overlay.IsEnabled || this._service.Overlay72.IsEnabled) &&
                !this.IgnoreAction(arguments.ActionString))
            {
                arguments.DeviceState.ShowOverlay(displayName, bitmapImage, value, secondaryIcon, actionString, arguments.DeviceState.ProfileState);
            }
        }

        /// <summary>
        /// Exact, case-sensitive name match against a fixed set of action names that never show an
        /// overlay. A missing name is never ignored.
        /// </summary>
        private Boolean IgnoreAction(ActionString actionString)
        {
            var actionName = actionString.ActionName;
            if (actionName == null)
            {
                return false;
            }

            return (actionName == global::StringResources.GetString(18353)) ||
                   (actionName == global::StringResources.GetString(18361)) ||
                   (actionName == global::StringResources.GetString(20356)) ||
                   (actionName == global::StringResources.GetString(20347)) ||
                   (actionName == global::StringResources.GetString(20293)) ||
                   (actionName == global::StringResources.GetString(20270)) ||
                   (actionName == global::StringResources.GetString(20278)) ||
                   (actionName == global::StringResources.GetString(20245)) ||
                   (actionName == global::StringResources.GetString(20169)) ||
                   (actionName == global::StringResources.GetString(20184)) ||
                   (actionName == global::StringResources.GetString(19473)) ||
                   (actionName == global::StringResources.GetString(16689)) ||
                   (actionName == global::StringResources.GetString(16623)) ||
                   (actionName == global::StringResources.GetString(17796)) ||
                   (actionName == global::StringResources.GetString(17787));
        }

        private void RemoveApplicationProfileActionCacheItems(String applicationName)
        {
            var keys = new List<String>();
            foreach (var cacheItem in this._applicationProfileActionCache)
            {
                if (cacheItem.Value.ApplicationName.EqualsNoCase(applicationName))
                {
                    keys.Add(cacheItem.Key);
                }
            }
            foreach (var key in keys)
            {
                this._applicationProfileActionCache.Remove(key);
            }
        }

        /// <summary>
        /// Resolves a profile action by the ID in the action parameter, with the same search order
        /// as macros. A cache hit does not check for a device and leaves the request's device state
        /// unchanged. An unknown ID does nothing and logs nothing.
        /// </summary>
        private void ExecuteProfileAction(ActionRequest arguments)
        {
            var applicationProfileActionId = arguments.ActionString.ActionParameter;

            ProfileActionCacheEntry applicationProfileActionCacheItem = null;
            if (this._applicationProfileActionCache.TryGetValue(applicationProfileActionId, ref applicationProfileActionCacheItem))
            {
                this.ExecuteProfileAction(applicationProfileActionCacheItem.ProfileAction, arguments.Clicks);
                return;
            }

            var bestMatchApplicationProfile = arguments.DeviceState?.ApplicationProfile;
            if ((bestMatchApplicationProfile != null) && this.TryExecuteProfileAction(bestMatchApplicationProfile, applicationProfileActionId, arguments))
            {
                return;
            }

            foreach (var deviceState in this._service.StateManager.GetDeviceStates())
            {
                if (this.TryExecuteProfileAction(deviceState.ApplicationProfile, applicationProfileActionId, arguments))
                {
                    return;
                }
            }

            foreach (var supportedApplication in this._service.ProfileManager.GetApplications())
            {
                foreach (var profile in supportedApplication.Profiles)
                {
                    if (this.TryExecuteProfileAction(profile, applicationProfileActionId, arguments))
                    {
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// An action with no template name does nothing. An adjustment without parameters whose
        /// template is a virtual-plugin adjustment is queued in the shortcut clicker. Other
        /// adjustments go through the rate limiter, and commands run with the raw click count.
        /// </summary>
        private void ExecuteProfileAction(ApplicationProfileAction applicationProfileAction, Int32 clicks)
        {
            if (applicationProfileAction?.TemplateActionName == null)
            {
                return;
            }

            if (applicationProfileAction is ApplicationProfileAdjustment applicationProfileAdjustment)
            {
                if (applicationProfileAction.ActionParameters == null)
                {
                    var adjustmentString = new ActionString(applicationProfileAdjustment.TemplateActionName);
                    if (VirtualPluginExtensions.IsVirtualPluginAdjustment(adjustmentString))
                    {
                        // The adjustment's own ClickRateLimit is used. If it falls outside 0..9,
                        // the clicker replaces it with its default.
                        this._shortcutAdjustmentClicker.AddClicks(adjustmentString, clicks, applicationProfileAdjustment.ClickRateLimit);
                        return;
                    }
                }

                // Example: a ClickRateLimit of 9 inverts to a divisor of 1, so each click passes.
                // A limit of 5 inverts to 5, so about every fifth click in one direction produces
                // a single step.
                if (!this._adjustmentClickRateLimiter.CanExecute(applicationProfileAdjustment, clicks, out var clicksToExecute))
                {
                    return;
                }

                // The count passed on is the limiter's batched result, not the raw turn.
                this.ExecuteActionEditorAction(applicationProfileAction.TemplateActionName, applicationProfileAction.ActionParameters, clicksToExecute);
            }
            else
            {
                this.ExecuteActionEditorAction(applicationProfileAction.TemplateActionName, applicationProfileAction.ActionParameters, clicks);
            }
        }

        /// <summary>
        /// Requires a device state whose application profile has a legacy command or adjustment
        /// stored under the full action string. That entry's legacy parameter replaces the
        /// request's parameter, and the same request object, at the same depth, is dispatched
        /// again.
        /// </summary>
        private void ExecuteLegacyProfileAction(ActionRequest arguments)
        {
            if ((arguments.DeviceState != null) && arguments.DeviceState.ApplicationProfile.TryGetProfileCommandOrAdjustment(arguments.ActionString.ToString(), out var applicationAction) && applicationAction.IsLegacyProfileAction)
            {
                // Execute legacy profile action parameter.
                arguments.SetActionString(new ActionString(arguments.ActionString.PluginName, arguments.ActionString.ActionName, applicationAction.LegacyProfileActionParameter));
                // The overlay was already shown for the original request, so the re-dispatch
                // suppresses a second one.
                arguments.SetShowOverlay(false);
                this.ExecuteAction(arguments);
            }
            else
            {
                Tracer.Warning($"{(global::StringResources.GetString(17526))}{arguments.ActionString}{(global::StringResources.GetString(47993))}");
            }
        }

        /// <summary>
        /// Throws ArgumentException when the name or the parameter set is empty. The new entry is
        /// added to memory before persistence is attempted, so it can be executed even when the
        /// database is unavailable, though only for the life of this instance.
        /// </summary>
        internal String RegisterAction(String actionName, Dictionary<String, String> actionParameters)
        {
            if (String.IsNullOrEmpty(actionName) || actionParameters.IsNullOrEmpty())
            {
                throw new ArgumentException(global::StringResources.GetString(47939));
            }

            // The two-argument constructor creates a new ID as an action string built from a fixed
            // prefix and a new GUID, with no parameter.
            var registeredActionItem = new RegisteredAction(actionName, actionParameters);

            this._registeredActions[registeredActionItem.RegisteredActionId] = registeredActionItem;

            String actionParametersJson = null;
            // Persistence needs both an open database and a successful JSON serialization of the
            // parameters. If either fails, only a warning is logged.
            if (this.OpenRegisteredActionDatabase() && JsonHelpers.TrySerializeAnyObject(registeredActionItem.ActionParameters, ref actionParametersJson))
            {
                var databaseCommand = this._registeredActionDatabaseConnection.CreateCommand();
                databaseCommand.CommandText = global::StringResources.GetString(47887);
                databaseCommand.Parameters.AddWithValue(global::StringResources.GetString(47374), registeredActionItem.RegisteredActionId);
                databaseCommand.Parameters.AddWithValue(global::StringResources.GetString(47378), registeredActionItem.ActionName);
                databaseCommand.Parameters.AddWithValue(global::StringResources.GetString(49009), actionParametersJson);
                databaseCommand.ExecuteNonQuery();
            }
            else
            {
                Tracer.Warning(global::StringResources.GetString(48967));
            }

            // The ID is returned whether or not it was persisted.
            return registeredActionItem.RegisteredActionId;
        }

        /// <summary>
        /// Removes the ID from memory and deletes every database row with that ID. It returns true
        /// even when nothing existed or the database could not be opened.
        /// </summary>
        internal Boolean UnregisterAction(String registeredActionId)
        {
            this._registeredActions.Remove(registeredActionId);

            if (this.OpenRegisteredActionDatabase())
            {
                var databaseCommand = this._registeredActionDatabaseConnection.CreateCommand();
                databaseCommand.CommandText = $"DELETE FROM [{RegisteredActionTableName}] WHERE RegisteredActionId = @RegisteredActionId";
                // A null ID is bound as an empty string, so the delete matches no regular row
                // instead of binding a null.
                databaseCommand.Parameters.AddWithValue("@RegisteredActionId", (Object)registeredActionId ?? String.Empty);
                databaseCommand.ExecuteNonQuery();
            }

            return true;
        }

        /// <summary>
        /// Memory is checked first. IDs with the registered-action prefix that are missing from
        /// memory are read from the database, executed and put back into memory. Anything else logs
        /// an error and returns false.
        /// </summary>
        internal Boolean ExecuteRegisteredAction(String registeredActionId, Int32 clicks)
        {
            if (this._registeredActions.TryGetValueSafe(registeredActionId, out var registeredActionItem))
            {
                this.ExecuteActionEditorAction(registeredActionItem.ActionName, registeredActionItem.ActionParameters, clicks);
                return true;
            }

            if (registeredActionId.StartsWithNoCase(global::StringResources.GetString(48200)))
            {
                if (this.OpenRegisteredActionDatabase())
                {
                    var databaseCommand = this._registeredActionDatabaseConnection.CreateCommand();
                    // LIMIT 1 with descending Created selects only the newest row when an ID was
                    // stored more than once.
                    databaseCommand.CommandText = $"SELECT * FROM [{RegisteredActionTableName}] WHERE RegisteredActionId = @RegisteredActionId ORDER BY Created DESC LIMIT 1";
                    databaseCommand.Parameters.AddWithValue("@RegisteredActionId", registeredActionId);
                    using var sqliteDataReader = databaseCommand.ExecuteReader();
                    while (sqliteDataReader.Read())
                    {
                        var actionName = sqliteDataReader[global::StringResources.GetString(45672)] as String;
                        if (JsonHelpers.TryDeserializeAnyObject(sqliteDataReader[global::StringResources.GetString(45646)] as String, out Dictionary<String, String> actionParameters))
                        {
                            this.ExecuteActionEditorAction(actionName, actionParameters, clicks);
                            // Re-caching means later calls skip the database. The new entry gets a
                            // fresh Created time.
                            this._registeredActions[registeredActionId] = new RegisteredAction(registeredActionId, actionName, actionParameters);

                            return true;
                        }

                        // A row whose parameters cannot be deserialized ends the read and falls
                        // through to the error path; older rows are not tried.
                        break;
                    }
                }
            }

            Tracer.Error(global::StringResources.GetString(45661) + registeredActionId + global::StringResources.GetString(45607));
            return false;
        }

        /// <summary>
        /// Opens the database lazily. A non-null connection is trusted as open without checking its
        /// state. On failure the field stays null and false is returned, so the next caller retries
        /// from scratch.
        /// </summary>
        private Boolean OpenRegisteredActionDatabase()
        {
            var isDatabaseConnectionOpen = false;

            if (this._registeredActionDatabaseConnection != null)
            {
                return true;
            }

            // The file sits in a subfolder of the temp directory that is created on demand, so it
            // is created again after the temp folder is cleaned.
            var zalbevanTempFolderActionsPath = System.IO.Path.Combine(Helpers.GetZalbevanTempDirectory(), global::StringResources.GetString(45535));
            IoHelpers.EnsureDirectoryExists(zalbevanTempFolderActionsPath);
            var registeredActionPath = System.IO.Path.Combine(zalbevanTempFolderActionsPath, global::StringResources.GetString(45532));

            try
            {
                // Recreate the file if it does not exist or does not contain the registered action table.
                if (!File.Exists(registeredActionPath) || !global::SqliteTableUtils.TableExists(registeredActionPath, global::StringResources.GetString(45479)))
                {
                    // A file that is missing or lacks the table is deleted and rebuilt. Earlier
                    // registrations stored in a malformed file are lost.
                    IoHelpers.DeleteFile(registeredActionPath);

                    // The setup connection is disposed at the end of this block, before the
                    // long-lived connection below is opened.
                    using var databaseConnection = new SqliteConnection(global::StringResources.GetString(45493) + registeredActionPath + global::StringResources.GetString(45440));
                    databaseConnection.Open();
                    var databaseCommand = databaseConnection.CreateCommand();
                    databaseCommand.CommandText = global::StringResources.GetString(47067);
                    databaseCommand.ExecuteNonQuery();
                    databaseConnection.Close();
                }

                // This connection is kept open until CloseRegisteredActionDatabase. Every command
                // in this class reuses it.
                this._registeredActionDatabaseConnection = new SqliteConnection(global::StringResources.GetString(45493) + registeredActionPath + global::StringResources.GetString(45440));
                this._registeredActionDatabaseConnection.Open();
                // A connection that is not Open after Open() only logs a warning. The method still
                // reports success.
                if (this._registeredActionDatabaseConnection.State != System.Data.ConnectionState.Open)
                {
                    Tracer.Warning(global::StringResources.GetString(46888));
                }
                isDatabaseConnectionOpen = true;
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, global::StringResources.GetString(46865) + registeredActionPath + global::StringResources.GetString(46274));
                // Clearing the field makes the next call retry instead of reusing a broken
                // connection.
                this._registeredActionDatabaseConnection = null;
                isDatabaseConnectionOpen = false;
            }

            return isDatabaseConnectionOpen;
        }

        /// <summary>
        /// Setting the field to null lets a later OpenRegisteredActionDatabase call reopen the
        /// file.
        /// </summary>
        private void CloseRegisteredActionDatabase()
        {
            if (this._registeredActionDatabaseConnection != null)
            {
                this._registeredActionDatabaseConnection.Close();
                this._registeredActionDatabaseConnection.Dispose();
                this._registeredActionDatabaseConnection = null;
            }
        }

        /// <summary>
        /// Only acts when a device state is present. The contextual wheel gets the adjustment for
        /// the device's application and mode. The click rate limit comes from the matching profile
        /// adjustment when there is one, otherwise from the request, where -1 means unset. If the
        /// wheel does not accept the adjustment, the device's own fallback handles it.
        /// </summary>
        private void ExecuteAdjustmentActionAsCommandOrClickShortcut(ref ActionRequest arguments)
        {
            if (arguments.DeviceState != null)
            {
                var getActionString = arguments.ActionString.ToString();
                if (!global::ProfileExtensions.TryGetVirtualAdjustmentFromApplicationProfileAdjustment(arguments.DeviceState.ApplicationProfile, getActionString, out var virtualAdjustment, out var clickRateLimit))
                {
                    clickRateLimit = arguments.ClickRateLimit;
                }

                if (!this._service.ContextualWheel.SetAdjustment(arguments.DeviceState.Application.Name, arguments.DeviceState.ModeName, getActionString, clickRateLimit, virtualAdjustment))
                {
                    arguments.DeviceState.CallContextualWheelAdjustmentFallback(getActionString);
                }
            }
        }

        /// <summary>
        /// On a match, the given device state, if any, becomes the request's device. The macro is
        /// cached with that device's ID, or null, and started. True means the macro was started,
        /// not that it finished.
        /// </summary>
        private Boolean TryExecuteMacroCommandOrAdjustment(ApplicationProfile profile, DeviceState deviceState, ActionRequest arguments, String macroId)
        {
            if (profile?.TryGetMacroAction(macroId, out var applicationProfileMacro) == true)
            {
                if (deviceState != null)
                {
                    arguments.SetDeviceState(deviceState);
                }
                this._macroCache.AddOrUpdate(macroId, new MacroCacheEntry(deviceState?.DeviceInfo.DeviceId, profile.ApplicationName, applicationProfileMacro));
                this.ExecuteMacroAction(arguments, applicationProfileMacro);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Caches only the application name with the action, so later hits are not tied to any
        /// device.
        /// </summary>
        private Boolean TryExecuteProfileAction(ApplicationProfile profile, String applicationProfileActionId, ActionRequest arguments)
        {
            if (profile?.TryGetProfileAction(applicationProfileActionId, out var applicationProfileAction) == true)
            {
                this._applicationProfileActionCache.AddOrUpdate(applicationProfileActionId, new ProfileActionCacheEntry(profile.ApplicationName, applicationProfileAction));
                this.ExecuteProfileAction(applicationProfileAction, arguments.Clicks);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Mutable request object passed through the dispatcher. The action string, device state
        /// and overlay flag may be replaced along the way. Clicks and recursion depth are fixed at
        /// construction, so a changed click count needs a new request.
        /// </summary>
        private class ActionRequest
        {
            private Boolean _showOverlay = true;

            public ActionString ActionString { get; private set; }
            public Int32 Clicks { get; }
            public DeviceState DeviceState { get; private set; }
            public Int32 RecursionCount { get; }

            public Boolean ShowOverlay
            {
                get
                {
                    // Example: a nested macro step at depth 1 returns false even when
                    // SetShowOverlay(true) was called.
                    return this._showOverlay && (this.RecursionCount == 0);
                }
            }

            /// <summary>
            /// -1 means no limit was supplied. It fails IsValidClickRateLimit, so the rate limiter
            /// passes the clicks through unchanged and the shortcut clicker uses its default.
            /// </summary>
            public Int32 ClickRateLimit { get; private set; }

            public ActionRequest(ActionString actionString, Int32 clicks, DeviceState deviceState, Int32 recursionCount, Int32 clickRateLimit = -1)
            {
                this.ActionString = actionString;
                this.Clicks = clicks;
                this.DeviceState = deviceState;
                this.RecursionCount = recursionCount;

                this.ClickRateLimit = clickRateLimit;
            }

            /// <summary>
            /// Creates a top-level request, at depth zero, with no click rate limit.
            /// </summary>
            public ActionRequest(ActionString actionString, Int32 clicks, DeviceState deviceState)
                : this(actionString, clicks, deviceState, DefaultRecursionCount, -1)
            {
            }

            /// <summary>
            /// Builds the action string from its three parts. There is no device state, so no
            /// overlay can be shown for it.
            /// </summary>
            public ActionRequest(String pluginName, String actionName, String actionParamater, Int32 clicks)
                : this(new ActionString(pluginName, actionName, actionParamater), clicks, null)
            {
            }

            public void SetActionString(ActionString actionString)
            {
                this.ActionString = actionString;
            }

            public void SetDeviceState(DeviceState deviceState)
            {
                this.DeviceState = deviceState;
            }

            public void SetShowOverlay(Boolean showOverlay)
            {
                this._showOverlay = showOverlay;
            }

            /// <summary>
            /// Logs the offending depth itself. Callers only need to stop on true.
            /// </summary>
            public Boolean ExceedsRecursionCount()
            {
                if (this.RecursionCount > MaxRecursionCount)
                {
                    Tracer.Warning($"{(global::StringResources.GetString(43852))}{this.RecursionCount}{(global::StringResources.GetString(43932))}");
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Immutable cache record. The device ID is null when the macro was found in a profile not
        /// attached to any device.
        /// </summary>
        private class MacroCacheEntry
        {
            private readonly String _deviceId;
            private readonly String _applicationName;
            private readonly ApplicationProfileMacro _macro;

            public String DeviceId
            {
                get
                {
                    return this._deviceId;
                }
            }

            public String ApplicationName
            {
                get
                {
                    return this._applicationName;
                }
            }

            public ApplicationProfileMacro Macro
            {
                get
                {
                    return this._macro;
                }
            }

            public MacroCacheEntry(String deviceId, String applicationName, ApplicationProfileMacro macro)
            {
                this._deviceId = deviceId;
                this._applicationName = applicationName;
                this._macro = macro;
            }
        }

        /// <summary>
        /// Immutable cache record. The application name exists only so entries can be evicted per
        /// application.
        /// </summary>
        private class ProfileActionCacheEntry
        {
            private readonly String _applicationName;
            private readonly ApplicationProfileAction _profileAction;

            public String ApplicationName
            {
                get
                {
                    return this._applicationName;
                }
            }

            public ApplicationProfileAction ProfileAction
            {
                get
                {
                    return this._profileAction;
                }
            }

            public ProfileActionCacheEntry(String applicationName, ApplicationProfileAction profileAction)
            {
                this._applicationName = applicationName;
                this._profileAction = profileAction;
            }
        }

        /// <summary>
        /// Immutable record of an action-editor action and its parameters under an ID. Created is
        /// set from local time when the object is constructed.
        /// </summary>
        private class RegisteredAction
        {
            private readonly String _registeredActionId;
            private readonly DateTime _created;
            private readonly String _actionName;
            private readonly Dictionary<String, String> _actionParameters;

            public String RegisteredActionId
            {
                get
                {
                    return this._registeredActionId;
                }
            }

            public DateTime Created
            {
                get
                {
                    return this._created;
                }
            }

            public String ActionName
            {
                get
                {
                    return this._actionName;
                }
            }

            public Dictionary<String, String> ActionParameters
            {
                get
                {
                    return this._actionParameters;
                }
            }

            public RegisteredAction(String registeredActionId, String actionName, Dictionary<String, String> actionParameters)
            {
                this._registeredActionId = registeredActionId;
                this._created = DateTime.Now;
                this._actionName = actionName;
                this._actionParameters = actionParameters;
            }

            public RegisteredAction(String actionName, Dictionary<String, String> actionParameters)
                : this(ActionString.ToString(global::StringResources.GetString(23825), Helpers.NewGuid(), null), actionName, actionParameters)
            {
            }
        }

        /// <summary>
        /// Throttles adjustment turns per adjustment name. Clicks are added up until their absolute
        /// total reaches a threshold derived from the click rate limit, and then one batch is
        /// released. A per-name timer restarted on every call resets the totals after a quiet
        /// period. All state is guarded by one lock because timer callbacks arrive on other
        /// threads.
        /// </summary>
        public sealed class AdjustmentClickRateLimiter : IDisposable
        {
            /// <summary>
            /// Valid limits are 0 through 9. A higher limit means less throttling once it is
            /// inverted in CanExecute.
            /// </summary>
            private const Int32 ClickRateLimitMinimum = 0;
            private const Int32 ClickRateLimitMaximum = 9;
            /// <summary>
            /// The default of 9 inverts to a divisor of 1, so adjustments without a configured
            /// limit pass every click.
            /// </summary>
            public const Int32 DefaultAdjustmentClickRateLimit = 9;

            /// <summary>
            /// Any value outside 0..9, such as the -1 used for unset, turns limiting off in
            /// CanExecute.
            /// </summary>
            public static Boolean IsValidClickRateLimit(Int32 clickRateLimit)
            {
                return (clickRateLimit >= ClickRateLimitMinimum) && (clickRateLimit <= ClickRateLimitMaximum);
            }

            private readonly Object _lockObject = new Object();
            /// <summary>
            /// Signed running sum of clicks per adjustment since the last batch. Its sign sets the
            /// direction of the next batch.
            /// </summary>
            private readonly DictionaryNoCase<Int32> _adjustmentNameClicks = new DictionaryNoCase<Int32>();
            /// <summary>
            /// Running sum of absolute clicks per adjustment. Reaching the divisor triggers a
            /// batch, and the remainder is carried over.
            /// </summary>
            private readonly DictionaryNoCase<Int32> _adjustmentNameClicksToExecute = new DictionaryNoCase<Int32>();
            /// <summary>
            /// One idle timer per adjustment name. Entries stay until Clear, even after their
            /// counters are reset.
            /// </summary>
            private readonly DictionaryNoCase<TaggedTimer> _adjustmentNameTimers = new DictionaryNoCase<TaggedTimer>();
            private readonly System.Timers.Timer _clearTimer = new System.Timers.Timer(global::NumericConstants.azz(6));

            public AdjustmentClickRateLimiter()
            {
                this._clearTimer.Elapsed += this.OnClearTimerElapsed;
            }

            public void Dispose()
            {
                this._clearTimer.Stop();
                this._clearTimer.Elapsed -= this.OnClearTimerElapsed;
                this._clearTimer.Dispose();
                this.Clear();
            }

            /// <summary>
            /// A null adjustment yields a null name. CanExecute then returns false, because the
            /// default limit is valid.
            /// </summary>
            public Boolean CanExecute(ApplicationProfileMacroAdjustment macroAdjustment, Int32 clicksRotated, out Int32 clicksToExecute)
            {
                return this.CanExecute(macroAdjustment?.Name, macroAdjustment?.ClickRateLimit ?? DefaultAdjustmentClickRateLimit, clicksRotated, out clicksToExecute);
            }

            public Boolean CanExecute(ApplicationProfileAdjustment applicationProfileAdjustment, Int32 clicksRotated, out Int32 clicksToExecute)
            {
                return this.CanExecute(applicationProfileAdjustment?.Name, applicationProfileAdjustment?.ClickRateLimit ?? DefaultAdjustmentClickRateLimit, clicksRotated, out clicksToExecute);
            }

            /// <summary>
            /// Returns true with the number of steps to run now. Example with limit 7, which
            /// inverts to 3: three +1 calls give sums 1, 2, 3, and the third returns true with 3/3
            /// = 1. Example with a reversed turn: +2 then -2 gives a signed sum of 0 and an
            /// absolute sum of 4. That releases Math.Sign(-2) = -1 step and carries 1 forward.
            /// </summary>
            public Boolean CanExecute(String adjustmentName, Int32 clickRateLimit, Int32 clicksRotated, out Int32 clicksToExecute)
            {
                lock (this._lockObject)
                {
                    // When limiting is off, the raw count is returned as allowed, even when it is
                    // zero.
                    if (!IsValidClickRateLimit(clickRateLimit))
                    {
                        clicksToExecute = clicksRotated;
                        return true;
                    }
                    clicksToExecute = 0;
                    // An empty name or a zero turn returns false without touching any counter or
                    // timer.
                    if (String.IsNullOrEmpty(adjustmentName) || (clicksRotated == 0))
                    {
                        return false;
                    }

                    // Invert clickRateLimit, e.g. 1=>9, 5=>5, 9=>1
                    clickRateLimit = ClickRateLimitMaximum - clickRateLimit + 1;

                    // The timer is stopped on every call and restarted at the end, so it fires
                    // only after a quiet period and not during continuous turning.
                    if (!this._adjustmentNameTimers.TryGetValue(adjustmentName, out var timer))
                    {
                        timer = new TaggedTimer(global::NumericConstants.azz(7))
                        {
                            Tag = adjustmentName
                        };
                        timer.Elapsed += this.OnAdjustmentTimerElapsed;
                        this._adjustmentNameTimers[adjustmentName] = timer;
                    }
                    else
                    {
                        timer.Stop();
                    }

                    if (!this._adjustmentNameClicks.TryGetValue(adjustmentName, out var clicks))
                    {
                        clicks = clicksRotated;
                    }
                    else
                    {
                        clicks += clicksRotated;
                    }

                    if (!this._adjustmentNameClicksToExecute.TryGetValue(adjustmentName, out var clicksToExecuteThreshold))
                    {
                        clicksToExecuteThreshold = Math.Abs(clicksRotated);
                    }
                    else
                    {
                        clicksToExecuteThreshold += Math.Abs(clicksRotated);
                    }

                    var canExecute = false;
                    if (clicksToExecuteThreshold >= clickRateLimit)
                    {
                        // Integer division truncates toward zero. Example: 5 clicks with a divisor
                        // of 3 gives 1 step, and the 2 leftover signed clicks are discarded by the
                        // reset below.
                        clicksToExecute = clicks / clickRateLimit;
                        // When opposite turns cancel the signed sum, one step is still taken in
                        // the direction of the latest turn, so a release is never empty.
                        if (clicksToExecute == 0)
                        {
                            clicksToExecute = Math.Sign(clicksRotated);
                        }
                        canExecute = true;
                        // Only the absolute count carries its remainder. The signed count restarts
                        // from zero after each batch.
                        clicksToExecuteThreshold = clicksToExecuteThreshold % clickRateLimit;
                        clicks = 0;
                    }

                    this._adjustmentNameClicksToExecute[adjustmentName] = clicksToExecuteThreshold;
                    this._adjustmentNameClicks[adjustmentName] = clicks;
                    // Restarting after the update means a reset can only happen once this call has
                    // returned.
                    timer.Start();

                    return canExecute;
                }
            }

            /// <summary>
            /// Fires after a quiet period and zeroes both counters for the timer's adjustment under
            /// the lock. Partial progress toward the next batch is lost, but the timer itself is
            /// kept for reuse.
            /// </summary>
            private void OnAdjustmentTimerElapsed(Object sender, System.Timers.ElapsedEventArgs e)
            {
                var timer = sender as TaggedTimer;
                timer?.Stop();
                if ((timer == null) || (!(timer.Tag is String adjustmentName)))
                {
                    return;
                }

                lock (this._lockObject)
                {
                    this._adjustmentNameClicksToExecute[adjustmentName] = 0;
                    this._adjustmentNameClicks[adjustmentName] = 0;
                }
            }

            private void OnClearTimerElapsed(Object sender, System.Timers.ElapsedEventArgs e)
            {
                this._clearTimer.Stop();
                this.Clear();
            }

            /// <summary>
            /// Stops, unhooks and disposes every per-name timer before clearing the dictionaries,
            /// so a late tick cannot write counters back after the clear.
            /// </summary>
            private void Clear()
            {
                lock (this._lockObject)
                {
                    foreach (var timer in this._adjustmentNameTimers.Values)
                    {
                        timer.Stop();
                        timer.Elapsed -= this.OnAdjustmentTimerElapsed;
                        timer.Dispose();
                    }
                    this._adjustmentNameTimers.Clear();

                    this._adjustmentNameClicks.Clear();

                    this._adjustmentNameClicksToExecute.Clear();
                }
            }
        }

        /// <summary>
        /// Replays queued clicks for a virtual-plugin adjustment at a steady pace. The first call
        /// for an adjustment name runs one step at once, and the rest are executed by a per-name
        /// timer, one signed step per tick. The tick interval grows as the click rate limit falls.
        /// A shared clear timer disposes all per-name timers after a quiet period.
        /// </summary>
        public sealed class ShortcutAdjustmentClicker : IDisposable
        {
            private const Int32 ClickRateLimitMinimum = 0;
            private const Int32 ClickRateLimitMaximum = 9;
            public const Int32 DefaultAdjustmentClickRateLimit = 9;

            public static Boolean IsValidClickRateLimit(Int32 clickRateLimit)
            {
                return (clickRateLimit >= ClickRateLimitMinimum) && (clickRateLimit <= ClickRateLimitMaximum);
            }

            private readonly Object _lockObject = new Object();
            /// <summary>
            /// One timer per adjustment string. Its Tag holds the AdjustmentClickState that ticks
            /// consume.
            /// </summary>
            private readonly DictionaryNoCase<TaggedTimer> _adjustmentNameTimers = new DictionaryNoCase<TaggedTimer>();
            private readonly System.Timers.Timer _clearTimer = new System.Timers.Timer(global::NumericConstants.azz(6));
            /// <summary>
            /// Null when no callbacks are set. ExecuteAction then drops steps silently instead of
            /// failing.
            /// </summary>
            private Action<ActionString, Int32> _executeAction;

            public ShortcutAdjustmentClicker()
            {
                this._clearTimer.Elapsed += this.OnClearTimerElapsed;
            }

            public void SetCallbacks(Action<ActionString, Int32> executeAction)
            {
                this._executeAction = executeAction.CheckNullArgument(nameof(executeAction));
            }

            /// <summary>
            /// Also clears all timers, so clicks still queued when Stop is called are discarded.
            /// </summary>
            public void ClearCallbacks()
            {
                this._executeAction = null;
                this.Clear();
            }

            private void ExecuteAction(ActionString actionString, Int32 clicks)
            {
                this._executeAction?.Invoke(actionString, clicks);
            }

            public void Dispose()
            {
                this._clearTimer.Stop();
                this._clearTimer.Elapsed -= this.OnClearTimerElapsed;
                this._clearTimer.Dispose();
                this.Clear();
            }

            /// <summary>
            /// Returns false for zero clicks or a missing or invalid adjustment string, and true
            /// once the clicks were executed or queued. The whole body runs under the lock,
            /// including the first synchronous step, so concurrent calls for one adjustment are
            /// serialized.
            /// </summary>
            public Boolean AddClicks(ActionString adjustmentString, Int32 clicks, Int32 clickRateLimit)
            {
                // Clicks are queued per adjustment and executed one step per timer interval.

                lock (this._lockObject)
                {
                    if ((clicks == 0) || (adjustmentString == null) || !adjustmentString.IsValid)
                    {
                        return false;
                    }

                    // The clear timer is stopped here and restarted at the end, so cleanup happens
                    // only after a full quiet interval without new clicks.
                    this._clearTimer.Stop();

                    if (!AdjustmentClickRateLimiter.IsValidClickRateLimit(clickRateLimit))
                    {
                        clickRateLimit = DefaultAdjustmentClickRateLimit;
                    }

                    // The full string, including its parameter, is the key. Two parameterizations
                    // of one adjustment therefore queue independently.
                    var adjustmentName = adjustmentString.ToString();

                    clickRateLimit = Math.Clamp(clickRateLimit, ClickRateLimitMinimum, ClickRateLimitMaximum);
                    // Example: a limit of 9 gives 1 times the base step, a limit of 5 gives 5
                    // times, and a limit of 0 gives 10 times, so lower limits replay more slowly.
                    var milliseconds = (ClickRateLimitMaximum - clickRateLimit + 1) * global::NumericConstants.azw(66);

                    // A timer exists only after a multi-click call, and it stays in the dictionary
                    // until Clear. Later calls for the same name therefore take the else branch
                    // and wait one interval before their first step.
                    if (!this._adjustmentNameTimers.TryGetValue(adjustmentName, out var timer))
                    {
                        // Execute the first step synchronously
                        var clicksToExecute = Math.Sign(clicks);
                        // Example: clicks = 3 executes +1 now and queues 2. With clicks = 1, the
                        // step runs and the method returns before any timer is created.
                        this.ExecuteAction(adjustmentString, clicksToExecute);
                        clicks = clicks - clicksToExecute;
                        if (clicks == 0)
                        {
                            return true;
                        }

                        // The state keeps the current time as the last user click, which the tick
                        // compares against to stop timers whose user has stopped turning.
                        timer = new TaggedTimer(milliseconds)
                        {
                            Tag = new AdjustmentClickState(adjustmentName, Helpers.GetCurrentMilliseconds(), adjustmentString, clicks)
                        };
                        timer.Elapsed += this.OnAdjustmentTimerElapsed;
                        this._adjustmentNameTimers[adjustmentName] = timer;
                    }
                    else
                    {
                        // The interval is updated so a changed limit takes effect on the next
                        // tick.
                        if (milliseconds != timer.Interval)
                        {
                            timer.Interval = milliseconds;
                        }

                        // The pending count is replaced, not added to. Example: 2 still pending
                        // and a new call with 3 leaves 3 pending. A call with -1 reverses the
                        // direction.
                        if (timer.Tag is AdjustmentClickState adjustmentClickState)
                        {
                            adjustmentClickState.Clicks = clicks;
                            adjustmentClickState.LastUserClickMilliseconds = Helpers.GetCurrentMilliseconds();
                        }
                    }

                    timer.Start();
                    this._clearTimer.Start();

                    return true;
                }
            }

            /// <summary>
            /// Runs one signed step per tick without taking the lock. Clicks can therefore be
            /// replaced by AddClicks between reading the sign and writing the decrement.
            /// </summary>
            private void OnAdjustmentTimerElapsed(Object sender, System.Timers.ElapsedEventArgs e)
            {
                if ((!(sender is TaggedTimer timer)) || (!(timer.Tag is AdjustmentClickState adjustmentClickState)))
                {
                    return;
                }

                // The sign is taken before the step so the check below can detect a direction
                // change.
                var clicksToExecute = Math.Sign(adjustmentClickState.Clicks);

                if (adjustmentClickState.Clicks != 0)
                {
                    this.ExecuteAction(adjustmentClickState.AdjustmentString, clicksToExecute);
                    adjustmentClickState.Clicks = adjustmentClickState.Clicks - clicksToExecute;
                }

                // Stops when the queue is empty or when the remaining count's sign differs from
                // the step just taken. That happens when AddClicks replaced the count with one of
                // the opposite direction.
                if ((adjustmentClickState.Clicks == 0) || (clicksToExecute != Math.Sign(adjustmentClickState.Clicks)))
                {
                    timer.Stop();
                    return;
                }

                // Stop timers that keep running after the user stopped clicking
                if ((Helpers.GetCurrentMilliseconds() - adjustmentClickState.LastUserClickMilliseconds) > global::NumericConstants.azw(171))
                {
                    // The timer is stopped once too long has passed since the last user click. Any
                    // remaining count stays in the state until the next AddClicks call restarts
                    // the timer.
                    timer.Stop();
                }
                else
                {
                    // Restarted explicitly, so the next tick happens only after this one has
                    // finished.
                    timer.Start();
                }
            }

            private void OnClearTimerElapsed(Object sender, System.Timers.ElapsedEventArgs e)
            {
                this._clearTimer.Stop();
                this.Clear();
            }

            /// <summary>
            /// Stops, unhooks and disposes every per-name timer under the lock, then empties the
            /// dictionary. The next AddClicks for any name runs its first step at once again.
            /// </summary>
            private void Clear()
            {
                lock (this._lockObject)
                {
                    foreach (var timer in this._adjustmentNameTimers.Values)
                    {
                        timer.Stop();
                        timer.Elapsed -= this.OnAdjustmentTimerElapsed;
                        timer.Dispose();
                    }
                    this._adjustmentNameTimers.Clear();
                }
            }
        }

        /// <summary>
        /// Mutable per-adjustment queue state shared between AddClicks and the tick handler.
        /// </summary>
        private class AdjustmentClickState
        {
            public String AdjustmentName { get; private set; }
            /// <summary>
            /// Refreshed by each AddClicks call and compared in the tick handler against the
            /// current time.
            /// </summary>
            public Int64 LastUserClickMilliseconds { get; set; }
            public ActionString AdjustmentString { get; private set; }
            /// <summary>
            /// Signed number of steps still to run. Positive values step up and negative values
            /// step down.
            /// </summary>
            public Int32 Clicks { get; set; }

            public AdjustmentClickState(String adjustmentName, Int64 lastClickMilliseconds, ActionString adjustmentString, Int32 clicks)
            {
                this.AdjustmentName = adjustmentName;
                this.LastUserClickMilliseconds = lastClickMilliseconds;
                this.AdjustmentString = adjustmentString;
                this.Clicks = clicks;
            }
        }
    }
}
