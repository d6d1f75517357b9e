/*
 * Tracks one DeviceState per connected device and decides, for each DeviceType, which application
 * and mode those states show. Start reads each device type's saved follow-mode flag and
 * application name from ZalbevanSettings and applies an application state. It then creates device
 * states and subscribes to device, profile, process, configuration-window and browser-URL events;
 * Stop undoes this. Foreground-process changes are handed to a background task, and in follow mode
 * each change resolves an application through plugin metadata and the profile manager. A per-type
 * lock name blocks other applications, and the nested ConfigurationUiSynchronizer moves device
 * states into and out of sync mode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EvteFen.Devices;
using EvteFen.Devices.Zalbevan7Devices;
using EvteFen.Devices.Zalbevan2Devices;

namespace EvteFen
{
    using EvteFen = global::Zalbevan.EvteFen;
    /// <summary>
    /// Other classes reach this manager through the EvteFen object's StateManager, as the nested
    /// synchronizer does, so its private members are also used from that nested class.
    /// </summary>
    public class DeviceStateManager
    {
        private readonly INativeApi _nativeApi;
        private readonly INativeMethods _nativeMethods;
        /// <summary>
        /// Root object whose PluginManager, DeviceManager and ProfileManager are read in Start
        /// rather than in the constructor.
        /// </summary>
        private readonly EvteFen _evteFen;
        /// <summary>
        /// Built in the constructor, so it exists before Start, but its background task only runs
        /// between Start and Stop.
        /// </summary>
        private readonly ConfigurationUiSynchronizer _synchronizer;
        public ConfigurationUiSynchronizer Synchronizer => _synchronizer;
        /// <summary>
        /// The device-level events here and on the next lines are passed to Helpers.BeginInvoke by
        /// the forwarding handlers, while the application-level events further down are invoked
        /// directly on the calling thread, mostly while _lock is held.
        /// </summary>
        public event EventHandler<DeviceStateChangedEventArgs> DeviceStateAdded;
        public event EventHandler<DeviceStateRemovedEventArgs> DeviceStateRemoved;
        public event EventHandler<DeviceStateChangedEventArgs> DeviceStateChanged;
        public event EventHandler<DeviceStateSyncRequestEventArgs> DeviceSyncRequest;
        public event EventHandler<FollowActiveApplicationModeChangedEventArgs> FollowActiveApplicationModeChanged;
        public event EventHandler<CurrentApplicationChangedEventArgs> CurrentApplicationChanged;
        public event EventHandler<ApplicationStateChangedEventArgs> ApplicationStateChanged;
        public event EventHandler<ApplicationLockChangedEventArgs> ApplicationLockChanged;
        public event EventHandler<EventArgs> ResetScreenSaverRequest;
        /// <summary>
        /// Written only by ProcessActivatedAction. These stay null until the first foreground
        /// process is seen, and until then ResetApplicationState returns false.
        /// </summary>
        public int ActiveProcessId { get; private set; }
        public string ActiveProcessName { get; private set; }
        public string ActiveProcessFilePath { get; private set; }
        /// <summary>
        /// Shared by ForceApplicationState, the event handlers, AddDeviceState, RemoveDeviceState,
        /// VerifyApplications and InvokeDeviceStates. Monitor locks are reentrant, so nested calls
        /// such as ProcessActivatedAction into ForceApplicationState into InvokeDeviceStates do not
        /// block themselves.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// Set in Start and cleared in Stop, so any method that uses these managers needs Start to
        /// have run first.
        /// </summary>
        private PluginManager _pluginManager;
        private ZalbevanDeviceManager _deviceManager;
        private SupportedApplicationManager _profileManager;
        private INativeProcessEvents _nativeProcessEvents;
        /// <summary>
        /// Runs ProcessActivatedAction off the native event thread whenever OnProcessActivated or
        /// WakeUp signals it.
        /// </summary>
        private readonly BackgroundTask _processActivatedSignalTask;
        /// <summary>
        /// Last foreground process id seen, including the configuration window's. It starts at -1
        /// so the first real id always counts as a change.
        /// </summary>
        private int _processId = -1;
        /// <summary>
        /// Last non-default, non-hidden-plugin application applied per type. UnlockApplication uses
        /// it to restore the current application when follow mode is off.
        /// </summary>
        private readonly Dictionary<DeviceType, string> _lastSeenApplicationNameDictionary = new Dictionary<DeviceType, string>();
        /// <summary>
        /// Mirrors the application name persisted under the device type's name.
        /// GetCurrentApplicationName substitutes the default whenever the stored name is missing or
        /// disabled.
        /// </summary>
        private readonly Dictionary<DeviceType, string> _currentApplicationNameDictionary = new Dictionary<DeviceType, string>();
        /// <summary>
        /// Follow-active-application flag per type. Absent types read as false in
        /// GetFollowActiveApplicationMode.
        /// </summary>
        private readonly Dictionary<DeviceType, bool> _followActiveApplicationModeDictionary = new Dictionary<DeviceType, bool>();
        /// <summary>
        /// Holds the applied ApplicationState per device type, whether or not a lock is set. A key
        /// must exist, even with a null value, before GetApplicationState is called, otherwise it
        /// throws.
        /// </summary>
        private readonly Dictionary<DeviceType, ApplicationState> _lockedApplicationStateDictionary = new Dictionary<DeviceType, ApplicationState>();
        /// <summary>
        /// Names set by LockApplication. The mere presence of a key is the lock, and
        /// SetApplicationState refuses any other application while it is there.
        /// </summary>
        private readonly Dictionary<DeviceType, string> _lockedApplicationDictionary = new Dictionary<DeviceType, string>();
        /// <summary>
        /// Device states keyed by DeviceId, looked up case-insensitively.
        /// </summary>
        private readonly DictionaryNoCase<DeviceState> _deviceStates = new DictionaryNoCase<DeviceState>();
        /// <summary>
        /// Only fetches the native methods and builds the background task and synchronizer.
        /// Everything that depends on EvteFen's managers waits for Start.
        /// </summary>
        public DeviceStateManager(INativeApi nativeApi, EvteFen evteFen)
        {
            this._nativeApi = nativeApi;
            this._nativeMethods = this._nativeApi.GetNativeMethods();
            this._evteFen = evteFen;
            // The name string is only a label for the task; the work is ProcessActivatedAction.
            this._processActivatedSignalTask = new BackgroundTask(this.ProcessActivatedAction, "DeviceStateManager.ProcessActivatedAction");
            this._synchronizer = new ConfigurationUiSynchronizer(nativeApi, evteFen);
        }
        /// <summary>
        /// Order matters: application states are seeded before device states exist, devices are
        /// enumerated next, and event sources are hooked last.
        /// </summary>
        public void Start()
        {
            this._pluginManager = this._evteFen.PluginManager;
            this._deviceManager = this._evteFen.DeviceManager;
            this._profileManager = this._evteFen.ProfileManager;
            // Cleared so that a Start after Stop reloads the flags from settings.
            this._followActiveApplicationModeDictionary.Clear();
            foreach (var deviceType in SupportedDevices.DeviceTypes)
            {
                var zalbevanSettings = ZalbevanSettings.Instance;
                // Settings key is "FollowActiveApplicationMode." plus the type name. The flag
                // defaults to true when nothing was saved.
                this._followActiveApplicationModeDictionary[deviceType] = zalbevanSettings.Get($"FollowActiveApplicationMode.{deviceType}", true);
                Tracer.Verbose($"Zalbevan.DeviceStateManager.Start(): deviceType: {deviceType}, followActiveApplicationMode: {this._followActiveApplicationModeDictionary[deviceType]}, getFollowActiveApplicationMode: {this.GetFollowActiveApplicationMode(deviceType)}");
                // The saved current application is stored under the bare device type name, the
                // same key SetCurrentApplicationName writes.
                var savedApplicationName = ZalbevanSettings.Instance.Get<string>(deviceType.ToString(), null);
                Tracer.Verbose($"Zalbevan.DeviceStateManager.Start(): deviceType: {deviceType}, savedApplicationName: {savedApplicationName}");
                // A missing name, an unknown application or a disabled one all fall back to the
                // profile manager's default name. Short-circuiting means applicationProfile is
                // only read when TryGetApplication succeeded.
                if (string.IsNullOrEmpty(savedApplicationName) || !this._profileManager.TryGetApplication(deviceType, savedApplicationName, out var applicationProfile) || !applicationProfile.IsEnabled)
                {
                    var defaultApplicationName = this._profileManager.GetDefaultApplicationName();
                    Tracer.Trace($"Zalbevan.DeviceStateManager.Start(): Current application not found in user profile. Set the Zalbevan default ('{defaultApplicationName}') as the current application.");
                    savedApplicationName = defaultApplicationName;
                }
                Tracer.Verbose($"Zalbevan.DeviceStateManager.Start(): deviceType: {deviceType}, savedApplicationName: {savedApplicationName}");
                // Seeds the key so GetApplicationState, called inside ForceApplicationState, finds
                // an entry instead of throwing.
                this._lockedApplicationStateDictionary[deviceType] = null;
                // Setting the state must be carried out before adding the device states.
                if (!(this.GetFollowActiveApplicationMode(deviceType) ? this.ResetApplicationState(deviceType) : this.SetApplicationState(deviceType, savedApplicationName)))
                {
                    // On the first Start, ActiveProcessName is still null because the process task
                    // starts later, so follow mode lands here with the default. A lock on another
                    // application also makes the set fail.
                    savedApplicationName = this._profileManager.GetDefaultApplicationName();
                    Tracer.Verbose($"Zalbevan.DeviceStateManager.Start(): Unable to set application state: deviceType: {deviceType}, savedApplicationName: {savedApplicationName}, setting default.");
                    // The result is ignored; if the default is also refused, the entry seeded
                    // above stays null.
                    this.SetApplicationState(deviceType, savedApplicationName);
                }
                // In follow mode this records the saved or default name, not necessarily the
                // application the state resolved to.
                this._currentApplicationNameDictionary[deviceType] = savedApplicationName;
                Tracer.Verbose($"Zalbevan.DeviceStateManager.Start(): deviceType: {deviceType}, CurrentApplicationName: {this._currentApplicationNameDictionary[deviceType]}, GetCurrentApplicationName: {this.GetCurrentApplicationName(deviceType)}");
                this._lastSeenApplicationNameDictionary[deviceType] = savedApplicationName;
            }
            // Subscribing before enumerating means a device that connects meanwhile can be
            // reported twice. AddDeviceState returns the existing instance for a repeated id.
            this._deviceManager.DeviceConnected += this.OnDeviceConnected;
            this._deviceManager.DeviceDisconnected += this.OnDeviceDisconnected;
            foreach (var deviceInfo in this._deviceManager.EnumerateDevices())
            {
                // raiseEvent is true, so DeviceStateAdded listeners also hear about devices
                // present at startup.
                this.AddDeviceState(deviceInfo, this.GetCurrentApplicationName(deviceInfo.Type), true);
            }
            this._profileManager.ApplicationListChanged += this.OnApplicationListChanged;
            this._profileManager.ApplicationChanged += this.OnApplicationChanged;
            // The task is started before ProcessActivated is hooked, so the first signal finds a
            // running task.
            this._processActivatedSignalTask.Start();
            this._nativeProcessEvents = this._nativeApi.GetNativeProcessEvents();
            this._nativeProcessEvents.ProcessActivated += this.OnProcessActivated;
            // Leaving or closing the configuration window ends any sync mode through
            // Desynchronize.
            this._evteFen.ConfigurationWindow.Deactivated += this.OnConfigurationWindowDeactivated;
            this._evteFen.ConfigurationWindow.Stopped += this.OnConfigurationWindowStopped;
            this._evteFen.WebExtensionManager.UrlChanged += this.OnBrowserUrlChanged;
            // Starts the synchronizer's request-processing task last, after every subscription is
            // in place.
            this.Synchronizer.Start();
        }
        /// <summary>
        /// _nativeProcessEvents doubles as the started flag, so Stop before Start, or a second
        /// Stop, returns at once.
        /// </summary>
        public void Stop()
        {
            if (this._nativeProcessEvents == null)
            {
                return;
            }
            // The background tasks stop first so that no queued work runs against the managers
            // cleared below.
            this.Synchronizer.Stop();
            this._processActivatedSignalTask.Stop();
            this._evteFen.WebExtensionManager.UrlChanged -= this.OnBrowserUrlChanged;
            this._nativeProcessEvents.ProcessActivated -= this.OnProcessActivated;
            this._nativeProcessEvents = null;
            this._evteFen.ConfigurationWindow.Deactivated -= this.OnConfigurationWindowDeactivated;
            this._evteFen.ConfigurationWindow.Stopped -= this.OnConfigurationWindowStopped;
            this._profileManager.ApplicationListChanged -= this.OnApplicationListChanged;
            this._profileManager.ApplicationChanged -= this.OnApplicationChanged;
            this._deviceManager.DeviceConnected -= this.OnDeviceConnected;
            this._deviceManager.DeviceDisconnected -= this.OnDeviceDisconnected;
            // Device states are stopped and dropped directly rather than through
            // RemoveDeviceState, so no DeviceStateRemoved event is raised.
            foreach (var deviceState in this._deviceStates.Values)
            {
                deviceState.Stop();
            }
            this._deviceStates.Clear();
            // Detaches from every plugin still attached by ForceApplicationState before the
            // entries are cleared.
            foreach (var lockedApplicationState in this._lockedApplicationStateDictionary.Values)
            {
                if (lockedApplicationState?.Plugin != null)
                {
                    lockedApplicationState.Plugin.ModeChanged -= this.OnPluginModeChanged;
                }
            }
            // Because this is cleared, Start must seed null entries again before any state is set.
            this._lockedApplicationStateDictionary.Clear();
            this._pluginManager = null;
            this._deviceManager = null;
            this._profileManager = null;
        }
        /// <summary>
        /// Recreates each device state of one type with the current application name. Ids are
        /// copied into a list first because RemoveDeviceState changes the dictionary during the
        /// loop.
        /// </summary>
        public void Reset(DeviceType deviceType)
        {
            var deviceIds = this._deviceStates.Where(d => d.Value.DeviceInfo.Type == deviceType).Select(d => d.Key).ToList();
            foreach (var deviceId in deviceIds)
            {
                // A state that was already gone is not recreated.
                if (!this.RemoveDeviceState(deviceId))
                {
                    continue;
                }
                // The device may have disconnected meanwhile; then its state stays removed.
                if (!this._deviceManager.TryGetDevice(deviceId, out var deviceInfo))
                {
                    continue;
                }
                // raiseEvent is left false, so listeners get no remove or add event for this swap.
                this.AddDeviceState(deviceInfo, this.GetCurrentApplicationName(deviceType));
            }
        }
        /// <summary>
        /// Falls back to the default name when no entry exists or the stored application is no
        /// longer enabled.
        /// </summary>
        public string GetLastSeenApplicationName(DeviceType deviceType)
        {
            if (!this._lastSeenApplicationNameDictionary.TryGetValue(deviceType, out var applicationName) || !this._evteFen.ProfileManager.IsApplicationEnabled(deviceType, applicationName))
            {
                return this._evteFen.ProfileManager.GetDefaultApplicationName();
            }
            return applicationName;
        }
        /// <summary>
        /// The stored name is not overwritten when the default is returned; VerifyApplications and
        /// GetCurrentApplication do that.
        /// </summary>
        public string GetCurrentApplicationName(DeviceType deviceType)
        {
            if (!this._currentApplicationNameDictionary.TryGetValue(deviceType, out var applicationName) || !this._evteFen.ProfileManager.IsApplicationEnabled(deviceType, applicationName))
            {
                return this._evteFen.ProfileManager.GetDefaultApplicationName();
            }
            return applicationName;
        }
        /// <summary>
        /// Persists and raises CurrentApplicationChanged only when the name differs,
        /// case-insensitively, from the effective current name. Example: current "Paint", argument
        /// "paint" leaves settings untouched, but with follow mode off the state is still applied.
        /// </summary>
        public bool SetCurrentApplicationName(DeviceType deviceType, string currentApplicationName)
        {
            if (!this.GetCurrentApplicationName(deviceType).EqualsNoCase(currentApplicationName))
            {
                Tracer.Trace($"Zalbevan.DeviceStateManager.SetCurrentApplicationName(): deviceType: {deviceType}, currentApplicationName: '{currentApplicationName}'");
                ZalbevanSettings.Instance.Set(deviceType.ToString(), currentApplicationName);
                this._currentApplicationNameDictionary[deviceType] = currentApplicationName;
                this.CurrentApplicationChanged?.Invoke(this, new CurrentApplicationChangedEventArgs(deviceType, currentApplicationName));
            }
            // In follow mode the name is only recorded; the foreground process decides the applied
            // state, so true is returned without applying anything.
            if (this.GetFollowActiveApplicationMode(deviceType))
            {
                return true;
            }
            return this.SetApplicationState(deviceType, currentApplicationName);
        }
        /// <summary>
        /// Heals a missing or disabled current application by switching to the default, which
        /// persists it and, with follow mode off, also applies it.
        /// </summary>
        public SupportedApplication GetCurrentApplication(DeviceType deviceType)
        {
            var applicationName = this.GetCurrentApplicationName(deviceType);
            var applicationProfile = this._profileManager.GetApplication(deviceType, applicationName);
            if (applicationProfile == null || !applicationProfile.IsEnabled)
            {
                var defaultApplicationName = this._profileManager.GetDefaultApplicationName();
                Tracer.Trace($"Zalbevan.DeviceStateManager.GetCurrentApplication(): Current application not found in user profile. Set the Zalbevan default ('{defaultApplicationName}') as the current application.");
                this.SetCurrentApplicationName(deviceType, defaultApplicationName);
                // Re-read through the getter, which gives the default name if the change did not
                // take.
                applicationName = this.GetCurrentApplicationName(deviceType);
                applicationProfile = this._profileManager.GetApplication(deviceType, applicationName);
            }
            return applicationProfile;
        }
        /// <summary>
        /// A type with no entry counts as not following.
        /// </summary>
        public bool GetFollowActiveApplicationMode(DeviceType deviceType)
        {
            return this._followActiveApplicationModeDictionary.TryGetValue(deviceType, out var followActiveApplicationMode) && followActiveApplicationMode;
        }
        /// <summary>
        /// Persists and raises the change event only on a real change. It then re-resolves the
        /// state from the foreground process unless the type is in sync mode.
        /// </summary>
        public bool SetFollowActiveApplicationMode(DeviceType deviceType, bool followActiveApplication)
        {
            if (this.GetFollowActiveApplicationMode(deviceType) != followActiveApplication)
            {
                ZalbevanSettings.Instance.Set($"FollowActiveApplicationMode.{deviceType}", followActiveApplication);
                this._followActiveApplicationModeDictionary[deviceType] = followActiveApplication;
                this.FollowActiveApplicationModeChanged?.Invoke(this, new FollowActiveApplicationModeChangedEventArgs(deviceType, followActiveApplication));
            }
            if (this.Synchronizer.IsDeviceInSyncMode(deviceType))
            {
                return true;
            }
            return this.ResetFollowActiveApplicationMode(deviceType);
        }
        /// <summary>
        /// With follow mode off there is nothing to resolve and the result is true. With it on, the
        /// state is taken from the foreground process.
        /// </summary>
        public bool ResetFollowActiveApplicationMode(DeviceType deviceType)
        {
            if (!this.GetFollowActiveApplicationMode(deviceType))
            {
                return true;
            }
            return this.ResetApplicationState(deviceType);
        }
        /// <summary>
        /// An unknown name falls back to the type's default application before the lock check in
        /// the overload below.
        /// </summary>
        private bool SetApplicationState(DeviceType deviceType, string applicationName)
        {
            var application = this._profileManager.GetApplication(deviceType, applicationName) ?? this._profileManager.GetDefaultApplication(deviceType);
            return this.SetApplicationState(deviceType, application, null);
        }
        /// <summary>
        /// Throws for a type that has no key. A key holding null returns null, which callers check
        /// with ?. or not at all.
        /// </summary>
        private ApplicationState GetApplicationState(DeviceType deviceType)
        {
            if (!this._lockedApplicationStateDictionary.TryGetValue(deviceType, out var applicationState))
            {
                throw SupportedDevices.GetNotSupportedException(deviceType, "Zalbevan.DeviceStateManager.GetApplicationState()");
            }
            return applicationState;
        }
        /// <summary>
        /// Resolves the foreground process to an enabled application, else the default, and applies
        /// it subject to the lock. Returns false before any process has been seen.
        /// </summary>
        private bool ResetApplicationState(DeviceType deviceType)
        {
            var activeProcessName = this.ActiveProcessName;
            if (string.IsNullOrEmpty(activeProcessName))
            {
                return false;
            }
            // A disabled match is replaced by the default on the next lines, as is a null result.
            var application = this._profileManager.GetApplicationByProcessName(deviceType, activeProcessName, this.ActiveProcessFilePath) ?? this._profileManager.GetDefaultApplication(deviceType);
            if (application == null || !application.IsEnabled)
            {
                application = this._profileManager.GetDefaultApplication(deviceType);
            }
            return this.SetApplicationState(deviceType, application, null);
        }
        /// <summary>
        /// Refuses, with a warning, any application other than the locked one. Matching is
        /// case-insensitive, so with "Paint" locked a request for "paint" still proceeds.
        /// </summary>
        private bool SetApplicationState(DeviceType deviceType, SupportedApplication application, string modeName)
        {
            var lockedApplicationName = this.GetLockedApplicationName(deviceType);
            if (!string.IsNullOrEmpty(lockedApplicationName))
            {
                if (!lockedApplicationName.EqualsNoCase(application.Name))
                {
                    Tracer.Warning($"Zalbevan.DeviceStateManager.SetApplicationState(): Unable to set the Application State for device {deviceType}: There's already an application ('{lockedApplicationName}') locked for the device.");
                    return false;
                }
            }
            return this.ForceApplicationState(deviceType, application, modeName);
        }
        /// <summary>
        /// Applies the state without the lock check, which is why LockApplication calls it
        /// directly. Returns true when the state is already equal or has just been applied.
        /// </summary>
        private bool ForceApplicationState(DeviceType deviceType, SupportedApplication application, string modeName)
        {
            lock (this._lock)
            {
                if (!SupportedDevices.IsDeviceSupported(deviceType))
                {
                    Tracer.Error($"Zalbevan.DeviceStateManager.ForceApplicationState(): Device type {deviceType} is not supported.");
                    return false;
                }
                if (application == null)
                {
                    Tracer.Error("Zalbevan.DeviceStateManager.ForceApplicationState(): application is null.");
                    return false;
                }
                // A native plugin is required when the application declares one. Without it the
                // call fails rather than applying a plugin-less state.
                var plugin = application.HasNativePlugin ? this._pluginManager.GetPlugin(application.NativePluginName) : null;
                if (application.HasNativePlugin && plugin == null)
                {
                    Tracer.Error($"Zalbevan.DeviceStateManager.ForceApplicationState(): A native plugin '{application.NativePluginName}' is mandatory for the application, but not loaded.");
                    return false;
                }
                // Mode resolution order: the explicit argument, then the plugin's current mode or
                // submode, then the application's first mode. If all are empty the call fails.
                if (modeName == null)
                {
                    modeName = plugin?.CurrentModeOrSubmode?.Name;
                }
                if (modeName == null)
                {
                    modeName = application.Modes.FirstOrDefault()?.Name;
                }
                if (string.IsNullOrEmpty(modeName))
                {
                    Tracer.Error("Zalbevan.DeviceStateManager.ForceApplicationState(): mode is null or empty.");
                    return false;
                }
                // May be null the first time a type is set, which the ?. checks below allow.
                var applicationState = this.GetApplicationState(deviceType);
                // The same application and mode, compared case-insensitively, return early, so
                // device states and listeners see no repeat notification.
                if (applicationState?.IsSameAs(application, modeName) == true)
                {
                    return true;
                }
                // The old plugin is detached before the new state replaces it, so only the plugin
                // of the applied state drives OnPluginModeChanged.
                if (applicationState?.Plugin != null)
                {
                    applicationState.Plugin.ModeChanged -= this.OnPluginModeChanged;
                }
                Tracer.Trace($"Zalbevan.DeviceStateManager.ForceApplicationState(): Application state changed: deviceType: {deviceType}, application: {application?.Name}, modeName: {modeName}, {plugin?.Name}");
                applicationState = new ApplicationState(application, modeName, plugin);
                this._lockedApplicationStateDictionary[deviceType] = applicationState;
                if (applicationState.Plugin != null)
                {
                    applicationState.Plugin.ModeChanged += this.OnPluginModeChanged;
                }
                // Last-seen tracking skips the default application and hidden plugins. Plugin is
                // not null here because a declared native plugin was required above.
                if (!this.IsDefaultApplication(applicationState.Application.Name))
                {
                    if (!applicationState.Application.HasNativePlugin || !applicationState.Plugin.IsHiddenPlugin)
                    {
                        this._lastSeenApplicationNameDictionary[deviceType] = applicationState.Application.Name;
                    }
                }
                // Pushes the new application and mode to every device state whose type contains
                // all bits of deviceType; see InvokeDeviceStates.
                this.InvokeDeviceStates(deviceType, deviceState => deviceState.OnApplicationStateChanged(applicationState.Application, applicationState.ModeName));
                // Raised while _lock is still held.
                this.ApplicationStateChanged?.Invoke(this, new ApplicationStateChangedEventArgs(deviceType, applicationState.Application.Name, applicationState.ModeName));
                Tracer.Trace($"Zalbevan.DeviceStateManager.ForceApplicationState(): Application state was set: deviceType: {deviceType}, application.Name: '{application.Name}', modeName: '{modeName}'");
            }
            return true;
        }
        /// <summary>
        /// Any sync mode ends when the configuration window loses activation; errors are logged and
        /// swallowed.
        /// </summary>
        private void OnConfigurationWindowDeactivated(object sender, EventArgs e)
        {
            lock (this._lock)
            {
                try
                {
                    Tracer.Trace($"Zalbevan.DeviceStateManager.OnConfigurationWindowDeactivated(): Configuration window deactivated.");
                    this._synchronizer.Desynchronize();
                }
                catch (Exception ex)
                {
                    Tracer.Trace(ex, "Zalbevan.DeviceStateManager.OnConfigurationWindowDeactivated(): Unexpected error.");
                }
            }
        }
        /// <summary>
        /// Same as deactivation: closing the window queues a desynchronize request.
        /// </summary>
        private void OnConfigurationWindowStopped(object sender, EventArgs e)
        {
            lock (this._lock)
            {
                try
                {
                    Tracer.Trace($"Zalbevan.DeviceStateManager.OnConfigurationWindowStopped(): Configuration window stopped.");
                    this._synchronizer.Desynchronize();
                }
                catch (Exception ex)
                {
                    Tracer.Trace(ex, "Zalbevan.DeviceStateManager.OnConfigurationWindowStopped(): Unexpected error.");
                }
            }
        }
        /// <summary>
        /// Only signals the background task, so the native event thread returns without taking
        /// _lock.
        /// </summary>
        private void OnProcessActivated(object sender, NativeProcessEventArgs e)
        {
            this._processActivatedSignalTask.Signal();
        }
        /// <summary>
        /// Loops until the foreground process id stops changing, so a switch made while one pass
        /// runs is handled in the same run. It exits on no active process, an unchanged id, or the
        /// configuration window.
        /// </summary>
        private void ProcessActivatedAction()
        {
            lock (this._lock)
            {
                try
                {
                    while (true)
                    {
                        var activeProcess = this._nativeMethods.GetActiveProcess();
                        if (activeProcess == null)
                        {
                            ProcessActivationLogger.Instance.WriteLine($"No active process.", false);
                            break;
                        }
                        if (this._processId == activeProcess.ProcessId)
                        {
                            break;
                        }
                        // Recorded before the configuration-window check. Example: app id 100
                        // applied, window id 200 activates and exits here, then returning to 100
                        // differs from 200 and is applied again.
                        this._processId = activeProcess.ProcessId;
                        // Activating the configuration window leaves ActiveProcess* unchanged, so
                        // the window never becomes the followed application.
                        if (this._evteFen.ConfigurationWindow.IsProcessActivated(activeProcess.ProcessName))
                        {
                            break;
                        }
                        this.ActiveProcessId = activeProcess.ProcessId;
                        this.ActiveProcessName = activeProcess.ProcessName;
                        this.ActiveProcessFilePath = activeProcess.ProcessFilePath;
                        ProcessActivationLogger.Instance.WriteLine($"Active process: {this.ActiveProcessId}: {this.ActiveProcessName} - {this.ActiveProcessFilePath}.", false);
                        // Unlike OnBrowserUrlChanged, this does not skip device types that are in
                        // sync mode.
                        foreach (var deviceType in SupportedDevices.DeviceTypes)
                        {
                            SupportedApplication application;
                            if (this.GetFollowActiveApplicationMode(deviceType))
                            {
                                // Returns the type's default application when nothing enabled
                                // matches the process.
                                application = this.GetApplicationByProcessName(deviceType, this.ActiveProcessName, this.ActiveProcessFilePath);
                            }
                            else
                            {
                                ProcessActivationLogger.Instance.WriteDevice(deviceType, "No Action (Follow Mode OFF).");
                                continue;
                            }
                            ProcessActivationLogger.Instance.WriteDevice(deviceType, application.Name);
                            // In follow mode SetCurrentApplicationName only records the name, so
                            // the next line is what applies the state, still subject to any lock.
                            this.SetCurrentApplicationName(deviceType, application.Name);
                            this.SetApplicationState(deviceType, application, null);
                        }
                    }
                }
                catch (Exception x)
                {
                    Tracer.Trace(x, "Zalbevan.DeviceStateManager.ProcessActivatedAction(): Unexpected exception.");
                    ProcessActivationLogger.Instance.WriteLine($"Unexpected exception ({x.Message}).", false);
                }
            }
        }
        /// <summary>
        /// Lets a browser tab decide the application for each following type that is not in sync
        /// mode, using the same record-then-apply pair as process activation.
        /// </summary>
        private void OnBrowserUrlChanged(object sender, WebExtensionUrlChangedEventArgs e)
        {
            lock (this._lock)
            {
                try
                {
                    foreach (var deviceType in SupportedDevices.DeviceTypes)
                    {
                        if (!this.GetFollowActiveApplicationMode(deviceType))
                        {
                            continue;
                        }
                        if (this.Synchronizer.IsDeviceInSyncMode(deviceType))
                        {
                            continue;
                        }
                        // Falls back to the type's default application when no plugin matches the
                        // URL.
                        var application = this.GetApplicationByBrowserUrl(deviceType, e.TabInfo.Url);
                        this.SetCurrentApplicationName(deviceType, application.Name);
                        this.SetApplicationState(deviceType, application, null);
                    }
                }
                catch (Exception x)
                {
                    Tracer.Trace(x, "Zalbevan.DeviceStateManager.OnBrowserUrlChanged(): Unexpected exception.");
                }
            }
        }
        /// <summary>
        /// When a plugin switches mode, each device type whose application belongs to that plugin,
        /// and whose applied state is that application, gets its mode updated. Other types log a
        /// warning and keep their state.
        /// </summary>
        private void OnPluginModeChanged(object sender, PluginModeChangedEventArgs e)
        {
            lock (this._lock)
            {
                foreach (var deviceType in SupportedDevices.DeviceTypes)
                {
                    var application = this._profileManager.GetApplicationByPluginName(deviceType, e.Plugin.Name);
                    if (application == null)
                    {
                        continue;
                    }
                    var lockedApplicationState = this.GetApplicationState(deviceType);
                    if (!application.Name.EqualsNoCase(lockedApplicationState.Application.Name))
                    {
                        Tracer.Warning($"Zalbevan.DeviceStateManager.OnPluginModeChanged(): Unable to set the Application State for device '{deviceType}', application '{application.Name}': There's already an application ('{lockedApplicationState.Application.Name}') locked for the device.");
                        continue;
                    }
                    // The plugin's current mode or submode is passed explicitly. An unchanged mode
                    // stops at IsSameAs in ForceApplicationState.
                    this.SetApplicationState(deviceType, lockedApplicationState.Application, lockedApplicationState.Plugin.CurrentModeOrSubmode?.Name);
                }
            }
        }
        /// <summary>
        /// Search order, first hit wins, with plugins taken in PluginContexts order: a plugin whose
        /// metadata matches the process, then a plugin acting as proxy for it, then the profile
        /// manager's own process match. Only enabled applications count.
        /// </summary>
        public bool TryGetApplicationByProcessName(DeviceType deviceType, string processName, string processFilePath, out SupportedApplication application)
        {
            foreach (var pluginContext in this._pluginManager.PluginContexts)
            {
                if (pluginContext.LibraryPackageMetadata.MatchesApplication(processName, processFilePath, null))
                {
                    // The plugin supports this process. Now, see if its application is enabled.
                    if (this._profileManager.TryGetApplicationByPluginName(deviceType, pluginContext.Name, out var matchingApplication) && matchingApplication.IsEnabled)
                    {
                        application = matchingApplication;
                        return true;
                    }
                }
                // Next, see if this plugin can act on behalf of another application as a proxy.
                var plugin = pluginContext.Plugin;
                // HasNoApplication is tested first so that ClientApplication is only read for
                // plugins that have one.
                if (plugin.HasNoApplication || !plugin.ClientApplication.IsProcessNameSupportedProxy(processName, processFilePath))
                {
                    // The plugin is not acting as a proxy, so not supported in the active application.
                    continue;
                }
                // A proxy plugin whose application is absent or disabled is passed over, and the
                // loop moves to the next plugin.
                if (this._profileManager.TryGetApplicationByPluginName(deviceType, plugin.Name, out var plugin2Application))
                {
                    if (!plugin2Application.IsEnabled)
                    {
                        continue;
                    }
                    application = plugin2Application;
                    return true;
                }
            }
            // Reached only when no plugin produced an enabled application.
            if (this._profileManager.TryGetApplicationByProcessName(deviceType, processName, processFilePath, out var plugin3Application))
            {
                if (plugin3Application.IsEnabled)
                {
                    application = plugin3Application;
                    return true;
                }
            }
            application = null;
            return false;
        }
        /// <summary>
        /// Returns the type's default application when no enabled match exists, so callers in
        /// follow mode always get a candidate to apply.
        /// </summary>
        private SupportedApplication GetApplicationByProcessName(DeviceType deviceType, string processName, string processFilePath)
        {
            if (this.TryGetApplicationByProcessName(deviceType, processName, processFilePath, out var application) && application.IsEnabled)
            {
                return application;
            }
            return this._profileManager.GetDefaultApplication(deviceType);
        }
        /// <summary>
        /// Same plugin-then-proxy search as the process version, but with no profile-manager
        /// fallback after the loop.
        /// </summary>
        public bool TryGetApplicationByBrowserUrl(DeviceType deviceType, string browserUrl, out SupportedApplication application)
        {
            foreach (var pluginContext in this._pluginManager.PluginContexts)
            {
                if (pluginContext.LibraryPackageMetadata.MatchesBrowserUrl(browserUrl))
                {
                    // This plugin supports the browser URL. Now, see if its application is enabled.
                    if (this._profileManager.TryGetApplicationByPluginName(deviceType, pluginContext.Name, out var matchingApplication) && matchingApplication.IsEnabled)
                    {
                        application = matchingApplication;
                        return true;
                    }
                }
                // Next, see if this plugin can act on behalf of another application as a proxy.
                var plugin = pluginContext.Plugin;
                if (plugin.HasNoApplication || !plugin.ClientApplication.IsBrowserUrlSupportedProxy(browserUrl))
                {
                    // The plugin is not acting as a proxy, hence not supported in the active application.
                    continue;
                }
                if (this._profileManager.TryGetApplicationByPluginName(deviceType, plugin.Name, out var applicationByPlugin))
                {
                    if (!applicationByPlugin.IsEnabled)
                    {
                        continue;
                    }
                    application = applicationByPlugin;
                    return true;
                }
            }
            application = null;
            return false;
        }
        /// <summary>
        /// Falls back to the type's default application when no enabled plugin application claims
        /// the URL.
        /// </summary>
        private SupportedApplication GetApplicationByBrowserUrl(DeviceType deviceType, string browserUrl)
        {
            if (this.TryGetApplicationByBrowserUrl(deviceType, browserUrl, out var application) && application.IsEnabled)
            {
                return application;
            }
            return this._profileManager.GetDefaultApplication(deviceType);
        }
        /// <summary>
        /// Compares case-insensitively with the profile manager's default name.
        /// </summary>
        public bool IsDefaultApplication(string applicationName)
        {
            return applicationName.EqualsNoCase(this._profileManager.GetDefaultApplicationName());
        }
        /// <summary>
        /// True whenever any name is locked for the type, regardless of which one.
        /// </summary>
        public bool IsApplicationLocked(DeviceType deviceType)
        {
            return this._lockedApplicationDictionary.TryGetValue(deviceType, out _);
        }
        /// <summary>
        /// Matches only the given name, case-insensitively.
        /// </summary>
        public bool IsApplicationLocked(DeviceType deviceType, string applicationName)
        {
            return this._lockedApplicationDictionary.TryGetValue(deviceType, out var lockedApplicationName) && applicationName.EqualsNoCase(lockedApplicationName);
        }
        public bool IsDefaultApplicationLocked(DeviceType deviceType)
        {
            return this._lockedApplicationDictionary.TryGetValue(deviceType, out var lockedApplicationName) && this.IsDefaultApplication(lockedApplicationName);
        }
        /// <summary>
        /// Null means the type is unlocked, which SetApplicationState treats as no restriction.
        /// </summary>
        public string GetLockedApplicationName(DeviceType deviceType)
        {
            if (!this._lockedApplicationDictionary.TryGetValue(deviceType, out var applicationName))
            {
                return null;
            }
            return applicationName;
        }
        public bool LockDefaultApplication(DeviceType deviceType)
        {
            return this.LockApplication(deviceType, this._profileManager.GetDefaultApplicationName());
        }
        /// <summary>
        /// The application must exist for the type but need not be enabled. Locking the already
        /// locked name returns true without re-applying. Locking another name replaces the previous
        /// lock and forces that application's state.
        /// </summary>
        public bool LockApplication(DeviceType deviceType, string applicationName)
        {
            var application = this._profileManager.GetApplication(deviceType, applicationName);
            if (application == null)
            {
                Tracer.Warning($"Zalbevan.DeviceStateManager.LockApplication(): Application '{applicationName}' for device type {deviceType} is not supported.");
                return false;
            }
            if (this.IsApplicationLocked(deviceType, applicationName))
            {
                return true;
            }
            this._lockedApplicationDictionary[deviceType] = applicationName;
            var isDefaultApplicationLocked = this.IsDefaultApplication(applicationName);
            Tracer.Trace($"Zalbevan.DeviceStateManager.LockApplication(): Application locked: applicationName: '{applicationName}', isDefaultApplicationLocked: {isDefaultApplicationLocked}, deviceType: {deviceType}");
            // Raised before the state is applied, so listeners see the lock before
            // ApplicationStateChanged.
            this.ApplicationLockChanged?.Invoke(this, new ApplicationLockChangedEventArgs(deviceType, applicationName, isDefaultApplicationLocked));
            return this.ForceApplicationState(deviceType, application, null);
        }
        /// <summary>
        /// Always returns true and raises ApplicationLockChanged even when nothing was locked. The
        /// state is then re-resolved: from the foreground process in follow mode, otherwise from
        /// the last-seen application.
        /// </summary>
        public bool UnlockApplication(DeviceType deviceType)
        {
            this._lockedApplicationDictionary.Remove(deviceType);
            Tracer.Trace($"Zalbevan.DeviceStateManager.UnlockApplication(): Application unlocked: deviceType: {deviceType}");
            this.ApplicationLockChanged?.Invoke(this, new ApplicationLockChangedEventArgs(deviceType, null, false));
            if (this.GetFollowActiveApplicationMode(deviceType))
            {
                this.ResetApplicationState(deviceType);
            }
            else
            {
                // With follow mode off this both stores and applies the last-seen name, which
                // falls back to the default if that application is now disabled.
                this.SetCurrentApplicationName(deviceType, this.GetLastSeenApplicationName(deviceType));
            }
            return true;
        }
        public bool HasDeviceStates()
        {
            return this._deviceStates.Count > 0;
        }
        public IReadOnlyCollection<DeviceState> GetDeviceStates()
        {
            return this._deviceStates.Values;
        }
        /// <summary>
        /// Filtered lazily, so the result reflects the dictionary at the time it is enumerated.
        /// </summary>
        public IEnumerable<DeviceState> GetDeviceStates(DeviceType deviceType)
        {
            return this._deviceStates.Values.Where(deviceState => deviceState.DeviceInfo.Type == deviceType);
        }
        public DeviceState GetDeviceState(string deviceId)
        {
            if (!this.TryGetDeviceState(deviceId, out var deviceState))
            {
                return null;
            }
            return deviceState;
        }
        /// <summary>
        /// A state whose device the device manager no longer reports is removed during the lookup,
        /// without raising DeviceStateRemoved, and the call then returns false.
        /// </summary>
        public bool TryGetDeviceState(string deviceId, out DeviceState deviceState)
        {
            if (this._deviceStates.TryGetValue(deviceId, out deviceState))
            {
                if (this._deviceManager.HasDevice(deviceId))
                {
                    return true;
                }
                Tracer.Warning($"DeviceStateManager.TryGetDeviceState(): Device '{deviceId}' not found, removing device state.");
                this.RemoveDeviceState(deviceId);
            }
            deviceState = null;
            return false;
        }
        /// <summary>
        /// Returns the existing state for a repeated id. Otherwise it creates one in sync or normal
        /// mode, starts it, subscribes to it, stores it and sends it an application. Returns null
        /// if any step throws.
        /// </summary>
        private DeviceState AddDeviceState(DeviceInfo deviceInfo, string applicationName, bool raiseEvent = false)
        {
            lock (this._lock)
            {
                try
                {
                    Tracer.Trace($"Zalbevan.DeviceStateManager.AddDeviceState(): deviceType: '{deviceInfo.Type}' deviceId: '{deviceInfo.DeviceId}' SerialNumberString: '{deviceInfo.SerialNumberString}', applicationName: '{applicationName}'");
                    DeviceState deviceState;
                    if (this._deviceStates.TryGetValue(deviceInfo.DeviceId, out deviceState))
                    {
                        Tracer.Warning($"Zalbevan.DeviceStateManager.AddDeviceState(): Device already added, returning existing instance.");
                        return deviceState;
                    }
                    // Read before creation so a type already in sync mode gets its new states in
                    // Sync mode. SetSyncMode relies on this by setting _syncDeviceType before
                    // calling here.
                    var isDeviceInSyncMode = this.Synchronizer.IsDeviceInSyncMode(deviceInfo.Type);
                    deviceState = SupportedDevices.CreateDeviceState(this._nativeApi, this._evteFen, deviceInfo, isDeviceInSyncMode ? DeviceMode.Sync : DeviceMode.Normal);
                    deviceState.Start();
                    deviceState.StateChanged += this.OnDeviceStateChanged;
                    deviceState.SyncRequest += this.OnDeviceStateSyncRequest;
                    deviceState.ResetScreenSaverRequest += this.OnDeviceStateResetScreenSaverRequest;
                    this._deviceStates[deviceInfo.DeviceId] = deviceState;
                    Tracer.Trace($"Zalbevan.DeviceStateManager.AddDeviceState(): Adding device state.");
                    // A sync-mode state that already holds a profile state keeps it. Every other
                    // state is told the application by name, or the type's default, at its first
                    // mode.
                    if (!isDeviceInSyncMode || deviceState.ProfileState == null)
                    {
                        var application = this._evteFen.ProfileManager.GetApplication(deviceInfo.Type, applicationName) ?? this._evteFen.ProfileManager.GetDefaultApplication(deviceInfo.Type);
                        if (application != null)
                        {
                            deviceState.OnApplicationStateChanged(application, application.Modes.FirstOrDefault()?.Name);
                        }
                    }
                    // The delegate is copied to a local before the null check, so a concurrent
                    // unsubscribe cannot null it in between.
                    if (raiseEvent)
                    {
                        var deviceStateAdded = this.DeviceStateAdded;
                        if (deviceStateAdded != null)
                        {
                            Helpers.BeginInvoke(deviceStateAdded, this, new DeviceStateChangedEventArgs(deviceState));
                        }
                    }
                    return deviceState;
                }
                catch (Exception x)
                {
                    Tracer.Error(x, $"Zalbevan.DeviceStateManager.AddDeviceState(): Unexpected error.");
                    return null;
                }
            }
        }
        /// <summary>
        /// Detaches this manager's handlers before stopping the state, then removes it. Returns
        /// false, with a warning, when no state exists for the id.
        /// </summary>
        private bool RemoveDeviceState(string deviceId, bool raiseEvent = false)
        {
            lock (this._lock)
            {
                Tracer.Trace($"Zalbevan.DeviceStateManager.RemoveDeviceState(): Removing device state: '{deviceId}'");
                if (this._deviceStates.TryGetValue(deviceId, out var deviceState))
                {
                    deviceState.StateChanged -= this.OnDeviceStateChanged;
                    deviceState.SyncRequest -= this.OnDeviceStateSyncRequest;
                    deviceState.ResetScreenSaverRequest -= this.OnDeviceStateResetScreenSaverRequest;
                    deviceState.Stop();
                    this._deviceStates.Remove(deviceId);
                    if (raiseEvent)
                    {
                        var deviceStateRemoved = this.DeviceStateRemoved;
                        if (deviceStateRemoved != null)
                        {
                            Helpers.BeginInvoke(deviceStateRemoved, this, new DeviceStateRemovedEventArgs(deviceState.DeviceInfo.Type, deviceState.DeviceInfo.DeviceId));
                        }
                    }
                    Tracer.Trace($"Zalbevan.DeviceStateManager.RemoveDeviceState(): Device state removed.");
                    return true;
                }
                Tracer.Warning($"Zalbevan.DeviceStateManager.RemoveDeviceState(): Device state not added.");
                return false;
            }
        }
        /// <summary>
        /// Types first seen here rather than in Start get a null state entry and follow mode on,
        /// the latter only in memory and not persisted.
        /// </summary>
        private void OnDeviceConnected(object sender, DeviceEventArgs e)
        {
            Tracer.Trace($"Zalbevan.DeviceStateManager.OnDeviceConnected(): deviceType: {e.DeviceType}, deviceId: {e.DeviceId}");
            if (!this._lockedApplicationStateDictionary.ContainsKey(e.DeviceType))
            {
                this._lockedApplicationStateDictionary[e.DeviceType] = null;
            }
            if (!this._followActiveApplicationModeDictionary.ContainsKey(e.DeviceType))
            {
                this._followActiveApplicationModeDictionary[e.DeviceType] = true;
            }
            // The device may already be gone by the time the event is handled; then no state is
            // created.
            if (this._deviceManager.TryGetDevice(e.DeviceId, out var deviceInfo))
            {
                this.AddDeviceState(deviceInfo, this.GetCurrentApplicationName(deviceInfo.Type), true);
            }
        }
        private void OnDeviceDisconnected(object sender, DeviceEventArgs e)
        {
            Tracer.Trace($"Zalbevan.DeviceStateManager.OnDeviceDisconnected(): deviceType: {e.DeviceType}, deviceId: {e.DeviceId}");
            // raiseEvent is true, so DeviceStateRemoved is raised for real disconnects.
            this.RemoveDeviceState(e.DeviceId, true);
        }
        /// <summary>
        /// Re-raises each device state's StateChanged as this manager's DeviceStateChanged with the
        /// same arguments, through Helpers.BeginInvoke.
        /// </summary>
        private void OnDeviceStateChanged(object sender, DeviceStateChangedEventArgs e)
        {
            var deviceStateChanged = this.DeviceStateChanged;
            if (deviceStateChanged != null)
            {
                Helpers.BeginInvoke(deviceStateChanged, this, e);
            }
        }
        /// <summary>
        /// Forwards a device state's sync request unchanged.
        /// </summary>
        private void OnDeviceStateSyncRequest(object sender, DeviceStateSyncRequestEventArgs e)
        {
            var deviceSyncRequest = this.DeviceSyncRequest;
            if (deviceSyncRequest != null)
            {
                Helpers.BeginInvoke(deviceSyncRequest, this, e);
            }
        }
        /// <summary>
        /// Forwards a device state's screen-saver reset request unchanged.
        /// </summary>
        private void OnDeviceStateResetScreenSaverRequest(object sender, EventArgs e)
        {
            var resetScreenSaverRequest = this.ResetScreenSaverRequest;
            if (resetScreenSaverRequest != null)
            {
                Helpers.BeginInvoke(resetScreenSaverRequest, this, e);
            }
        }
        /// <summary>
        /// Application edits and list changes run the same check.
        /// </summary>
        private void OnApplicationChanged(object sender, ApplicationChangedEventArgs e)
        {
            this.VerifyApplications();
        }
        private void OnApplicationListChanged(object sender, ApplicationChangedEventArgs e)
        {
            this.VerifyApplications();
        }
        /// <summary>
        /// After profile changes, moves every reference to a missing or disabled application onto
        /// the default. This covers last seen and current names per type, what each device state
        /// shows, and each applied state.
        /// </summary>
        private void VerifyApplications()
        {
            lock (this._lock)
            {
                foreach (var deviceType in SupportedDevices.DeviceTypes)
                {
                    var lastSeenApplicationName = this.GetLastSeenApplicationName(deviceType);
                    // The getter already substitutes the default for a disabled name, so this
                    // writes only when even the returned name has no enabled application.
                    if (!(this._profileManager.GetApplication(deviceType, lastSeenApplicationName)?.IsEnabled ?? false))
                    {
                        this._lastSeenApplicationNameDictionary[deviceType] = this._profileManager.GetDefaultApplicationName();
                    }
                    // GetCurrentApplication switches to the default by itself when needed; the
                    // check below covers a default that is itself missing or disabled.
                    var currentApplication = this.GetCurrentApplication(deviceType);
                    if (!(currentApplication?.IsEnabled ?? false))
                    {
                        this.SetCurrentApplicationName(deviceType, this._profileManager.GetDefaultApplicationName());
                    }
                }
                foreach (var deviceState in this._deviceStates.Values)
                {
                    // Each device state showing a disabled application is moved to the default at
                    // its first mode. Afterwards its stored profile states for the old application
                    // are deleted.
                    var applicationName = deviceState.ApplicationProfile.ApplicationName;
                    if (!(this._profileManager.GetApplication(deviceState.DeviceInfo.Type, applicationName)?.IsEnabled ?? false))
                    {
                        var defaultApplication = this._profileManager.GetDefaultApplication(deviceState.DeviceInfo.Type);
                        deviceState.OnApplicationStateChanged(defaultApplication, defaultApplication.Modes[0].Name);
                        deviceState.DeleteApplicationProfileStates(applicationName);
                    }
                }
                foreach (var lockedApplicationPair in this._lockedApplicationStateDictionary)
                {
                    // Entries created as null in Start and OnDeviceConnected are filled when the
                    // state is first set. Entries still null have no application to verify.
                    if (lockedApplicationPair.Value == null)
                    {
                        continue;
                    }
                    // Only non-null entries reach this point.
                    var applicationName = lockedApplicationPair.Value.Application.Name;
                    if (!(this._profileManager.GetApplication(lockedApplicationPair.Key, applicationName)?.IsEnabled ?? false))
                    {
                        // Re-resolves from the foreground process regardless of follow mode.
                        // Before any process has been seen it returns false and the entry keeps
                        // the disabled application.
                        this.ResetApplicationState(lockedApplicationPair.Key);
                    }
                }
            }
        }
        /// <summary>
        /// Returns the live profile state of the first device of the profile's type when one
        /// matches the application and profile names. Otherwise it builds a standalone one at the
        /// application's first mode. Returns null on any exception.
        /// </summary>
        public ProfileState GetAnyProfileState(ApplicationProfile profile)
        {
            try
            {
                var profileState = this._evteFen.StateManager.GetDeviceStates()
                    .FirstOrDefault(deviceState => deviceState.DeviceInfo.Type == profile.DeviceType)?
                    .GetProfileStates()
                    .FirstOrDefault(p => p.Application.Name.EqualsNoCase(profile.ApplicationName) && p.Profile.Name.EqualsNoCase(profile.Name));
                if (profileState == null)
                {
                    var application = this._evteFen.ProfileManager.GetApplication(profile.DeviceType, profile.ApplicationName);
                    var modeName = application?.Modes.FirstOrDefault()?.Name;
                    // With no application found, modeName is null and the layout is asked for its
                    // mode with null.
                    var layoutMode = profile.Layout.GetLayoutMode(modeName);
                    profileState = SupportedDevices.CreateProfileState(this._evteFen, profile.DeviceType, application, modeName, profile, layoutMode);
                }
                return profileState;
            }
            catch (Exception x)
            {
                Tracer.Error(x, $"Zalbevan.DeviceStateManager.GetAnyProfileState(): Unexpected exception.");
                return null;
            }
        }
        /// <summary>
        /// HasFlag means deviceType may combine several types. Example: passing A|B redraws devices
        /// of type A and of type B. This is the reverse of the bit test in InvokeDeviceStates.
        /// </summary>
        public void RedrawDevices(DeviceType deviceType)
        {
            foreach (var deviceState in this.GetDeviceStates())
            {
                if (deviceType.HasFlag(deviceState.DeviceInfo.Type))
                {
                    deviceState.RedrawDevice();
                }
            }
        }
        /// <summary>
        /// Puts each device state to sleep without touching application state.
        /// </summary>
        public void GoToSleep()
        {
            Tracer.Trace($"Zalbevan.DeviceStateManager.GoToSleep() ...");
            foreach (var deviceState in this.GetDeviceStates())
            {
                deviceState.GoToSleep();
            }
            Tracer.Trace($"Zalbevan.DeviceStateManager.GoToSleep() done");
        }
        public void WakeUp()
        {
            Tracer.Trace($"Zalbevan.DeviceStateManager.WakeUp() ...");
            foreach (var deviceState in this.GetDeviceStates())
            {
                deviceState.WakeUp();
            }
            // Re-signals the process task so the foreground application is checked after waking.
            // If the process id is unchanged the loop stops at the id check without re-applying.
            this._processActivatedSignalTask?.Signal();
            Tracer.Trace($"Zalbevan.DeviceStateManager.WakeUp() done");
        }
        /// <summary>
        /// Runs the action on each device state whose type has every bit of deviceType set, and
        /// logs each failure so one state cannot stop the others. Example: deviceType 4 and device
        /// type 6 give 6 &amp; 4 = 4, a match; device type 2 gives 0, which is skipped.
        /// </summary>
        private void InvokeDeviceStates(DeviceType deviceType, Action<DeviceState> action)
        {
            lock (this._lock)
            {
                foreach (var deviceState in this._deviceStates.Values)
                {
                    if ((int)deviceType != ((int)deviceState.DeviceInfo.Type & (int)deviceType))
                    {
                        continue;
                    }
                    try
                    {
                        action(deviceState);
                    }
                    catch (Exception x)
                    {
                        Tracer.Error(x, $"Zalbevan.DeviceStateManager.InvokeDeviceStates(): Exception in DeviceStates modification.");
                    }
                }
            }
        }
        /// <summary>
        /// Lets the configuration UI mirror one device type at a time. Requests go into a single
        /// latest-wins slot and are processed on a background task; a request with DeviceType 0
        /// ends sync mode, and any other value enters or updates it.
        /// </summary>
        public class ConfigurationUiSynchronizer
        {
            /// <summary>
            /// Guards only the _request slot, not the sync-mode fields below.
            /// </summary>
            private readonly LockWithTimeout _interlock = new LockWithTimeout();
            private readonly EvteFen _evteFen;
            private readonly INativeMethods _nativeMethods;
            private readonly BackgroundTask _task;
            /// <summary>
            /// Holds at most one pending request; a newer request overwrites one not yet processed.
            /// </summary>
            private SyncRequest _request;
            /// <summary>
            /// The type currently in sync mode. DeviceType.None means no type is, and
            /// IsAnyDeviceInSyncMode tests for a value above zero.
            /// </summary>
            private DeviceType _syncDeviceType;
            /// <summary>
            /// -1 means not yet read from settings, 0 means synchronization is turned off, and any
            /// other value means on. It is read once, on the first SetSyncMode call.
            /// </summary>
            private int _isSynchronizationEnabled = -1;
            /// <summary>
            /// Profile states saved per device id when a non-extended type enters sync mode. They
            /// are restored into the new DeviceState20 instances when it leaves.
            /// </summary>
            private readonly DictionaryNoCase<DeviceSnapshot> _deviceStatesDictionary = new DictionaryNoCase<DeviceSnapshot>();
            /// <summary>
            /// With DeviceType 0 only the process name and path are set; otherwise the application,
            /// profile, mode and page fields describe the target to mirror.
            /// </summary>
            private class SyncRequest
            {
                public DeviceType DeviceType { get; }
                public string ProcessName { get; }
                public string ProcessFilePath { get; }
                public string ApplicationName { get; }
                public string ProfileName { get; }
                public string ModeName { get; }
                public string WorkspaceName { get; private set; }
                public string TouchPageName { get; private set; }
                public string EncoderPageName { get; private set; }
                public string WheelPageName { get; private set; }
                public SyncRequest(string processName, string processFilePath)
                {
                    this.DeviceType = 0;
                    this.ProcessName = processName;
                    this.ProcessFilePath = processFilePath;
                }
                /// <summary>
                /// Copies a live profile state so it can be re-added later through AddProfileState.
                /// </summary>
                public SyncRequest(ProfileState20 profileState)
                {
                    this.DeviceType = profileState.Application.DeviceType;
                    this.ApplicationName = profileState.Application.Name;
                    this.ProfileName = profileState.Profile.Name;
                    this.ModeName = profileState.ModeName;
                    this.WorkspaceName = profileState.WorkspaceName;
                    this.TouchPageName = profileState.TouchPageName;
                    this.EncoderPageName = profileState.EncoderPageName;
                    this.WheelPageName = profileState.WheelPageName;
                }
                public SyncRequest(DeviceType deviceType, string applicationName, string profileName, string modeName, string workspaceName, string touchPageName, string encoderPageName, string wheelPageName)
                {
                    this.DeviceType = deviceType;
                    this.ApplicationName = applicationName;
                    this.ProfileName = profileName;
                    this.ModeName = modeName;
                    this.WorkspaceName = workspaceName;
                    this.TouchPageName = touchPageName;
                    this.EncoderPageName = encoderPageName;
                    this.WheelPageName = wheelPageName;
                }
            }
            /// <summary>
            /// Captures a device's ProfileState20 entries as SyncRequest records; other profile
            /// state kinds are skipped.
            /// </summary>
            private class DeviceSnapshot
            {
                private readonly List<SyncRequest> _states = new List<SyncRequest>();
                public string DeviceId { get; }
                public List<SyncRequest> States => this._states;
                public DeviceSnapshot(DeviceState deviceState)
                {
                    var profileStates = deviceState.GetProfileStates();
                    foreach (var profileState in profileStates)
                    {
                        if (!(profileState is ProfileState20 profileState20))
                        {
                            continue;
                        }
                        var request = new SyncRequest(profileState20);
                        this.States.Add(request);
                    }
                }
            }
            public ConfigurationUiSynchronizer(INativeApi nativeApi, EvteFen evteFen)
            {
                this._evteFen = evteFen;
                this._nativeMethods = nativeApi.GetNativeMethods();
                this._task = new BackgroundTask(this.ProcessRequest, "ConfigurationUiSynchronizer.ProcessRequest");
            }
            /// <summary>
            /// Only these device types are mirrored; Synchronize ignores the rest.
            /// </summary>
            public bool SupportsMirrorMode(DeviceType deviceType)
            {
                return deviceType.IsZalbevanCtFamily() || deviceType.IsZalbevan70();
            }
            /// <summary>
            /// Plain equality, so a combined flag value only matches a type stored with exactly
            /// those bits.
            /// </summary>
            public bool IsDeviceInSyncMode(DeviceType deviceType)
            {
                return deviceType == this._syncDeviceType;
            }
            public void Start()
            {
                this._task.Start();
            }
            public void Stop()
            {
                this._task.Stop();
            }
            /// <summary>
            /// Does nothing for types without mirror support. Otherwise it queues the full target,
            /// replacing any pending request.
            /// </summary>
            public void Synchronize(DeviceType deviceType, string applicationName, string profileName, string modeName, string workspaceName, string touchPageName, string encoderPageName, string wheelPageName)
            {
                if (!this.SupportsMirrorMode(deviceType))
                {
                    return;
                }
                this.UpdateRequest(new SyncRequest(deviceType, applicationName, profileName, modeName, workspaceName, touchPageName, encoderPageName, wheelPageName));
            }
            /// <summary>
            /// Queues a leave-sync request carrying the foreground process. Nothing is queued when
            /// there is no foreground process or its name is empty.
            /// </summary>
            public void Desynchronize()
            {
                var activeProcess = this._nativeMethods.GetActiveProcess();
                if (!string.IsNullOrEmpty(activeProcess?.ProcessName))
                {
                    this.UpdateRequest(new SyncRequest(activeProcess.ProcessName, activeProcess.ProcessFilePath));
                }
            }
            /// <summary>
            /// The slot is written under the lock, then the task is signalled with
            /// SignalDelayed(55), so a burst of calls is served by the latest request.
            /// </summary>
            private void UpdateRequest(SyncRequest request)
            {
                lock (this._interlock)
                {
                    this._request = request;
                }
                this._task.SignalDelayed(55);
            }
            /// <summary>
            /// Takes and clears the slot under the lock, then works without it. The ProcessRequest
            /// trace therefore shows the request actually handled.
            /// </summary>
            private void ProcessRequest()
            {
                SyncRequest request;
                lock (this._interlock)
                {
                    request = this._request;
                    this._request = null;
                }
                Tracer.Trace($"Zalbevan.DeviceStateManager.ConfigurationUiSynchronizer.ProcessRequest(): Processing request: {request?.DeviceType}, {request?.ApplicationName}.");
                if (request == null)
                {
                    Tracer.Warning($"Zalbevan.DeviceStateManager.ConfigurationUiSynchronizer.ProcessRequest(): Skipping request processing.");
                    return;
                }
                // Leave path: the type in sync mode returns to the application of the foreground
                // process. The screen saver is enabled even when no type was in sync mode.
                if (request.DeviceType == 0)
                {
                    Tracer.Trace($"Zalbevan.DeviceStateManager.ConfigurationUiSynchronizer.ProcessRequest(): Resetting synchronization?");
                    if (this.IsAnyDeviceInSyncMode())
                    {
                        var deviceType = this._syncDeviceType;
                        var activeApplication = this._evteFen.StateManager.GetApplicationByProcessName(deviceType, request.ProcessName, request.ProcessFilePath);
                        this.SetSyncMode(deviceType, false, activeApplication?.Name);
                    }
                    this._evteFen.EvteFen2.ScreenSaverManager.Enable();
                    Tracer.Trace($"Zalbevan.DeviceStateManager.ConfigurationUiSynchronizer.ProcessRequest(): Synchronization reset.");
                    return;
                }
                Tracer.Trace($"Zalbevan.DeviceStateManager.ConfigurationUiSynchronizer.ProcessRequest(): Setting up synchronization.");
                // These device types are never put into sync mode, and the request is dropped.
                if (request.DeviceType.IsZalbevanOriginalFamily())
                {
                    Tracer.Trace($"Zalbevan.DeviceStateManager.ConfigurationUiSynchronizer.ProcessRequest(): Zalbevan Original devices are not supported.");
                    return;
                }
                // SetSyncMode may first take another type out of sync mode, since only one type is
                // mirrored at a time.
                if (!this.IsDeviceInSyncMode(request.DeviceType))
                {
                    Tracer.Trace($"Zalbevan.DeviceStateManager.ConfigurationUiSynchronizer.ProcessRequest(): Synchronizing configuration.");
                    this.SetSyncMode(request.DeviceType, true, request.ApplicationName);
                }
                Tracer.Trace($"Zalbevan.DeviceStateManager.ConfigurationUiSynchronizer.ProcessRequest(): Done, setting up synchronization.");
                this._evteFen.ContextualWheel.ResetAdjustment();
                // An unknown application stops here, after sync mode was entered but before any
                // device is synchronized and before the screen saver is disabled.
                var application = this._evteFen.ProfileManager.GetApplication(request.DeviceType, request.ApplicationName);
                if (application == null)
                {
                    return;
                }
                foreach (var deviceId in this._evteFen.DeviceManager.EnumerateDeviceIds(request.DeviceType))
                {
                    var deviceState = this._evteFen.StateManager.GetDeviceState(deviceId);
                    if (deviceState == null)
                    {
                        Tracer.Warning($"Zalbevan.DeviceStateManager.ConfigurationUiSynchronizer.ProcessRequest(): Device state '{deviceId}' not found, skipping.");
                        continue;
                    }
                    if (deviceState is DeviceState20 deviceState20)
                    {
                        // If a DeviceState20 cannot synchronize in place, it is removed and
                        // rebuilt, then synchronized once more; the second result is not checked.
                        if (!deviceState20.Synchronize(application, request.ProfileName, request.ModeName, request.WorkspaceName, request.TouchPageName, request.EncoderPageName, request.WheelPageName))
                        {
                            var deviceInfo = deviceState20.DeviceInfo;
                            this._evteFen.StateManager.RemoveDeviceState(deviceId);
                            deviceState20 = this._evteFen.StateManager.AddDeviceState(deviceInfo, application.Name) as DeviceState20;
                            if (deviceState20 != null)
                            {
                                deviceState20.Synchronize(application, request.ProfileName, request.ModeName, request.WorkspaceName, request.TouchPageName, request.EncoderPageName, request.WheelPageName);
                            }
                        }
                    }
                    else
                    {
                        if (deviceState is DeviceState70 deviceState70)
                        {
                            // The DeviceState70 overload takes no encoder or wheel page.
                            deviceState70.Synchronize(application, request.ProfileName, request.ModeName, request.WorkspaceName, request.TouchPageName);
                        }
                    }
                }
                // The screen saver stays disabled until a leave request enables it again.
                this._evteFen.EvteFen2.ScreenSaverManager.Disable();
                Tracer.Trace($"Zalbevan.DeviceStateManager.ConfigurationUiSynchronizer.ProcessRequest(): Synchronization set up.");
            }
            /// <summary>
            /// Switches one device type into or out of sync mode. Extended-family types switch
            /// their existing states in place; other types have their states removed and recreated,
            /// snapshotting profile states on entry and restoring them on exit.
            /// </summary>
            private void SetSyncMode(DeviceType deviceType, bool isSyncMode, string applicationName)
            {
                if (this._isSynchronizationEnabled == -1)
                {
                    // Defaults to 1, enabled, when the setting is absent.
                    this._isSynchronizationEnabled = ZalbevanSettings.Instance.Get("DeviceStateManager.ConfigurationUiSynchronizer.IsSynchronizationEnabled", 1, null);
                    Tracer.Trace($"Zalbevan.DeviceStateManager.ConfigurationUiSynchronizer.SetSyncMode(): _isSynchronizationEnabled: {this._isSynchronizationEnabled}");
                }
                if (this._isSynchronizationEnabled == 0)
                {
                    return;
                }
                Tracer.Trace($"Zalbevan.DeviceStateManager.ConfigurationUiSynchronizer.SetSyncMode(): deviceType: {deviceType}, isSyncMode: {isSyncMode}, applicationName: {applicationName}");
                // Skips entering when this type is already in sync mode, and leaving when no type
                // is.
                if ((isSyncMode && this.IsDeviceInSyncMode(deviceType)) || (!isSyncMode && !this.IsAnyDeviceInSyncMode()))
                {
                    Tracer.Trace($"Zalbevan.DeviceStateManager.ConfigurationUiSynchronizer.SetSyncMode(): Skipping, already in the wanted sync mode.");
                    return;
                }
                // Only one type may be in sync mode, so the current one is taken out first through
                // a recursive leave call.
                if (isSyncMode && this.IsAnyDeviceInSyncMode())
                {
                    Tracer.Trace($"Zalbevan.DeviceStateManager.ConfigurationUiSynchronizer.SetSyncMode(): Another device is in sync mode, resetting that first.");
                    this.SetSyncMode(this._syncDeviceType, false, applicationName);
                }
                Tracer.Trace($"Zalbevan.DeviceStateManager.ConfigurationUiSynchronizer.SetSyncMode(): isSyncMode: {isSyncMode}");
                if (deviceType.IsZalbevanExtendedFamily())
                {
                    // The field changes before the device loop, so IsDeviceInSyncMode already
                    // reports the new mode to any code called from it.
                    this._syncDeviceType = isSyncMode ? deviceType : DeviceType.None;
                    foreach (var deviceInfo in this._evteFen.DeviceManager.EnumerateDevices(deviceType))
                    {
                        var deviceState = this._evteFen.StateManager.GetDeviceState(deviceInfo.DeviceId);
                        deviceState.SetDeviceMode(isSyncMode ? DeviceMode.Sync : DeviceMode.Normal);
                        Tracer.Trace($"DeviceStateManager.ConfigurationUiSynchronizer.SetSyncMode(): deviceState.DeviceMode: {deviceState.DeviceMode} {deviceState.DeviceInfo.Type} {deviceState.DeviceInfo.DeviceId}");
                    }
                    // On leaving, each device is told the type's applied state. With follow mode
                    // off, the current application is re-applied first; with it on, the state
                    // applied meanwhile is kept.
                    if (!isSyncMode)
                    {
                        if (!this._evteFen.StateManager.GetFollowActiveApplicationMode(deviceType))
                        {
                            applicationName = this._evteFen.StateManager.GetCurrentApplicationName(deviceType);
                            this._evteFen.StateManager.SetApplicationState(deviceType, applicationName);
                        }
                        var lockedApplicationState = this._evteFen.StateManager.GetApplicationState(deviceType);
                        foreach (var deviceId in this._evteFen.DeviceManager.EnumerateDevices(deviceType))
                        {
                            var deviceState = this._evteFen.StateManager.GetDeviceState(deviceId.DeviceId);
                            deviceState.OnApplicationStateChanged(lockedApplicationState.Application, lockedApplicationState.ModeName);
                            Tracer.Trace($"DeviceStateManager.ConfigurationUiSynchronizer.SetSyncMode(): deviceState.DeviceInfo.Type: {deviceState.DeviceInfo.Type}, application: {lockedApplicationState.Application?.Name}, modeName: {lockedApplicationState.ModeName}, deviceState.DeviceInfo.DeviceId: {deviceState.DeviceInfo.DeviceId}");
                        }
                    }
                    return;
                }
                if (isSyncMode)
                {
                    DeviceState deviceState;
                    // Re-queries after each removal because RemoveDeviceState changes the
                    // collection. Each normal-mode state is snapshotted before it is removed.
                    while ((deviceState = this._evteFen.StateManager.GetDeviceStates().FirstOrDefault(d => d.DeviceInfo.Type == deviceType && d.DeviceMode.IsNormalMode())) != null)
                    {
                        var deviceId = deviceState.DeviceInfo.DeviceId;
                        this._deviceStatesDictionary[deviceId] = new DeviceSnapshot(deviceState);
                        this._evteFen.StateManager.RemoveDeviceState(deviceId);
                    }
                    // Set before AddDeviceState so the new states are created in Sync mode with
                    // the requested application.
                    this._syncDeviceType = deviceType;
                    foreach (var deviceInfo in this._evteFen.DeviceManager.EnumerateDevices(deviceType))
                    {
                        deviceState = this._evteFen.StateManager.AddDeviceState(deviceInfo, applicationName);
                        Tracer.Trace($"DeviceStateManager.ConfigurationUiSynchronizer.SetSyncMode(): deviceState.DeviceInfo.Type: {deviceState.DeviceInfo.Type}, deviceState.DeviceInfo.DeviceId: {deviceState.DeviceInfo.DeviceId}");
                    }
                }
                else
                {
                    // With follow mode off, the persisted current name replaces the name passed
                    // in; with it on, the passed name is used for the new states.
                    if (!this._evteFen.StateManager.GetFollowActiveApplicationMode(deviceType))
                    {
                        applicationName = this._evteFen.StateManager.GetCurrentApplicationName(deviceType);
                    }
                    DeviceState deviceState;
                    while ((deviceState = this._evteFen.StateManager.GetDeviceStates().FirstOrDefault(d => d.DeviceInfo.Type == deviceType && d.DeviceMode.IsSyncMode())) != null)
                    {
                        var deviceId = deviceState.DeviceInfo.DeviceId;
                        this._evteFen.StateManager.RemoveDeviceState(deviceId);
                    }
                    // Cleared before AddDeviceState so the recreated states start in Normal mode.
                    this._syncDeviceType = DeviceType.None;
                    foreach (var deviceInfo in this._evteFen.DeviceManager.EnumerateDevices(deviceType))
                    {
                        deviceState = this._evteFen.StateManager.AddDeviceState(deviceInfo, applicationName);
                        // Restores the profile states snapshotted on entry, when the recreated
                        // state is a DeviceState20 and a snapshot exists for its id.
                        if (deviceState is DeviceState20 deviceState20 && this._deviceStatesDictionary.TryGetValue(deviceInfo.DeviceId, out var deviceStatesDictionary) && deviceStatesDictionary != null)
                        {
                            foreach (var deviceStateData in deviceStatesDictionary.States)
                            {
                                deviceState20.AddProfileState(deviceStateData.ApplicationName, deviceStateData.ProfileName, deviceStateData.ModeName, deviceStateData.WorkspaceName, deviceStateData.TouchPageName, deviceStateData.EncoderPageName, deviceStateData.WheelPageName);
                            }
                        }
                        // Re-resolves the type's application state for each recreated device and
                        // pushes the result to it, even when the resolve step was refused by a
                        // lock.
                        if (this._evteFen.StateManager.GetFollowActiveApplicationMode(deviceType))
                        {
                            this._evteFen.StateManager.ResetApplicationState(deviceType);
                        }
                        else
                        {
                            this._evteFen.StateManager.SetApplicationState(deviceType, applicationName);
                        }
                        var applicationState = this._evteFen.StateManager.GetApplicationState(deviceType);
                        deviceState.OnApplicationStateChanged(applicationState.Application, applicationState.ModeName);
                        Tracer.Trace($"DeviceStateManager.ConfigurationUiSynchronizer.SetSyncMode(): deviceState?.DeviceInfo.Type: {deviceState?.DeviceInfo.Type}, deviceState?.DeviceInfo.DeviceId: {deviceState?.DeviceInfo.DeviceId}, application: {applicationState.Application?.Name}, modeName: {applicationState.ModeName}");
                    }
                }
            }
            /// <summary>
            /// Compares the enum numerically, so DeviceType.None, the value 0, counts as no type in
            /// sync mode.
            /// </summary>
            private bool IsAnyDeviceInSyncMode()
            {
                return this._syncDeviceType > 0;
            }
        }
        /// <summary>
        /// The application, mode and plugin last applied to one device type by
        /// ForceApplicationState.
        /// </summary>
        private class ApplicationState
        {
            public SupportedApplication Application { get; set; }
            public string ModeName { get; set; }
            public Plugin Plugin { get; set; }
            public ApplicationState(SupportedApplication application, string modeName, Plugin plugin)
            {
                this.Application = application;
                this.ModeName = modeName;
                this.Plugin = plugin;
            }
            /// <summary>
            /// Compares application name and mode case-insensitively; the plugin is not compared.
            /// </summary>
            public bool IsSameAs(SupportedApplication application, string modeName)
            {
                return this.Application.Name.EqualsNoCase(application.Name) && this.ModeName.EqualsNoCase(modeName);
            }
        }
    }
}
