/*
 * Keeps one application state per device type and one DeviceState per connected device id, and
 * moves them when the foreground process, a browser tab URL, a plugin mode or the configuration
 * window changes. Start loads per-type settings, builds states for devices already connected and
 * subscribes to device, profile, process, browser and window events; Stop unsubscribes and clears
 * them. Process changes are only signalled from the event and are resolved on a background task
 * under _stateLock. Most paths end in ForceApplicationState, which pushes the application and mode
 * to matching device states. The nested ConfigurationUiSynchronizer queues configuration-window
 * mirror requests and swaps device states between normal and synchronized modes.
 */
namespace EvteFen;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using Newtonsoft.Json;

using EvteFen.Devices;
using EvteFen.Devices.Zalbevan2Devices;
using EvteFen.Devices.Zalbevan7Devices;

/// <summary>
/// State is held at two levels. Per device type there are application names, follow mode, lock and
/// ApplicationState. Per device id there is a DeviceState. Device states are created with the
/// current per-type application, and afterwards they receive every change that
/// ForceApplicationState makes for their type.
/// </summary>
public class DeviceStateManager
{
    private readonly INativeApi _nativeApi;
    private readonly INativeMethods _nativeMethods;
    /// <summary>
    /// Guards the per-type and per-device dictionaries across event threads and the background
    /// tasks. As a C# Monitor it can be re-entered by the thread that holds it, and the nesting
    /// here relies on that. ProcessActivatedAction, Reset, VerifyApplications and the event
    /// handlers hold it while calling ForceApplicationState, AddDeviceState or RemoveDeviceState,
    /// which take it again.
    /// </summary>
    private readonly object _stateLock = new Object();
    private readonly EvteFen _evteFen;
    /// <summary>
    /// Runs ProcessActivatedAction away from the event thread; OnProcessActivated and WakeUp only
    /// signal it. It is started in Start and stopped in Stop.
    /// </summary>
    private readonly BackgroundTask _processActivatedAction;
    /// <summary>
    /// Created in the constructor, but its background task is started by Start and stopped by Stop.
    /// As a nested class it also calls this class's private members through _evteFen.StateManager.
    /// </summary>
    private readonly ConfigurationUiSynchronizer _synchronizer;

    /// <summary>
    /// These three references are filled from _evteFen in Start and set to null in Stop, so the
    /// members that use them expect to run between the two calls.
    /// </summary>
    private PluginManager _pluginManager;
    private ZalbevanDeviceManager _zalbevanDeviceManager;
    private SupportedApplicationManager _profileManager;
    /// <summary>
    /// Non-null only between Start and Stop; Stop uses it as its started flag.
    /// </summary>
    private INativeProcessEvents _nativeProcessEvents;

    /// <summary>
    /// Process id of the last foreground process seen by ProcessActivatedAction, starting at -1 so
    /// the first process seen is treated as new. Unlike ActiveProcessId it is also updated when the
    /// configuration window is activated. Repeat signals for that window therefore return early,
    /// while the Active* properties keep describing the process before it.
    /// </summary>
    private int _processId = -1;
    private int _activeProcessId;
    private string _activeProcessName;
    private string _activeProcessFilePath;
    /// <summary>
    /// Last application applied per type that was neither the default nor a hidden plugin
    /// application. GetLastSeenApplicationName falls back to the default when the entry is missing
    /// or disabled, and UnlockApplication restores this name in non-follow mode.
    /// </summary>
    private readonly Dictionary<DeviceType, String> _lastSeenApplicationNames = new Dictionary<DeviceType, String>();
    /// <summary>
    /// Current application name per type as chosen through SetCurrentApplicationName. It is
    /// persisted under the device type's name and can differ from the applied ApplicationState, for
    /// example while another application is locked.
    /// </summary>
    private readonly Dictionary<DeviceType, String> _currentApplicationsNames = new Dictionary<DeviceType, String>();
    /// <summary>
    /// Follow-active-application flag per type. A missing key reads as false in
    /// GetFollowActiveApplicationMode. Start fills every supported type from settings with true as
    /// default, and OnDeviceConnected adds true for other types.
    /// </summary>
    private readonly Dictionary<DeviceType, Boolean> _followActiveApplicationModes = new Dictionary<DeviceType, Boolean>();
    /// <summary>
    /// Applied application, mode and plugin per type. A key with a null value means the type is
    /// known but nothing was applied yet. A missing key makes GetApplicationState throw, which is
    /// why Start and OnDeviceConnected add null entries first.
    /// </summary>
    private readonly Dictionary<DeviceType, ApplicationState> _applicationStates = new Dictionary<DeviceType, ApplicationState>();
    /// <summary>
    /// At most one locked application name per type; while it is set, SetApplicationState refuses
    /// any other application for that type.
    /// </summary>
    private readonly Dictionary<DeviceType, String> _lockedApplications = new Dictionary<DeviceType, String>();
    /// <summary>
    /// Device states keyed by device id. Entries change through AddDeviceState and
    /// RemoveDeviceState, which hook and unhook the state events, and through the bulk clear in
    /// Stop. The nested synchronizer reads this dictionary directly.
    /// </summary>
    private readonly DictionaryNoCase<DeviceState> _deviceStates = new DictionaryNoCase<DeviceState>();

    public DeviceStateManager(INativeApi nativeApi, EvteFen evteFen)
    {
        this._nativeApi = nativeApi;
        // Fetched once; ProcessActivatedAction uses it to query the foreground process on every
        // pass.
        this._nativeMethods = this._nativeApi.GetNativeMethods();
        this._evteFen = evteFen;
        this._processActivatedAction = new BackgroundTask(this.ProcessActivatedAction, nameof(this.ProcessActivatedAction));
        this._synchronizer = new ConfigurationUiSynchronizer(nativeApi, this._evteFen);
    }

    public ConfigurationUiSynchronizer Synchronizer => this._synchronizer;

    /// <summary>
    /// Raised by AddDeviceState and RemoveDeviceState only when their raiseEvent argument is true.
    /// Device states replaced by Reset, by sync-mode switches or by synchronize retries therefore
    /// raise no added or removed event.
    /// </summary>
    public event EventHandler<DeviceStateChangedEventArgs> DeviceStateAdded;

    public event EventHandler<DeviceStateRemovedEventArgs> DeviceStateRemoved;

    /// <summary>
    /// Relayed from the StateChanged event of each hooked DeviceState, with this manager as sender
    /// and the original arguments.
    /// </summary>
    public event EventHandler<DeviceStateChangedEventArgs> DeviceStateChanged;

    public event EventHandler<DeviceStateSyncRequestEventArgs> DeviceSyncRequest;

    public event EventHandler<FollowActiveApplicationModeChangedEventArgs> FollowActiveApplicationModeChanged;

    public event EventHandler<CurrentApplicationChangedEventArgs> CurrentApplicationChanged;

    /// <summary>
    /// Raised by ForceApplicationState after the device states were updated. It is not raised when
    /// the requested application and mode equal the current state.
    /// </summary>
    public event EventHandler<ApplicationStateChangedEventArgs> ApplicationStateChanged;

    /// <summary>
    /// Raised by LockApplication only for a new lock, and by UnlockApplication on every call, even
    /// when nothing was locked.
    /// </summary>
    public event EventHandler<ApplicationLockChangedEventArgs> ApplicationLockChanged;

    public event EventHandler<EventArgs> ResetScreenSaverRequest;

    /// <summary>
    /// Set only by ProcessActivatedAction and never to the configuration window's process.
    /// ResetApplicationState matches applications against ActiveProcessName and
    /// ActiveProcessFilePath.
    /// </summary>
    public Int32 ActiveProcessId
    {
        get => this._activeProcessId;
        private set => this._activeProcessId = value;
    }

    public String ActiveProcessName
    {
        get => this._activeProcessName;
        private set => this._activeProcessName = value;
    }

    public String ActiveProcessFilePath
    {
        get => this._activeProcessFilePath;
        private set => this._activeProcessFilePath = value;
    }

    /// <summary>
    /// Must run once the EvteFen managers exist, since it caches them, and before other members
    /// that use those managers. The settings loop runs before devices are enumerated so that each
    /// new device state starts with a resolved application name. The process task starts only after
    /// every supported type has an application state entry.
    /// </summary>
    public void Start()
    {
        this._pluginManager = this._evteFen.PluginManager;
        this._zalbevanDeviceManager = this._evteFen.DeviceManager;
        this._profileManager = this._evteFen.ProfileManager;

        // Get the follow active application mode and the last seen application name for each device:
        this._followActiveApplicationModes.Clear();
        // Only the types listed by SupportedDevices.DeviceTypes get entries here; other types get
        // theirs in OnDeviceConnected. The follow mode is read from a key built from the type name
        // and defaults to true.
        foreach (var deviceType in SupportedDevices.DeviceTypes)
        {
            // Get the follow active application mode (enabled by default):
            this._followActiveApplicationModes[deviceType] = ZalbevanSettings.Instance.Get($"FollowActiveApplicationMode{deviceType}", true, nameof(DeviceStateManager));

            Tracer.Verbose($"GetFollowActiveApplicationMode([{deviceType}]): {this._followActiveApplicationModes[deviceType]} / {this.GetFollowActiveApplicationMode(deviceType)}");

            // Get the last seen application name, so that it can be restored later if needed:
            var applicationName = ZalbevanSettings.Instance.Get(deviceType.ToString(), (String)null, nameof(DeviceStateManager));

            Tracer.Verbose($"GetLastSeenApplicationName([{deviceType}]): {applicationName}");

            // A stored name is kept only if it is non-empty, known for this type and enabled;
            // otherwise the default application name is used. For example, a stored name whose
            // application has since been disabled falls back to the default name here, before any
            // state is applied.
            if (String.IsNullOrEmpty(applicationName) || !this._profileManager.TryGetApplication(deviceType, applicationName, out var application) || !application.IsEnabled)
            {
                applicationName = this._profileManager.GetDefaultApplicationName();
                Tracer.Trace($"Preferred application is not enabled. Default '{applicationName}' is used.");
            }

            // The application state entry is set to null just below so that GetApplicationState
            // finds the key. Without it, ForceApplicationState would throw instead of treating the
            // type as having no previous state.
            Tracer.Verbose($"Current application is [{applicationName}] on device [{deviceType}].");

            // Reset the application state (following the current process if needed):
            this._applicationStates[deviceType] = null;

            // In follow mode the followed process decides. ResetApplicationState returns false
            // while ActiveProcessName is empty, which holds on a first Start: only
            // ProcessActivatedAction sets that name, and its task starts later in this method.
            // Otherwise the resolved name is applied, which fails when another application is
            // locked for the type. Either failure falls back to the default application name.
            if (!(this.GetFollowActiveApplicationMode(deviceType) ? this.ResetApplicationState(deviceType) : this.SetApplicationState(deviceType, applicationName)))
            {
                // Unable to set the last seen application for the device or reset it to the default application:
                applicationName = this._profileManager.GetDefaultApplicationName();

                Tracer.Verbose($"First time on device [{deviceType}], select the default application [{applicationName}]");

                // The result is ignored, so a type whose default application also cannot be
                // applied keeps a null application state. The default name is still stored below.
                this.SetApplicationState(deviceType, applicationName);
            }

            // Store the current application name for the device:
            this._currentApplicationsNames[deviceType] = applicationName;

            // In follow mode the name stored just above is the resolved settings name, not the
            // application picked by ResetApplicationState. The two agree only when follow mode
            // fell back to the default.
            Tracer.Verbose($"GetCurrentApplicationName([{deviceType}]): {this._currentApplicationsNames[deviceType]} / {this.GetCurrentApplicationName(deviceType)}");

            // Store the last seen application name for the device:
            this._lastSeenApplicationNames[deviceType] = applicationName;
        }

        // Add device state items for all connected devices:
        this._zalbevanDeviceManager.DeviceConnected += this.OnDeviceConnected;
        // The handlers are attached before enumerating. If a device is reported both by the event
        // and by the enumeration, AddDeviceState returns the existing state for the known id, so
        // no second state is created.
        this._zalbevanDeviceManager.DeviceDisconnected += this.OnDeviceDisconnected;
        // Initial devices raise DeviceStateAdded too, because raiseEvent is true.
        // GetCurrentApplicationName maps a missing or disabled name to the default before the name
        // is handed to the new state.
        foreach (var deviceInfo in this._zalbevanDeviceManager.EnumerateDevices())
        {
            // Unlike when keeping a ghost device state around, normally the 'DeviceState.ProfileState' property is null,
            // so a method shouldn't be called that can create one with a possibly outdated application name.
            // Pass in the identifier of a valid ZalbevanApplications entry to avoid this mistake:
            this.AddDeviceState(deviceInfo, this.GetCurrentApplicationName(deviceInfo.Type), true);
        }

        // Initialize the profile manager
        this._profileManager.ApplicationListChanged += this.OnApplicationListChanged;

        // Refresh the current application and sync mode state every time the application changes:
        this._profileManager.ApplicationChanged += this.OnApplicationChanged;

        // Start new window detection:
        this._processActivatedAction.Start();

        // Initialize the native methods to detect active process change events
        this._nativeProcessEvents = this._nativeApi.GetNativeProcessEvents();
        // The native process source is obtained last. Stop checks that _nativeProcessEvents is
        // non-null before tearing anything down.
        this._nativeProcessEvents.ProcessActivated += this.OnProcessActivated;

        // Both window events lead to Synchronizer.Desynchronize, which queues a request to leave
        // sync mode based on the foreground process at that moment.
        this._evteFen.ConfigurationWindow.Deactivated += this.OnConfigurationWindowDeactivated;
        this._evteFen.ConfigurationWindow.Stopped += this.OnConfigurationWindowStopped;

        // Initialize various Application Launcher types
        this._evteFen.WebExtensionManager.UrlChanged += this.OnBrowserUrlChanged;

        // Start sync to configuration window if needed
        this.Synchronizer.Start();
    }

    public void Stop()
    {
        // Returns at once when Start never got this far or Stop already ran, because only Start
        // sets _nativeProcessEvents and this method clears it.
        if (this._nativeProcessEvents == null)
        {
            return;
        }

        // Stop sync to configuration window if needed
        this.Synchronizer.Stop();

        // Stop and cleanup window change detection action
        this._processActivatedAction.Stop();

        this._evteFen.WebExtensionManager.UrlChanged -= this.OnBrowserUrlChanged;

        // Remove native methods to detect active process change events
        this._nativeProcessEvents.ProcessActivated -= this.OnProcessActivated;
        this._nativeProcessEvents = null;

        // Unhook all events
        this._evteFen.ConfigurationWindow.Deactivated -= this.OnConfigurationWindowDeactivated;
        this._evteFen.ConfigurationWindow.Stopped -= this.OnConfigurationWindowStopped;

        this._profileManager.ApplicationListChanged -= this.OnApplicationListChanged;
        this._profileManager.ApplicationChanged -= this.OnApplicationChanged;

        this._zalbevanDeviceManager.DeviceConnected -= this.OnDeviceConnected;
        this._zalbevanDeviceManager.DeviceDisconnected -= this.OnDeviceDisconnected;

        // Stop and remove all device states:
        foreach (var deviceState in this._deviceStates.Values)
        {
            // Each device state is stopped and the dictionary is cleared in one pass. Unlike
            // RemoveDeviceState, this raises no DeviceStateRemoved event.
            deviceState.Stop();
        }
        this._deviceStates.Clear();

        // Remove the hidden plugin mode change event handlers:
        foreach (var applicationState in this._applicationStates.Values)
        {
            // Entries may hold null (type known, nothing applied), hence the null-conditional
            // check before detaching the plugin's ModeChanged handler.
            if (applicationState?.Plugin != null)
            {
                applicationState.Plugin.ModeChanged -= this.OnPluginModeChanged;
            }
        }
        // The lock, follow-mode and name dictionaries are kept. A later Start reloads follow modes
        // and names from settings, but locks survive a Stop and Start.
        this._applicationStates.Clear();

        this._pluginManager = null;
        this._zalbevanDeviceManager = null;
        this._profileManager = null;
    }

    /// <summary>
    /// Rebuilds every device state of one type. Each state is removed without an event and added
    /// again with the current application name for the type. A device that the device manager no
    /// longer knows stays removed.
    /// </summary>
    public void Reset(DeviceType deviceType)
    {
        lock (this._stateLock)
        {
            // ToList takes a snapshot of the ids first, because the loop body removes and adds
            // entries in _deviceStates while it runs.
            foreach (var deviceId in this._deviceStates
                .Where(kvp => (kvp.Value.DeviceInfo.Type == deviceType))
                .Select(x => x.Key)
                .ToList())
            {
                if (!this.RemoveDeviceState(deviceId))
                {
                    continue;
                }

                if (!this._zalbevanDeviceManager.TryGetDevice(deviceId, out var deviceInfo))
                {
                    continue;
                }

                this.AddDeviceState(deviceInfo, this.GetCurrentApplicationName(deviceType));
            }
        }
    }

    // Current application handling:

    public String GetLastSeenApplicationName(DeviceType deviceType)
    {
        // We haven't seen a name before, or the name we have seen is not supported and/or not enabled by now:
        if (!this._lastSeenApplicationNames.TryGetValue(deviceType, out var lastApplicationName) ||
            !this._evteFen.ProfileManager.IsApplicationEnabled(deviceType, lastApplicationName))
        {
            // The default name is returned both when no name was recorded for the type and when
            // the recorded one is no longer enabled. The stored entry itself is left unchanged
            // here.
            return this._evteFen.ProfileManager.GetDefaultApplicationName();
        }

        return lastApplicationName;
    }

    public String GetCurrentApplicationName(DeviceType deviceType)
    {
        if (!this._currentApplicationsNames.TryGetValue(deviceType, out var currentApplicationName) ||
            !this._evteFen.ProfileManager.IsApplicationEnabled(deviceType, currentApplicationName))
        {
            // Like GetLastSeenApplicationName, this never returns a stored name that is disabled.
            // Callers can therefore see the default name while the dictionary still holds the old
            // one.
            return this._evteFen.ProfileManager.GetDefaultApplicationName();
        }

        return currentApplicationName;
    }

    /// <summary>
    /// Persists and stores the name, and raises CurrentApplicationChanged, only when it differs
    /// case-insensitively from GetCurrentApplicationName. In follow mode it returns true without
    /// touching the applied state. Otherwise it returns the result of SetApplicationState, which is
    /// false when another application is locked.
    /// </summary>
    public Boolean SetCurrentApplicationName(DeviceType deviceType, String currentApplicationName)
    {
        // The comparison is against the effective name. If the stored name is disabled and the
        // default name is passed in, the two already match, so nothing is persisted or raised.
        if (!this.GetCurrentApplicationName(deviceType).EqualsNoCase(currentApplicationName))
        {
            Tracer.Trace($"SetCurrentApplicationName(): {currentApplicationName} on {deviceType}");

            // Store the name on disk
            ZalbevanSettings.Instance.Set(deviceType.ToString(), currentApplicationName, nameof(DeviceStateManager));

            // Store the current application name changed on the specified (virtual) device:
            this._currentApplicationsNames[deviceType] = currentApplicationName;

            // Raise "current application changed" event:
            this.CurrentApplicationChanged?.Invoke(this, new CurrentApplicationChangedEventArgs(deviceType, currentApplicationName));
        }

        // Set the current application name in the application state manager if the sync feature is disabled:
        return this.GetFollowActiveApplicationMode(deviceType) || this.SetApplicationState(deviceType, currentApplicationName);
    }

    /// <summary>
    /// Resolves the current name to a SupportedApplication. When the name is unknown or its
    /// application disabled, it switches the type to the default name and looks that up instead.
    /// The result can still be null when the default application cannot be found.
    /// </summary>
    public SupportedApplication GetCurrentApplication(DeviceType deviceType)
    {
        // Get the current application name:
        var currentApplicationName = this.GetCurrentApplicationName(deviceType);

        // Try to get the SupportedApplication object for the specified (virtual) device:
        var currentApplication = this._profileManager.GetApplication(deviceType, currentApplicationName);

        // Check if no SupportedApplication could be found or the application is currently disabled:
        if ((currentApplication is null) || (currentApplication.IsEnabled == false))
        {
            // Get the default application name:
            var defaultApplicationName = this._profileManager.GetDefaultApplicationName();

            Tracer.Trace($"Current application [{currentApplicationName}] is no longer available. Default [{defaultApplicationName}] is used.");

            // Set the default application name and retrieve the SupportedApplication object through it:
            this.SetCurrentApplicationName(deviceType, defaultApplicationName);
            // Reads the name back through GetCurrentApplicationName because
            // SetCurrentApplicationName may skip storing when the effective name already is the
            // default. Both routes resolve to the default name.
            currentApplication = this._profileManager.GetApplication(deviceType, this.GetCurrentApplicationName(deviceType));
        }

        return currentApplication;
    }

    //
    // Specific functionality for application sync feature: 
    //

    public Boolean GetFollowActiveApplicationMode(DeviceType deviceType) => this._followActiveApplicationModes.TryGetValue(deviceType, out var followActiveApplication) && followActiveApplication;

    /// <summary>
    /// Persists the mode and raises FollowActiveApplicationModeChanged only on an actual change.
    /// While the synchronizer mirrors the type, it returns true without touching state. Otherwise,
    /// when following, it re-resolves the application from the foreground process. When not
    /// following, it returns true and keeps the applied state.
    /// </summary>
    public Boolean SetFollowActiveApplicationMode(DeviceType deviceType, Boolean followActiveApplication)
    {
        // Update the follow active application mode if it has changed:
        if (this.GetFollowActiveApplicationMode(deviceType) != followActiveApplication)
        {
            // Persist the chanage
            ZalbevanSettings.Instance.Set($"FollowActiveApplicationMode{deviceType}", followActiveApplication, nameof(DeviceStateManager));
            // Store the change locally:
            this._followActiveApplicationModes[deviceType] = followActiveApplication;

            // Raise "follow active application mode changed" event:
            this.FollowActiveApplicationModeChanged?.Invoke(this, new FollowActiveApplicationModeChangedEventArgs(deviceType, followActiveApplication));
        }

        // Reset the application state (following the current process if needed)
        return this.Synchronizer.IsDeviceInSyncMode(deviceType) || this.ResetFollowActiveApplicationMode(deviceType);
    }

    /// <summary>
    /// True when not following. Otherwise it returns the result of ResetApplicationState, which is
    /// false, for example, when no foreground process is known yet or a different application is
    /// locked.
    /// </summary>
    public Boolean ResetFollowActiveApplicationMode(DeviceType deviceType) => this.GetFollowActiveApplicationMode(deviceType) ? this.ResetApplicationState(deviceType) : true;

    // Application state handling for all connected devices:

    private Boolean SetApplicationState(DeviceType deviceType, String applicationName)
    {
        // An unknown name falls back to the type's default application. Disabled applications are
        // not filtered out here.
        var application = this._profileManager.GetApplication(deviceType, applicationName) ?? this._profileManager.GetDefaultApplication(deviceType);
        return this.SetApplicationState(deviceType, application, null);
    }

    /// <summary>
    /// Throws for a type with no entry at all. A null entry is returned as null, which
    /// ForceApplicationState treats as no previous state.
    /// </summary>
    private ApplicationState GetApplicationState(DeviceType deviceType)
    {
        if (!this._applicationStates.TryGetValue(deviceType, out var applicationState))
        {
            throw SupportedDevices.GetNotSupportedException(deviceType, "Unable to get the application state");
        }
        return applicationState;
    }

    /// <summary>
    /// Re-applies the application that matches the last recorded foreground process. This uses the
    /// profile manager's process lookup, not the plugin-aware GetApplicationByProcessName further
    /// down. A match that is disabled is replaced by the default application.
    /// </summary>
    private Boolean ResetApplicationState(DeviceType deviceType)
    {
        // Get the active process name on the host:
        var processName = this.ActiveProcessName;
        // There is nothing to follow before ProcessActivatedAction has recorded a foreground
        // process.
        if (String.IsNullOrEmpty(processName))
        {
            return false;
        }

        // Get the running application:
        var followedApplication = this._profileManager.GetApplicationByProcessName(deviceType, processName, this.ActiveProcessFilePath) ?? this._profileManager.GetDefaultApplication(deviceType);
        if ((followedApplication is null) || (followedApplication.IsEnabled == false))
        {
            followedApplication = this._profileManager.GetDefaultApplication(deviceType);
        }
        return this.SetApplicationState(deviceType, followedApplication, null);
    }

    /// <summary>
    /// Every state change except LockApplication's goes through here. It returns false for any
    /// application other than the locked one for the type, comparing names case-insensitively.
    /// Otherwise it forwards to ForceApplicationState. When a lock exists, the application must be
    /// non-null, since its Name is read.
    /// </summary>
    private Boolean SetApplicationState(DeviceType deviceType, SupportedApplication application, String modeName)
    {
        // Verify the maybe locked application or otherwise set the new application immediately:
        var lockedApplicationName = this.GetLockedApplicationName(deviceType);
        if (!String.IsNullOrEmpty(lockedApplicationName))
        {
            // Handle the locked application state:
            if (!lockedApplicationName.EqualsNoCase(application.Name))
            {
                Tracer.Warning($"Application [{lockedApplicationName}] is locked on device [{deviceType}]");
                return false;
            }
        }

        // Set the device application state:
        return this.ForceApplicationState(deviceType, application, modeName);
    }

    /// <summary>
    /// Applies an application and mode to a device type regardless of locks. It returns false for
    /// an unsupported type, a null application, a native plugin that the plugin manager does not
    /// know, or a mode that cannot be resolved. It returns true without side effects when the
    /// application and mode equal the current state.
    /// </summary>
    private Boolean ForceApplicationState(DeviceType deviceType, SupportedApplication application, String modeName)
    {
        lock (this._stateLock)
        {
            // No device type, no application state.
            if (!SupportedDevices.IsDeviceSupported(deviceType))
            {
                Tracer.Error($"Unsupported device [{deviceType}]");
                return false;
            }

            // Verify the maybe locked application and/or set the new application
            if (application == null)
            {
                Tracer.Error("Unable to set the application state without the application");
                return false;
            }

            // Returns the specified plugin or null:
            var pluginContext = (application.HasNativePlugin ? this._pluginManager.GetPlugin(application.NativePluginName) : null);
            // A native-plugin application without a loaded plugin is rejected here. Later lines
            // can therefore rely on newState.Plugin being non-null whenever HasNativePlugin is
            // true.
            if (application.HasNativePlugin && pluginContext == null)
            {
                Tracer.Error($"Unknown native plugin identifier [{application.NativePluginName}]");
                return false;
            }

            // Get the application state, after which we can determine the previous and the changed application states:
            if (modeName == null)
            {
                // Modes are resolved in this order: the caller's modeName, then the plugin's
                // current mode or submode, then the application's first mode. For example, a
                // plugin application whose plugin reports no mode, with modes A and B, gets A.
                modeName = pluginContext?.CurrentModeOrSubmode?.Name;
            }
            if (modeName == null)
            {
                modeName = application.Modes.FirstOrDefault()?.Name;
            }
            if (String.IsNullOrEmpty(modeName) == true)
            {
                Tracer.Error("DUI plugin default mode identifier is unknown");
                return false;
            }
            // Requires case-insensitive equality on both application name and mode. When it holds,
            // no handlers move, no device state is touched and no event is raised. This also stops
            // a plugin mode notification from re-applying an unchanged mode.
            var previousState = this.GetApplicationState(deviceType);
            if (previousState?.IsSameAs(application, modeName) == true)
            {
                return true;
            }

            // Handle the hidden plugin mode changed event:
            if (previousState?.Plugin != null)
            {
                // The previous plugin's handler is removed before the new one is added. Switching
                // back to the same plugin therefore does not stack a second subscription from this
                // manager.
                previousState.Plugin.ModeChanged -= this.OnPluginModeChanged;
            }

            // Set the new application and its mode:
            Tracer.Trace($"Set application [{deviceType}]: {application?.Name} ({modeName}) - {pluginContext?.Name}");
            var newState = new ApplicationState(application, modeName, pluginContext);
            this._applicationStates[deviceType] = newState;

            // Handle the hidden plugin mode changed event:
            if (newState.Plugin != null)
            {
                newState.Plugin.ModeChanged += this.OnPluginModeChanged;
            }

            // Update the last seen application name, unless we're switching to the default application:
            if (!this.IsDefaultApplication(newState.Application.Name))
            {
                // Don’t remember the Kustom plugin application if we weren’t asked for it, and it wasn’t explicitly set
                var isHiddenByUs = newState.Application.HasNativePlugin && newState.Plugin.IsHiddenPlugin;
                // The plugin is non-null here whenever HasNativePlugin holds, per the check above.
                // The last seen name therefore records only visible, non-default applications,
                // which is what UnlockApplication restores.
                if (!isHiddenByUs)
                {
                    this._lastSeenApplicationNames[deviceType] = newState.Application.Name;
                }
            }

            // Update the device list:
            this.InvokeDeviceStates(deviceType, device => device.OnApplicationStateChanged(newState.Application, newState.ModeName));

            // Raise "application changed" event:
            this.ApplicationStateChanged?.Invoke(this, new ApplicationStateChangedEventArgs(deviceType, newState.Application.Name, newState.ModeName));

            // Each device's OnApplicationStateChanged and the ApplicationStateChanged handlers
            // above ran synchronously while _stateLock was held.
            Tracer.Trace($"Set application [{deviceType}]: {application.Name} ({modeName})");
            return true;
        }
    }

    // Events:

    private void OnConfigurationWindowDeactivated(Object sender, EventArgs e)
    {
        // Leaving the configuration window ends mirroring. Desynchronize reads the foreground
        // process now and queues a desync request for the synchronizer's task. Exceptions are
        // logged and not rethrown, so a failure does not propagate to the window's event.
        lock (this._stateLock)
        {
            try
            {
                Tracer.Trace("Configuration deactivated.");
                this.Synchronizer.Desynchronize();
            }
            catch (Exception exc)
            {
                Tracer.Trace(exc, "Failed to follow on exit");
            }
        }
    }

    /// <summary>
    /// Performs the same desync as OnConfigurationWindowDeactivated, for when the configuration
    /// window stops.
    /// </summary>
    private void OnConfigurationWindowStopped(Object sender, EventArgs e)
    {
        lock (this._stateLock)
        {
            try
            {
                Tracer.Trace("Stopping the configuration window...");
                this.Synchronizer.Desynchronize();
            }
            catch (Exception exc)
            {
                Tracer.Trace(exc, "Failed to stop sync when the configuration window stops");
            }
        }
    }

    /// <summary>
    /// Only signals the background task, so the native event thread does no lookups and takes no
    /// lock.
    /// </summary>
    private void OnProcessActivated(Object sender, NativeProcessEventArgs e)
    {
        this._processActivatedAction.Signal();
    }

    /// <summary>
    /// Each pass reads the foreground process and ignores repeats and the configuration window. It
    /// then records the process and, for every following type, applies the plugin-aware match or
    /// the default application. The loop repeats until a pass sees the stored process id again. A
    /// switch that happens while types are being updated is therefore picked up before returning.
    /// </summary>
    private void ProcessActivatedAction()
    {
        lock (this._stateLock)
        {
            try
            {
                // Primary loop to update device with new window + app info
                while (true)
                {
                    // Raw activated window
                    var activeProcess = this._nativeMethods.GetActiveProcess();
                    if (activeProcess == null)
                    {
                        // A null result means the platform cannot report the foreground process,
                        // so nothing is tracked.
                        ProcessActivationLogger.Instance.WriteLine("Active window detection not supported on this platform", isTitle: false);
                        return;
                    }
                    // If previously stored (but non-default) process already matches, ignore it, don't do anything
                    if (this._processId == activeProcess.ProcessId)
                    {
                        // This is also the normal exit of the loop: the pass after a change finds
                        // the same id and returns.
                        return;
                    }
                    // Stored before the configuration-window check, so that window's id is
                    // remembered and its repeat signals stop at the check above. The Active*
                    // properties still describe the previous process.
                    this._processId = activeProcess.ProcessId;

                    // Don't change current app if we are activating the Configuration app itself
                    if (this._evteFen.ConfigurationWindow.IsProcessActivated(activeProcess.ProcessName))
                    {
                        return;
                    }

                    // New window
                    this.ActiveProcessId = activeProcess.ProcessId;
                    this.ActiveProcessName = activeProcess.ProcessName;
                    this.ActiveProcessFilePath = activeProcess.ProcessFilePath;

                    ProcessActivationLogger.Instance.WriteLine($"New window: {this.ActiveProcessId} {this.ActiveProcessName} {this.ActiveProcessFilePath}.", isTitle: false);

                    // Unlike OnBrowserUrlChanged, this loop does not skip device types that the
                    // synchronizer is mirroring.
                    foreach (var device in SupportedDevices.DeviceTypes)
                    {
                        // Don't change current app if the current mode isn't following active app
                        if (!this.GetFollowActiveApplicationMode(device))
                        {
                            ProcessActivationLogger.Instance.WriteDevice(device, "not following the active application");
                            continue;
                        }

                        // Try to get a matching SupportedApplication object, or the default application if there's no match
                        var supportedApplication = GetApplicationByProcessName(device, this.ActiveProcessName, this.ActiveProcessFilePath);

                        // The current name is updated first. With follow mode on,
                        // SetCurrentApplicationName does not apply state, so the
                        // SetApplicationState call below is what switches the device. A lock on
                        // another application makes that call return false without changing
                        // anything.
                        ProcessActivationLogger.Instance.WriteDevice(device, supportedApplication.Name);
                        // Update cache
                        this.SetCurrentApplicationName(device, supportedApplication.Name);
                        // Change to current app
                        this.SetApplicationState(device, supportedApplication, null);
                    }
                }
            }
            catch (Exception E)
            {
                // Any exception ends the whole pass, including the remaining device types, and is
                // only logged.
                Tracer.Trace(E, "Unable to update current active application");
                ProcessActivationLogger.Instance.WriteLine($"Unable to get current window or update app state: {E.Message}.", isTitle: false);
            }
        }
    }

    /// <summary>
    /// A browser tab change retargets every type that follows the active application and is not
    /// mirrored by the configuration window. The match comes from plugins, with the default
    /// application used when no plugin claims the URL.
    /// </summary>
    private void OnBrowserUrlChanged(Object sender, WebExtensionUrlChangedEventArgs e)
    {
        lock (this._stateLock)
        {
            try
            {
                foreach (var zalbevanDeviceType in SupportedDevices.DeviceTypes)
                {
                    if (false == this.GetFollowActiveApplicationMode(zalbevanDeviceType))
                    {
                        continue;
                    }

                    if (this.Synchronizer.IsDeviceInSyncMode(zalbevanDeviceType))
                    {
                        continue;
                    }

                    var supportedApplication = this.GetApplicationByBrowserUrl(zalbevanDeviceType, e.TabInfo.Url);

                    this.SetCurrentApplicationName(zalbevanDeviceType, supportedApplication.Name);

                    this.SetApplicationState(zalbevanDeviceType, supportedApplication, null);
                }
            }
            catch (Exception E)
            {
                Tracer.Trace(E, "Unable to update current application state from the browser");
            }
        }
    }

    /// <summary>
    /// A hidden plugin's mode change is carried into the application state of each type whose
    /// current application belongs to that plugin. Types showing another application only get a
    /// warning.
    /// </summary>
    private void OnPluginModeChanged(Object sender, PluginModeChangedEventArgs e)
    {
        lock (this._stateLock)
        {
            VerifyHiddenPluginApplicationState(e.Plugin.Name);
        }

        void VerifyHiddenPluginApplicationState(String pluginName)
        {
            // Get the hidden plugin sender SupportedApplication object on supported device:
            foreach (var zalbevanDeviceType in SupportedDevices.DeviceTypes)
            {
                // Get the hidden plugin SupportedApplication object:
                var pluginApplication = this._profileManager.GetApplicationByPluginName(zalbevanDeviceType, pluginName);
                if (pluginApplication is null)
                {
                    continue;
                }
                // Verify if the specified device has an application state for the specified/hidden plugin application:
                var applicationState = this.GetApplicationState(zalbevanDeviceType);
                // Only the type currently showing the plugin's application is refreshed. It is
                // refreshed with the plugin's current mode or submode, and ForceApplicationState
                // ignores the call when that mode is unchanged.
                if (pluginApplication.Name.EqualsNoCase(applicationState.Application.Name) == false)
                {
                    Tracer.Warning($"Hidden/Kustom mode changed on device [{zalbevanDeviceType}] for [{pluginApplication.Name}], but not the current application [{applicationState.Application.Name}]");
                    continue;
                }

                // Refresh the application state and the Zalbevan plugin object:
                this.SetApplicationState(zalbevanDeviceType, applicationState.Application, applicationState.Plugin.CurrentModeOrSubmode?.Name);
            }
        }
    }

    /// <summary>
    /// Tries plugins in PluginContexts order, then the profile manager. For each plugin, a metadata
    /// match yields the plugin's hidden application. If that application is missing or disabled,
    /// the same plugin's IsProcessNameSupportedProxy is asked. The first enabled hit wins, so when
    /// two plugins claim the same process, the earlier one decides. Disabled matches are skipped
    /// and the search goes on.
    /// </summary>
    public Boolean TryGetApplicationByProcessName(DeviceType deviceType, String processName, String processFilePath, out SupportedApplication application)
    {
        // Enumerate all plugins and verify if their hidden/kustom application profiles or the plugins themselves support the specified process:
        foreach (var pluginContext in this._pluginManager.PluginContexts)
        {
            // Verify the metadata match and if the hidden/kustom application profile of the specified plugin is enabled:
            if (pluginContext.LibraryPackageMetadata.MatchesApplication(processName, processFilePath, null)
                && this._profileManager.TryGetApplicationByPluginName(deviceType, pluginContext.Name, out var hiddenApplication)
                && hiddenApplication.IsEnabled)
            {
                application = hiddenApplication;
                return true;
            }

            // Or verify if the plugin implementing the IClientApplicationProxy interface supports the process:
            var plugin = pluginContext.Plugin;
            // A plugin without a client application can match only through its metadata above.
            if (plugin.HasNoApplication)
            {
                continue;
            }
            if (plugin.ClientApplication.IsProcessNameSupportedProxy(processName, processFilePath) == false)
            {
                continue;
            }
            if (this._profileManager.TryGetApplicationByPluginName(deviceType, plugin.Name, out var customApplication) == false)
            {
                continue;
            }
            if (customApplication.IsEnabled == false)
            {
                continue;
            }
            application = customApplication;
            return true;
        }

        // The profile manager's own process mapping applies only when no plugin matched. A
        // disabled result there gives false rather than a further search.
        if (this._profileManager.TryGetApplicationByProcessName(deviceType, processName, processFilePath, out var impliedApplication) == true)
        {
            if (impliedApplication.IsEnabled == true)
            {
                application = impliedApplication;
                return true;
            }
        }

        application = null;
        return false;
    }

    /// <summary>
    /// Wraps TryGetApplicationByProcessName and falls back to whatever GetDefaultApplication
    /// returns for the type.
    /// </summary>
    private SupportedApplication GetApplicationByProcessName(DeviceType deviceType, String processName, String processFilePath)
    {
        // Returns the custom plugin associated with the provided process or the associated application, 
        if (this.TryGetApplicationByProcessName(deviceType, processName, processFilePath, out var application) && application.IsEnabled == true)
        {
            return application;
        }

        // Returns the default application or null:
        return this._profileManager.GetDefaultApplication(deviceType);
    }

    /// <summary>
    /// Uses the same per-plugin order as TryGetApplicationByProcessName, with a metadata URL match
    /// first and then IsBrowserUrlSupportedProxy. There is no profile-manager fallback: only
    /// plugins can claim a URL. For a URL that no plugin claims, the result is false, and
    /// GetApplicationByBrowserUrl then uses the default application.
    /// </summary>
    public Boolean TryGetApplicationByBrowserUrl(DeviceType deviceType, String browserUrl, out SupportedApplication application)
    {
        // Enumerate all hidden/kustom application profiles and verify if they support the specified URL:
        foreach (var pluginContext in this._pluginManager.PluginContexts)
        {
            // Verify the metadata for a URL match first
            if (pluginContext.LibraryPackageMetadata.MatchesBrowserUrl(browserUrl) == true)
            {
                // Verify if the hidden/kustom application profile of the specified plugin is enabled:
                if (this._profileManager.TryGetApplicationByPluginName(deviceType, pluginContext.Name, out var hiddenApplication) == true
                    && hiddenApplication.IsEnabled == true)
                {
                    // Return this match
                    application = hiddenApplication;
                    return true;
                }
            }

            // Or search dynamically if the plugin supports it
            var plugin = pluginContext.Plugin;
            if (plugin.HasNoApplication)
            {
                continue;
            }
            if (plugin.ClientApplication.IsBrowserUrlSupportedProxy(browserUrl) == false)
            {
                continue;
            }
            if (this._profileManager.TryGetApplicationByPluginName(deviceType, plugin.Name, out var customApplication) == false)
            {
                continue;
            }

            // Verify if application is enabled
            if (customApplication.IsEnabled == false)
            {
                continue;
            }

            application = customApplication;
            return true;
        }

        application = null;
        return false;
    }

    private SupportedApplication GetApplicationByBrowserUrl(DeviceType deviceType, String browserUrl)
    {
        // Returns the custom plugin associated with the provided browser URL:
        if (this.TryGetApplicationByBrowserUrl(deviceType, browserUrl, out var application) && application.IsEnabled == true)
        {
            return application;
        }

        // Returns the default application or null:
        return this._profileManager.GetDefaultApplication(deviceType);
    }

    /// <summary>
    /// Compares case-insensitively with the profile manager's default name.
    /// </summary>
    public Boolean IsDefaultApplication(String applicationName) => applicationName.EqualsNoCase(this._profileManager.GetDefaultApplicationName());

    /// <summary>
    /// True whenever any application is locked for the type, whichever it is.
    /// </summary>
    public Boolean IsApplicationLocked(DeviceType deviceType) => this._lockedApplications.TryGetValue(deviceType, out _);

    /// <summary>
    /// False when the type has no lock; otherwise a case-insensitive comparison with the locked
    /// name.
    /// </summary>
    public Boolean IsApplicationLocked(DeviceType deviceType, String applicationName) => this._lockedApplications.TryGetValue(deviceType, out var lockedApplicationName) ? applicationName.EqualsNoCase(lockedApplicationName) : false;

    public Boolean IsDefaultApplicationLocked(DeviceType deviceType) => this._lockedApplications.TryGetValue(deviceType, out var lockedApplicationName) ? this.IsDefaultApplication(lockedApplicationName) : false;

    public String GetLockedApplicationName(DeviceType deviceType) => this._lockedApplications.TryGetValue(deviceType, out var lockedApplicationName) ? lockedApplicationName : null;

    public Boolean LockDefaultApplication(DeviceType deviceType) => this.LockApplication(deviceType, this._profileManager.GetDefaultApplicationName());

    /// <summary>
    /// Locks a type to an existing application and applies it with ForceApplicationState. Locking
    /// the already-locked name returns true without re-applying. Locking a different name replaces
    /// the previous lock. Only existence is checked, not IsEnabled. The lock event is raised before
    /// the state is applied, and the method returns whether applying succeeded. The lock stays in
    /// place even when applying fails.
    /// </summary>
    public Boolean LockApplication(DeviceType deviceType, String applicationName)
    {
        // Verify the specified application:
        var supportedApplication = this._profileManager.GetApplication(deviceType, applicationName);
        if (supportedApplication == null)
        {
            Tracer.Warning($"Unable to lock nonexistent application [{applicationName}] on device [{deviceType}]");
            return false;
        }
        if (this.IsApplicationLocked(deviceType, applicationName))
        {
            // Already locked
            return true;
        }

        // Store the locked application state, and raise the application lock changed event:
        this._lockedApplications[deviceType] = applicationName;
        var isDefaultApplication = this.IsDefaultApplication(applicationName);
        Tracer.Trace($"Lock application [{applicationName}] on [{deviceType}] -> IsDefaultApplication: {isDefaultApplication}");
        this.ApplicationLockChanged?.Invoke(this, new ApplicationLockChangedEventArgs(deviceType, applicationName, isDefaultApplication));

        return this.ForceApplicationState(deviceType, supportedApplication, null);
    }

    /// <summary>
    /// Always returns true and always raises ApplicationLockChanged with a null name. The type is
    /// then re-resolved. In follow mode it takes the foreground process. Otherwise the last seen
    /// application is reinstated, and SetCurrentApplicationName applies it because follow mode is
    /// off.
    /// </summary>
    public Boolean UnlockApplication(DeviceType deviceType)
    {
        // Remove the locked application state, and raise application lock changed event:
        _ = this._lockedApplications.Remove(deviceType);
        Tracer.Trace($"Unlock application on [{deviceType}]");
        this.ApplicationLockChanged?.Invoke(this, new ApplicationLockChangedEventArgs(deviceType, null, false));

        // Verify if the application is following sync feature:
        if (this.GetFollowActiveApplicationMode(deviceType))
        {
            this.ResetApplicationState(deviceType);
        }
        else
        {
            // Reset the last seen application name:
            this.SetCurrentApplicationName(deviceType, this.GetLastSeenApplicationName(deviceType));
        }

        return true;
    }

    /////////////////
    // Device code //
    /////////////////

    public Boolean HasDeviceStates() => this._deviceStates.Count > 0;

    public IReadOnlyCollection<DeviceState> GetDeviceStates() => this._deviceStates.Values;

    /// <summary>
    /// Filters on exact type equality, unlike InvokeDeviceStates and RedrawDevices, which use flag
    /// tests.
    /// </summary>
    public IEnumerable<DeviceState> GetDeviceStates(DeviceType deviceType)
    {
        return this._deviceStates.Values.Where(deviceState => deviceState.DeviceInfo.Type == deviceType);
    }

    public DeviceState GetDeviceState(String deviceId) => this.TryGetDeviceState(deviceId, out var deviceState) ? deviceState : null;

    /// <summary>
    /// Besides looking up the id, this prunes stale entries. A state whose device the device
    /// manager no longer has is removed without a removed event and reported as missing.
    /// </summary>
    public Boolean TryGetDeviceState(String deviceId, out DeviceState deviceState)
    {
        if (this._deviceStates.TryGetValue(deviceId, out deviceState))
        {
            // Returns the device state only when the device is still connected:
            if (this._zalbevanDeviceManager.HasDevice(deviceId))
            {
                return true;
            }

            Tracer.Warning($"Removing unexpected device state for device [{deviceId}]");
            _ = this.RemoveDeviceState(deviceId);
        }
        deviceState = null;
        return false;
    }

    /// <summary>
    /// Creates the state for one device, starts it, hooks its events and stores it, in that order,
    /// then pushes an initial application. A known id returns the existing state unchanged. A type
    /// currently mirrored by the synchronizer gets a Synchronized state. Any exception is logged
    /// and yields null, so callers check the result, as ProcessRequest does.
    /// </summary>
    private DeviceState AddDeviceState(DeviceInfo deviceInfo, String applicationName, Boolean raiseEvent = false)
    {
        lock (this._stateLock)
        {
            try
            {
                Tracer.Trace($"AddDeviceState([{deviceInfo.Type}] {deviceInfo.DeviceId}, {deviceInfo.SerialNumberString ?? "0000-0000-0000-0000"}, {applicationName})");
                if (this._deviceStates.TryGetValue(deviceInfo.DeviceId, out var deviceState))
                {
                    Tracer.Warning("Ignoring unexpected device protocol connection");
                    return deviceState;
                }

                var isSyncMode = this.Synchronizer.IsDeviceInSyncMode(deviceInfo.Type);
                deviceState = SupportedDevices.CreateDeviceState(this._nativeApi, this._evteFen, deviceInfo, isSyncMode ? DeviceMode.Synchronized : DeviceMode.Normal);

                deviceState.Start();
                deviceState.StateChanged += this.OnDeviceStateChanged;
                deviceState.SyncRequest += this.OnDeviceStateSyncRequest;
                deviceState.ResetScreenSaverRequest += this.OnDeviceStateResetScreenSaverRequest;
                this._deviceStates[deviceInfo.DeviceId] = deviceState;

                Tracer.Trace($"AddDeviceState done");

                // A normal-mode state always gets the named application in its first mode, or the
                // type's default application if the name is unknown. A synchronized state that
                // already has a profile state is left as it is and is filled by the synchronizer's
                // Synchronize calls.
                if (!isSyncMode || deviceState.ProfileState is null)
                {
                    var supportedApplication = this._evteFen.ProfileManager.GetApplication(deviceInfo.Type, applicationName);
                    supportedApplication ??= this._evteFen.ProfileManager.GetDefaultApplication(deviceInfo.Type);
                    if (supportedApplication != null)
                    {
                        deviceState.OnApplicationStateChanged(supportedApplication, supportedApplication.Modes.FirstOrDefault()?.Name);
                    }
                }

                if (raiseEvent)
                {
                    this.DeviceStateAdded?.BeginInvoke(this, new DeviceStateChangedEventArgs(deviceState));
                }

                return deviceState;
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "Exception during AddDeviceState");
                return null;
            }
        }
    }

    /// <summary>
    /// Unhooks the three relayed events before stopping the state, so anything it raises while
    /// stopping does not reach this manager's listeners. Returns false for an unknown id.
    /// DeviceStateRemoved is raised only when asked, which OnDeviceDisconnected does.
    /// </summary>
    private Boolean RemoveDeviceState(String deviceId, Boolean raiseEvent = false)
    {
        lock (this._stateLock)
        {
            Tracer.Trace($"Removing device state for device [{deviceId}]");

            if (!this._deviceStates.TryGetValue(deviceId, out var value))
            {
                Tracer.Warning("Unable to remove unknown device state");
                return false;
            }
            value.StateChanged -= this.OnDeviceStateChanged;
            value.SyncRequest -= this.OnDeviceStateSyncRequest;
            value.ResetScreenSaverRequest -= this.OnDeviceStateResetScreenSaverRequest;
            value.Stop();
            this._deviceStates.Remove(deviceId);

            if (raiseEvent)
            {
                this.DeviceStateRemoved?.BeginInvoke(this, new DeviceStateRemovedEventArgs(value.DeviceInfo.Type, value.DeviceInfo.DeviceId));
            }

            Tracer.Trace($"RemoveDeviceState done");
            return true;
        }
    }

    /// <summary>
    /// A type not covered in Start gets a null application state entry, so GetApplicationState does
    /// not throw for it. It also gets a follow mode of true, which is kept in memory only and not
    /// written to settings.
    /// </summary>
    private void OnDeviceConnected(Object sender, DeviceEventArgs e)
    {
        Tracer.Trace($"OnDeviceConnected: {e.DeviceType}, {e.DeviceId}");

        // Add hidden/Kustom plugin application state for every device per device, if missing:
        if (this._applicationStates.ContainsKey(e.DeviceType) == false)
        {
            this._applicationStates[e.DeviceType] = null;
        }

        // Also add sync mode default entry
        if (!this._followActiveApplicationModes.ContainsKey(e.DeviceType))
        {
            this._followActiveApplicationModes[e.DeviceType] = true;
        }

        // Add the device state for the connected device:
        if (this._zalbevanDeviceManager.TryGetDevice(e.DeviceId, out var deviceInfo))
        {
            // The device manager is asked again for the full DeviceInfo; an id it no longer knows
            // is skipped.
            this.AddDeviceState(deviceInfo, this.GetCurrentApplicationName(deviceInfo.Type), true);
        }
    }

    private void OnDeviceDisconnected(Object sender, DeviceEventArgs e)
    {
        Tracer.Trace($"OnDeviceDisconnected: {e.DeviceType}, {e.DeviceId}");

        // Remove the device state for the (no longer) connected device:
        this.RemoveDeviceState(e.DeviceId, raiseEvent: true);
    }

    /// <summary>
    /// This relay and the two below forward a device state's event with this manager as sender and
    /// the original arguments.
    /// </summary>
    private void OnDeviceStateChanged(Object sender, DeviceStateChangedEventArgs e)
    {
        // Relay the state changed event:
        this.DeviceStateChanged?.BeginInvoke(this, e);
    }

    private void OnDeviceStateSyncRequest(Object sender, DeviceStateSyncRequestEventArgs e)
    {
        // Relay the sync request event:
        this.DeviceSyncRequest?.BeginInvoke(this, e);
    }

    private void OnDeviceStateResetScreenSaverRequest(Object sender, EventArgs e)
    {
        this.ResetScreenSaverRequest?.BeginInvoke(this, e);
    }

    /// <summary>
    /// Both profile-manager events trigger the same full check in VerifyApplications.
    /// </summary>
    private void OnApplicationChanged(Object sender, ApplicationChangedEventArgs e)
    {
        this.VerifyApplications();
    }

    private void OnApplicationListChanged(Object sender, ApplicationChangedEventArgs e)
    {
        this.VerifyApplications();
    }

    /// <summary>
    /// Three passes repair references to applications that were removed or disabled. Per-type last
    /// seen and current names fall back to the default. Device states showing such an application
    /// switch to the default's first mode and drop their profile states for the old name. Per-type
    /// application states are re-resolved from the foreground process.
    /// </summary>
    private void VerifyApplications()
    {
        lock (this._stateLock)
        {
            // Verify the last seen application names of all (virtual) devices:
            foreach (var deviceType in SupportedDevices.DeviceTypes)
            {
                // Set the last seen application name to the default application name:
                var lastSeenApplicationName = this.GetLastSeenApplicationName(deviceType);
                // Overwrites the stored entry itself, which GetLastSeenApplicationName only masks
                // by returning the default.
                if (this._profileManager.GetApplication(deviceType, lastSeenApplicationName)?.IsEnabled != true)
                {
                    this._lastSeenApplicationNames[deviceType] = this._profileManager.GetDefaultApplicationName();
                }

                // GetCurrentApplication already switches to the default name when the current one
                // is unknown or disabled. The extra check covers a resolved application that is
                // still not enabled.
                var currentApplication = this.GetCurrentApplication(deviceType);
                if (currentApplication?.IsEnabled != true)
                {
                    this.SetCurrentApplicationName(deviceType, this._profileManager.GetDefaultApplicationName());
                }
            }

            // Verify the application names of all devices:
            foreach (var deviceState in this._deviceStates.Values)
            {
                // Each device is checked against its own profile's application name, which can
                // differ from the per-type state.
                var applicationName = deviceState.ApplicationProfile.ApplicationName;
                if (this._profileManager.GetApplication(deviceState.DeviceInfo.Type, applicationName)?.IsEnabled != true)
                {
                    var applicationDefault = this._profileManager.GetDefaultApplication(deviceState.DeviceInfo.Type);
                    // Modes[0] expects the default application to have at least one mode. The
                    // device switches before the profile states of the old application are
                    // deleted.
                    deviceState.OnApplicationStateChanged(applicationDefault, applicationDefault.Modes[0].Name);
                    deviceState.DeleteApplicationProfileStates(applicationName);
                }
            }

            // Verify the application names of all application states:
            foreach (var applicationState in this._applicationStates.ToList())
            {
                // Types that are known but never had an application applied are skipped.
                if (applicationState.Value is null)
                {
                    continue;
                }
                var applicationName = applicationState.Value.Application.Name;
                if (this._profileManager.GetApplication(applicationState.Key, applicationName)?.IsEnabled != true)
                {
                    // The result is ignored. When no foreground process is known or another
                    // application is locked, the old application state stays.
                    _ = this.ResetApplicationState(applicationState.Key);
                }
            }
        }
    }

    /// <summary>
    /// Returns a live profile state from the first device of the profile's type, if that device has
    /// one matching the application and profile names case-insensitively. Otherwise it builds a
    /// standalone profile state in the application's first mode, attached to no device. Errors are
    /// logged and give null. Device states are read through _evteFen.StateManager.
    /// </summary>
    public ProfileState GetAnyProfileState(ApplicationProfile profile)
    {
        try
        {
            var deviceState = this._evteFen.StateManager.GetDeviceStates().FirstOrDefault(state => state.DeviceInfo.Type == profile.DeviceType);
            var profileState = deviceState?.GetProfileStates().FirstOrDefault(state => state.Application.Name.EqualsNoCase(profile.ApplicationName) && state.Profile.Name.EqualsNoCase(profile.Name));
            if (profileState is null)
            {
                var application = this._evteFen.ProfileManager.GetApplication(profile.DeviceType, profile.ApplicationName);
                var modeName = application?.Modes.FirstOrDefault()?.Name;
                var layoutMode = profile.Layout.GetLayoutMode(modeName);

                var state = SupportedDevices.CreateProfileState(this._evteFen, profile.DeviceType, application, modeName, profile, layoutMode);
                return state;
            }
            return profileState;
        }
        catch (Exception E)
        {
            Tracer.Error(E, "Failed to get the profile state");
            return null;
        }
    }

    /// <summary>
    /// Redraws devices whose type is contained in the requested flags, tested with HasFlag. For a
    /// request combining two type flags, devices of either type are redrawn.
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

    public void GoToSleep()
    {
        Tracer.Trace("GoToSleep: Limit Device Updates Begin");
        foreach (var deviceState in this.GetDeviceStates())
        {
            deviceState.GoToSleep();
        }
        Tracer.Trace("GoToSleep: Limit Device Updates End");
    }

    /// <summary>
    /// After the devices wake, the process task is signalled so the foreground process is checked
    /// again. If it is still the one stored in _processId, that pass returns at once.
    /// </summary>
    public void WakeUp()
    {
        Tracer.Trace("WakeUp: Resume Device Updates Begin");
        foreach (var deviceState in this.GetDeviceStates())
        {
            deviceState.WakeUp();
        }
        this._processActivatedAction?.Signal();
        Tracer.Trace("WakeUp: Resume Device Updates End");
    }

    /// <summary>
    /// Runs the action on every device state whose type contains all bits of deviceType. An
    /// exception from one device is logged, and the remaining devices still run. A single-type
    /// request selects devices of that type. A combined request matches only devices whose type has
    /// all of its bits.
    /// </summary>
    private void InvokeDeviceStates(DeviceType deviceType, Action<DeviceState> action)
    {
        lock (this._stateLock)
        {
            foreach (var deviceState in this._deviceStates.Values)
            {
                if ((deviceState.DeviceInfo.Type & deviceType) == deviceType)
                {
                    try
                    {
                        action(deviceState);
                    }
                    catch (Exception ex)
                    {
                        Tracer.Error(ex, "Update device state failed");
                    }
                }
            }
        }
    }

    /// <summary>
    /// Mirrors the configuration window's selection onto the devices of one type at a time.
    /// Requests are stored in a single slot and handled by a background task after a delayed
    /// signal, so only the newest request since the last run is processed.
    /// _deviceModeSyncDeviceType names the one mirrored type, or None. As a nested class it calls
    /// the manager's private members through _evteFen.StateManager.
    /// </summary>
    public class ConfigurationUiSynchronizer
    {
        private readonly EvteFen _evteFen;
        private readonly INativeMethods _nativeMethods;
        private readonly BackgroundTask _action;
        /// <summary>
        /// Used with lock only around the single pending request _state.
        /// </summary>
        private readonly LockWithTimeout _statesLock = new LockWithTimeout();
        /// <summary>
        /// Snapshots of normal-mode profile states per device id. They are taken before a device is
        /// switched to sync mode and replayed by the non-extended disable path. An entry is
        /// replaced the next time the same device is snapshotted.
        /// </summary>
        private readonly DictionaryNoCase<DeviceSyncSnapshot> _states = new DictionaryNoCase<DeviceSyncSnapshot>();

        private SyncRequest _state;
        private DeviceType _deviceModeSyncDeviceType;
        /// <summary>
        /// -1 means not yet read from settings. The value is read once in SetSyncMode, and
        /// afterwards 0 disables every sync mode change.
        /// </summary>
        private Int32 _syncModePreference = -1;

        public ConfigurationUiSynchronizer(INativeApi nativeApi, EvteFen evteFen)
        {
            this._evteFen = evteFen;
            this._nativeMethods = nativeApi.GetNativeMethods();
            this._action = new BackgroundTask(this.ProcessRequest, nameof(this.ProcessRequest));
        }

        /// <summary>
        /// Only these types are accepted by Synchronize; requests for other types are dropped.
        /// </summary>
        public Boolean SupportsMirrorMode(DeviceType deviceType) => deviceType.IsZalbevanCtFamily() || deviceType.IsZalbevan70();

        public Boolean IsDeviceInSyncMode(DeviceType deviceType) => deviceType == this._deviceModeSyncDeviceType;

        public void Start() => this._action.Start();

        public void Stop() => this._action.Stop();

        /// <summary>
        /// The request is only queued here; it is applied later on the synchronizer's background
        /// task.
        /// </summary>
        public void Synchronize(DeviceType deviceType, String applicationName, String profileName, String modeName, String workspaceName, String touchPageName, String encoderPageName, String wheelPageName)
        {
            // Create the new configuration state:
            if (this.SupportsMirrorMode(deviceType))
            {
                this.UpdateRequest(new SyncRequest(deviceType, applicationName, profileName, modeName, workspaceName, touchPageName, encoderPageName, wheelPageName));
            }
        }

        /// <summary>
        /// Builds a desync request from the current foreground process, so ProcessRequest can pass
        /// that process's application to SetSyncMode. Nothing is queued when no process name is
        /// available.
        /// </summary>
        public void Desynchronize()
        {
            var activeProcess = this._nativeMethods.GetActiveProcess();
            if (String.IsNullOrEmpty(activeProcess?.ProcessName))
            {
                return;
            }
            this.UpdateRequest(new SyncRequest(activeProcess.ProcessName, activeProcess.ProcessFilePath));
        }

        /// <summary>
        /// Replaces any request still waiting, then schedules ProcessRequest through a delayed
        /// signal. The request is read when the task runs, so the last one set before then is the
        /// one processed.
        /// </summary>
        private void UpdateRequest(SyncRequest requestState)
        {
            lock (this._statesLock)
            {
                this._state = requestState;
            }
            this._action.SignalDelayed(200);
        }

        private void ProcessRequest()
        {
            // Get the current configuration UI state:
            SyncRequest state = null;
            lock (this._statesLock)
            {
                // The request is taken and cleared under the lock, so a later run without a new
                // request sees null and returns.
                state = this._state;
                this._state = null;
            }
            Tracer.Trace($"Processing the configuration state: {state?.DeviceType} {state?.ApplicationName}");
            if (state == null)
            {
                Tracer.Warning("No configuration state information! Skip.");
                return;
            }

            // A request with DeviceType None ends mirroring. The mirrored type leaves sync mode
            // with the application matched to the given process, and the screen saver is enabled
            // again.
            if (state.DeviceType == DeviceType.None)
            {
                // Reset the profile sync state(s) and don't go into sync mode:
                Tracer.Trace("Configuration desync request");
                if (this.IsAnyDeviceInSyncMode())
                {
                    // Exit the normal profile sync state:
                    var syncDeviceType = this._deviceModeSyncDeviceType;
                    // Uses the plugin-aware lookup with the default fallback; SetSyncMode receives
                    // null if that fallback yields nothing.
                    var application = this._evteFen.StateManager.GetApplicationByProcessName(syncDeviceType, state.ProcessName, state.ProcessFilePath);
                    this.SetSyncMode(syncDeviceType, false, application?.Name);
                }

                // The screen saver is re-enabled on every desync request, whether or not a type
                // was mirrored.
                this._evteFen.EvteFen2.ScreenSaverManager.Enable();

                Tracer.Trace("Configuration desync complete");
                return;
            }

            Tracer.Trace("Configuration sync request");

            // Original-family types are refused here as well, in addition to the
            // SupportsMirrorMode filter in Synchronize.
            if (state.DeviceType.IsZalbevanOriginalFamily())
            {
                Tracer.Trace("Device type not supported!");
                return;
            }

            // If not using sync already, need to take over and start it
            if (!this.IsDeviceInSyncMode(state.DeviceType))
            {
                Tracer.Trace("Preparing config sync for a new device type");
                // Entering sync mode first re-modes or rebuilds the type's device states, so the
                // device states fetched below are the synchronized ones. With a stored preference
                // of 0, SetSyncMode does nothing, and the normal states are synchronized as they
                // are.
                this.SetSyncMode(state.DeviceType, true, state.ApplicationName);
            }

            Tracer.Trace("Updating DUI from mirrored latest config state...");

            // First reset inertia momentum adjuster for dialing in next profile
            this._evteFen.ContextualWheel.ResetAdjustment();

            // An application unknown for the type ends processing before any device is touched,
            // and the screen saver stays as it was.
            var supportedApplication = this._evteFen.ProfileManager.GetApplication(state.DeviceType, state.ApplicationName);
            if (supportedApplication == null)
            {
                return;
            }
            foreach (var deviceId in this._evteFen.DeviceManager.EnumerateDeviceIds(state.DeviceType))
            {
                var deviceState = this._evteFen.StateManager.GetDeviceState(deviceId);
                if (deviceState == null)
                {
                    Tracer.Warning($"Unable to get device state for device [{deviceId}].");
                    continue;
                }

                if (deviceState is DeviceState20 deviceState20)
                {
                    // A DeviceState20 whose Synchronize fails is replaced by a fresh state for the
                    // same device and synchronized once more, without checking the second result.
                    // AddDeviceState can return null on error, and that device is then skipped.
                    if (!deviceState20.Synchronize(supportedApplication, state.ProfileName, state.ModeName, state.WorkspaceName, state.TouchPageName, state.EncoderPageName, state.WheelPageName))
                    {
                        var deviceInfo = deviceState20.DeviceInfo;

                        this._evteFen.StateManager.RemoveDeviceState(deviceId);

                        deviceState20 = this._evteFen.StateManager.AddDeviceState(deviceInfo, supportedApplication.Name) as DeviceState20;
                        if (deviceState20 == null)
                        {
                            continue;
                        }

                        deviceState20.Synchronize(supportedApplication, state.ProfileName, state.ModeName, state.WorkspaceName, state.TouchPageName, state.EncoderPageName, state.WheelPageName);
                    }
                }
                else if (deviceState is DeviceState70 deviceState70)
                {
                    // DeviceState70 takes no encoder or wheel page.
                    deviceState70.Synchronize(supportedApplication, state.ProfileName, state.ModeName, state.WorkspaceName, state.TouchPageName);
                }
            }

            // Make sure screen saver can't turn off because we're in the configuration app
            this._evteFen.EvteFen2.ScreenSaverManager.Disable();

            Tracer.Trace("Synchronization complete");
        }

        /// <summary>
        /// Moves one type in or out of sync mode. Extended-family types keep their device states
        /// and only change DeviceMode. Other types have their device states removed and recreated,
        /// with normal states snapshotted on entry and restored on exit. Enabling a type while
        /// another is mirrored first disables the other through a recursive call. No added or
        /// removed event is raised.
        /// </summary>
        private void SetSyncMode(DeviceType deviceType, Boolean enable, String applicationName)
        {
            // Read the sync mode preference once, sync is enabled by default:
            if (-1 == this._syncModePreference)
            {
                // User set, possibly from a previous app start
                this._syncModePreference = ZalbevanSettings.Instance.Get("profileSyncPreference", 1, (String)null);
                Tracer.Trace($"Actual value _syncModePref={this._syncModePreference}");
            }

            // Check if the configuration app wants the sync disabled
            if (this._syncModePreference == 0)
            {
                return;
            }

            // Enabling does nothing when this type is already mirrored. Disabling does nothing
            // when no type is mirrored, and it checks only that some type is mirrored, not that it
            // is deviceType.
            Tracer.Trace($"SetSyncMode(): deviceType={deviceType}, sync={enable}, config={applicationName}");

            // Check if the sync state is already set:
            if ((enable && this.IsDeviceInSyncMode(deviceType)) || (!enable && !this.IsAnyDeviceInSyncMode()))
            {
                Tracer.Trace("SetSyncMode(): no need to change current state");
                return;
            }

            // Make sure there's no already-active sync running in case we requested a new one
            if (enable && this.IsAnyDeviceInSyncMode())
            {
                Tracer.Trace("SetSyncMode(): turn off other active device modes before activating the requested device");
                // After this call _deviceModeSyncDeviceType is None, so the code below sees no
                // mirrored type.
                this.SetSyncMode(this._deviceModeSyncDeviceType, false, applicationName);
            }
            Tracer.Trace($"SetSyncMode(): changing sync to newValue={enable}");

            DeviceState deviceState;

            if (deviceType.IsZalbevanExtendedFamily())
            {
                // Set the new sync mode
                this._deviceModeSyncDeviceType = enable ? deviceType : DeviceType.None;

                // Iterate over relevant devices:
                foreach (var deviceInfo in this._evteFen.DeviceManager.EnumerateDevices(deviceType))
                {
                    deviceState = this._evteFen.StateManager.GetDeviceState(deviceInfo.DeviceId);
                    // The same DeviceState objects switch mode in place, and the mirrored type was
                    // set before the loop.
                    deviceState.SetDeviceMode(enable ? DeviceMode.Synchronized : DeviceMode.Normal);

                    Tracer.Trace($"DeviceMode {deviceState.DeviceMode} for device type {deviceState.DeviceInfo.Type}, id: {deviceState.DeviceInfo.DeviceId}");
                }

                // On leaving sync, the type's application state is re-applied when not following.
                // It is then pushed to every device of the type directly. This skips
                // ForceApplicationState's same-state shortcut, so the devices show the state again
                // even if it did not change.
                if (!enable)
                {
                    if (!this._evteFen.StateManager.GetFollowActiveApplicationMode(deviceType))
                    {
                        applicationName = this._evteFen.StateManager.GetCurrentApplicationName(deviceType);
                        this._evteFen.StateManager.SetApplicationState(deviceType, applicationName);
                    }

                    var applicationState = this._evteFen.StateManager.GetApplicationState(deviceType);
                    foreach (var deviceInfo in this._evteFen.DeviceManager.EnumerateDevices(deviceType))
                    {
                        deviceState = this._evteFen.StateManager.GetDeviceState(deviceInfo.DeviceId);
                        deviceState.OnApplicationStateChanged(applicationState.Application, applicationState.ModeName);

                        Tracer.Trace($"OnApplicationStateChanged for {deviceState.DeviceInfo.Type}_{applicationState.Application?.Name}_{applicationState.ModeName}_{deviceState.DeviceInfo.DeviceId}");
                    }
                }
                return;
            }
            else if (enable)
            {
                // Remove all normal mode device states.
                while ((deviceState = this._evteFen.StateManager._deviceStates.Values.FirstOrDefault(item => (item.DeviceInfo.Type == deviceType) && item.DeviceMode.IsNormalMode())) != null)
                {
                    // The query runs again after each removal because the loop body changes
                    // _deviceStates; the loop ends when no normal-mode state of this type is left.
                    var deviceId = deviceState.DeviceInfo.DeviceId;
                    // Save the normal mode device state
                    this._states[deviceId] = new DeviceSyncSnapshot(deviceState);
                    // Remove the device state without raising the removed event
                    _ = this._evteFen.StateManager.RemoveDeviceState(deviceId);
                }

                // Set before adding, so AddDeviceState sees the type as mirrored and creates
                // Synchronized states.
                this._deviceModeSyncDeviceType = deviceType;

                // Add a device state for each device:
                foreach (var deviceInfo in this._evteFen.DeviceManager.EnumerateDevices(deviceType))
                {
                    // Add a device in sync mode explicitly (dummy device state object means DeviceState object expects us to handle the events!):
                    // The sync mode device states are using a different handling of the protocol connect/disconnect events and the device information:
                    deviceState = this._evteFen.StateManager.AddDeviceState(deviceInfo, applicationName);

                    Tracer.Trace($"Sync mode device state {deviceState.DeviceInfo.Type}_{deviceState.DeviceInfo.DeviceId}");
                }
            }
            else
            {
                // In follow mode the application name passed in is kept for the new states, and
                // ResetApplicationState below re-resolves it from the foreground process.
                if (!this._evteFen.StateManager.GetFollowActiveApplicationMode(deviceType))
                {
                    // Get the active application:
                    applicationName = this._evteFen.StateManager.GetCurrentApplicationName(deviceType);
                }

                // Re-queried after each removal for the same reason as the enable path, until no
                // sync-mode state of this type remains.
                while ((deviceState = this._evteFen.StateManager._deviceStates.Values.FirstOrDefault(item => (item.DeviceInfo.Type == deviceType) && item.DeviceMode.IsSyncMode())) != null)
                {
                    var deviceId = deviceState.DeviceInfo.DeviceId;
                    // Remove the device state without raising the removed event
                    _ = this._evteFen.StateManager.RemoveDeviceState(deviceId);
                }

                // Cleared before adding, so the recreated states start in Normal mode.
                this._deviceModeSyncDeviceType = DeviceType.None;

                foreach (var deviceInfo in this._evteFen.DeviceManager.EnumerateDevices(deviceType))
                {
                    deviceState = this._evteFen.StateManager.AddDeviceState(deviceInfo, applicationName);

                    // Restore saved state if any
                    if (deviceState is DeviceState20 deviceState20 && this._states.TryGetValue(deviceInfo.DeviceId, out var deviceSnapshot) && deviceSnapshot != null)
                    {
                        // Only DeviceState20 states get their snapshot replayed, profile by
                        // profile, and this happens before the application state is applied.
                        foreach (var state in deviceSnapshot.States)
                        {
                            deviceState20.AddProfileState(state.ApplicationName, state.ProfileName, state.ModeName, state.WorkspaceName, state.TouchPageName, state.EncoderPageName, state.WheelPageName);
                        }
                    }

                    // Update the device state by verifying the (last seen) active application name or setting the application state for the specified application:
                    if (this._evteFen.StateManager.GetFollowActiveApplicationMode(deviceType))
                    {
                        // Either call may leave the application state unchanged, for example when
                        // it already matches. The state is therefore pushed to the new device
                        // explicitly below.
                        this._evteFen.StateManager.ResetApplicationState(deviceType);
                    }
                    else
                    {
                        this._evteFen.StateManager.SetApplicationState(deviceType, applicationName);
                    }

                    var applicationState = this._evteFen.StateManager.GetApplicationState(deviceType);
                    deviceState.OnApplicationStateChanged(applicationState.Application, applicationState.ModeName);

                    Tracer.Trace($"OnApplicationStateChanged for {deviceState?.DeviceInfo.Type}_{deviceState?.DeviceInfo.DeviceId}_{applicationState.Application?.Name}_{applicationState.ModeName}");
                }
            }
        }

        private Boolean IsAnyDeviceInSyncMode() => this._deviceModeSyncDeviceType != DeviceType.None;

        /// <summary>
        /// Carries either a mirror request with a device type and names, or only the foreground
        /// process for a desync, when built by the process-name constructor. The ProfileState20
        /// constructor captures a device's profile state for snapshots, and AddProfileState
        /// consumes those fields on restore.
        /// </summary>
        private class SyncRequest
        {
            public SyncRequest(String processName, String processFilePath)
            {
                this.ProcessName = processName;
                this.ProcessFilePath = processFilePath;
            }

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

            public SyncRequest(DeviceType deviceType, String applicationName, String profileName, String modeName, String workspaceName, String touchPageName, String encoderPageName, String wheelPageName)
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

            public DeviceType DeviceType { get; }

            public String ProcessName { get; }

            public String ProcessFilePath { get; }

            public String ApplicationName { get; }

            public String ProfileName { get; }

            public String ModeName { get; }

            public String WorkspaceName { get; private set; }

            public String TouchPageName { get; private set; }

            public String EncoderPageName { get; private set; }

            public String WheelPageName { get; private set; }
        }

        /// <summary>
        /// Holds a device's ProfileState20 entries as SyncRequest values; other kinds of profile
        /// state are skipped.
        /// </summary>
        private class DeviceSyncSnapshot
        {
            public String DeviceId { get; }

            public List<SyncRequest> States => this._states;

            private readonly List<SyncRequest> _states = new List<SyncRequest>();

            public DeviceSyncSnapshot(DeviceState deviceState)
            {
                foreach (var profileState in deviceState.GetProfileStates())
                {
                    var profile = profileState as ProfileState20;
                    if (profile is null)
                    {
                        continue;
                    }
                    var syncRequest = new SyncRequest(profile);
                    this.States.Add(syncRequest);
                }
            }
        }
    }

    /// <summary>
    /// Applied state for one device type. Plugin is set for native-plugin applications and is the
    /// object whose ModeChanged this manager listens to.
    /// </summary>
    private class ApplicationState
    {
        public ApplicationState(SupportedApplication application, String modeName, Plugin plugin)
        {
            this.Application = application;
            this.ModeName = modeName;
            this.Plugin = plugin;
        }

        public SupportedApplication Application { get; set; }

        public String ModeName { get; set; }

        public Plugin Plugin { get; set; }

        /// <summary>
        /// Equal when the application name and the mode both match case-insensitively; the plugin
        /// is not compared.
        /// </summary>
        public Boolean IsSameAs(SupportedApplication application, String modeName)
        {
            if (this.Application.Name.EqualsNoCase(application.Name))
            {
                return this.ModeName.EqualsNoCase(modeName);
            }
            return false;
        }
    }
}
