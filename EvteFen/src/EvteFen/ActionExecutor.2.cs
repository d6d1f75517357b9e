/*
 * Routes action strings coming from devices, macros, profiles and registered actions to the code
 * that carries them out. The public and internal ExecuteAction overloads wrap their input in an
 * ExecutionRequest. The private ExecuteAction then rewrites special forms of the string, handles
 * generic macros and passes the rest to device-state handlers, generic actions, double actions,
 * keyboard shortcuts or the plug-in manager. Macro steps run on background tasks and call
 * ExecuteAction again with a higher recursion count, which is capped. Adjustment clicks are
 * thinned by AdjustmentClickRateLimiter or spread over time by ShortcutAdjustmentClicker, and
 * registered actions are kept in memory and in a SQLite table. Start opens that table and wires
 * the clicker's callback, and Stop undoes both.
 */
namespace EvteFen;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Timers;
using Zalbevan;
using Zalbevan.ServiceRepresentation;
using EvteFen.Devices.Zalbevan7Devices;
using Microsoft.Data.Sqlite;
using Timer = System.Timers.Timer;

/// <summary>
/// One instance serves the whole service, and its caches and limiters are shared by every device.
/// Macro steps call back into it from background tasks, so its members are reached from more than
/// one thread.
/// </summary>
public class ActionExecutor {
    /// <summary>
    /// ExceedsRecursionCount tests with a strict greater-than, so a request at depth 256 still runs
    /// and one at depth 257 is refused.
    /// </summary>
    private const Int32 MaxRecursionCount = 256;
    private readonly EvteFen _service;
    private readonly PluginUseTracker _dataBase;
    private readonly AdjustmentClickRateLimiter _adjustmentClickRateLimiter = new AdjustmentClickRateLimiter();
    private readonly ShortcutAdjustmentClicker _shortcutAdjustmentClicker = new ShortcutAdjustmentClicker();
    /// <summary>
    /// Maps a macro's parameter name to the macro and the id of the device whose profile held it,
    /// so repeated runs skip the profile search. It is built with a value read from EmbeddedData.
    /// </summary>
    private readonly FastMemoryCacheNoCase<MacroCacheEntry?> _deviceStateMacroCommandCache = new (EmbeddedData.GetIntValue(74));
    /// <summary>
    /// Maps a profile action's parameter string to the action that was found for it. This class
    /// adds entries here but never removes them.
    /// </summary>
    private readonly FastMemoryCacheNoCase<ApplicationProfileAction?> _applicationProfileActionCache = new (EmbeddedData.GetIntValue(74));
    /// <summary>
    /// Registered actions by id, filled by RegisterAction and also when ExecuteRegisteredAction
    /// loads one from the database.
    /// </summary>
    private readonly DictionaryNoCase<RegisteredActionEntry> _registeredActions = [];
    private const String CoreRegisteredActionIdPrefix = "@RegisteredAction";
    /// <summary>
    /// Null until OpenRegisteredActionDatabase succeeds; it is set back to null when opening fails
    /// and by CloseRegisteredActionDatabase.
    /// </summary>
    private SqliteConnection? _registeredActionConnection;
    /// <summary>
    /// The adjustment that a device shows as keys, with its reset action, by device id (see ExecuteAdjustmentAsCommandFolderAction).
    /// </summary>
    private readonly ConcurrentDictionary<String, (String Adjustment, String Reset)> _adjustmentAsCommandFolders = new();

    /// <summary>
    /// Nothing is opened here: the database and the clicker callback wait for Start.
    /// </summary>
    internal ActionExecutor(EvteFen service, PluginUseTracker dataBase) {
        this._service = service;
        this._dataBase = dataBase;
    }

    /// <summary>
    /// The clicker forwards its clicks through a nullable callback, so until this wiring runs,
    /// clicks queued for virtual plug-in adjustments are dropped without a message.
    /// </summary>
    internal void Start() {
        this.OpenRegisteredActionDatabase();
        this._shortcutAdjustmentClicker.SetCallbacks(this._service.PluginManager.ExecuteAction);
    }

    /// <summary>
    /// The callback is cleared before the database closes; ClearCallbacks also stops and disposes
    /// the clicker's timers, so no pending click reaches the plug-in manager afterwards.
    /// </summary>
    internal void Stop() {
        this._shortcutAdjustmentClicker.ClearCallbacks();
        this.CloseRegisteredActionDatabase();
    }

    /// <summary>
    /// Tells the plug-in manager that the image of this action, as a command or as an adjustment,
    /// needs to be drawn again.
    /// </summary>
    private void OnPluginActionImageChanged(String actionName, Boolean isAdjustment) {
        this._service.PluginManager.OnPluginActionImageChanged(actionName, isAdjustment);
    }

    /// <summary>
    /// Counts the clicks for the plug-in and hands the action straight to the plug-in manager. This
    /// skips the routing of the private ExecuteAction: there is no recursion check, no overlay and
    /// no rate limit here.
    /// </summary>
    internal void ExecuteActionEditorAction(String actionName, ActionEditorActionParameters actionParameters, Int32 clicks) {
        var actionString = new ActionString(actionName);
        this._dataBase.IncreaseActionCounter(actionString.PluginName, clicks);
        this._service.PluginManager.ExecuteAction(actionString, actionParameters, clicks);
    }

    /// <summary>
    /// Wraps a plain dictionary in ActionEditorActionParameters and delegates to the overload
    /// above.
    /// </summary>
    internal void ExecuteActionEditorAction(String actionName, IReadOnlyDictionary<String, String> actionParameters, Int32 clicks) {
        this.ExecuteActionEditorAction(actionName, new ActionEditorActionParameters(actionParameters), clicks);
    }

    /// <summary>
    /// The state of one dispatch. ActionString and DeviceState stay settable because routing
    /// rewrites them (legacy parameters, a device found for a macro) before running or re-entering
    /// ExecuteAction with the same request.
    /// </summary>
    private class ExecutionRequest {
        private Boolean allowOverlay = true;

        public ActionString ActionString { get; private set; }

        public Int32 Clicks { get; }

        public DeviceState? DeviceState { get; private set; }

        public Int32 RecursionCount { get; }

        /// <summary>
        /// Only a top-level request can show an overlay. Macro steps are sent with RecursionCount +
        /// 1, so none of them shows its own overlay.
        /// </summary>
        public Boolean ShowOverlay => this.allowOverlay && this.RecursionCount == 0;

        /// <summary>
        /// -1 means that no limit was given. It fails IsValidClickRateLimit, so AddClicks sends all
        /// the clicks at once for such a request.
        /// </summary>
        public Int32 ClickRateLimit { get; private set; }

        /// <summary>
        /// RecursionCount is fixed at construction; a deeper level always needs a new request.
        /// </summary>
        public ExecutionRequest(ActionString actionString, Int32 clicks, DeviceState? deviceState, Int32 recursionCount, Int32 clickRateLimit = -1) {
            this.ActionString = actionString;
            this.Clicks = clicks;
            this.DeviceState = deviceState;
            this.RecursionCount = recursionCount;
            this.ClickRateLimit = clickRateLimit;
        }

        public ExecutionRequest(ActionString actionString, Int32 clicks, DeviceState? deviceState)
            : this(actionString, clicks, deviceState, 0, -1) { }

        public ExecutionRequest(String pluginName, String actionName, String parameter, Int32 clicks)
            : this(new ActionString(pluginName, actionName, parameter), clicks, null) { }

        /// <summary>
        /// Used when a special form of the action string is rewritten to the action it stands for.
        /// </summary>
        public void SetActionString(ActionString actionString) {
            this.ActionString = actionString;
        }

        public void SetDeviceState(DeviceState deviceState) {
            this.DeviceState = deviceState;
        }

        public void SetShowOverlay(Boolean showOverlay) {
            this.allowOverlay = showOverlay;
        }

        /// <summary>
        /// Logs a warning and returns true once the depth passes MaxRecursionCount; the caller then
        /// drops the request.
        /// </summary>
        public Boolean ExceedsRecursionCount() {
            if (this.RecursionCount > MaxRecursionCount) {
                Tracer.Warning($"Macro recursion count = '{this.RecursionCount}' exceeded max = '{MaxRecursionCount}'");
                return true;
            }

            return false;
        }
    }

    /// <summary>
    /// DeviceId is null when the macro was found in an application profile that no device had
    /// loaded at that time.
    /// </summary>
    private sealed class MacroCacheEntry {
        public String? DeviceId { get; }
        public ApplicationProfileMacro Macro { get; }

        public MacroCacheEntry(String? deviceId, ApplicationProfileMacro macro) {
            this.DeviceId = deviceId;
            this.Macro = macro;
        }
    }

    /// <summary>
    /// Returns true when the request was handled here, so ExecuteAction stops routing. The generic
    /// switch runs only when the request has a device state. The three ignored generic names also
    /// return true, so they are logged and not passed on to later handlers.
    /// </summary>
    private Boolean ExecuteDeviceStateAction(ExecutionRequest parameter) {
        if (parameter.DeviceState != null && ServiceStrings.IsGenericPlugin(parameter.ActionString)) {
            switch (parameter.ActionString.ActionName) {
                case CommonStrings.GenericDeviceMacroName:
                case CommonStrings.GenericDeviceMacroCommandName:
                    this.ExecuteMacroCommand(parameter);
                    return true;
                case CommonStrings.GenericDeviceMacroAdjustment:
                case CommonStrings.GenericDeviceMacroAdjustmentDescending:
                    this.ExecuteMacroAdjustment(parameter);
                    return true;
                case CommonStrings.GenericProfileActionName:
                    this.ExecuteProfileAction(parameter);
                    return true;
                // Locking binds the device type to the name of the application the device is
                // showing now. The image is refreshed under the string without its parameter,
                // which is how the key that shows the lock state is named.
                case CommonStrings.GenericLockUnlockActionName: {
                        // Toggle the application lock of the device
                        var deviceType = parameter.DeviceState.DeviceInfo.Type;
                        if (this._service.StateManager.IsApplicationLocked(deviceType)) {
                            this._service.StateManager.UnlockApplication(deviceType);
                        }
                        else {
                            this._service.StateManager.LockApplication(deviceType, parameter.DeviceState.Application.Name);
                        }

                        this.OnPluginActionImageChanged(ActionString.ToString(parameter.ActionString.PluginName, parameter.ActionString.ActionName, null), true);
                        return true;
                    }
                case CommonStrings.GenericUnlockAppName:
                    this._service.StateManager.UnlockApplication(parameter.DeviceState.DeviceInfo.Type);
                    return true;
                case CommonStrings.GenericLockDefaultAppName:
                    this._service.StateManager.LockDefaultApplication(parameter.DeviceState.DeviceInfo.Type);
                    return true;
                // The overlay is shown after the mode flips, so it reflects the new follow state.
                case CommonStrings.GenericFollowAppName: {
                        // Toggle the follow active application mode of the device
                        var deviceType = parameter.DeviceState.DeviceInfo.Type;
                        var followActiveApplication = this._service.StateManager.GetFollowActiveApplicationMode(deviceType);
                        this._service.StateManager.SetFollowActiveApplicationMode(deviceType, !followActiveApplication);
                        this.ShowOverlay(parameter);
                        return true;
                    }
                case CommonStrings.GenericLockAppName:
                case CommonStrings.GenericMultiActionName:
                case CommonStrings.GenericCancelMultiActionName:
                    Tracer.Warning($"Ignored generic action = '{parameter.ActionString}'");
                    return true;
            }
        }

        // Execute legacy profile actions
        if (parameter.ActionString.ActionParameter.StartsWithNoCase(ApplicationAction.LegacyProfileActionParameterPrefix)) {
            this.ExecuteLegacyProfileAction(parameter);
            return true;
        }

        // Any other action goes to the device's own fallback. Without a device state the result is
        // false, and routing goes on to the generic plug-in actions.
        return parameter.DeviceState?.CallActionFallback(parameter.ActionString, parameter.Clicks) ?? false;
    }

    /// <summary>
    /// Executes an action.
    /// </summary>
    /// <param name="actionName">The action name.</param>
    /// <param name="clicks">The number of clicks to execute.</param>
    public void ExecuteAction(String actionName, Int32 clicks) {
        // -1 leaves the click rate limit unset for this call.
        this.ExecuteAction(new ActionString(actionName), clicks, -1);
    }

    /// <summary>
    /// Executes an action.
    /// </summary>
    /// <param name="actionString">The action string to execute.</param>
    /// <param name="clicks">The number of clicks to execute.</param>
    public void ExecuteAction(ActionString actionString, Int32 clicks, Int32 clickRateLimit = -1) {
        this.ExecuteAction(null, actionString, clicks, clickRateLimit);
    }

    /// <summary>
    /// Every request starts at recursion depth 0 here; only macro steps are sent with a greater
    /// depth.
    /// </summary>
    internal void ExecuteAction(DeviceState? deviceState, ActionString actionString, Int32 clicks, Int32 clickRateLimit = -1) {
        var parameter = new ExecutionRequest(actionString, clicks, deviceState, 0, clickRateLimit);
        this.ExecuteAction(parameter);
    }

    /// <summary>
    /// Used for the second leg of a PluginDoubleAction. The new request has no device state and
    /// starts at recursion count 0.
    /// </summary>
    private Boolean ExecuteAction(String pluginName, String actionName, String parameter, Int32 clicks) {
        return this.ExecuteAction(new ExecutionRequest(pluginName, actionName, parameter, clicks));
    }

    /// <summary>
    /// The order of the steps matters. The special forms of the string are unwrapped before the
    /// generic switch sees the action name. The overlay is shown before any handler runs.
    /// Device-state and generic handlers take priority over the plug-in's own action table. The
    /// result is false when the request is invalid, too deep, names an unknown plug-in or action,
    /// or names a disabled dynamic action.
    /// </summary>
    private Boolean ExecuteAction(ExecutionRequest parameter) {

        // Check parameters
        if (parameter == null || !parameter.ActionString.IsAction()) {
            return false;
        }

        // Reset idle counter
        this._service.IdleTimer.Reset();

        // Check recursion amount
        if (parameter.ExceedsRecursionCount()) {
            Tracer.Warning($"Recursion limit exceeded for action = '{parameter.ActionString}'");
            return false;
        }

        // Workaround: some actions should always be executed with the adjustment executor like scrolling with "force scroll" activated
        var forceAdjustment = ServiceStrings.IsAdjustmentAsCommand(parameter.ActionString);
        if (forceAdjustment) {
            parameter.SetActionString(new ActionString(parameter.ActionString.ActionParameter));
        }

        // The keys of an adjustment used as a command
        if (ServiceStrings.IsAdjustmentAsCommandFolder(parameter.ActionString)) {
            return this.ExecuteAdjustmentAsCommandFolderAction(parameter.ActionString.ActionParameter ?? "");
        }

        // Workaround: support for the deprecated profile action command prefix
        if (parameter.ActionString.ActionName.StartsWith((Char)EmbeddedData.GetIntValue(118)) && !ServiceStrings.IsGenericPlugin(parameter.ActionString)) {
            parameter.SetActionString(new ActionString(CommonStrings.GenericPluginName, parameter.ActionString.ActionName, parameter.ActionString.ActionParameter));
        }

        // Execute generic commands and adjustments
        if (ServiceStrings.IsGenericPlugin(parameter.ActionString)) {
            switch (parameter.ActionString.ActionName) {
                // The device type becomes the parameter. The break lets the request go on through
                // normal routing, so the action is still executed by its plug-in.
                case CommonStrings.GenericToggleLockName:
                    // Use the device type as action parameter
                    if (parameter.DeviceState != null) {
                        parameter.SetActionString(ActionString.SetActionParameter(parameter.ActionString, parameter.DeviceState.DeviceInfo.Type.ToString()));
                    }

                    break;
                case CommonStrings.GenericMacroName:
                case CommonStrings.GenericMacroCommandName:
                    this.ExecuteMacroCommand(parameter);
                    return true;
                case CommonStrings.GenericMacroAdjustment:
                case CommonStrings.GenericMacroAdjustmentDescending:
                    // Workaround: adjustment as commands or clicks as adjustments are special adjustments that don't support speeding
                    if (forceAdjustment || parameter.Clicks == 0) {
                        ExecuteActionAsAdjustment();
                    }
                    else {
                        this.ExecuteMacroAdjustment(parameter);
                    }

                    return true;
                default:
                    break;
            }
        }

        // Get the plug-in
        var pluginName = parameter.ActionString.PluginName;
        var actionName = parameter.ActionString.ActionName;
        var parameterStr = parameter.ActionString.ActionParameter;
        var clicks = parameter.Clicks;
        // The plug-in is looked up by name before anything is counted, so an unknown plug-in adds
        // nothing to the usage counters.
        if (!this._service.PluginManager.TryGetPlugin(pluginName, out var plugin)) {
            Tracer.Warning($"Could not find plug-in for action = '{parameter.ActionString}'");
            return false;
        }

        // Increase action counter
        this._dataBase.IncreaseActionCounter(pluginName, parameter.Clicks);

        // Get the plug-in action
        if (!this._service.PluginManager.TryGetPluginAction(parameter.ActionString, out var pluginAction)) {
            Tracer.Error($"Could not find plug-in action for action = '{parameter.ActionString}'");
            return false;
        }

        // Execute enabled/disable dynamic actions
        if (pluginAction is PluginDynamicAction { IsEnabled: false }) {
            Tracer.Error($"Could not execute action because it is disabled, action = '{parameter.ActionString}'");
            return false;
        }

        // Execute adjustment or command with zero clicks
        if (forceAdjustment || parameter.Clicks == 0 && !pluginAction.IsCommand) {
            ExecuteActionAsAdjustment();
            return true;
        }

        // Show overlay. It has to be called before calling the command
        this.ShowOverlay(parameter);

        // Execute device state actions
        if (this.ExecuteDeviceStateAction(parameter)) {
            return true;
        }

        // Execute generic plug-in actions
        if (this.ExecuteGenericAction(parameter, plugin)) {
            return true;
        }

        // Try to get the command or adjustment from the action
        if (!plugin.TryGetAction(actionName, out var action)) {
            Tracer.Warning($"Could not find the action = '{parameter.ActionString}'");
            return false;
        }

        // Execute PluginDoubleAction
        if (action is PluginDoubleAction doublePressAction) {
            // Set the different parameters before executing the action
            if (PluginAction.IsResetAction(actionName)) {
                var paramStr = String.IsNullOrEmpty(parameterStr)
                    ? doublePressAction.ParameterReset
                    : parameterStr;
                parameter = new ExecutionRequest(plugin.Name, doublePressAction.CommandReset, paramStr, 0);
            }
            else {
                var paramStr = String.IsNullOrEmpty(parameterStr)
                    ? clicks > 0
                        ? doublePressAction.ParameterUp
                        : doublePressAction.ParameterDown
                    : parameterStr;
                parameter = new ExecutionRequest(plugin.Name, clicks > 0 ? doublePressAction.CommandUp : doublePressAction.CommandDown, paramStr, 0);
            }

            return this.ExecuteAction(parameter);
        }

        // Execute a plug-in shortcut
        var keyboardShortcut = action?.KeyboardShortcut;
        if (keyboardShortcut != null) {
            plugin.ClientApplication!.SendKeyboardShortcut(action!.IsCommand || clicks >= 0 ? keyboardShortcut.KeyboardKey1 : keyboardShortcut.KeyboardKey2);
            return true;
        }

        // Try to call the action handler
        try {
            // Try to fix some apps that don't update the UI when in the background and not visible on the screen
            if (!plugin.IsHiddenPlugin && !plugin.UsesApplicationApiOnly && !plugin.HasNoApplication &&
                !ServiceStrings.IsSystemPlugin(plugin) && !plugin.ClientApplication!.IsActive()
            ) {
                Tracer.Trace("Activating plug-in because it is not running in the foreground");
                plugin.ClientApplication!.Activate();
            }

            // Handle and send virtual plug-in adjustments to plug-in
            if (parameter.ActionString.IsVirtualPluginAdjustment()) {
                // Collect increment/decrement notifications for virtual plug-ins
                this._shortcutAdjustmentClicker.AddClicks(parameter.ActionString, clicks, parameter.ClickRateLimit);
            }
            else {
                // Send command or adjustment to plug-in
                this._service.PluginManager.ExecuteAction(new ActionString(plugin.Name, actionName, parameterStr), clicks);
            }
        }
        catch (Exception e) {
            Tracer.Trace("Action handler failed", e);
        }

        return true;

        // Executes the action with the contextual wheel
        void ExecuteActionAsAdjustment() {
            if (parameter.DeviceState == null) {
                return;
            }

            var adjustmentName = parameter.ActionString.ToString();
            if (!ProfileSymbolExtensions.TryGetVirtualAdjustmentFromApplicationProfileAdjustment(parameter.DeviceState.ApplicationProfile, adjustmentName, out var virtualAdjustmentName, out var clickRateLimit)) {
                clickRateLimit = parameter.ClickRateLimit;
            }

            if (!this._service.ContextualWheel.SetAdjustment(parameter.DeviceState.Application.Name, parameter.DeviceState.ModeName, adjustmentName, clickRateLimit, virtualAdjustmentName)) {
                parameter.DeviceState.CallContextualWheelAdjustmentFallback(adjustmentName);
            }
        }
    }

    /// <summary>
    /// The adjustment and reset action of the device that an adjustment-as-command key action (code, device id, parameters) names.
    /// </summary>
    internal (String Adjustment, String Reset) GetAdjustmentAsCommandFolder(String folderAction)
        => this._adjustmentAsCommandFolders.Where(folder => folderAction?.Length > 0 && folderAction.Substring(1).StartsWith(folder.Key, StringComparison.Ordinal))
            .OrderByDescending(folder => folder.Key.Length).FirstOrDefault().Value;

    /// <summary>
    /// Takes what the keys of an adjustment used as a command send (ProfileState70AdjustmentAsCommand, ProfileState20AdjustmentAsCommand):
    /// the key's code, the device's id and the code's parameters. AddAdjustment keeps the device's adjustment and reset action
    /// ("|adjustment|reset", or the touch consoles' "AAC_reset/adjustment"), RemoveAdjustment forgets them; the step keys turn the
    /// adjustment by -1 and +1 and the reset key runs its reset action, as a dial does; the exit key goes back as the device's back
    /// action does; a change of the adjustment's image draws the device's keys again. The other keys do nothing here.
    /// </summary>
    private Boolean ExecuteAdjustmentAsCommandFolderAction(String folderAction) {
        // Same rule as GetAdjustmentAsCommandFolder: skip the code character, then take the device
        // with the longest id that prefixes the rest. An empty string matches no device.
        var deviceState = this._service.StateManager.GetDeviceStates()
            .Where(state => folderAction.Length > 0 && folderAction.Substring(1).StartsWith(state.DeviceInfo.DeviceId, StringComparison.Ordinal))
            .OrderByDescending(state => state.DeviceInfo.DeviceId.Length).FirstOrDefault();
        if (deviceState == null) {
            Tracer.Warning($"Could not find the device of the adjustment-as-command key action = '{folderAction}'");
            return false;
        }

        var deviceId = deviceState.DeviceInfo.DeviceId;
        // What follows the code character and the device id is the code's own parameter text.
        var parameters = folderAction.Substring(1 + deviceId.Length);
        // The code is the raw character value cast to the enum.
        var code = (ActionCode)folderAction[0];
        switch (code) {
            case ActionCode.AddAdjustment: {
                    // The reset name may be empty: it is split off at the separator next to it.
                    var touchConsole = parameters.StartsWith(HelpersSidechannel.FolderActionNamePrefix, StringComparison.Ordinal);
                    var separator = touchConsole ? parameters.IndexOf('/') : parameters.LastIndexOf('|');
                    this._adjustmentAsCommandFolders[deviceId] = touchConsole
                        ? (parameters.Substring(separator + 1), parameters.Substring(HelpersSidechannel.FolderActionNamePrefix.Length, separator - HelpersSidechannel.FolderActionNamePrefix.Length))
                        : (parameters.Substring(1, separator - 1), parameters.Substring(separator + 1));
                    // The keys are named alike for every adjustment: the images drawn for an earlier one are dropped.
                    deviceState.ClearImageCache();
                    break;
                }
            case ActionCode.RemoveAdjustment:
                this._adjustmentAsCommandFolders.TryRemove(deviceId, out _);
                break;
            case ActionCode.SelectPrevAction:
            case ActionCode.SelectNextAction:
                // The next key sends +1 click and the previous key sends -1. Both do nothing until
                // AddAdjustment has stored an adjustment for the device.
                if (this._adjustmentAsCommandFolders.TryGetValue(deviceId, out var folder)) {
                    deviceState.SendAction(folder.Adjustment, code == ActionCode.SelectNextAction ? 1 : -1);
                }
                break;
            // The reset action is sent with zero clicks, as a press.
            case ActionCode.ResetAction:
                if (this._adjustmentAsCommandFolders.TryGetValue(deviceId, out folder)) {
                    deviceState.SendAction(folder.Reset, 0);
                }
                break;
            case ActionCode.ExitNavigation:
                // Leaves the view as the device's generic page-back action would, with zero
                // clicks.
                deviceState.CallActionFallback(new ActionString(CommonStrings.GenericPluginName, CommonStrings.GenericPageActionBack), 0);
                break;
            case ActionCode.AddAdjustmentSetActionImage:
                deviceState.ClearImageCache();
                deviceState.RedrawDevice();
                break;
        }

        // Once a device matches, the result is true for any code, including codes that this switch
        // does not handle.
        return true;
    }

    /// <summary>
    /// The switch looks at the action name alone, whatever plug-in the string names. It returns
    /// false for other names so that routing goes on to the plug-in's action table.
    /// </summary>
    private Boolean ExecuteGenericAction(ExecutionRequest parameter, Plugin plugin) {
        switch (parameter.ActionString.ActionName) {
            case CommonStrings.GenericProfileModeAction: // Change profile action
                // The parameter is the name of the mode to switch the plug-in to.
                plugin.SetCurrentMode(parameter.ActionString.ActionParameter);
                return true;
            case CommonStrings.GenericZalbevanAppAction: // Bring Zalbevan App to foreground
                plugin.ClientApplication!.Activate();
                return true;
            case CommonStrings.GenericConfigurationAction: // Open settings
                this._service.ConfigurationWindow.Open();
                return true;
            case CommonStrings.GenericActivateAppAction: {
                    // Start or activate application
                    var clientApplication = this._service.PluginManager.GetPlugin(parameter.ActionString.ActionParameter)?.ClientApplication;
                    if (clientApplication != null) {
                        if (clientApplication.IsRunning()) {
                            clientApplication.Activate();
                        }
                        else {
                            clientApplication.Start();
                        }
                    }
                }
                return true;
        }

        return false;
    }

    private void ExecuteMacroCommand(ExecutionRequest parameter) {
        this.ExecuteMacroCommandOrAdjustment<ApplicationProfileMacroCommandBase>(parameter);
    }

    private void ExecuteMacroAdjustment(ExecutionRequest parameter) {
        this.ExecuteMacroCommandOrAdjustment<ApplicationProfileMacroAdjustment>(parameter);
    }

    /// <summary>
    /// Searches in a fixed order: the cache, the request's device profile, the profile of every
    /// active device, then every profile of every known application without a device. The first hit
    /// is cached and run. A cached entry whose device is gone is dropped, and the search starts
    /// again. T only appears in the warning text; macros are looked up by name alone.
    /// </summary>
    private void ExecuteMacroCommandOrAdjustment<T>(ExecutionRequest parameter) where T : ApplicationProfileMacro {
        var parameterName = parameter.ActionString.ActionParameter;
        MacroCacheEntry? deviceStateMacro = null;
        if (this._deviceStateMacroCommandCache.TryGetValue(parameterName, ref deviceStateMacro)) {
            if (this._service.StateManager.TryGetDeviceState(deviceStateMacro!.DeviceId, out var cachedDeviceState)) {
                parameter.SetDeviceState(cachedDeviceState!);
                this.ExecuteMacroAction(parameter, deviceStateMacro.Macro);
                return;
            }

            this._deviceStateMacroCommandCache.Remove(parameterName);
        }

        if (parameter.DeviceState?.ApplicationProfile != null) {
            if (TryExecuteMacro(parameter.DeviceState.ApplicationProfile, parameter.DeviceState)) {
                return;
            }
        }

        foreach (var activeDeviceState in this._service.StateManager.GetDeviceStates()) {
            if (TryExecuteMacro(activeDeviceState.ApplicationProfile, activeDeviceState)) {
                return;
            }
        }

        foreach (var supportedApplication in this._service.ProfileManager.GetApplications()) {
            foreach (var applicationProfile in supportedApplication.Profiles) {
                if (TryExecuteMacro(applicationProfile, null)) {
                    return;
                }
            }
        }

        Tracer.Warning($"Could not find a {typeof(T).Name} in any profile. (action = '{parameterName}').");

        // Sets the device state only when one is given, so a macro found in a profile without a
        // device keeps the request's own device state, which may be null.
        Boolean TryExecuteMacro(ApplicationProfile? applicationProfile, DeviceState? deviceState) {
            ApplicationProfileMacro? macro = null;
            if (applicationProfile?.TryGetMacroAction(parameterName, out macro) != true) {
                return false;
            }

            if (deviceState != null) {
                parameter.SetDeviceState(deviceState);
            }

            this._deviceStateMacroCommandCache.AddOrUpdate(parameterName, new MacroCacheEntry(deviceState?.DeviceInfo.DeviceId, macro!));
            this.ExecuteMacroAction(parameter, macro!);
            return true;
        }
    }

    /// <summary>
    /// The overlay is shown on the calling thread, and the steps then run on a background task. The
    /// device state is read once, before the task starts. An adjustment macro runs only when the
    /// rate limiter lets the clicks through; when it does not, none of its steps run, ActionsBefore
    /// included.
    /// </summary>
    private void ExecuteMacroAction<T>(ExecutionRequest parameter, T macro) where T : ApplicationProfileMacro {
        // Show overlay before the macro is executed
        this.ShowOverlay(parameter);
        var deviceState = parameter.DeviceState;

        // Process macro actions in background thread
        if (macro is ApplicationProfileMacroCommand macroCommand) {
            // The steps of a plain macro command all run with zero clicks.
            Helpers.StartNewTask(() => this.ExecuteMacroActionItems(deviceState, macroCommand.Actions, 0, parameter.RecursionCount, macroCommand.ActionEditorCommands));
            return;
        }

        // Process macro multi action
        if (macro is ApplicationProfileMacroMultiCommand macroMultiCommand) {
            // A multi-command runs the steps of its current stage, then moves the stage index
            // forward and has the image drawn again, so the key shows the next stage. This path
            // needs a device state.
            Helpers.StartNewTask(() => {
                // Execute macro actions
                if (deviceState!.ProfileState.TryGetMacroMultiCommandState(macroMultiCommand, out var multiCommandState)) {
                    this.ExecuteMacroActionItems(deviceState, multiCommandState!.Actions, 0, parameter.RecursionCount, multiCommandState.ActionEditorCommands);
                }

                // Increment the action index after the execution of the macro action
                deviceState.ProfileState.IncrementGetMacroMultiCommandStateIndex(macroMultiCommand);

                // Update action image
                this.OnPluginActionImageChanged(parameter.ActionString.ToString(), false);
            });

            return;
        }

        // Process macro adjustment
        if (macro is ApplicationProfileMacroAdjustment macroAdjustment &&
            this._adjustmentClickRateLimiter.CanExecute(macroAdjustment, parameter.Clicks, out var clicksToExecute)) {
            // ActionsBefore run with zero clicks. Then the sign of the allowed clicks picks the
            // right or left list, and every step of that list gets the full click count: for
            // example 2 allowed clicks run each step of ActionsRight with 2 clicks.
            Helpers.StartNewTask(() => {
                // Execute actions that are always called before the adjustment
                this.ExecuteMacroActionItems(deviceState, macroAdjustment.ActionsBefore, 0, parameter.RecursionCount, macroAdjustment.ActionEditorCommands);

                // Get http or command line actions to execute
                var actions = clicksToExecute > 0 ? macroAdjustment.ActionsRight : macroAdjustment.ActionsLeft;

                // Execute http or command line actions
                this.ExecuteMacroActionItems(deviceState, actions, clicksToExecute, parameter.RecursionCount, macroAdjustment.ActionEditorCommands);
            });
        }
    }

    /// <summary>
    /// Runs the steps in order on the calling thread, which is the background task, so a sleep step
    /// or the pause only delays the macro. A null list does nothing. Empty entries are skipped
    /// without a pause. Any other step, sleep steps included, is followed by a pause whose length
    /// is read from EmbeddedData.
    /// </summary>
    private void ExecuteMacroActionItems(DeviceState? deviceState, IEnumerable<String>? actions, Int32 clicks, Int32 recursionCount, List<MacroActionEditorCommand> actionEditorCommands) {
        if (actions == null) {
            return;
        }

        foreach (var action in actions) {
            Tracer.Verbose("Executing macro action '" + action + "'");
            if (String.IsNullOrEmpty(action)) {
                continue;
            }

            // Execute sleep action
            var actionString = new ActionString(action);
            if (!this.TrySleep(actionString)) {
                // Check if command editor action should be executed
                var actionEditorCommand = actionEditorCommands.Find(editorCommand => editorCommand.Name.EqualsNoCase(action));
                if (actionEditorCommand != null) {
                    this.ExecuteMacroActionEditorCommandItem(actionEditorCommand, clicks);
                }
                else {
                    // Execute command or adjustment action
                    this.ExecuteAction(new ExecutionRequest(actionString, clicks, deviceState, recursionCount + 1));
                }
            }

            // Pause between macro actions
            Helpers.Sleep(EmbeddedData.GetIntValue(83));
        }
    }

    /// <summary>
    /// Needs a name, a template name and parameters; if any is missing, nothing happens. The
    /// template name is used as the action name passed to the plug-in manager.
    /// </summary>
    private void ExecuteMacroActionEditorCommandItem(MacroActionEditorCommand? actionEditorCommand, Int32 clicks) {
        if (String.IsNullOrEmpty(actionEditorCommand?.Name) ||
            String.IsNullOrEmpty(actionEditorCommand?.TemplateName) ||
            actionEditorCommand?.ActionParameters == null) {
            return;
        }

        // Execute action editor command
        var actionEditorParameters = new ActionEditorActionParameters(actionEditorCommand.ActionParameters);
        this.ExecuteActionEditorAction(actionEditorCommand.TemplateName, actionEditorParameters, clicks);
    }

    /// <summary>
    /// Returns true for every generic sleep step, valid or not, so an invalid sleep is logged and
    /// never sent onward as an action. The parameter is read as milliseconds: "250" blocks the
    /// thread for 250 ms, while "0", "-5" or "abc" only log a warning.
    /// </summary>
    private Boolean TrySleep(ActionString actionString) {
        if (ServiceStrings.IsGenericPlugin(actionString) && actionString.ActionName.EqualsNoCase(CommonStrings.GenericSleepName)) {
            if (Int32.TryParse(actionString.ActionParameter, out var sleep) && sleep > 0) {
                Thread.Sleep(sleep);
            }
            else {
                Tracer.Warning("Invalid sleep time '" + actionString.ActionParameter + "'");
            }

            return true;
        }

        return false;
    }

    private void ShowOverlay(ExecutionRequest parameter, String imageString) {
        this.ShowOverlay(parameter, imageString, null);
    }

    private void ShowOverlay(ExecutionRequest parameter, String imageString, BitmapImage? image) {
        this.ShowOverlay(parameter, imageString, image, null, ZalbevanOverlaySecondaryIcon.None, null);
    }

    /// <summary>
    /// The sign of the clicks picks the secondary icon: -2 gives Left, 3 gives Right and 0 gives
    /// None.
    /// </summary>
    private void ShowOverlay(ExecutionRequest parameter, String imageString, BitmapImage? image, Int32 clicks, String? actionName = null) {
        this.ShowOverlay(parameter, imageString, image, null,
            clicks == 0 ? ZalbevanOverlaySecondaryIcon.None : clicks < 0 ? ZalbevanOverlaySecondaryIcon.Left : ZalbevanOverlaySecondaryIcon.Right, actionName);
    }

    /// <summary>
    /// Shows the action's display name and image on the device's overlay. Nothing is shown without
    /// a device state or when the display name is empty. For a turn that has a readable adjustment
    /// value, that value is shown in place of the direction icon.
    /// </summary>
    private void ShowOverlay(ExecutionRequest? parameter) {
        // Return if the action has no device state
        if (parameter?.DeviceState == null) {
            return;
        }

        // Get action name
        var actionName = parameter.ActionString.ToString();

        // Get text
        var text = ApplicationProfileImages.GetActionDisplayName(this._service, parameter.DeviceState.ApplicationProfile, actionName, PluginImageSize.None, null);

        // Return if no text
        if (String.IsNullOrEmpty(text)) {
            return;
        }

        // Get image
        var image = ApplicationProfileImages.GetActionImageAndResize(this._service, parameter.DeviceState.ProfileState, actionName, PluginImageSize.Width60);

        // Show image and text on overlay
        var clicks = parameter.Clicks;
        if (clicks != 0 &&
            this._service.PluginManager.TryGetPluginAdjustmentValue(actionName, out var adjustmentValue)) {
            this.ShowOverlay(parameter, text, image, adjustmentValue?.GetValueString(), ZalbevanOverlaySecondaryIcon.None, actionName);
        }
        else {
            this.ShowOverlay(parameter, text, image, clicks, actionName);
        }
    }

    /// <summary>
    /// Last gate before drawing: the request must allow overlays, at least one of the two overlays
    /// must be enabled, and the action name must not be on the ignore list.
    /// </summary>
    private void ShowOverlay(ExecutionRequest parameter, String imageString, BitmapImage? image, String? adjustmentValue,
        ZalbevanOverlaySecondaryIcon secondaryIcon, String? actionName) {
        if (parameter.DeviceState == null) {
            return;
        }

        // Show overlay image and text
        if (!parameter.ShowOverlay) {
            return;
        }

        // Return if there is no overlay
        if (!this._service.Overlay.IsEnabled && !this._service.Overlay72.IsEnabled) {
            return;
        }

        // Return if message should be ignored
        if (this.IgnoreAction(parameter.ActionString)) {
            return;
        }

        parameter.DeviceState.ShowOverlay(imageString, image, adjustmentValue, secondaryIcon, actionName, parameter.DeviceState.ProfileState);
    }

    /// <summary>
    /// A switch on a string compares the exact characters, so these names match only with the same
    /// case. The match is on the action name alone, not on the plug-in name.
    /// </summary>
    private Boolean IgnoreAction(ActionString actionString) {
        switch (actionString.ActionName) {
            case "Zalbevan.ForceAdjust":
                return true;

            case "StreamDeck.Adjustment.Decrypt":
            case "StreamDeck.Adjustment.AddTriggerShortcut":
            case "StreamDeck.Adjustment.AddInput":
            case "StreamDeck.Adjustment.AddOutput":
            case "StreamDeck.Adjustment.AddGaugeShortcut":
                return true;

            default:
                return false;
        }
    }

    /// <summary>
    /// Executes the profile action.
    /// </summary>
    /// <param name="parameter">Execution parameter.</param>
    private void ExecuteProfileAction(ExecutionRequest parameter) {
        var paramStr = parameter.ActionString.ActionParameter;
        ApplicationProfileAction? profileActionCached = null;
        if (this._applicationProfileActionCache.TryGetValue(paramStr, ref profileActionCached)) {
            this.ExecuteProfileAction(profileActionCached!, parameter.Clicks);
            return;
        }

        if (parameter.DeviceState?.ApplicationProfile != null) {
            if (TryExecuteProfileAction(parameter.DeviceState.ApplicationProfile)) {
                return;
            }
        }

        foreach (var deviceState in this._service.StateManager.GetDeviceStates()) {
            if (TryExecuteProfileAction(deviceState.ApplicationProfile)) {
                return;
            }
        }

        foreach (var supportedApplication in this._service.ProfileManager.GetApplications()) {
            foreach (var applicationProfile in supportedApplication.Profiles) {
                if (TryExecuteProfileAction(applicationProfile)) {
                    return;
                }
            }
        }

        Boolean TryExecuteProfileAction(ApplicationProfile? applicationProfile) {
            ApplicationProfileAction? profileAction = null;
            if (applicationProfile?.TryGetProfileAction(paramStr, out profileAction) != true) {
                return false;
            }

            this._applicationProfileActionCache.AddOrUpdate(paramStr, profileAction);
            this.ExecuteProfileAction(profileAction, parameter.Clicks);
            return true;
        }
    }

    /// <summary>
    /// An action without a template name counts as deleted and is ignored. A command runs at once.
    /// An adjustment either goes to the clicker, when it is a virtual plug-in adjustment without
    /// parameters, or through the rate limiter, which may hold the clicks back.
    /// </summary>
    private void ExecuteProfileAction(ApplicationProfileAction? profileAction, Int32 clicks) {
        // Check if profile action was deleted
        if (profileAction?.TemplateActionName == null) {
            return;
        }

        var profileActionAdjustment = profileAction as ApplicationProfileAdjustment;

        // Execute commands directly
        if (profileActionAdjustment == null) {
            this.ExecuteActionEditorAction(profileAction.TemplateActionName, profileAction.ActionParameters, clicks);
            return;
        }

        // Virtual plug-in adjustments without parameters are sent with the click rate limit of the adjustment
        if (profileAction.ActionParameters == null) {
            // Virtual plug-in adjustments are spread over time by the clicker, with the
            // adjustment's own click rate limit, rather than thinned by the rate limiter.
            var templateName = new ActionString(profileAction.TemplateActionName);
            if (templateName.IsVirtualPluginAdjustment()) {
                this._shortcutAdjustmentClicker.AddClicks(templateName, clicks, profileActionAdjustment.ClickRateLimit);
                return;
            }
        }

        // Rate limit the adjustment clicks
        if (this._adjustmentClickRateLimiter.CanExecute(profileActionAdjustment, clicks, out var clicksToExecute)) {
            this.ExecuteActionEditorAction(profileAction.TemplateActionName, profileAction.ActionParameters, clicksToExecute);
        }
    }

    /// <summary>
    /// Needs a device state, and the active profile must hold the entry marked as a legacy profile
    /// action. The parameter is then replaced by the legacy parameter, and the same request is
    /// dispatched again at the same recursion depth.
    /// </summary>
    private void ExecuteLegacyProfileAction(ExecutionRequest parameter) {
        if (parameter.DeviceState == null ||
            !parameter.DeviceState.ApplicationProfile.TryGetProfileCommandOrAdjustment(parameter.ActionString.ToString(), out var profileAction) ||
            !profileAction!.IsLegacyProfileAction
        ) {
            Tracer.Warning($"Could not find profile action '{parameter.ActionString}' in active application profile.");
            return;
        }

        // Set action string
        parameter.SetActionString(new ActionString(parameter.ActionString.PluginName, parameter.ActionString.ActionName, profileAction.LegacyProfileActionParameter));
        // Don't show overlay because otherwise two overlays show up when executing, for example, a macro from the settings dialog
        parameter.SetShowOverlay(false);
        // Execute action like a normal command with the new action name
        this.ExecuteAction(parameter);
    }

    /// <summary>
    /// Throws when the name or the parameters are empty. The new id is the prefix joined to a new
    /// GUID through ActionString.ToString. The entry goes to memory first and reaches the database
    /// only when it is open and the parameters serialize. The id is returned even when nothing was
    /// written to the database.
    /// </summary>
    internal String RegisterAction(String actionName, Dictionary<String, String> actionParameters) {
        if (String.IsNullOrEmpty(actionName) || actionParameters.IsNullOrEmpty()) {
            throw new ArgumentException("Invalid RegisterAction arguments");
        }

        // Create new registered action instance
        var action = new RegisteredActionEntry(actionName, actionParameters);

        // Add to memory cache
        this._registeredActions[action.RegisteredActionId] = action;

        // Add to database
        String? serializedParameters = null;
        if (this.OpenRegisteredActionDatabase() && JsonHelpers.TrySerializeAnyObject(action.ActionParameters, ref serializedParameters)) {
            var command = this._registeredActionConnection!.CreateCommand();
            // REPLACE overwrites a row with the same key.
            command.CommandText = "REPLACE INTO actions VALUES (@Id, @Action, @Parameters)";
            command.Parameters.AddWithValue("@Id", action.RegisteredActionId);
            command.Parameters.AddWithValue("@Action", action.ActionName);
            command.Parameters.AddWithValue("@Parameters", serializedParameters);
            command.ExecuteNonQuery();
        }
        else {
            Tracer.Warning("Could not serialize action parameters.");
        }

        // Return registered action id
        return action.RegisteredActionId;
    }

    /// <summary>
    /// Removing a missing id is not an error. The result is always true, even when the database is
    /// not open.
    /// </summary>
    internal Boolean UnregisterAction(String registeredActionId) {
        // Remove from memory cache
        this._registeredActions.Remove(registeredActionId);

        // Remove from database
        if (this.OpenRegisteredActionDatabase()) {
            var command = this._registeredActionConnection!.CreateCommand();
            command.CommandText = "DELETE FROM actions WHERE guid = @Id";
            command.Parameters.AddWithValue("@Id", registeredActionId);
            _ = command.ExecuteNonQuery();
        }

        return true;
    }

    /// <summary>
    /// Looks in memory first. The database is searched only for ids that start with the
    /// registered-action prefix (ignoring case). A row found there runs at once and is cached under
    /// the requested id with a new Created time.
    /// </summary>
    internal Boolean ExecuteRegisteredAction(String actionName, Int32 clicks) {
        if (this._registeredActions.TryGetValueSafe(actionName, out var action)) {
            this.ExecuteActionEditorAction(action!.ActionName, action.ActionParameters, clicks);
            return true;
        }

        if (actionName.StartsWithNoCase(CoreRegisteredActionIdPrefix) &&
            this.OpenRegisteredActionDatabase()) {
            var command = this._registeredActionConnection!.CreateCommand();
            command.CommandText = "SELECT * FROM actions WHERE guid = @Id LIMIT 1";
            command.Parameters.AddWithValue("@Id", actionName);
            using var reader = command.ExecuteReader();
            // LIMIT 1 means at most one pass of this loop. A row whose parameters cannot be
            // deserialized leaves the loop and ends in the error below.
            while (reader.Read()) {
                var plugInActionName = reader["action"] as String;
                if (!JsonHelpers.TryDeserializeAnyObject(reader["parameters"] as String, out Dictionary<String, String>? parameters)) {
                    break;
                }

                this.ExecuteActionEditorAction(plugInActionName!, parameters!, clicks);
                this._registeredActions[actionName] = new RegisteredActionEntry(actionName, plugInActionName!, parameters!);
                return true;
            }
        }

        Tracer.Error($"Could not find registered action for action name '{actionName}'");
        return false;
    }

    /// <summary>
    /// Returns at once when the connection exists, so every caller can call it first. The file
    /// lives in an "Action" folder under the temp directory. A file that is missing, or that lacks
    /// the actions table, is deleted and created again with an empty table. On an exception the
    /// connection is reset to null and the result is false.
    /// </summary>
    private Boolean OpenRegisteredActionDatabase() {
        if (this._registeredActionConnection != null) {
            return true;
        }

        // Create folder
        var registeredActionsDirectoryPath = Path.Combine(Helpers.GetZalbevanTempDirectory(), "Action");
        IoHelpers.EnsureDirectoryExists(registeredActionsDirectoryPath);

        // Get database path
        var databaseName = "registered_action_database.db";
        var dataBasePath = Path.Combine(registeredActionsDirectoryPath, databaseName);

        try {
            // Create the database
            if (!File.Exists(dataBasePath) || !DatabaseUtilities.TableExists(dataBasePath, "actions")) {
                _ = IoHelpers.DeleteFile(dataBasePath);

                using var connection = new SqliteConnection($"Data Source = {dataBasePath}");
                connection.Open();

                // Create tables
                var command = connection.CreateCommand();
                // guid is the primary key. action is UNIQUE as well, so two ids cannot share one
                // action name; the REPLACE in RegisterAction then drops the older row.
                command.CommandText =
                    "CREATE TABLE IF NOT EXISTS actions (      \n" +
                    "guid   STRING PRIMARY KEY NOT NULL UNIQUE \n" +
                    ", action   STRING NOT NULL UNIQUE          \n" +
                    ", parameters   STRING                 \n" +
                    ");                                  \n";

                _ = command.ExecuteNonQuery();
                connection.Close();
            }

            // Connection doesn't exist
            if (this._registeredActionConnection == null) {
                this._registeredActionConnection = new SqliteConnection($"Data Source = {dataBasePath}");
            }

            // Open connection
            this._registeredActionConnection.Open();
            // The result stays true even when the state is not Open after the warning.
            if (this._registeredActionConnection.State != System.Data.ConnectionState.Open) {
                Tracer.Warning("Could not open registered action database");
            }

            return true;
        }
        catch (Exception e) {
            Tracer.Error(e, $"Faile to open registered action database '{dataBasePath}'.");
            this._registeredActionConnection = null;
            return false;
        }
    }

    /// <summary>
    /// Leaves the field null, so the next OpenRegisteredActionDatabase opens a new connection.
    /// </summary>
    private void CloseRegisteredActionDatabase() {
        if (this._registeredActionConnection != null) {
            this._registeredActionConnection.Close();
            this._registeredActionConnection.Dispose();
            this._registeredActionConnection = null;
        }
    }

    /// <summary>
    /// One registered action. Created is stamped at construction; nothing in this class reads it.
    /// </summary>
    private sealed class RegisteredActionEntry {
        public String RegisteredActionId { get; }
        public DateTime Created { get; }
        public String ActionName { get; }
        public Dictionary<String, String> ActionParameters { get; }

        public RegisteredActionEntry(String registeredActionId, String actionName, Dictionary<String, String> parameters) {
            this.RegisteredActionId = registeredActionId;
            this.Created = DateTime.Now;
            this.ActionName = actionName;
            this.ActionParameters = parameters;
        }

        public RegisteredActionEntry(String actionName, Dictionary<String, String> parameters)
            : this(ActionString.ToString(CoreRegisteredActionIdPrefix, Helpers.NewGuid(), null), actionName, parameters) { }
    }

    /// <summary>
    /// Thins rotation clicks per adjustment name. Clicks add up until their count reaches a
    /// threshold of 10 minus the limit, and then a share of them is released. A 150 ms timer per
    /// name resets the counters after a pause in turning. All counters and timers are guarded by
    /// one lock, because the timer callbacks run on other threads.
    /// </summary>
    public sealed class AdjustmentClickRateLimiter : IDisposable {
        /// <summary>
        /// The default adjustment click rate limit.
        /// <br/>
        /// 9 means 10 clicks per second.
        /// </summary>
        /// <remarks>
        /// Needs to be public so that the adjustment value editor can get updated when this value changes.
        /// </remarks>
        public const Int32 DefaultAdjustmentClickRateLimit = 9;
        private const Int32 AdjustmentClickRateLimitMin = 0;
        private const Int32 AdjustmentClickRateLimitMax = 9;

        /// <summary>
        /// Valid limits run from 0 to 9; anything else, -1 included, lets every click through
        /// unchanged.
        /// </summary>
        public static Boolean IsValidClickRateLimit(Int32 clickRateLimit) => clickRateLimit >= AdjustmentClickRateLimitMin && clickRateLimit <= AdjustmentClickRateLimitMax;

        #region Members

        private readonly Object _lock = new Object();
        private readonly DictionaryNoCase<Int32> _adjustmentStepsCurrentCounters = new DictionaryNoCase<Int32>();
        private readonly DictionaryNoCase<Int32> _adjustmentStepsCounters = new DictionaryNoCase<Int32>();
        private readonly DictionaryNoCase<TaggedTimer> _adjustmentTimers = new DictionaryNoCase<TaggedTimer>();
        private readonly System.Timers.Timer _clearTimer = new System.Timers.Timer(TimeSpan.FromMilliseconds(19500).TotalMilliseconds);

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="AdjustmentClickRateLimiter"/> class.
        /// </summary>
        public AdjustmentClickRateLimiter() {
            this._clearTimer.Elapsed += this.OnClearTimerElapsed;
        }

        public void Dispose() {
            this._clearTimer.Stop();

            this._clearTimer.Elapsed -= this.OnClearTimerElapsed;
            this._clearTimer.Dispose();

            this.Clear();
        }

        #endregion

        #region Methods

        /// <summary>
        /// Checks if a rotation click should be sent. The number of clicks will be returned in the 'clicksToExecute' variable.
        /// </summary>
        /// <param name="macroAdjustment"></param>
        /// <param name="clicksRotated"></param>
        /// <param name="clicksToExecute">Execute these number of clicks.</param>
        /// <returns>
        ///   <c>true</c> if the click should be sent; otherwise, <c>false</c>.
        /// </returns>
        public Boolean CanExecute(ApplicationProfileMacroAdjustment? macroAdjustment, Int32 clicksRotated, out Int32 clicksToExecute)
            => this.CanExecute(macroAdjustment?.Name, macroAdjustment?.ClickRateLimit ?? AdjustmentClickRateLimitMax, clicksRotated, out clicksToExecute);

        /// <summary>
        /// Checks if a rotation click should be sent. The number of clicks will be returned in the 'clicksToExecute' variable.
        /// </summary>
        /// <param name="applicationProfileAdjustment"></param>
        /// <param name="clicksRotated"></param>
        /// <param name="clicksToExecute">Execute these number of clicks.</param>
        /// <returns>
        ///   <c>true</c> if the click should be sent; otherwise, <c>false</c>.
        /// </returns>
        public Boolean CanExecute(ApplicationProfileAdjustment? applicationProfileAdjustment, Int32 clicksRotated, out Int32 clicksToExecute)
            => this.CanExecute(applicationProfileAdjustment?.Name, applicationProfileAdjustment?.ClickRateLimit ?? AdjustmentClickRateLimitMax, clicksRotated, out clicksToExecute);

        /// <summary>
        /// Checks if a rotation click should be sent. The number of clicks will be returned in the 'clicksToExecute' variable.
        /// </summary>
        /// <param name="adjustmentName"></param>
        /// <param name="clicksRotated"></param>
        /// <param name="clicksToExecute">Execute these number of clicks.</param>
        /// <returns>
        ///   <c>true</c> if the click should be sent; otherwise, <c>false</c>.
        /// </returns>
        public Boolean CanExecute(String? adjustmentName, Int32 clickRateLimit, Int32 clicksRotated, out Int32 clicksToExecute) {
            // A null adjustment reaches this method with a null name and a limit of 9, so it is
            // refused with zero clicks. The lock covers the counters and the timer table, which
            // the timer callback also writes.
            lock (this._lock) {
                // Invalid click rate limit: always execute
                if (!AdjustmentClickRateLimiter.IsValidClickRateLimit(clickRateLimit)) {
                    clicksToExecute = clicksRotated;
                    return true;
                }

                // Adjustment name missing or no clicks
                clicksToExecute = 0;
                if (String.IsNullOrEmpty(adjustmentName) || clicksRotated == 0) {
                    return false;
                }

                // Invert value
                clickRateLimit = AdjustmentClickRateLimitMax - clickRateLimit + 1;

                // The threshold computed above is 10 minus the limit: a limit of 9 gives 1 (every
                // click passes) and a limit of 0 gives 10. Each name gets one 150 ms timer, which
                // is stopped here and restarted at the end, so the counters are reset only after
                // 150 ms without clicks.
                if (!this._adjustmentTimers.TryGetValue(adjustmentName, out var adjustmentTimer)) {
                    adjustmentTimer = new TaggedTimer(TimeSpan.FromMilliseconds(150).TotalMilliseconds);
                    adjustmentTimer.Elapsed += this.OnAdjustmentTimerElapsed;
                    adjustmentTimer.Tag = adjustmentName;
                    this._adjustmentTimers[adjustmentName] = adjustmentTimer;
                }
                else {
                    adjustmentTimer.Stop();
                }

                // Get number of steps
                Int32 currentSteps;
                // currentSteps is the signed net of the clicks since the last release.
                if (this._adjustmentStepsCounters.TryGetValue(adjustmentName, out var steps)) {
                    currentSteps = steps + clicksRotated;
                }
                else {
                    currentSteps = clicksRotated;
                }

                // totalSteps counts every click, whichever way it turned.
                if (this._adjustmentStepsCurrentCounters.TryGetValue(adjustmentName, out var totalSteps)) {
                    totalSteps += Math.Abs(clicksRotated);
                }
                else {
                    totalSteps = Math.Abs(clicksRotated);
                }

                var returnValue = false;
                // totalSteps counts the total clicks in both directions since the last release,
                // and currentSteps keeps the signed net. Example with threshold 3: clicks +2 then
                // -1 give totalSteps = 3 and currentSteps = 1, so 1 / 3 = 0 is raised to the
                // sign of the latest click, -1.
                if (totalSteps >= clickRateLimit) {
                    // Get number of steps
                    clicksToExecute = currentSteps / clickRateLimit;
                    // Another example, with threshold 2 and +5 clicks: 5 / 2 = 2 clicks run,
                    // totalSteps keeps 5 % 2 = 1 and currentSteps is cleared.
                    if (clicksToExecute == 0) {
                        clicksToExecute = Math.Sign(clicksRotated);
                    }

                    returnValue = true;

                    // Remove steps
                    totalSteps = totalSteps % clickRateLimit;
                    // The remainder of the count carries over toward the next threshold, but its
                    // direction does not.
                    currentSteps = 0;
                }

                this._adjustmentStepsCurrentCounters[adjustmentName] = totalSteps;
                this._adjustmentStepsCounters[adjustmentName] = currentSteps;

                // The quiet-period countdown starts again after every call, whether or not clicks
                // were released.
                adjustmentTimer.Start();
                return returnValue;
            }
        }

        /// <summary>
        /// Timer did not receive any value so reset
        /// </summary>
        private void OnAdjustmentTimerElapsed(Object? sender, ElapsedEventArgs e) {
            // Fires after 150 ms without clicks for one name. Both counters drop to zero, but the
            // entries and the timer stay in the tables for the next turn.
            if (sender is not TaggedTimer adjustmentTimer) {
                return;
            }

            adjustmentTimer.Stop();
            if (adjustmentTimer.Tag is not String adjustmentName) {
                return;
            }

            lock (this._lock) {
                this._adjustmentStepsCurrentCounters[adjustmentName] = 0;
                this._adjustmentStepsCounters[adjustmentName] = 0;
            }
        }

        private void OnClearTimerElapsed(Object? sender, ElapsedEventArgs e) {
            this._clearTimer.Stop();

            this.Clear();
        }

        /// <summary>
        /// Stops, unhooks and disposes every timer and empties the tables; the next CanExecute
        /// creates them again.
        /// </summary>
        private void Clear() {
            lock (this._lock) {
                // Stop and remove all timers
                foreach (var timer in this._adjustmentTimers.Values) {
                    timer.Stop();
                    timer.Elapsed -= this.OnAdjustmentTimerElapsed;
                    timer.Dispose();
                }

                this._adjustmentTimers.Clear();

                // Remove all dictionaries
                this._adjustmentStepsCurrentCounters.Clear();
                this._adjustmentStepsCounters.Clear();
            }
        }
        #endregion
    }

    /// <summary>
    /// Sends the first click at once and the rest one per interval, per adjustment string. The
    /// interval is (10 - limit) refresh intervals, and a timer keeps ticking only while new clicks
    /// arrive. After 19.5 s without AddClicks, the clear timer disposes all the timers.
    /// </summary>
    public sealed class ShortcutAdjustmentClicker : IDisposable {
        /// <summary>
        /// The default adjustment click rate limit.
        /// <br/>
        /// 9 means 10 clicks per second.
        /// </summary>
        /// <remarks>
        /// Needs to be public so that the adjustment value editor can get updated when this value changes.
        /// </remarks>
        public const Int32 DefaultAdjustmentClickRateLimit = 9;
        private const Int32 AdjustmentClickRateLimitMin = 0;
        private const Int32 AdjustmentClickRateLimitMax = 9;

        /// <summary>
        /// Null until SetCallbacks and again after ClearCallbacks; clicks due while it is null are
        /// dropped.
        /// </summary>
        private Action<ActionString, Int32>? _executeAction;

        public static Boolean IsValidClickRateLimit(Int32 clickRateLimit) => clickRateLimit >= AdjustmentClickRateLimitMin && clickRateLimit <= AdjustmentClickRateLimitMax;

        #region Members

        private readonly Object _lock = new Object();
        private readonly DictionaryNoCase<TaggedTimer> _adjustmentTimers = new DictionaryNoCase<TaggedTimer>();
        private readonly System.Timers.Timer _clearTimer = new System.Timers.Timer(TimeSpan.FromMilliseconds(19500).TotalMilliseconds);

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="ShortcutAdjustmentClicker"/> class.
        /// </summary>
        public ShortcutAdjustmentClicker() {
            this._clearTimer.Elapsed += this.OnClearTimerElapsed;
        }

        public void SetCallbacks(Action<ActionString, Int32> executeAction) =>
            this._executeAction = executeAction.CheckNullArgument(nameof(executeAction));

        /// <summary>
        /// Clearing also stops and disposes the pending timers, so no queued clicks remain.
        /// </summary>
        public void ClearCallbacks() {
            this._executeAction = null;
            this.Clear();
        }

        private void ExecuteAction(ActionString actionString, Int32 clicks) => this._executeAction?.Invoke(actionString, clicks);

        public void Dispose() {
            this._clearTimer.Stop();

            this._clearTimer.Elapsed -= this.OnClearTimerElapsed;
            this._clearTimer.Dispose();

            this.Clear();
        }

        #endregion

        #region Methods

        /// <summary>
        /// Executes the first click directly and the remaining clicks with a timer.
        /// </summary>
        public Boolean AddClicks(ActionString? adjustmentString, Int32 clicks, Int32 clickRateLimit) {
            lock (this._lock) {
                // Handle invalid parameters
                if (clicks == 0 || adjustmentString == null || !adjustmentString.IsValid) {
                    return false;
                }

                // Stop the clear timer
                this._clearTimer.Stop();

                // Check the clickRateLimit value
                if (!AdjustmentClickRateLimiter.IsValidClickRateLimit(clickRateLimit)) {
                    this.ExecuteAction(adjustmentString, clicks);
                    return true;
                }

                // The full string is the key of the timer. Interval example: a limit of 9 gives 1
                // refresh interval per click, and a limit of 0 gives 10.
                var adjustmentName = adjustmentString.ToString();
                clickRateLimit = Math.Clamp(clickRateLimit, AdjustmentClickRateLimitMin, AdjustmentClickRateLimitMax);
                // Invert value
                var interval = (AdjustmentClickRateLimitMax - clickRateLimit + 1) * Zalbevan.Constants.DefaultDeviceInfo.DisplayRefreshIntervalInMilliseconds;

                // Check if the adjustment timer exists
                if (this._adjustmentTimers.TryGetValue(adjustmentName, out var intervalTimer)) {
                    // Update interval
                    if (interval != intervalTimer.Interval) {
                        // A new limit restarts the running timer and sets its new interval; the
                        // pending clicks stay on its tag.
                        intervalTimer.Start();
                        intervalTimer.Interval = interval;
                    }

                    // Update clicks and time stamp
                    if (intervalTimer.Tag is PendingAdjustment pendingAdjustment) {
                        // The pending count is replaced, not added to: 2 clicks pending plus a new
                        // call with 3 leaves 3. The new time stamp keeps the timer going.
                        pendingAdjustment.Clicks = clicks;
                        pendingAdjustment.LastUserClickMilliseconds = Helpers.GetCurrentMilliseconds();
                    }
                }
                else {
                    // Execute the first click now
                    var clicksToExecute = Math.Sign(clicks);
                    // Example: 4 clicks send 1 now and leave 3 for the timer. A single click is
                    // sent at once, and no timer is created for it.
                    this.ExecuteAction(adjustmentString, clicksToExecute);
                    clicks -= clicksToExecute;
                    if (clicks == 0) {
                        return true;
                    }

                    // Create new timer for the remaining clicks
                    intervalTimer = new TaggedTimer(interval);
                    intervalTimer.Elapsed += this.OnAdjustmentTimerElapsed;
                    intervalTimer.Tag = new PendingAdjustment(adjustmentName, Helpers.GetCurrentMilliseconds(), adjustmentString, clicks);

                    // Save timer to dictionary
                    this._adjustmentTimers[adjustmentName] = intervalTimer;
                }

                // A stopped timer stays in the table. A later call for the same name therefore
                // goes through the branch above: it sets the new count and restarts the timer here
                // instead of sending a first click at once.
                intervalTimer.Start();
                this._clearTimer.Start();

                return true;
            }
        }

        /// <summary>
        /// Executes the next pending click.
        /// </summary>
        private void OnAdjustmentTimerElapsed(Object? sender, ElapsedEventArgs e) {
            // Each tick sends one click in the direction of the pending count and takes it off.
            // For example 3 pending clicks send one, leave 2 and tick again while the user is
            // still clicking.
            if (sender is not TaggedTimer intervalTimer) {
                return;
            }

            if (intervalTimer.Tag is not PendingAdjustment pendingAdjustment) {
                return;
            }

            // With no clicks left the sign is 0, nothing is sent and the check below stops the
            // timer.
            var clicksToExecute = Math.Sign(pendingAdjustment.Clicks);
            if (pendingAdjustment.Clicks != 0) {
                this.ExecuteAction(pendingAdjustment.AdjustmentString, clicksToExecute);

                // Remove 1 click
                pendingAdjustment.Clicks -= clicksToExecute;
            }

            // Stop timer if no clicks are left or the direction has changed
            if (pendingAdjustment.Clicks == 0 || clicksToExecute != Math.Sign(pendingAdjustment.Clicks)) {
                intervalTimer.Stop();
                return;
            }

            // Continue only while the user keeps clicking
            if (Helpers.GetCurrentMilliseconds() - pendingAdjustment.LastUserClickMilliseconds <= Zalbevan.Constants.DefaultDeviceInfo.DisplayRefreshIntervalInMilliseconds + 100) {
                // The timer keeps going only if the last user click came no more than one refresh
                // interval plus 100 ms ago; otherwise it stops even with clicks left.
                intervalTimer.Start();
                return;
            }

            intervalTimer.Stop();
        }

        private void OnClearTimerElapsed(Object? sender, ElapsedEventArgs e) {
            this._clearTimer.Stop();

            this.Clear();
        }

        private void Clear() {
            lock (this._lock) {
                // Stop and remove all timers
                foreach (var timer in this._adjustmentTimers.Values) {
                    timer.Stop();
                    timer.Elapsed -= this.OnAdjustmentTimerElapsed;
                    timer.Dispose();
                }

                this._adjustmentTimers.Clear();
            }
        }

        #endregion
    }

    /// <summary>
    /// The pending clicks of one adjustment string, stored on its timer's tag. Clicks and the time
    /// stamp are written both by AddClicks and by the timer callback.
    /// </summary>
    private class PendingAdjustment {
        public String AdjustmentName { get; private set; }
        public Int64 LastUserClickMilliseconds { get; set; }
        public ActionString AdjustmentString { get; private set; }
        public Int32 Clicks { get; set; }

        public PendingAdjustment(String adjustmentName, Int64 lastUserClickMilliseconds, ActionString adjustmentString, Int32 clicks) {
            this.AdjustmentName = adjustmentName;
            this.LastUserClickMilliseconds = lastUserClickMilliseconds;
            this.AdjustmentString = adjustmentString;
            this.Clicks = clicks;
        }
    }
}
