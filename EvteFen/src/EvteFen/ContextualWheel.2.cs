/*
 * Decides which plugin adjustment a wheel-style control drives, based on the foreground process,
 * its plugin mode and explicit requests, and sends wheel clicks to that plugin action. Start reads
 * settings and subscribes to device, plugin and process-activation events, and Stop detaches those
 * handlers and drops remembered states. The effective state is the temporary state when one is
 * set, otherwise the global one. Every path that changes a state first copies the old one and
 * passes it to SendAdjustmentChangedEvent. With memory enabled, states are kept per application
 * and mode, so switching back to a process restores its adjustment.
 */
namespace EvteFen
{
    using System;
    using System.Linq;
    using System.Timers;

    using EvteFen.Devices;
    using EvteFen = global::Zalbevan.EvteFen;

    public partial class ContextualWheel : EvteFenManagerBase
    {
        /// <summary>
        /// Process name to application name, resolved once per process in OnProcessActivated;
        /// values are stored lower-cased.
        /// </summary>
        private readonly StringDictionaryNoCase _applicationNameByProcessName = new StringDictionaryNoCase();

        /// <summary>
        /// Process name to plugin name, filled only when a plugin matches; a plugin's entries are
        /// dropped whenever that plugin loads or unloads, so the next activation looks it up again.
        /// </summary>
        private readonly StringDictionaryNoCase _pluginNameByProcessName = new StringDictionaryNoCase();

        /// <summary>
        /// States remembered per application and mode; SetAdjustment adds to it only when memory is
        /// enabled, and Stop and Clear empty it.
        /// </summary>
        private readonly ContextualWheelStateCollection _states = new ContextualWheelStateCollection();

        private INativeProcessEvents _nativeProcessEvents;

        /// <summary>
        /// Fallback application key used by SaveState when the activated application has no stored
        /// state.
        /// </summary>
        private string _defaultApplicationName;

        /// <summary>
        /// Fallback mode key paired with _defaultApplicationName; null when the default plugin has
        /// no modes.
        /// </summary>
        private string _defaultModeName;

        private bool _isDeviceConnected;

        /// <summary>
        /// Required by IsActive, SetAdjustment and SetTemporaryAdjustment; Stop resets it to false.
        /// </summary>
        private bool _isExternalDeviceConnected;

        /// <summary>
        /// Count adjusted by ExternalDeviceConnected and ExternalDeviceDisconnected.
        /// </summary>
        private int _externalDevicesConnected;

        private ContextualWheelState _globalState;

        private ContextualWheelState _temporaryState;

        /// <summary>
        /// Restarted on each change to the active adjustment, so it elapses 5 seconds after the
        /// last change.
        /// </summary>
        private readonly Timer _rotationTimer;

        /// <summary>
        /// True from the first matching adjustment change until OnRotationStopped reports the stop.
        /// </summary>
        private bool _hasRotated;

        public bool IsEnabled { get; private set; }

        public bool IsMemoryEnabled { get; private set; }

        public ContextualWheelMessageHandler MessageHandler { get; private set; }

        /// <summary>
        /// Temporary state wins: with both set, the global one is ignored until the temporary one
        /// is cleared.
        /// </summary>
        private ContextualWheelState _currentState => this._temporaryState ?? this._globalState;

        public event EventHandler<ContextualWheelAdjustmentChangedEventArgs> AdjustmentChanged;

        public event EventHandler<ContextualWheelRotationStoppedEventArgs> RotationStopped;

        public ContextualWheel(INativeApi nativeApi, EvteFen evteFen) : base(nativeApi, evteFen)
        {
            // Interval is in milliseconds; its Elapsed handler is attached only in Start.
            this._rotationTimer = new Timer(5000);
            // Acts as the default that Start passes to the settings lookup.
            this.IsEnabled = true;

            this.MessageHandler = new ContextualWheelMessageHandler(this.EvteFen, this);
        }

        public void Start()
        {
            try
            {
                // The current value is the fallback when no setting is stored.
                this.IsEnabled = ZalbevanSettings.Instance.Get(SettingsKey.ContextualWheel, this.IsEnabled);

                this.IsMemoryEnabled = ZalbevanSettings.Instance.Get(SettingsKey.ContextualWheelMemory, this.IsMemoryEnabled);
                Tracer.Trace($"Start(IsEnabled: {this.IsEnabled}, IsMemoryEnabled: {this.IsMemoryEnabled}");

                this._defaultApplicationName = this.EvteFen.ProfileManager.GetDefaultApplicationName();

                // The null-conditional keeps a default plugin without modes from throwing; the
                // default mode name is then null.
                this._defaultModeName = this.EvteFen.PluginManager.GetDefaultPlugin().Modes.FirstOrDefault()?.Name;

                this.EvteFen.DeviceManager.DeviceConnected += this.OnDeviceConnected;
                this.EvteFen.DeviceManager.DeviceDisconnected += this.OnDeviceDisconnected;

                this.EvteFen.PluginManager.PluginAdjustmentValueChanged += this.OnPluginAdjustmentValueChanged;
                this.EvteFen.PluginManager.PluginLoaded += this.OnPluginLoaded;
                this.EvteFen.PluginManager.PluginUnloaded += this.OnPluginUnloaded;

                this._nativeProcessEvents = this.EvteFen.NativeApi.GetNativeProcessEvents();
                this._nativeProcessEvents.ProcessActivated += this.OnProcessActivated;

                this._rotationTimer.Elapsed += this.OnRotationTimerElapsed;

                // Runs the same check the device events trigger, once now, so the result does not
                // wait for the first connect or disconnect event.
                this.CheckDeviceConnection();
            }
            catch (Exception ex)
            {
                // Errors are traced and swallowed, so Start never throws to its caller.
                Tracer.Error(ex, "Start(");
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

                // Stopped before the handler is detached so no pending tick reports a rotation
                // stop after shutdown.
                this._rotationTimer.Stop();
                this._rotationTimer.Elapsed -= this.OnRotationTimerElapsed;

                this._isExternalDeviceConnected = false;
                this._states.Clear();
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "Stop(");
            }
        }

        public void Clear()
        {
            // The copy is taken before the fields are nulled so listeners receive the state that
            // was in effect.
            var oldState = this._currentState?.CreateCopy();

            this._temporaryState = null;
            this._globalState = null;
            this._states.Clear();

            this.SendAdjustmentChangedEvent(oldState);
        }

        /// <summary>
        /// All three conditions must hold; a missing current state counts as inactive.
        /// </summary>
        public bool IsActive() =>
            this._isDeviceConnected
            && this._isExternalDeviceConnected
            && (this._currentState?.IsActive() ?? false);

        public bool IsActive(string adjustmentName) =>
            this._isDeviceConnected
            && this._isExternalDeviceConnected
            && (this._currentState?.IsActive(adjustmentName) ?? false);

        /// <summary>
        /// Returns false with a null name when no device is connected; with a state whose plugin
        /// adjustment name is empty, it also returns false but still passes out the state's click
        /// rate limit.
        /// </summary>
        public bool TryGetAdjustment(out string pluginAdjustmentName, out int clickRateLimit)
        {
            if (this.TryGetCurrentState(out var state, out clickRateLimit))
            {
                pluginAdjustmentName = state.PluginAdjustmentName;
                return !string.IsNullOrEmpty(pluginAdjustmentName);
            }
            else
            {
                pluginAdjustmentName = null;
                return false;
            }
        }

        /// <summary>
        /// Same as TryGetAdjustment but validity comes from the action string's IsValid.
        /// </summary>
        public bool TryGetAdjustmentActionString(out ActionString pluginAdjustmentActionString, out int clickRateLimit)
        {
            if (this.TryGetCurrentState(out var state, out clickRateLimit))
            {
                pluginAdjustmentActionString = state.PluginAdjustmentActionString;
                return pluginAdjustmentActionString.IsValid;
            }
            else
            {
                pluginAdjustmentActionString = null;
                return false;
            }
        }

        /// <summary>
        /// Checks only _isDeviceConnected, not the external device flag that IsActive also needs;
        /// without a state the rate limit is -1.
        /// </summary>
        private bool TryGetCurrentState(out ContextualWheelState state, out int clickRateLimit)
        {
            state = this._isDeviceConnected
                    ? this._currentState
                    : null;
            if (state != null)
            {
                clickRateLimit = state.ClickRateLimit;
                return true;
            }
            else
            {
                clickRateLimit = -1;
                return false;
            }
        }

        public void ExternalDeviceConnected()
        {
            this._externalDevicesConnected++;
            this.CheckDeviceConnection();
        }

        public void ExternalDeviceDisconnected()
        {
            // The guard keeps the count at zero when disconnects outnumber connects.
            if (this._externalDevicesConnected > 0)
            {
                this._externalDevicesConnected--;
            }
            this.CheckDeviceConnection();
        }

        private void OnDeviceConnected(object sender, DeviceConnectedEventArgs e) =>
            this.CheckDeviceConnection();

        private void OnDeviceDisconnected(object sender, DeviceDisconnectedEventArgs e) =>
            this.CheckDeviceConnection();

        /// <summary>
        /// Any failed condition sets the temporary state to null, so invalid input clears it rather
        /// than keeping the previous one. Unlike SetAdjustment, it does not check IsEnabled or
        /// require an application name.
        /// </summary>
        public void SetTemporaryAdjustment(string applicationName, string modeName, string adjustmentName, int clickRateLimit, string pluginAdjustmentName)
        {
            Tracer.Trace($"SetTemporaryAdjustment(adjustmentName: {adjustmentName}, clickRateLimit: {clickRateLimit}, pluginAdjustmentName: {pluginAdjustmentName})");
            var pluginAdjustmentActionString = new ActionString(pluginAdjustmentName);

            var oldState = this._currentState?.CreateCopy();

            this._temporaryState =
                this._isExternalDeviceConnected
                && !string.IsNullOrEmpty(adjustmentName)
                && pluginAdjustmentActionString.IsAction()
                && this.EvteFen.PluginManager.PluginActionExists(pluginAdjustmentActionString)
                    ? ContextualWheelState.FromAdjustmentName(applicationName, modeName, adjustmentName, clickRateLimit, pluginAdjustmentName)
                    : null;

            this.SendAdjustmentChangedEvent(oldState);
        }

        /// <summary>
        /// Passing a null adjustment name fails the condition in SetTemporaryAdjustment, which
        /// clears the temporary state and raises the change event.
        /// </summary>
        public void ResetTemporaryAdjustment() =>
            this.SetTemporaryAdjustment(null, null, null, -1, null);

        public bool SetAdjustment(string applicationName, string modeName, string adjustmentName, int clickRateLimit, string pluginAdjustmentName)
        {
            Tracer.Trace($"SetAdjustment(applicationName: {applicationName}, modeName: {modeName}, adjustmentName: {adjustmentName}, clickRateLimit: {clickRateLimit}, pluginAdjustmentName: {pluginAdjustmentName})");
            var pluginAdjustmentActionString = new ActionString(pluginAdjustmentName);

            // Returns false without touching any state when any precondition fails.
            if (!this._isExternalDeviceConnected
                || !this.IsEnabled
                || string.IsNullOrEmpty(adjustmentName)
                || string.IsNullOrEmpty(applicationName)
                || !pluginAdjustmentActionString.IsAction()
                || !this.EvteFen.PluginManager.PluginActionExists(pluginAdjustmentActionString))
            {
                return false;
            }
            else if (this._globalState?.AdjustmentName.EqualsNoCase(adjustmentName) == true)
            {
                this.ResetAdjustment();
                return true;
            }

            // Only the global state is copied, since this method never touches the temporary one.
            var oldState = this._globalState?.CreateCopy();

            // A stored state for the same application and mode is reused and changed in place, so
            // the remembered entry picks up the new adjustment too.
            if (!this._states.TryGetState(applicationName, modeName, out var state))
            {
                state = ContextualWheelState.FromApplicationName(applicationName, modeName);
            }
            state.SetAdjustment(adjustmentName, clickRateLimit, pluginAdjustmentName);

            // With memory off the state is not stored, so the next call for the same application
            // and mode builds a fresh one.
            if (this.IsMemoryEnabled)
            {
                this._states.AddState(state);
            }
            this._globalState = state;

            this.SendAdjustmentChangedEvent(oldState);

            return true;
        }

        public void ResetAdjustment()
        {
            Tracer.Trace("ResetAdjustment(" + this._globalState?.AdjustmentName + ")");

            if (this._globalState != null)
            {
                var oldState = this._globalState?.CreateCopy();

                this._globalState = null;

                this.SendAdjustmentChangedEvent(oldState);
            }
        }

        private void OnProcessActivated(object sender, NativeProcessEventArgs e)
        {
            try
            {
                if (!this._applicationNameByProcessName.TryGetValue(e.ProcessName, out var applicationName))
                {
                    // Falls back to the raw process name when no profile maps it.
                    applicationName = this.EvteFen.ProfileManager.TryGetApplicationNameByProcessName(e.ProcessName, out applicationName)
                        ? applicationName
                        : e.ProcessName;
                    this._applicationNameByProcessName[e.ProcessName] = applicationName.ToLowerInvariant();
                }

                // A process without a matching plugin gets no entry, so the plugin lookup repeats
                // on each activation of that process.
                if (!this._pluginNameByProcessName.TryGetValue(e.ProcessName, out var pluginName))
                {
                    if (this.EvteFen.PluginManager.TryGetPluginByProcessName(e.ProcessName, e.ProcessFilePath, out var plugin))
                    {
                        pluginName = plugin.Name;
                        this._pluginNameByProcessName[e.ProcessName] = pluginName;
                    }
                }
                // The mode is the plugin's current mode or submode, or null when no plugin is
                // known or it is no longer loaded.
                var modeName = !string.IsNullOrEmpty(pluginName) && this.EvteFen.PluginManager.TryGetPlugin(pluginName, out var activatedPlugin)
                    ? activatedPlugin.CurrentModeOrSubmode?.Name
                    : null;

                this.SaveState(applicationName, modeName);
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "OnProcessActivated(");
            }
        }

        private void SaveState(string applicationName, string modeName)
        {
            // Deep copy, so listeners keep the old values even if the stored instance is later
            // changed in place.
            var oldState = this._globalState?.CreateDeepCopy(true);

            // With memory off, every process switch clears the global state. With memory on, the
            // exact application and mode are tried first, then the defaults. The temporary state
            // is left as it is.
            this._globalState = this.IsMemoryEnabled && (this._states.TryGetState(applicationName, modeName, out var state) || this._states.TryGetState(this._defaultApplicationName, this._defaultModeName, out state))
                ? state
                : null;

            this.SendAdjustmentChangedEvent(oldState);
        }

        private void OnPluginUnloaded(object sender, PluginUnloadedEventArgs e) =>
            this.RemovePluginNameFromCache(e);

        private void OnPluginLoaded(object sender, PluginLoadedEventArgs e) =>
            this.RemovePluginNameFromCache(e);

        /// <summary>
        /// Load and unload both invalidate, so a reloaded plugin is matched to processes again.
        /// </summary>
        private void RemovePluginNameFromCache(PluginEventArgs e) =>
            this._pluginNameByProcessName.RemoveAll(kv => kv.Value.EqualsNoCase(e.PluginName));

        private void SendAdjustmentChangedEvent(ContextualWheelState oldState)
        {
            var newState = this._currentState?.CreateCopy();

            // Event and message are sent only when the old or new state is active; a switch
            // between two inactive states is silent.
            if (oldState.IsActive() || newState.IsActive())
            {
                Tracer.Trace($"SendAdjustmentChangedEvent(oldState: {oldState?.IsActive()}/{oldState?.ApplicationName + "_" + oldState?.AdjustmentName}, newState: {newState?.IsActive()}/{newState?.ApplicationName + "_" + newState?.AdjustmentName})");

                this.AdjustmentChanged?.Invoke(this, new ContextualWheelAdjustmentChangedEventArgs(oldState, newState));

                this.MessageHandler.SendContextActiveEvent(newState?.AdjustmentName);
            }

            // A missing new state counts as inactive, so a pending rotation is reported as stopped
            // right away.
            if (!newState?.IsActive() ?? true)
            {
                this.OnRotationStopped();
            }
        }

        /// <summary>
        /// Reports rotation only for the adjustment that is currently active.
        /// </summary>
        public bool IsRotating(string adjustmentName) =>
            this.IsActive(adjustmentName)
                ? this._hasRotated
                : false;

        private void OnPluginAdjustmentValueChanged(object sender, PluginAdjustmentValueChangedEventArgs e)
        {
            // Only changes to the action of the active adjustment count as rotation.
            if (this.IsActive(e.ActionName))
            {
                this._hasRotated = true;
                // Stop then Start restarts the 5-second countdown: changes at 0 s and 3 s make the
                // timer fire at 8 s.
                this._rotationTimer.Stop();
                this._rotationTimer.Start();
            }
        }

        /// <summary>
        /// Raised on a timer thread, not on the thread that changed the adjustment.
        /// </summary>
        private void OnRotationTimerElapsed(object sender, ElapsedEventArgs e) =>
            this.OnRotationStopped();

        private void OnRotationStopped()
        {
            // The guard makes repeated calls raise RotationStopped once per rotation.
            if (!this._hasRotated)
            {
                return;
            }
            // Stopping the timer ends its auto-repeat until the next adjustment change starts it
            // again.
            this._rotationTimer.Stop();
            this._hasRotated = false;
            // Names come from the current state at stop time and are null when no state is in
            // effect.
            this.RotationStopped?.Invoke(this, new ContextualWheelRotationStoppedEventArgs(this._currentState?.AdjustmentName, this._currentState?.CommandName));
        }

        public void SendClicks(int clicks)
        {
            // No action runs when no device is connected or the current adjustment is not a valid
            // action string.
            if (this.TryGetAdjustmentActionString(out var pluginAdjustmentActionString, out var clickRateLimit))
            {
                this.EvteFen.ActionExecutor.ExecuteAction(pluginAdjustmentActionString, clicks, clickRateLimit);
            }
        }
    }
}
