/*
 * Decides which plugin adjustment a dial should drive, and does it from the foreground process. It
 * keeps a persisted state that follows the active application and mode, plus an optional temporary
 * state that overrides it while set. Start subscribes to device, plugin and process-activation
 * events. On process activation the application and plugin names are resolved through two caches,
 * and a remembered state may be restored. SetAdjustment and SetTemporaryAdjustment check the input
 * and the external device flag before replacing a state. Each state change goes through
 * SendAdjustmentChangedEvent, and a 1.5 s timer reports when dial rotation has ended.
 */
namespace EvteFen;

using System;
using System.Linq;
using System.Timers;

public partial class ContextualWheel : EvteFenManagerBase
{
    /// <summary>
    /// Maps a process name to its lowercased application name. It is filled lazily in
    /// OnProcessActivated, so each process name is resolved through the profile manager once.
    /// </summary>
    private readonly StringDictionaryNoCase _processApplicationNameCache = new StringDictionaryNoCase();

    /// <summary>
    /// Maps a process name to a plugin name. Only successful lookups are stored, so a process with
    /// no plugin is looked up again on every activation. Entries are dropped when their plugin
    /// loads or unloads.
    /// </summary>
    private readonly StringDictionaryNoCase _processPluginNameCache = new StringDictionaryNoCase();

    /// <summary>
    /// Remembered states keyed by application and mode name. SetAdjustment writes to it only while
    /// IsMemoryEnabled is true.
    /// </summary>
    private readonly ContextualWheelStateCollection _stateCollection = new ContextualWheelStateCollection();

    private INativeProcessEvents _nativeProcessEvents;

    private string _defaultApplicationName;

    private string _defaultModeName;

    private bool _isConnected;

    private bool _isExternalDeviceConnected;

    private int _externalDeviceCounter;

    /// <summary>
    /// State chosen for the active application and mode. It is replaced on every process activation
    /// by SaveState.
    /// </summary>
    private ContextualWheelState _persistedState;

    /// <summary>
    /// Override set through SetTemporaryAdjustment. While it is non-null it hides the persisted
    /// state.
    /// </summary>
    private ContextualWheelState _temporaryState;

    /// <summary>
    /// Restarted on every adjustment value change, so rotation counts as stopped 1500 ms after the
    /// last change.
    /// </summary>
    private readonly Timer _rotationTimer;

    private bool _isRotating;

    public bool IsEnabled { get; private set; } = true;

    public bool IsMemoryEnabled { get; private set; }

    public ContextualWheelMessageHandler MessageHandler { get; private set; }

    /// <summary>
    /// The temporary state takes precedence, and the persisted state is used only when no temporary
    /// state exists.
    /// </summary>
    private ContextualWheelState _currentState => this._temporaryState ?? this._persistedState;

    public event EventHandler<ContextualWheelAdjustmentChangedEventArgs> AdjustmentChanged;

    public event EventHandler<ContextualWheelRotationStoppedEventArgs> RotationStopped;

    public ContextualWheel(INativeApi nativeApi, EvteFen evteFen) : base(nativeApi, evteFen)
    {
        this._rotationTimer = new Timer(1500);
        this.MessageHandler = new ContextualWheelMessageHandler(this.EvteFen, this);
    }

    public void Start()
    {
        try
        {
            // The current property values serve as defaults, so when nothing is stored the wheel
            // is enabled and memory is disabled.
            this.IsEnabled = ZalbevanSettings.Instance.Get(Constants.ContextualWheelIsActiveSettingsKey, this.IsEnabled);
            this.IsMemoryEnabled = ZalbevanSettings.Instance.Get(Constants.ContextualWheelMemoryIsEnabledSettingsKey, this.IsMemoryEnabled);
            this._defaultApplicationName = this.EvteFen.ProfileManager.GetDefaultApplicationName();
            // This is null when the default plugin has no modes.
            this._defaultModeName = this.EvteFen.PluginManager.GetDefaultPlugin().Modes.FirstOrDefault()?.Name;
            Tracer.Trace($"Loaded settings {nameof(this.IsEnabled)}: {this.IsEnabled}, {nameof(this.IsMemoryEnabled)}: {this.IsMemoryEnabled}");
            this.EvteFen.DeviceManager.DeviceConnected += this.OnDeviceConnected;
            this.EvteFen.DeviceManager.DeviceDisconnected += this.OnDeviceDisconnected;
            this.EvteFen.PluginManager.PluginAdjustmentValueChanged += this.OnPluginAdjustmentValueChanged;
            this.EvteFen.PluginManager.PluginLoaded += this.OnPluginLoaded;
            this.EvteFen.PluginManager.PluginUnloaded += this.OnPluginUnloaded;
            this._nativeProcessEvents = this.EvteFen.NativeApi.GetNativeProcessEvents();
            this._nativeProcessEvents.ProcessActivated += this.OnProcessActivated;
            this._rotationTimer.Elapsed += this.OnRotationTimerElapsed;

            // Runs after all subscriptions so the initial connection flags are computed once the
            // handlers are in place.
            this.CheckDeviceConnection();
        }
        catch (Exception ex)
        {
            // The exception is logged and not rethrown, so any subscriptions made before the
            // failure stay in place.
            Tracer.Error(ex, "Failed to start the native events.");
        }
    }

    public void Stop()
    {
        try
        {
            this.EvteFen.DeviceManager.DeviceConnected -= this.OnDeviceConnected;
            this.EvteFen.DeviceManager.DeviceDisconnected -= this.OnDeviceDisconnected;
            this.EvteFen.PluginManager.PluginAdjustmentValueChanged -= this.OnPluginAdjustmentValueChanged;
            this.EvteFen.PluginManager.PluginLoaded -= this.OnPluginLoaded;
            this.EvteFen.PluginManager.PluginUnloaded -= this.OnPluginUnloaded;
            this._nativeProcessEvents.ProcessActivated -= this.OnProcessActivated;
            this._nativeProcessEvents = null;
            this._rotationTimer.Stop();
            this._rotationTimer.Elapsed -= this.OnRotationTimerElapsed;
            this._stateCollection.Clear();
            // Until CheckDeviceConnection sets this flag again, both set methods reject every
            // call.
            this._isExternalDeviceConnected = false;
        }
        catch (Exception ex)
        {
            Tracer.Error(ex, "Failed to stop the native events.");
        }
    }

    public void Clear()
    {
        // The copy is taken before clearing so the event can compare the old state against the
        // now-empty state.
        var oldState = this._currentState?.CreateCopy();

        this._stateCollection.Clear();
        this._persistedState = null;
        this._temporaryState = null;

        this.SendAdjustmentChangedEvent(oldState);
    }

    public bool IsActive()
    {
        // Both the connection flag and the external device flag must be set; otherwise the result
        // is false whatever the states hold.
        if (this._isConnected && this._isExternalDeviceConnected)
        {
            return this._currentState?.IsActive() ?? false;
        }
        else
        {
            return false;
        }
    }

    public bool IsActive(string adjustmentName)
    {
        if (this._isConnected && this._isExternalDeviceConnected)
        {
            return this._currentState?.IsActive(adjustmentName) ?? false;
        }
        else
        {
            return false;
        }
    }

    public bool TryGetAdjustment(out string pluginAdjustmentName, out int clickRateLimit)
    {
        if (this.TryGetCurrentState(out var currentState, out clickRateLimit))
        {
            pluginAdjustmentName = currentState.PluginAdjustmentName;
            // The state was found, so clickRateLimit stays set from it even when the name is empty
            // and the method returns false.
            return !string.IsNullOrEmpty(pluginAdjustmentName);
        }

        pluginAdjustmentName = null;
        return false;
    }

    public bool TryGetAdjustmentActionString(out ActionString pluginAdjustmentActionString, out int clickRateLimit)
    {
        if (this.TryGetCurrentState(out var currentState, out clickRateLimit))
        {
            pluginAdjustmentActionString = currentState.PluginAdjustmentActionString;
            return pluginAdjustmentActionString.IsValid();
        }

        pluginAdjustmentActionString = null;
        return false;
    }

    private bool TryGetCurrentState(out ContextualWheelState currentState, out int clickRateLimit)
    {
        // Only _isConnected is checked here, not the external device flag. When it is false the
        // result is false with clickRateLimit -1.
        currentState = this._isConnected ? this._currentState : null;
        if (currentState != null)
        {
            clickRateLimit = currentState.ClickRateLimit;
            return true;
        }

        clickRateLimit = -1;
        return false;
    }

    public void ExternalDeviceConnected()
    {
        // Counts external connections. The decrement below stops at zero, so two connects followed
        // by three disconnects leave the counter at 0.
        this._externalDeviceCounter++;
        this.CheckDeviceConnection();
    }

    public void ExternalDeviceDisconnected()
    {
        if (this._externalDeviceCounter > 0)
        {
            this._externalDeviceCounter--;
        }
        this.CheckDeviceConnection();
    }

    private void OnDeviceConnected(object _, Service.Devices.DeviceConnectedEventArgs __)
    {
        this.CheckDeviceConnection();
    }

    private void OnDeviceDisconnected(object _, Service.Devices.DeviceDisconnectedEventArgs __)
    {
        this.CheckDeviceConnection();
    }

    public void SetTemporaryAdjustment(string applicationName, string modeName, string adjustmentName, int clickRateLimit, string pluginAdjustmentName)
    {
        Tracer.Trace($"Adjustment Name: {adjustmentName}, Click Rate Limit: {clickRateLimit}, Action String: {pluginAdjustmentName},");

        var pluginAdjustmentActionString = new ActionString(pluginAdjustmentName);
        var oldState = this._currentState?.CreateCopy();

        // Any failed check clears the temporary state instead of keeping the old one. This is how
        // ResetTemporaryAdjustment clears it, by passing a null adjustment name. Unlike
        // SetAdjustment, this path does not check IsEnabled or the application name.
        this._temporaryState = !this._isExternalDeviceConnected || string.IsNullOrEmpty(adjustmentName)

            || !pluginAdjustmentActionString.IsAction()
            || !this.EvteFen.PluginManager.PluginActionExists(pluginAdjustmentActionString)

            ? null
            : ContextualWheelState.FromAdjustmentName(applicationName, modeName, adjustmentName, clickRateLimit, pluginAdjustmentName);

        this.SendAdjustmentChangedEvent(oldState);
    }

    public void ResetTemporaryAdjustment()
    {
        this.SetTemporaryAdjustment(null, null, null, -1, null);
    }

    public bool SetAdjustment(string applicationName, string modeName, string adjustmentName, int clickRateLimit, string pluginAdjustmentName)
    {
        Tracer.Trace($"Application Name: {applicationName}, Mode Name: {modeName}, Adjustment Name: {adjustmentName}, Click Rate Limit: {clickRateLimit}, Action String: {pluginAdjustmentName},");

        var pluginAdjustmentActionString = new ActionString(pluginAdjustmentName);

        if (!this._isExternalDeviceConnected
            || !this.IsEnabled
            || string.IsNullOrEmpty(applicationName)
            || string.IsNullOrEmpty(adjustmentName)
            || !pluginAdjustmentActionString.IsAction()
            || !this.EvteFen.PluginManager.PluginActionExists(pluginAdjustmentActionString))
        {
            return false;
        }

        // Choosing the adjustment that is already persisted switches it off and still returns
        // true. The comparison ignores case.
        if (adjustmentName.EqualsNoCase(this._persistedState?.AdjustmentName))
        {
            this.ResetAdjustment();

            return true;
        }

        var oldState = this._persistedState?.CreateCopy();

        // A remembered state for the same application and mode is reused and updated. Otherwise a
        // fresh state is built.
        if (!this._stateCollection.TryGetState(applicationName, modeName, out var newState))
        {
            newState = ContextualWheelState.FromApplicationName(applicationName, modeName);
        }

        newState.SetAdjustment(adjustmentName, clickRateLimit, pluginAdjustmentName);

        // With memory off, the new state lives only in _persistedState. The next process
        // activation replaces it with null in SaveState.
        if (this.IsMemoryEnabled)
        {
            this._stateCollection.AddState(newState);
        }

        this._persistedState = newState;

        this.SendAdjustmentChangedEvent(oldState);

        return true;
    }

    public void ResetAdjustment()
    {
        Tracer.Trace($"Adjustment: {this._persistedState?.AdjustmentName}");

        if (this._persistedState != null)
        {
            var oldState = this._persistedState?.CreateCopy();

            this._persistedState = null;

            this.SendAdjustmentChangedEvent(oldState);
        }
    }

    private void OnProcessActivated(object _, NativeProcessEventArgs args)
    {
        try
        {
            if (!this._processApplicationNameCache.TryGetValue(args.ProcessName, out var applicationName))
            {
                // When no profile maps the process, the raw process name becomes the application
                // name. The cache stores it lowercased.
                applicationName = this.EvteFen.ProfileManager.TryGetApplicationNameByProcessName(args.ProcessName, out var foundApplicationName)
                    ? foundApplicationName
                    : args.ProcessName;

                this._processApplicationNameCache[args.ProcessName] = applicationName.ToLowerInvariant();
            }

            // If the name is neither cached nor found by the plugin manager, pluginName stays
            // null, and modeName below becomes null too.
            if (!this._processPluginNameCache.TryGetValue(args.ProcessName, out var pluginName)
                && this.EvteFen.PluginManager.TryGetPluginByProcessName(args.ProcessName, args.ProcessFilePath, out var plugin))
            {
                pluginName = plugin.Name;

                this._processPluginNameCache[args.ProcessName] = pluginName;
            }

            // The mode is the plugin's current mode or submode at the moment of activation.
            var modeName = !string.IsNullOrEmpty(pluginName) && this.EvteFen.PluginManager.TryGetPlugin(pluginName, out var foundPlugin) ? foundPlugin.CurrentModeOrSubmode?.Name : null;

            this.SaveState(applicationName, modeName);
        }
        catch (Exception ex)
        {
            Tracer.Error(ex, "Process Activated.");
        }
    }

    private void SaveState(string applicationName, string modeName)
    {
        var oldState = this._persistedState?.CreateDeepCopy(true);

        // With memory on, the lookup order is the state for this application and mode, then the
        // state for the default application and mode, then null. With memory off the result is
        // always null. For example, switching to an application with no saved state restores the
        // default application's adjustment if one was remembered.
        this._persistedState = this.IsMemoryEnabled ? this._stateCollection.TryGetState(applicationName, modeName, out var newState) || this._stateCollection.TryGetState(this._defaultApplicationName, this._defaultModeName, out newState) ? newState : null : null;

        this.SendAdjustmentChangedEvent(oldState);
    }

    private void OnPluginUnloaded(object _, PluginUnloadedEventArgs args)
    {
        this.RemovePluginNameFromCache(args);
    }

    private void OnPluginLoaded(object _, PluginLoadedEventArgs args)
    {
        this.RemovePluginNameFromCache(args);
    }

    private void RemovePluginNameFromCache(PluginEventArgs args)
    {
        // Removes every process entry that maps to this plugin, comparing names without case, so
        // the next activation looks the plugin up again.
        this._processPluginNameCache.RemoveAll(x => x.Value.EqualsNoCase(args.PluginName));
    }

    private void SendAdjustmentChangedEvent(ContextualWheelState oldState)
    {
        var newState = this._currentState?.CreateCopy();

        // The event fires only when the old or new state is active, so changes between two
        // inactive states stay silent.
        if (oldState?.IsActive() == true || newState?.IsActive() == true)
        {
            Tracer.Trace($"IsActive: {oldState?.IsActive()}, ApplicationName: {oldState?.ApplicationName}, AdjustmentName: {oldState?.AdjustmentName} -> IsActive: {newState?.IsActive()}, ApplicationName: {newState?.ApplicationName}, AdjustmentName: {newState?.AdjustmentName}");

            this.AdjustmentChanged?.Invoke(this, new ContextualWheelAdjustmentChangedEventArgs(oldState, newState));

            // Receives null when there is no current state.
            this.MessageHandler.SendContextActiveEvent(newState?.AdjustmentName);
        }

        // Any change that leaves no active state ends rotation at once instead of waiting for the
        // timer.
        if (newState?.IsActive() != true)
        {
            this.OnRotationStopped();
        }
    }

    public bool IsRotating(string adjustmentName)
    {
        return this.IsActive(adjustmentName) && this._isRotating;
    }

    private void OnPluginAdjustmentValueChanged(object _, PluginAdjustmentValueChangedEventArgs args)
    {
        if (this.IsActive(args.ActionName))
        {
            // Stopping before starting resets the countdown. With changes at 0 ms and 1000 ms, the
            // timer fires at 2500 ms.
            this._rotationTimer.Stop();
            this._isRotating = true;
            this._rotationTimer.Start();
        }
    }

    /// <summary>
    /// System.Timers.Timer raises Elapsed on a thread-pool thread, so RotationStopped can be raised
    /// from that thread.
    /// </summary>
    private void OnRotationTimerElapsed(object _, ElapsedEventArgs __)
    {
        this.OnRotationStopped();
    }

    private void OnRotationStopped()
    {
        // This guard keeps RotationStopped from firing twice when both the timer and a state
        // change end the rotation.
        if (!this._isRotating)
        {
            return;
        }

        this._rotationTimer.Stop();
        this._isRotating = false;

        // The names come from the current state and are null when there is none.
        this.RotationStopped?.Invoke(this, new ContextualWheelRotationStoppedEventArgs(this._currentState?.AdjustmentName, this._currentState?.CommandName));
    }

    public void SendClicks(int clicks)
    {
        // Clicks are sent only while connected and when the action string is valid. The state's
        // click rate limit is passed along.
        if (this.TryGetAdjustmentActionString(out var pluginAdjustmentActionString, out var clickRateLimit))
        {
            this.EvteFen.ActionExecutor.ExecuteAction(pluginAdjustmentActionString, clicks, clickRateLimit);
        }
    }
}
