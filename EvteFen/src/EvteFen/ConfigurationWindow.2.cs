/*
 * Tracks the two configuration window processes, Zalbevan and ZalbevanOptionsPlus, by process
 * name: it records which are running, which have reported ready and which is in the foreground,
 * and raises events when these change. Start polls the current state and then subscribes to native
 * process start and exit notifications, which feed CheckRunning. Stop unsubscribes, can close the
 * windows and clears the sets. Foreground changes arrive through IsProcessActivated and readiness
 * through OnReadyMessageReceived, which also sends the events that SendEventWhenReady queued. A
 * separate state record per window type holds device, application and profile names, keyed by the
 * type that a device family maps to.
 */
namespace EvteFen
{
    using System;
    using System.Collections.Generic;
    using System.Threading;

    public sealed class ConfigurationWindow : EvteFenManagerBase, IDisposable
    {
        /// <summary>
        /// Maps each window type to the process name for the current platform. Every lookup by
        /// process name or by type goes through this map, so a type missing here is never seen as
        /// running or active.
        /// </summary>
        private static readonly Dictionary<ConfigurationWindowType, String> ProcessNames = new Dictionary<ConfigurationWindowType, String>();
        private readonly INativeMethods _nativeMethods;
        private INativeProcessEvents _nativeProcessEvents;
        /// <summary>
        /// Guards the process callbacks, the activation check and the pending-event list, which can
        /// be reached from notification threads as well as from callers.
        /// </summary>
        private readonly Object _lock;
        private readonly HashSet<ConfigurationWindowType> _running;
        private readonly HashSet<ConfigurationWindowType> _ready;
        /// <summary>
        /// Holds the enum's default value whenever no configuration window is in the foreground.
        /// </summary>
        private ConfigurationWindowType _active;
        /// <summary>
        /// The type that parameterless Open, Activate and RunAndWaitUntilReady use. It is set from
        /// the installed applications and then follows the last window brought to the foreground.
        /// </summary>
        private ConfigurationWindowType _default;
        private Boolean _closeOnStop;
        private readonly Dictionary<ConfigurationWindowType, ConfigurationWindowState> _state;
        /// <summary>
        /// Events waiting for a window to report ready. A single list serves both window types.
        /// </summary>
        private readonly List<ConfigurationWindowSendEventEventArgs> _pendingEvents;

        /// <summary>
        /// Both entries are filled in, with a Windows or a Mac process name depending on
        /// Helpers.IsWindows.
        /// </summary>
        static ConfigurationWindow()
        {
            ProcessNames[ConfigurationWindowType.Zalbevan] = Helpers.IsWindows() ? Constants.ZalbevanProcessNameWindows : Constants.ZalbevanProcessNameMac;
            ProcessNames[ConfigurationWindowType.ZalbevanOptionsPlus] =
                Helpers.IsWindows()
                    ? Constants.ZalbevanOptionsPlusProcessNameWindows
                    : Constants.ZalbevanOptionsPlusProcessNameMac;
        }

        public ConfigurationWindow(INativeApi nativeApi, EvteFen evteFen) : base(nativeApi, evteFen)
        {
            this._lock = new Object();
            this._running = new HashSet<ConfigurationWindowType>();
            this._ready = new HashSet<ConfigurationWindowType>();
            this._closeOnStop = true;
            this._pendingEvents = new List<ConfigurationWindowSendEventEventArgs>();
            this._state = new Dictionary<ConfigurationWindowType, ConfigurationWindowState>();

            this._nativeMethods = this.NativeApi.GetNativeMethods();

            // Options+ takes priority when both applications are installed. If neither is
            // installed, _default keeps the enum's default value.
            if (Helpers.IsOptionsPlusApplicationInstalled())
            {
                this._default = ConfigurationWindowType.ZalbevanOptionsPlus;
            }
            else if (Helpers.IsZalbevanApplicationInstalled())
            {
                this._default = ConfigurationWindowType.Zalbevan;
            }
        }

        /// <summary>
        /// Returns the first map entry whose process name matches, ignoring case. An unknown name
        /// sets the default enum value and returns false.
        /// </summary>
        public static Boolean TryGetConfigurationWindowType(String processName, out ConfigurationWindowType configurationWindowType)
        {
            foreach (var pair in ProcessNames)
            {
                if (processName.EqualsNoCase(pair.Value))
                {
                    configurationWindowType = pair.Key;

                    return true;
                }
            }

            configurationWindowType = default;

            return false;
        }

        public static Boolean IsConfigurationWindowProcess(String processName)
        {
            return TryGetConfigurationWindowType(processName, out _);
        }

        /// <summary>
        /// Returns false for a type that has no entry in ProcessNames, whatever the process name.
        /// </summary>
        public static Boolean IsConfigurationWindowProcess(String processName, ConfigurationWindowType configurationWindowType)
        {
            if (ProcessNames.TryGetValue(configurationWindowType, out var configurationWindowProcessName))
            {
                return processName.EqualsNoCase(configurationWindowProcessName);
            }

            return false;
        }

        public Boolean CloseOnStop
        {
            get => this._closeOnStop;
            set => this._closeOnStop = value;
        }

        public event EventHandler<ConfigurationWindowEventArgs> Started;

        public event EventHandler<ConfigurationWindowEventArgs> Stopped;

        public event EventHandler<ConfigurationWindowEventArgs> Ready;

        public event EventHandler<ConfigurationWindowEventArgs> Activated;

        public event EventHandler<ConfigurationWindowEventArgs> Deactivated;

        public event EventHandler<ConfigurationWindowEventArgs> OpenRequested;

        public void Dispose()
        {
            this._nativeProcessEvents?.Dispose();
        }

        /// <summary>
        /// Takes a fresh snapshot before subscribing, so later process notifications are compared
        /// against the current state and not against the state of an earlier run.
        /// </summary>
        public Boolean Start()
        {
            this._running.Clear();
            this._ready.Clear();
            this._active = default;

            foreach (var pair in ProcessNames)
            {
                if (IsConfigurationWindowRunning(pair.Key))
                {
                    this._running.Add(pair.Key);
                }

                if (IsConfigurationWindowActive(pair.Key))
                {
                    this._active = pair.Key;
                }
            }

            // The subscription comes after the snapshot. A process that starts between the two
            // steps is picked up on the next notification for its name, because CheckRunning
            // queries the native state again.
            this._nativeProcessEvents = NativeApi.GetNativeProcessEvents();
            this._nativeProcessEvents.ProcessStarted += this.OnProcessStarted;
            this._nativeProcessEvents.ProcessExited += this.OnProcessExited;

            return true;
        }

        /// <summary>
        /// Stop expects a preceding Start, because it unsubscribes from the events object that
        /// Start created.
        /// </summary>
        public void Stop()
        {
            this._nativeProcessEvents.ProcessStarted -= this.OnProcessStarted;
            this._nativeProcessEvents.ProcessExited -= this.OnProcessExited;
            this._nativeProcessEvents = default;

            // CloseAll runs while _running still holds the snapshot, since Close acts only on
            // types it reports as running.
            if (this.CloseOnStop)
            {
                this.CloseAll();
            }

            this._running.Clear();
            this._active = default;
            this._ready.Clear();
        }

        public Boolean IsRunning(ConfigurationWindowType configurationWindowType)
        {
            return this._running.Contains(configurationWindowType);
        }

        public Boolean IsActive(ConfigurationWindowType configurationWindowType)
        {
            return configurationWindowType == this._active;
        }

        public Boolean IsReady(ConfigurationWindowType configurationWindowType)
        {
            return this._ready.Contains(configurationWindowType);
        }

        public void Open()
        {
            this.Open(this._default);
        }

        /// <summary>
        /// A value of -1 is sent back through the parameterless overload, which uses _default.
        /// </summary>
        public void Open(ConfigurationWindowType configurationWindowType)
        {
            if ((Int32)configurationWindowType == -1)
            {
                this.Open();

                return;
            }

            Tracer.Trace($"{nameof(this.Open)}: {nameof(configurationWindowType)}={configurationWindowType}");

            // A running window is only brought to the front. Open never starts a second instance.
            if (this.IsRunning(configurationWindowType))
            {
                Tracer.Trace("Already running");

                this.Activate(configurationWindowType);
            }
            else
            {
                // Zalbevan is opened through the native GUI. Options+ is only requested through
                // OpenRequested, and a subscriber must start it.
                switch (configurationWindowType)
                {
                    case ConfigurationWindowType.Zalbevan:
                        this.NativeApi.GetNativeGui().OpenConfigurationWindow();
                        break;

                    case ConfigurationWindowType.ZalbevanOptionsPlus:
                        // Copying the event to a local means the null check and the call see the
                        // same handler list even if a subscriber detaches in between.
                        var openRequested = this.OpenRequested;
                        if (openRequested != null)
                        {
                            Helpers.BeginInvoke(openRequested, this, new ConfigurationWindowEventArgs(ConfigurationWindowType.ZalbevanOptionsPlus));
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Only the Zalbevan case calls into the native GUI. For a running Options+ window, Close
        /// returns without further action.
        /// </summary>
        public void CloseAll()
        {
            this.Close(ConfigurationWindowType.Zalbevan);
            this.Close(ConfigurationWindowType.ZalbevanOptionsPlus);
        }

        public void Close(ConfigurationWindowType configurationWindowType)
        {
            Tracer.Trace($"{nameof(this.Close)}: {nameof(configurationWindowType)}={configurationWindowType}");

            if (this.IsRunning(configurationWindowType))
            {
                switch (configurationWindowType)
                {
                    case ConfigurationWindowType.Zalbevan:
                        this.NativeApi.GetNativeGui().CloseConfigurationWindow();
                        break;

                    case ConfigurationWindowType.ZalbevanOptionsPlus:
                        break;
                }
            }
            else
            {
                Tracer.Trace("Already closed");
            }
        }

        public void Activate()
        {
            this.Activate(this._default);
        }

        /// <summary>
        /// Activation is by process name, so nothing happens for a type that has no entry in
        /// ProcessNames.
        /// </summary>
        public void Activate(ConfigurationWindowType configurationWindowType)
        {
            if (ProcessNames.TryGetValue(configurationWindowType, out var processName))
            {
                this._nativeMethods.ActivateProcess(processName);
            }
        }

        public void RunAndWaitUntilReady(Int32 timeout = 10000)
        {
            this.RunAndWaitUntilReady(this._default, timeout);
        }

        /// <summary>
        /// Returns true at once if the window is already running, even though it may not have
        /// reported ready. Otherwise it returns false when the timeout, in milliseconds, runs out
        /// first.
        /// </summary>
        public Boolean RunAndWaitUntilReady(ConfigurationWindowType configurationWindowType, Int32 timeout = 10000)
        {
            Tracer.Trace($"{nameof(this.RunAndWaitUntilReady)}: {nameof(configurationWindowType)}={configurationWindowType}");

            // Is it already running?
            if (this.IsRunning(configurationWindowType))
            {
                Tracer.Trace("Already running");

                this.Activate(configurationWindowType);

                return true;
            }

            var e = new ManualResetEvent(false);

            // The handler accepts EventArgs, so it fires on a Ready event for any window type, not
            // only the one being opened.
            void _onConfigurationWindowProcessReady(Object sender, EventArgs args)
            {
                e.Set();
            }

            // Subscribing before Open means a Ready event raised right after the window starts
            // cannot be missed.
            this.Ready += _onConfigurationWindowProcessReady;

            this.Open(configurationWindowType);

            var result = e.WaitOne(timeout);
            // The handler is removed on both the success and the timeout path, so it does not keep
            // firing into a finished wait.
            this.Ready -= _onConfigurationWindowProcessReady;

            Tracer.Trace($"{nameof(this.RunAndWaitUntilReady)}: {nameof(result)}={result}");

            return result;
        }

        /// <summary>
        /// Marks the type ready and raises Ready before sending queued events. A
        /// RunAndWaitUntilReady waiting on Ready is therefore released before the queued events go
        /// out.
        /// </summary>
        internal void OnReadyMessageReceived(ConfigurationWindowType configurationWindowType)
        {
            this._ready.Add(configurationWindowType);

            var ready = this.Ready;
            if (ready != null)
            {
                Helpers.BeginInvoke(ready, this, new ConfigurationWindowEventArgs(configurationWindowType));
            }

            this.SendPendingEvents(configurationWindowType);
        }

        /// <summary>
        /// Start and exit notifications both lead to the same check, because CheckRunning asks the
        /// native layer whether the process is running, whatever the notification said.
        /// </summary>
        private void OnProcessStarted(Object sender, NativeProcessEventArgs e)
        {
            lock (this._lock)
            {
                if (TryGetConfigurationWindowType(e.ProcessName, out var configurationWindowType))
                {
                    this.CheckRunning(configurationWindowType);
                }
            }
        }

        private void OnProcessExited(Object sender, NativeProcessEventArgs e)
        {
            lock (this._lock)
            {
                if (TryGetConfigurationWindowType(e.ProcessName, out var configurationWindowType))
                {
                    this.CheckRunning(configurationWindowType);
                }
            }
        }

        /// <summary>
        /// Raises an event only on a change. Example: when Options+ starts, it is not yet in
        /// _running and the native check says it is running, so it is added and Started is raised.
        /// A repeat notification finds it already present and does nothing.
        /// </summary>
        private void CheckRunning(ConfigurationWindowType configurationWindowType)
        {
            Boolean result = this._running.Contains(configurationWindowType);

            // Running?
            if (this.IsConfigurationWindowRunning(configurationWindowType))
            {
                // New?
                if (!result)
                {
                    this._running.Add(configurationWindowType);

                    SentryErrorMonitoring.AddBreadcrumb(
                        "ConfigurationWindow.CheckRunning(Started)",
                        "debug",
                        "configurationWindowType",
                        configurationWindowType.ToString()
                    );

                    var started = this.Started;
                    if (started != null)
                    {
                        Helpers.BeginInvoke(started, this, new ConfigurationWindowEventArgs(configurationWindowType));
                    }
                }
            }
            else
            {
                // Leaving _running also clears readiness, so a restarted window must report ready
                // again before queued events are sent to it.
                this._running.Remove(configurationWindowType);
                this._ready.Remove(configurationWindowType);

                if (result)
                {
                    SentryErrorMonitoring.AddBreadcrumb(
                        "ConfigurationWindow.CheckRunning(Stopped)",
                        "debug",
                        "configurationWindowType",
                        configurationWindowType.ToString()
                    );

                    var stopped = this.Stopped;
                    if (stopped != null)
                    {
                        Helpers.BeginInvoke(stopped, this, new ConfigurationWindowEventArgs(configurationWindowType));
                    }
                }
            }
        }

        /// <summary>
        /// Returns true when the named process is a configuration window, whether it was already
        /// active or has just become active. For any other process it raises Deactivated for the
        /// previously active window, if there was one, and returns false.
        /// </summary>
        public Boolean IsProcessActivated(String processName)
        {
            Boolean Deactivate()
            {
                // Config window deactivated?
                if (this._active != default)
                {
                    ProcessActivationLogger.Instance.WriteConfigurationWindow(this._active.ToString(), false);

                    var deactivated = this.Deactivated;
                    if (deactivated != null)
                    {
                        Helpers.BeginInvoke(deactivated, this, new ConfigurationWindowEventArgs(this._active));
                    }

                    this._active = default;
                }

                return false;
            }

            lock (this._lock)
            {
                if (TryGetConfigurationWindowType(processName, out var processActiveConfigurationWindowType))
                {
                    // Already active?
                    if (processActiveConfigurationWindowType == this._active)
                    {
                        return true;
                    }

                    // Switching directly from one configuration window to the other raises
                    // Deactivated for the old window before Activated for the new one.
                    Deactivate();

                    ProcessActivationLogger.Instance.WriteConfigurationWindow(processActiveConfigurationWindowType.ToString(), true);

                    this._active = processActiveConfigurationWindowType;

                    var activated = this.Activated;
                    if (activated != null)
                    {
                        Helpers.BeginInvoke(activated, this, new ConfigurationWindowEventArgs(processActiveConfigurationWindowType));
                    }

                    // From now on the parameterless Open, Activate and RunAndWaitUntilReady target
                    // the window the user last brought to the front.
                    this._default = processActiveConfigurationWindowType;
                }
                else
                {
                    return Deactivate();
                }
            }

            return true;
        }

        private Boolean IsConfigurationWindowRunning(ConfigurationWindowType configurationWindowType)
        {
            if (ProcessNames.TryGetValue(configurationWindowType, out var processName))
            {
                return this._nativeMethods.IsProcessRunning(processName);
            }

            return false;
        }

        /// <summary>
        /// Returns false when the native layer reports no foreground process name or the type has
        /// no process name in the map.
        /// </summary>
        private Boolean IsConfigurationWindowActive(ConfigurationWindowType configurationWindowType)
        {
            var activeProcessName = this._nativeMethods.GetActiveProcessName();

            if (String.IsNullOrEmpty(activeProcessName))
            {
                return false;
            }

            if (!ProcessNames.TryGetValue(configurationWindowType, out var processName))
            {
                return false;
            }

            return activeProcessName.EqualsNoCase(processName);
        }

        public event EventHandler<ConfigurationWindowSendEventEventArgs> SendEvent;

        /// <summary>
        /// If the window is ready but nothing subscribes to SendEvent, the event is dropped, not
        /// queued. When the window is not ready the event is queued whatever the subscriber state.
        /// </summary>
        public void SendEventWhenReady(ConfigurationWindowType configurationWindowType, String name, Object data)
        {
            lock (this._lock)
            {
                var e = new ConfigurationWindowSendEventEventArgs(name, data);

                if (this.IsReady(configurationWindowType))
                {
                    Tracer.Trace($"{nameof(this.SendEventWhenReady)}: ready; sending event '{name}'");

                    var sendEvent = this.SendEvent;
                    if (sendEvent is null)
                    {
                        return;
                    }

                    Helpers.BeginInvoke(sendEvent, this, e);
                }
                else
                {
                    Tracer.Trace($"{nameof(this.SendEventWhenReady)}: not ready; adding event '{name}'");

                    this._pendingEvents.Add(e);
                }
            }
        }

        /// <summary>
        /// The pending list is shared, so every queued event is sent, in the order it was queued,
        /// once any type reports ready. The list is then cleared even if no SendEvent subscriber
        /// existed.
        /// </summary>
        private void SendPendingEvents(ConfigurationWindowType configurationWindowType)
        {
            lock (this._lock)
            {
                if (this.IsReady(configurationWindowType))
                {
                    Tracer.Trace($"{nameof(this.SendPendingEvents)}: {nameof(this._pendingEvents)}={this._pendingEvents.Count}\r\n");

                    foreach (var e in this._pendingEvents)
                    {
                        Tracer.Trace($"{nameof(this.SendPendingEvents)}: sending event '{e.Name}'");

                        var sendEvent = this.SendEvent;
                        if (sendEvent != null)
                        {
                            Helpers.BeginInvoke(sendEvent, this, e);
                        }
                    }

                    this._pendingEvents.Clear();

                    Tracer.Trace("Done");
                }
            }
        }

        /// <summary>
        /// Points to the record most recently changed by SetState or ResetState. It is null until
        /// one of them has run.
        /// </summary>
        public ConfigurationWindowState LastState { get; private set; }

        /// <summary>
        /// Device types that map to no window type return false with a null state, and a warning is
        /// traced.
        /// </summary>
        public Boolean TryGetState(DeviceType deviceType, out ConfigurationWindowState configurationWindowState)
        {
            configurationWindowState = default;

            if (this.TryGetConfigurationWindowType(deviceType, out var configurationWindowType))
            {
                return this._state.TryGetValue(configurationWindowType, out configurationWindowState);
            }

            return false;
        }

        public Boolean TryGetState(ConfigurationWindowType configurationWindowType, out ConfigurationWindowState configurationWindowState)
        {
            return this._state.TryGetValue(configurationWindowType, out configurationWindowState);
        }

        internal void SetState(DeviceType deviceType, String applicationName, String profileName)
        {
            if (!this.TryGetConfigurationWindowType(deviceType, out var configurationWindowType))
            {
                return;
            }

            // The record is created once per window type and then changed in place. A reference
            // obtained earlier through TryGetState or LastState therefore sees later updates.
            if (!this.TryGetState(configurationWindowType, out var configurationWindowState))
            {
                configurationWindowState = new ConfigurationWindowState();
                this._state[configurationWindowType] = configurationWindowState;
            }

            configurationWindowState.DeviceType = deviceType;
            configurationWindowState.ApplicationName = applicationName;
            configurationWindowState.ProfileName = profileName;
            this.LastState = configurationWindowState;
        }

        /// <summary>
        /// Clears the fields but keeps the record in _state, so TryGetState still returns true for
        /// this type afterwards.
        /// </summary>
        internal void ResetState(ConfigurationWindowType configurationWindowType)
        {
            if (this.TryGetState(configurationWindowType, out var configurationWindowState))
            {
                configurationWindowState.DeviceType = default;
                configurationWindowState.ApplicationName = default;
                configurationWindowState.ProfileName = default;
                this.LastState = configurationWindowState;
            }
        }

        /// <summary>
        /// Original and CT families map to Zalbevan, and the extended family maps to Options+. Any
        /// other device type returns false.
        /// </summary>
        private Boolean TryGetConfigurationWindowType(DeviceType deviceType, out ConfigurationWindowType configurationWindowType)
        {
            // The original and CT families are checked before the extended family, so a device
            // type matching both goes to Zalbevan.
            if (deviceType.IsZalbevanOriginalFamily() || deviceType.IsZalbevanCtFamily())
            {
                configurationWindowType = ConfigurationWindowType.Zalbevan;

                return true;
            }

            if (deviceType.IsZalbevanExtendedFamily())
            {
                configurationWindowType = ConfigurationWindowType.ZalbevanOptionsPlus;

                return true;
            }

            Tracer.Warning($"{nameof(this.TryGetConfigurationWindowType)}: {nameof(deviceType)}={deviceType} not supported");

            configurationWindowType = default;

            return false;
        }
    }
}
