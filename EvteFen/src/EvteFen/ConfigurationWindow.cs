/*
 * Tracks the configuration-window applications, each found by its process name, for every
 * ConfigurationWindowType: whether it is running, whether it has reported ready, and which one
 * holds the foreground. Start takes a snapshot of running and foreground processes and then
 * subscribes to native process start and exit notifications. Those notifications feed
 * CheckRunning, which keeps the running and ready sets current and raises Started or Stopped. Stop
 * unsubscribes and clears that state, so Start must come first. IsProcessActivated receives
 * foreground process names and raises Activated and Deactivated, while SendEventWhenReady queues
 * outgoing events until OnReadyMessageReceived reports the window ready.
 */
namespace EvteFen
{
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using EvteFen = global::Zalbevan.EvteFen;

    public sealed class ConfigurationWindow : EvteFenManagerBase, IDisposable
    {
        /// <summary>
        /// Native calls used to test whether a process is running, bring a process to the
        /// foreground and read the foreground process name.
        /// </summary>
        private readonly INativeMethods nativeMethods;

        /// <summary>
        /// Null until Start assigns it, and set back to null by Stop, so Stop cannot run before
        /// Start.
        /// </summary>
        private INativeProcessEvents nativeProcessEvents;

        /// <summary>
        /// Serializes the process-event handlers, IsProcessActivated and the pending-event queue,
        /// which can be reached from different threads.
        /// </summary>
        private readonly Object lockObject;

        /// <summary>
        /// Seeded by the snapshot in Start, then kept current by CheckRunning on every start or
        /// exit of a matching process.
        /// </summary>
        private readonly HashSet<ConfigurationWindowType> runningConfigurationWindowTypes;

        /// <summary>
        /// A type enters this set only through OnReadyMessageReceived. Start, Stop and the app's exit
        /// take it out, so every app must report ready again after a restart of this service or itself.
        /// </summary>
        private readonly HashSet<ConfigurationWindowType> readyConfigurationWindowTypes;

        /// <summary>
        /// None whenever no configuration window has the foreground. It is set by the Start
        /// snapshot and changed by IsProcessActivated.
        /// </summary>
        private ConfigurationWindowType activeConfigurationWindowType;

        /// <summary>
        /// Target of the parameterless Open, Activate and RunAndWaitUntilReady. The constructor
        /// seeds it from the installed applications, and IsProcessActivated updates it.
        /// </summary>
        private ConfigurationWindowType lastActivatedConfigurationWindowType;

        /// <summary>
        /// Defaults to true in the constructor, so Stop closes running windows unless a caller
        /// turns this off.
        /// </summary>
        private Boolean closeOnStop;

        /// <summary>
        /// Maps each window type to its process name. Its keys are the only types Start scans, and
        /// types without an entry, such as None or Last, are never reported as running or active.
        /// </summary>
        private static readonly Dictionary<ConfigurationWindowType, String> processNameDictionary;

        /// <summary>
        /// Linear, case-insensitive search of the process-name map. The first entry whose name
        /// matches wins, and on no match the out value is the enum default and the result false.
        /// </summary>
        public static Boolean TryGetConfigurationWindowType(String processName, out ConfigurationWindowType configurationWindowType)
        {
            foreach (KeyValuePair<ConfigurationWindowType, String> entry in ConfigurationWindow.processNameDictionary)
            {
                if (!processName.EqualsNoCase(entry.Value))
                {
                    continue;
                }
                configurationWindowType = entry.Key;
                return true;
            }
            configurationWindowType = default;
            return false;
        }

        public static Boolean IsConfigurationWindowProcess(String processName)
        {
            return ConfigurationWindow.TryGetConfigurationWindowType(processName, out _);
        }

        /// <summary>
        /// True only when the type has a mapped name and that name equals processName, ignoring
        /// case.
        /// </summary>
        public static Boolean IsConfigurationWindowProcess(String processName, ConfigurationWindowType configurationWindowType)
        {
            if (ConfigurationWindow.processNameDictionary.TryGetValue(configurationWindowType, out String knownProcessName))
            {
                return processName.EqualsNoCase(knownProcessName);
            }
            return false;
        }

        public Boolean CloseOnStop
        {
            get => this.closeOnStop;
            set => this.closeOnStop = value;
        }

        public event EventHandler<ConfigurationWindowEventArgs> Started;

        public event EventHandler<ConfigurationWindowEventArgs> Stopped;

        public event EventHandler<ConfigurationWindowEventArgs> Ready;

        public event EventHandler<ConfigurationWindowEventArgs> Activated;

        public event EventHandler<ConfigurationWindowEventArgs> Deactivated;

        public event EventHandler<ConfigurationWindowEventArgs> OpenRequested;

        /// <summary>
        /// Fills the process-name map once per process, choosing the Classic process name by
        /// platform through Helpers.IsWindows.
        /// </summary>
        static ConfigurationWindow()
        {
            ConfigurationWindow.processNameDictionary = new Dictionary<ConfigurationWindowType, String>
            {
                [ConfigurationWindowType.Classic] = Helpers.IsWindows() ? "Configuration Utility" : "ZalbevanConfigEngine",
                [ConfigurationWindowType.Logi] = Helpers.IsWindows() ? "logioptionsplus_agent" : "logioptionsplus_agent"
            };
        }

        /// <summary>
        /// The Options Plus check comes first, so when both applications are installed the initial
        /// last-activated type is Logi. When neither is installed the field keeps the enum's
        /// default value.
        /// </summary>
        public ConfigurationWindow(INativeApi nativeApi, EvteFen evteFen)
            : base(nativeApi, evteFen)
        {
            this.nativeMethods = NativeApi.GetNativeMethods();
            this.lockObject = new Object();
            this.runningConfigurationWindowTypes = new HashSet<ConfigurationWindowType>();
            this.readyConfigurationWindowTypes = new HashSet<ConfigurationWindowType>();
            this.closeOnStop = true;
            if (Helpers.IsOptionsPlusApplicationInstalled())
            {
                this.lastActivatedConfigurationWindowType = ConfigurationWindowType.Logi;
                return;
            }
            if (Helpers.IsZalbevanApplicationInstalled())
            {
                this.lastActivatedConfigurationWindowType = ConfigurationWindowType.Classic;
            }
        }

        public void Dispose()
        {
            this.nativeProcessEvents?.Dispose();
        }

        /// <summary>
        /// Resets all tracking, then queries each mapped type directly. At most one mapped name can
        /// equal the single foreground process name, so at most one type becomes active. The
        /// process notifications are subscribed only after this snapshot, and the method always
        /// returns true.
        /// </summary>
        public Boolean Start()
        {
            this.runningConfigurationWindowTypes.Clear();
            this.readyConfigurationWindowTypes.Clear();
            this.activeConfigurationWindowType = ConfigurationWindowType.None;
            foreach (ConfigurationWindowType configurationWindowType in ConfigurationWindow.processNameDictionary.Keys)
            {
                if (this.IsConfigurationWindowRunning(configurationWindowType))
                {
                    this.runningConfigurationWindowTypes.Add(configurationWindowType);
                }
                if (this.IsConfigurationWindowActive(configurationWindowType))
                {
                    this.activeConfigurationWindowType = configurationWindowType;
                }
            }
            this.nativeProcessEvents = NativeApi.GetNativeProcessEvents();
            this.nativeProcessEvents.ProcessStarted += this.OnProcessStarted;
            this.nativeProcessEvents.ProcessExited += this.OnProcessExited;
            return true;
        }

        /// <summary>
        /// Unsubscribes before CloseAll, so exits caused by closing windows no longer reach
        /// CheckRunning. Because nativeProcessEvents is dereferenced here, calling Stop without an
        /// earlier Start throws a NullReferenceException.
        /// </summary>
        public void Stop()
        {
            this.nativeProcessEvents.ProcessStarted -= this.OnProcessStarted;
            this.nativeProcessEvents.ProcessExited -= this.OnProcessExited;
            this.nativeProcessEvents = null;
            // CloseAll decides through IsRunning, so it must run before the running set is cleared
            // below.
            if (this.CloseOnStop)
            {
                this.CloseAll();
            }
            this.runningConfigurationWindowTypes.Clear();
            this.readyConfigurationWindowTypes.Clear();
            this.activeConfigurationWindowType = ConfigurationWindowType.None;
        }

        public Boolean IsRunning(ConfigurationWindowType configurationWindowType)
        {
            return this.runningConfigurationWindowTypes.Contains(configurationWindowType);
        }

        public Boolean IsActive(ConfigurationWindowType configurationWindowType)
        {
            return configurationWindowType == this.activeConfigurationWindowType;
        }

        public Boolean IsReady(ConfigurationWindowType configurationWindowType)
        {
            return this.readyConfigurationWindowTypes.Contains(configurationWindowType);
        }

        public void Open()
        {
            this.Open(this.lastActivatedConfigurationWindowType);
        }

        /// <summary>
        /// Last redirects to the last activated type. A type that is already running is only
        /// brought to the foreground. Otherwise Classic is opened through the native GUI, Logi is
        /// handed to OpenRequested subscribers, and any other type does nothing.
        /// </summary>
        public void Open(ConfigurationWindowType configurationWindowType)
        {
            if (configurationWindowType == ConfigurationWindowType.Last)
            {
                this.Open();
                return;
            }
            Tracer.Trace($"Open configuration window, type {configurationWindowType}");
            if (this.IsRunning(configurationWindowType))
            {
                Tracer.Trace("Configuration window already running - activating");
                this.Activate(configurationWindowType);
                return;
            }
            switch (configurationWindowType)
            {
                case ConfigurationWindowType.Classic:
                    NativeApi.GetNativeGui().OpenConfigurationWindow();
                    break;
                case ConfigurationWindowType.Logi:
                    // Copying the delegate to a local before the null check keeps a concurrent
                    // unsubscribe from leaving a null handler between the check and the call.
                    EventHandler<ConfigurationWindowEventArgs> eventHandler = this.OpenRequested;
                    if (eventHandler == null)
                    {
                        break;
                    }
                    Helpers.BeginInvoke(eventHandler, this, new ConfigurationWindowEventArgs(ConfigurationWindowType.Logi));
                    break;
            }
        }

        /// <summary>
        /// Closes each type in turn. Each call is a no-op for a type that is not in the running
        /// set.
        /// </summary>
        public void CloseAll()
        {
            this.Close(ConfigurationWindowType.Classic);
            this.Close(ConfigurationWindowType.Logi);
        }

        /// <summary>
        /// Acts only on a type in the running set. Of the two cases, only Classic issues a native
        /// close call, and the Logi case takes no action.
        /// </summary>
        public void Close(ConfigurationWindowType configurationWindowType)
        {
            Tracer.Trace($"Close configuration window, type {configurationWindowType}");
            if (this.IsRunning(configurationWindowType))
            {
                switch (configurationWindowType)
                {
                    case ConfigurationWindowType.Classic:
                        NativeApi.GetNativeGui().CloseConfigurationWindow();
                        break;
                    case ConfigurationWindowType.Logi:
                        break;
                }
                return;
            }
            Tracer.Trace("Configuration window is not running");
        }

        public void Activate()
        {
            this.Activate(this.lastActivatedConfigurationWindowType);
        }

        /// <summary>
        /// Brings the mapped process to the foreground by name. Types without a process-name entry
        /// are ignored silently.
        /// </summary>
        public void Activate(ConfigurationWindowType configurationWindowType)
        {
            if (ConfigurationWindow.processNameDictionary.TryGetValue(configurationWindowType, out String processName))
            {
                this.nativeMethods.ActivateProcess(processName);
            }
        }

        /// <summary>
        /// The timeout is in milliseconds, as passed to WaitHandle.WaitOne, so the default of 10000
        /// waits up to 10 seconds.
        /// </summary>
        public void RunAndWaitUntilReady(Int32 timeout = 10000)
        {
            this.RunAndWaitUntilReady(this.lastActivatedConfigurationWindowType, timeout);
        }

        /// <summary>
        /// A window that is already running returns true at once, without waiting for its ready
        /// report. Otherwise the Ready handler is attached before Open, so a ready report raised
        /// while Open runs is not missed. The result is false when the wait times out, for example
        /// after 10000 ms with no Ready raised.
        /// </summary>
        public Boolean RunAndWaitUntilReady(ConfigurationWindowType configurationWindowType, Int32 timeout = 10000)
        {
            Tracer.Trace($"Open configuration window and wait until ready, type {configurationWindowType}");
            if (this.IsRunning(configurationWindowType))
            {
                Tracer.Trace("Configuration window already running - activating");
                this.Activate(configurationWindowType);
                return true;
            }
            ManualResetEvent readyEvent = new ManualResetEvent(false);
            this.Ready += Signal;
            this.Open(configurationWindowType);
            Boolean isReady = readyEvent.WaitOne(timeout);
            // Detaching after the wait keeps later Ready events from signalling this call's wait
            // handle.
            this.Ready -= Signal;
            Tracer.Trace($"Wait finished: {isReady}");
            return isReady;
            // Local handler that releases the wait above. It does not look at which window type
            // reported ready.
            void Signal(Object sender, EventArgs e)
            {
                readyEvent.Set();
            }
        }

        /// <summary>
        /// Marks the type ready before flushing, because SendPendingEvents sends nothing unless
        /// IsReady is already true for that type.
        /// </summary>
        internal void OnReadyMessageReceived(ConfigurationWindowType configurationWindowType)
        {
            this.readyConfigurationWindowTypes.Add(configurationWindowType);
            EventHandler<ConfigurationWindowEventArgs> eventHandler = this.Ready;
            if (eventHandler != null)
            {
                Helpers.BeginInvoke(eventHandler, this, new ConfigurationWindowEventArgs(configurationWindowType));
            }
            this.SendPendingEvents(configurationWindowType);
        }

        /// <summary>
        /// Re-queries the real process state instead of trusting the notification, which lets start
        /// and exit share CheckRunning.
        /// </summary>
        private void OnProcessStarted(Object sender, NativeProcessEventArgs e)
        {
            lock (this.lockObject)
            {
                if (TryGetConfigurationWindowType(e.ProcessName, out ConfigurationWindowType configurationWindowType))
                {
                    this.CheckRunning(configurationWindowType);
                }
            }
        }

        /// <summary>
        /// Same path as a start: CheckRunning compares the earlier running flag with a fresh query
        /// to decide whether a Stopped event is due.
        /// </summary>
        private void OnProcessExited(Object sender, NativeProcessEventArgs e)
        {
            lock (this.lockObject)
            {
                if (TryGetConfigurationWindowType(e.ProcessName, out ConfigurationWindowType configurationWindowType))
                {
                    this.CheckRunning(configurationWindowType);
                }
            }
        }

        /// <summary>
        /// Raises events only on a transition. Example: not running before and found running now,
        /// the type is added, a breadcrumb is logged and Started is raised. Running before and
        /// absent now, the type leaves both sets and Stopped is raised. Running before and still
        /// running, nothing happens.
        /// </summary>
        private void CheckRunning(ConfigurationWindowType configurationWindowType)
        {
            Boolean wasRunning = this.runningConfigurationWindowTypes.Contains(configurationWindowType);
            if (this.IsConfigurationWindowRunning(configurationWindowType))
            {
                if (!wasRunning)
                {
                    this.runningConfigurationWindowTypes.Add(configurationWindowType);
                    SentryErrorMonitoring.AddBreadcrumb("running", "ConfigurationWindow.StateChange", new[]
                    {
                        "Configuration", configurationWindowType.ToString()
                    });
                    EventHandler<ConfigurationWindowEventArgs> eventHandler = this.Started;
                    if (eventHandler != null)
                    {
                        Helpers.BeginInvoke(eventHandler, this, new ConfigurationWindowEventArgs(configurationWindowType));
                    }
                }
            }
            else
            {
                // Clearing the ready flag on exit means a restarted window must send its ready
                // report again before queued events are delivered.
                this.runningConfigurationWindowTypes.Remove(configurationWindowType);
                this.readyConfigurationWindowTypes.Remove(configurationWindowType);
                if (wasRunning)
                {
                    SentryErrorMonitoring.AddBreadcrumb("stopped", "ConfigurationWindow.StateChange", new[]
                    {
                        "Configuration", configurationWindowType.ToString()
                    });
                    EventHandler<ConfigurationWindowEventArgs> eventHandler = this.Stopped;
                    if (eventHandler != null)
                    {
                        Helpers.BeginInvoke(eventHandler, this, new ConfigurationWindowEventArgs(configurationWindowType));
                    }
                }
            }
        }

        /// <summary>
        /// Returns whether processName belongs to a configuration window. Example: with Classic
        /// active, a Logi name raises Deactivated for Classic and then Activated for Logi. The same
        /// Classic name again raises nothing, and a non-matching name raises Deactivated for
        /// Classic and leaves None active.
        /// </summary>
        public Boolean IsProcessActivated(String processName)
        {
            Boolean result;
            void CheckDeactivation()
            {
                if (this.activeConfigurationWindowType != ConfigurationWindowType.None)
                {
                    ProcessActivationLogger.Instance.WriteConfigurationWindow(this.activeConfigurationWindowType.ToString(), false);
                    EventHandler<ConfigurationWindowEventArgs> eventHandler = this.Deactivated;
                    if (eventHandler != null)
                    {
                        // The event arguments are built from the current value here, before the
                        // next line resets it to None.
                        Helpers.BeginInvoke(eventHandler, this, new ConfigurationWindowEventArgs(this.activeConfigurationWindowType));
                    }
                    this.activeConfigurationWindowType = ConfigurationWindowType.None;
                }
            }
            lock (this.lockObject)
            {
                if (ConfigurationWindow.TryGetConfigurationWindowType(processName, out ConfigurationWindowType configurationWindowType))
                {
                    if (configurationWindowType != this.activeConfigurationWindowType)
                    {
                        CheckDeactivation();
                        this.activeConfigurationWindowType = configurationWindowType;
                        // Only a real activation updates the type used by the parameterless Open,
                        // Activate and RunAndWaitUntilReady.
                        this.lastActivatedConfigurationWindowType = configurationWindowType;
                        ProcessActivationLogger.Instance.WriteConfigurationWindow(configurationWindowType.ToString(), true);
                        EventHandler<ConfigurationWindowEventArgs> eventHandler = this.Activated;
                        if (eventHandler != null)
                        {
                            Helpers.BeginInvoke(eventHandler, this, new ConfigurationWindowEventArgs(configurationWindowType));
                        }
                    }
                    result = true;
                }
                else
                {
                    CheckDeactivation();
                    result = false;
                }
            }
            return result;
        }

        /// <summary>
        /// Queries the native layer on each call. It never reads the running set.
        /// </summary>
        private Boolean IsConfigurationWindowRunning(ConfigurationWindowType configurationWindowType)
        {
            if (ConfigurationWindow.processNameDictionary.TryGetValue(configurationWindowType, out String processName))
            {
                return this.nativeMethods.IsProcessRunning(processName);
            }
            return false;
        }

        /// <summary>
        /// Compares the current foreground process name with the type's mapped name, ignoring case.
        /// An empty or null foreground name counts as not active.
        /// </summary>
        private Boolean IsConfigurationWindowActive(ConfigurationWindowType configurationWindowType)
        {
            String activeProcessName = this.nativeMethods.GetActiveProcessName();
            if (!String.IsNullOrEmpty(activeProcessName) &&
                ConfigurationWindow.processNameDictionary.TryGetValue(configurationWindowType, out String processName))
            {
                return activeProcessName.EqualsNoCase(processName);
            }
            return false;
        }

        /// <summary>
        /// Holds events that arrived while their target window was not ready. SendPendingEvents
        /// empties the whole list in one pass.
        /// </summary>
        private readonly List<ConfigurationWindowSendEventEventArgs> pendingEvents = new List<ConfigurationWindowSendEventEventArgs>();

        public event EventHandler<ConfigurationWindowSendEventEventArgs> SendEvent;

        /// <summary>
        /// For a window that is ready, the event goes out at once. If SendEvent has no subscriber
        /// at that moment, the event is dropped rather than queued. Otherwise the event waits in
        /// the pending list.
        /// </summary>
        public void SendEventWhenReady(ConfigurationWindowType configurationWindowType, String name, Object data)
        {
            lock (this.lockObject)
            {
                ConfigurationWindowSendEventEventArgs eventArgs = new ConfigurationWindowSendEventEventArgs(name, data);
                if (this.IsReady(configurationWindowType))
                {
                    Tracer.Trace($"Send event \"{name}\"");
                    EventHandler<ConfigurationWindowSendEventEventArgs> eventHandler = this.SendEvent;
                    if (eventHandler != null)
                    {
                        Helpers.BeginInvoke(eventHandler, this, eventArgs);
                    }
                    return;
                }
                Tracer.Trace($"Delaying event \"{name}\"");
                this.pendingEvents.Add(eventArgs);
            }
        }

        /// <summary>
        /// Checks readiness again under the lock before sending. Events go out in the order they
        /// were queued. The list is cleared even when SendEvent has no subscriber, so queued events
        /// are then lost.
        /// </summary>
        private void SendPendingEvents(ConfigurationWindowType configurationWindowType)
        {
            lock (this.lockObject)
            {
                if (!this.IsReady(configurationWindowType))
                {
                    return;
                }
                Tracer.Trace($"Processing {this.pendingEvents.Count} pending event(s) for configuration {configurationWindowType}");
                foreach (ConfigurationWindowSendEventEventArgs eventArgs in this.pendingEvents)
                {
                    Tracer.Trace($"Processing pending event \"{eventArgs.Name}\"");
                    EventHandler<ConfigurationWindowSendEventEventArgs> eventHandler = this.SendEvent;
                    if (eventHandler == null)
                    {
                        continue;
                    }
                    Helpers.BeginInvoke(eventHandler, this, eventArgs);
                }
                this.pendingEvents.Clear();
                Tracer.Trace($"All pending events processed");
            }
        }

        /// <summary>
        /// Refers to the state object most recently passed through SetState or ResetState. It stays
        /// null until the first successful SetState.
        /// </summary>
        public ConfigurationWindowState LastState
        {
            get => this.lastState;
            private set => this.lastState = value;
        }

        /// <summary>
        /// Holds one state object per window type, created on first SetState and then changed in
        /// place, so LastState and this map share the same instances.
        /// </summary>
        private readonly Dictionary<ConfigurationWindowType, ConfigurationWindowState> states = new Dictionary<ConfigurationWindowType, ConfigurationWindowState>();

        private ConfigurationWindowState lastState;

        /// <summary>
        /// Maps the device type to a window type first. An unmapped device returns false with a
        /// null state and traces a warning.
        /// </summary>
        public Boolean TryGetState(DeviceType deviceType, out ConfigurationWindowState configurationWindowState)
        {
            configurationWindowState = null;
            if (!this.TryGetConfigurationWindowType(deviceType, out ConfigurationWindowType configurationWindowType))
            {
                return false;
            }
            return this.states.TryGetValue(configurationWindowType, out configurationWindowState);

        }

        public Boolean TryGetState(ConfigurationWindowType configurationWindowType, out ConfigurationWindowState configurationWindowState)
        {
            return this.states.TryGetValue(configurationWindowType, out configurationWindowState);
        }

        /// <summary>
        /// Device types that cannot be mapped are ignored. Otherwise the type's state object is
        /// created once and then overwritten field by field, and it becomes LastState.
        /// </summary>
        internal void SetState(DeviceType deviceType, String applicationName, String profileName)
        {
            if (!this.TryGetConfigurationWindowType(deviceType, out ConfigurationWindowType configurationWindowType))
            {
                return;
            }
            if (!this.TryGetState(configurationWindowType, out ConfigurationWindowState lastState))
            {
                lastState = new ConfigurationWindowState();
                this.states[configurationWindowType] = lastState;
            }
            lastState.DeviceType = deviceType;
            lastState.ApplicationName = applicationName;
            lastState.ProfileName = profileName;
            this.LastState = lastState;
        }

        /// <summary>
        /// Clears the fields but keeps the map entry, so TryGetState still succeeds afterwards. The
        /// call is a no-op if SetState never ran for the type.
        /// </summary>
        internal void ResetState(ConfigurationWindowType configurationWindowType)
        {
            if (!this.TryGetState(configurationWindowType, out ConfigurationWindowState lastState))
            {
                return;
            }
            lastState.DeviceType = DeviceType.None;
            lastState.ApplicationName = null;
            lastState.ProfileName = null;
            this.LastState = lastState;
        }

        /// <summary>
        /// The original and Ct families map to Classic and the extended family maps to Logi, with
        /// the checks made in that order. Any other device type traces a warning, yields None and
        /// returns false.
        /// </summary>
        private Boolean TryGetConfigurationWindowType(DeviceType deviceType, out ConfigurationWindowType configurationWindowType)
        {
            if (deviceType.IsZalbevanOriginalFamily())
            {
                configurationWindowType = ConfigurationWindowType.Classic;
                return true;
            }
            if (deviceType.IsZalbevanCtFamily())
            {
                configurationWindowType = ConfigurationWindowType.Classic;
            }
            else
            {
                if (deviceType.IsZalbevanExtendedFamily())
                {
                    configurationWindowType = ConfigurationWindowType.Logi;
                    return true;
                }
                Tracer.Warning($"Can't map unknown device type '{deviceType}' to configuration window type");
                configurationWindowType = ConfigurationWindowType.None;
                return false;
            }
            return true;
        }
    }
}
