/*
 * Holds the runtime state that every concrete device type shares: which application, profile and
 * layout mode the device is showing, a cache of ProfileState objects keyed by application name and
 * mode name, and a stack of temporarily pushed states. Start subscribes to plugin, profile,
 * localization, state-manager and contextual-wheel events, and Stop removes the same handlers;
 * private handlers trace and forward to protected virtual hooks that subclasses override.
 * OnApplicationStateChanged switches the active application, building or reusing a cached
 * ProfileState through GetProfileState. Sleep and wake requests run on background tasks serialized
 * by one lock, and actions and device input are handed to the ActionExecutor and PluginManager.
 */
namespace EvteFen;

using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

/// <summary>
/// Subclasses must supply OnRedrawDevice and OnResetDevice and may override the other virtual
/// hooks. Most hooks do nothing by default. OnDeviceModeChanged returns true, OnSendActionFallback
/// returns false, and OnShowOverlay shows the shared overlay.
/// </summary>
public abstract class DeviceState
{
    #region Private Fields

    /// <summary>
    /// Cache looked up by application name plus mode name. Each entry's Profile has
    /// OnApplicationProfileLayoutModified attached while it is cached, and every removal path below
    /// detaches that handler before removing the entry.
    /// </summary>
    private readonly ProfileStateList           profileStates = new ProfileStateList();
    /// <summary>
    /// States saved by PushProfileState and restored by PopProfileState. An application switch
    /// clears it, so popping never returns to a state pushed under a previous application.
    /// </summary>
    private readonly Stack<ProfileState>        profileHistory = new Stack<ProfileState>();
    /// <summary>
    /// Wraps the listener dispatch in ResetScreenSaver.
    /// </summary>
    private readonly RunSingle                  ResetScreenSaverSingle = new RunSingle();
    /// <summary>
    /// Held by both GoToSleep and WakeUp around the IsSleeping check, the hook call and the flag
    /// update.
    /// </summary>
    private readonly Object                     sleepLock = new Object();
    private readonly Object                     wakeUpLock = new Object();
    private readonly INativeApi                 nativeApi;
    private readonly INativeMethods             nativeMethods;

    private readonly EvteFen           evteFen;
    private readonly DeviceInfo                 deviceInfo;
    /// <summary>
    /// Active application. It is set only by OnApplicationStateChanged, which also moves the
    /// DefaultProfileChanged subscription onto it.
    /// </summary>
    private SupportedApplication                application;
    private ApplicationProfile                  applicationProfile;
    private string                              modeName;
    private ProfileState                        profileState;
    /// <summary>
    /// Last state set whose application StateManager does not report as the default application. It
    /// is not cleared when a default-application state becomes active.
    /// </summary>
    private ProfileState                        nonDefaultProfileState;
    private DeviceMode                          deviceMode;
    /// <summary>
    /// Backing delegates for the three custom events below. The explicit add and remove accessors
    /// combine handlers into these fields, which SendStateChangedEvent, SendSyncRequestEvent and
    /// ResetScreenSaver read and invoke.
    /// </summary>
    private EventHandler<DeviceStateChangedEventArgs>       stateChangedListeners;
    private EventHandler<DeviceStateSyncRequestEventArgs>   syncRequestListeners;
    private EventHandler<EventArgs>                         resetScreenSaverListeners;
    /// <summary>
    /// Guarded by sleepLock. It is set before OnGoToSleep runs and cleared only after OnWakeUp
    /// returns.
    /// </summary>
    private Boolean                             isSleeping = false;

    #endregion Private Fields

    #region Protected Fields

    protected INativeApi        _nativeApi => this.nativeApi;
    protected INativeMethods    _nativeMethods => this.nativeMethods;
    protected EvteFen  _evteFen => this.evteFen;

    #endregion Protected Fields

    #region Public Properties

    public DeviceInfo DeviceInfo => this.deviceInfo;
    /// <summary>
    /// After construction it changes only through SetDeviceMode, which may roll the value back.
    /// </summary>
    public DeviceMode DeviceMode { get => this.deviceMode; private set => this.deviceMode = value; }

    public SupportedApplication Application { get => this.application; private set => this.application = value; }

    public ApplicationProfile ApplicationProfile { get => this.applicationProfile; private set => this.applicationProfile = value; }

    public String ModeName { get => this.modeName; private set => this.modeName = value; }

    /// <summary>
    /// Also replaced by PushProfileState and PopProfileState, which leave Application and
    /// ApplicationProfile untouched, so while a pushed state is shown these can describe different
    /// states.
    /// </summary>
    public ProfileState ProfileState { get => this.profileState; private set => this.profileState = value; }

    public ProfileState NonDefaultProfileState { get => this.nonDefaultProfileState; private set => this.nonDefaultProfileState = value; }
    
    public event EventHandler<DeviceStateChangedEventArgs> StateChanged
    {
        add    { this.stateChangedListeners += value; }
        remove { this.stateChangedListeners -= value; }
    }

    public event EventHandler<DeviceStateSyncRequestEventArgs> SyncRequest
    {
        add    { this.syncRequestListeners += value; }
        remove { this.syncRequestListeners -= value; }
    }

    public event EventHandler<EventArgs> ResetScreenSaverRequest
    {
        add    { this.resetScreenSaverListeners += value; }
        remove { this.resetScreenSaverListeners -= value; }
    }

    #endregion Public Properties

    #region Protected Methods

    protected abstract void OnRedrawDevice();

    protected abstract void OnResetDevice();

    #endregion Protected Methods

    #region Public Methods

    /// <summary>
    /// nativeApi must be stored before the next step, because _nativeApi reads the field to fetch
    /// the native methods. The initial mode is assigned directly, so OnDeviceModeChanged is not
    /// called for it.
    /// </summary>
    public DeviceState(INativeApi nativeApi, EvteFen evteFen, DeviceInfo deviceInfo, DeviceMode deviceMode)
    {
        this.nativeApi = nativeApi;
        this.nativeMethods = this._nativeApi.GetNativeMethods();
        this.evteFen = evteFen;
        this.deviceInfo = deviceInfo;
        this.DeviceMode = deviceMode;
    }

    /// <summary>
    /// Attaches fifteen manager event handlers and only then calls OnStart, so subclass start-up
    /// runs with handlers in place. Each call adds the handlers again, so Start and Stop are
    /// expected to alternate.
    /// </summary>
    public void Start()
    {
        this._evteFen.PluginManager.PluginActionImageChanged += this.OnPluginActionImageChanged;
        this._evteFen.StateManager.ApplicationLockChanged += this.OnApplicationLockChanged;
        this._evteFen.PluginManager.PluginUnloaded += this.OnPluginUnloaded;
        this._evteFen.ProfileManager.ApplicationProfileChanged += this.OnApplicationProfileChanged;
        this._evteFen.ContextualWheel.AdjustmentChanged += this.OnContextualWheelAdjustmentChanged;
        this._evteFen.StateManager.FollowActiveApplicationModeChanged += this.OnFollowActiveApplicationModeChanged;
        this._evteFen.PluginManager.PluginLoaded += this.OnPluginLoaded;
        this._evteFen.PluginManager.PluginDynamicPageActionsChanged += this.OnPluginDynamicPageActionsChanged;
        this._evteFen.LocalizationManager.LanguageChanged += this.OnPluginLanguageChanged;
        this._evteFen.PluginManager.PluginStatusChanged += this.OnPluginStatusChanged;
        this._evteFen.PluginManager.PluginAdjustmentValueChanged += this.OnPluginAdjustmentValueChanged;
        this._evteFen.ProfileManager.ApplicationProfileReplaced += this.OnApplicationProfileReplaced;
        this._evteFen.ContextualWheel.RotationStopped += this.OnContextualWheelRotationStopped;
        this._evteFen.PluginManager.PluginActionsChanged += this.OnPluginActionsChanged;
        this._evteFen.PluginManager.PluginDynamicFolderActionNamesChanged += this.OnPluginDynamicFolderActionNamesChanged;
        this.OnStart();
    }

    protected virtual void OnStart() {}

    /// <summary>
    /// Detaches the same fifteen handlers, the DefaultProfileChanged handler on the active
    /// application and the LayoutModified handler of every cached profile, then empties the cache
    /// before calling OnStop. Application, ProfileState and the history stack are left as they are.
    /// </summary>
    public void Stop()
    {
        this._evteFen.PluginManager.PluginActionImageChanged -= this.OnPluginActionImageChanged;
        this._evteFen.PluginManager.PluginLoaded -= this.OnPluginLoaded;
        this.UnsubscribeApplicationEvents();
        this._evteFen.ProfileManager.ApplicationProfileReplaced -= this.OnApplicationProfileReplaced;
        this._evteFen.PluginManager.PluginUnloaded -= this.OnPluginUnloaded;
        this._evteFen.ContextualWheel.AdjustmentChanged -= this.OnContextualWheelAdjustmentChanged;
        this._evteFen.LocalizationManager.LanguageChanged -= this.OnPluginLanguageChanged;
        this._evteFen.PluginManager.PluginAdjustmentValueChanged -= this.OnPluginAdjustmentValueChanged;
        this._evteFen.PluginManager.PluginDynamicFolderActionNamesChanged -= this.OnPluginDynamicFolderActionNamesChanged;
        this._evteFen.StateManager.ApplicationLockChanged -= this.OnApplicationLockChanged;
        this._evteFen.PluginManager.PluginDynamicPageActionsChanged -= this.OnPluginDynamicPageActionsChanged;
        this._evteFen.ContextualWheel.RotationStopped -= this.OnContextualWheelRotationStopped;
        this._evteFen.PluginManager.PluginStatusChanged -= this.OnPluginStatusChanged;
        this._evteFen.PluginManager.PluginActionsChanged -= this.OnPluginActionsChanged;
        this._evteFen.ProfileManager.ApplicationProfileChanged -= this.OnApplicationProfileChanged;
        this._evteFen.StateManager.FollowActiveApplicationModeChanged -= this.OnFollowActiveApplicationModeChanged;

        foreach (ProfileState profileState in this.profileStates)
        {
            this.UnsubscribeApplicationProfileEvents(profileState.Profile);
        }
        this.profileStates.Clear();

        this.OnStop();
    }

    protected virtual void OnStop() {}

    /// <summary>
    /// Enumerable.AsEnumerable returns the cache object itself, not a copy, so callers enumerate
    /// the live collection.
    /// </summary>
    public IEnumerable<ProfileState> GetProfileStates()
    {
        return this.profileStates.AsEnumerable();
    }

    /// <summary>
    /// Builds or reuses the cached state for one application and mode. It returns null when the
    /// application is unknown for this device type, or when it has neither the named profile nor a
    /// default profile. A missing named profile falls back to the default profile.
    /// </summary>
    public ProfileState AddProfileState(String applicationName, String profileName, String modeName)
    {
        lock (this.profileStates)
        {
            if (this._evteFen.ProfileManager.GetApplication(this.DeviceInfo.Type, applicationName) is not { } application)
            {
                return null;
            }

            if (application.GetProfile(profileName) is not { } applicationProfile)
            {
                applicationProfile = application.GetDefaultProfile();

                if (applicationProfile == null)
                {
                    return null;
                }
            }


            // An existing entry is reused only if its profile has the requested name, compared
            // case-insensitively; otherwise it is detached and dropped. Example: the cache holds
            // X/Edit built from profile P1 and the call asks for X, P2, Edit, so the P1 entry is
            // removed and a new P2 state is created.
            if (this.profileStates.TryGetValue(application.Name, modeName, out ProfileState existingProfileState))
            {
                if (existingProfileState.Profile.Name.EqualsNoCase(profileName))
                {
                    return existingProfileState;
                }

                this.UnsubscribeApplicationProfileEvents(existingProfileState.Profile);

                this.profileStates.Remove(application.Name, modeName);
            }


            // A profile whose layout lacks the mode gets one created after a warning, instead of
            // the call failing.
            if (applicationProfile.Layout.GetLayoutMode(modeName) is not { } layoutMode)
            {
                Tracer.Warning($"OnSendAction \"{modeName}\" mode not found for profile \"{applicationProfile.Name}\" ({applicationProfile.ApplicationName}/{applicationProfile.DeviceType})");
                layoutMode = applicationProfile.Layout.CreateLayoutMode(application.DeviceType, modeName);
            }


            Tracer.Trace($"OnSendAction Adding profile state for {application.Name}/{this.DeviceInfo.Type}/{modeName}");

            ProfileState profileState = SupportedDevices.CreateProfileState(this._evteFen, this.DeviceInfo.Type, application, modeName, applicationProfile, layoutMode);

            this.profileStates.Add(profileState);

            // Attached here and detached wherever the entry later leaves the cache.
            profileState.Profile.LayoutModified += this.OnApplicationProfileLayoutModified;

            return profileState;
        }
    }

    /// <summary>
    /// Switches the device to the default application's first mode before deleting, so the active
    /// state no longer belongs to the application whose cached states are removed. Application must
    /// already be set, since its name is read.
    /// </summary>
    public void DeleteProfileState(String applicationName)
    {
        if (this.Application.Name.EqualsNoCase(applicationName))
        {
            SupportedApplication defaultApplication = this._evteFen.ProfileManager.GetDefaultApplication(this.DeviceInfo.Type);
            this.OnApplicationStateChanged(defaultApplication, defaultApplication.Modes[0].Name);
        }

        this.DeleteApplicationProfileStates(applicationName);
    }

    /// <summary>
    /// Returns true without calling the hook when the mode is unchanged. Otherwise the new mode is
    /// stored before OnDeviceModeChanged runs, so the hook already sees it; a false result restores
    /// the previous mode and returns false.
    /// </summary>
    public Boolean SetDeviceMode(DeviceMode newDeviceMode)
    {
        if (this.DeviceMode == newDeviceMode)
        {
            return true;
        }

        Tracer.Trace($"SetDeviceMode changing device mode on {this.DeviceInfo.DeviceId} to {newDeviceMode}");

        DeviceMode lastDeviceMode = this.DeviceMode;

        this.DeviceMode = newDeviceMode;

        if (!this.OnDeviceModeChanged(newDeviceMode, lastDeviceMode))
        {
            this.DeviceMode = lastDeviceMode;
            Tracer.Trace($"SetDeviceMode reverting to "+this.DeviceMode+" on "+ this.DeviceInfo.DeviceId);
            return false;
        }
        Tracer.Trace($"SetDeviceMode changed device mode on {this.DeviceInfo.DeviceId} from {lastDeviceMode} to {this.DeviceMode}");
        return true;
    }

    /// <summary>
    /// Base implementation accepts every change.
    /// </summary>
    protected virtual Boolean OnDeviceModeChanged(DeviceMode newDeviceMode, DeviceMode oldDeviceMode) => true;

    public void RedrawDevice()
    {
        this.OnRedrawDevice();
    }

    public void ClearImageCache()
    {
        this.OnClearImageCache();
    }

    protected virtual void OnClearImageCache() {}

    public void ResetDevice()
    {
        this.OnResetDevice();
    }

    #endregion Public Methods

    #region Private Methods

    void UnsubscribeApplicationProfileEvents(ApplicationProfile applicationProfile)
    {
        if (applicationProfile != null)
        {
            applicationProfile.LayoutModified -= this.OnApplicationProfileLayoutModified;
        }
    }

    /// <summary>
    /// Detaches from the current application only; it runs before Application is replaced and
    /// during Stop.
    /// </summary>
    void UnsubscribeApplicationEvents()
    {
        if (this.Application is { } application)
        {
            application.DefaultProfileChanged -= this.OnDefaultProfileChanged;
        }
    }

    /// <summary>
    /// Makes the given application and mode active, using the application's current default
    /// profile. It returns early when the active state already has the same application and mode
    /// (case-insensitive) and ApplicationProfile still carries the default profile's name. A null
    /// ProfileState, as set by ReplaceApplicationProfile, always forces a rebuild.
    /// </summary>
    public void OnApplicationStateChanged(SupportedApplication application, String modeName)
    {
        lock (this.profileStates)
        {
            Tracer.Trace($"Switching to application {application.Name} on device {this.DeviceInfo.Type} in mode {modeName}");

            // Check if the active application is unchanged
            if (this.ProfileState is {} profileState
                && application.Name.EqualsNoCase(profileState.Application?.Name)
                && modeName.EqualsNoCase(profileState.ModeName)
                && application.DefaultProfileName.EqualsNoCase(this.ApplicationProfile?.Name)
            )
            {
                return;
            }

            // Passing null makes GetProfileState use the application's default profile, replacing
            // any cached entry for this application and mode that was built from a different
            // profile.
            ProfileState newProfileState = this.GetProfileState(application, modeName, null);

            // Nothing changes unless a state is returned; the previous application and its
            // subscription then stay in place.
            if (newProfileState is not null)
            {
                // Subscribe to changes of the application's default profile
                this.UnsubscribeApplicationEvents();
                this.Application = application;
                application.DefaultProfileChanged += this.OnDefaultProfileChanged;

                this.SetProfileState(newProfileState);

                this.ApplicationProfile = newProfileState.Profile;

                // Clear the profile state history
                this.profileHistory.Clear();

                // Subclasses are notified only after Application, ProfileState, ModeName and
                // ApplicationProfile have all been updated and the history cleared.
                this.OnProfileStateChanged(this.ProfileState);
            }
        }
    }

    /// <summary>
    /// Updates ProfileState and ModeName together, so ModeName always follows the shown state. The
    /// trace reads Application.Name, so an application must already be set.
    /// </summary>
    protected void SetProfileState(ProfileState profileState)
    {
        this.ProfileState = profileState;
        this.ModeName = profileState.ModeName;

        Tracer.Trace($"SetProfileState profile state on device {this.DeviceInfo.Type} set to {this.Application.Name}/{this.ProfileState.ModeName}/{profileState.Profile?.Name}");

        // If we're not the main application
        if(!this._evteFen.StateManager.IsDefaultApplication(this.ProfileState.Application.Name))
        {
            this.NonDefaultProfileState = this.ProfileState;
            Tracer.Trace("SetProfileState default application");
        }
    }

    /// <summary>
    /// True when nothing has been pushed since the last application switch, or when every pushed
    /// state has been popped.
    /// </summary>
    protected Boolean IsTopProfileState() => this.profileHistory.Count == 0;

    /// <summary>
    /// Saves the current state, which may be null, before switching, so PopProfileState can restore
    /// it.
    /// </summary>
    protected virtual void PushProfileState(ProfileState profileState)
    {
        this.profileHistory.Push(this.ProfileState);

        this.SetProfileState(profileState);
    }

    /// <summary>
    /// Returns false on an empty stack and leaves the current state unchanged. Example: Push(A)
    /// while showing S, then Push(B), leaves S and A on the stack; one pop shows A, a second shows
    /// S, and a third returns false.
    /// </summary>
    protected virtual Boolean PopProfileState()
    {
        if (this.profileHistory.Count == 0)
        {
            return false;
        }

        ProfileState prevProfileState = this.profileHistory.Pop();
        this.SetProfileState(prevProfileState);

        return true;
    }

    /// <summary>
    /// Reapplies the current application and mode. When the new default profile name differs from
    /// ApplicationProfile's name, the early-return check in OnApplicationStateChanged fails and a
    /// state for the new default profile is loaded.
    /// </summary>
    void OnDefaultProfileChanged(Object sender, ApplicationProfileChangedEventArgs e)
    {
        this.OnApplicationStateChanged(this.Application, this.ModeName);
    }

    /// <summary>
    /// StateChanged and SyncRequest are mutually exclusive: state changes are announced only
    /// outside sync mode, and sync requests only in sync mode.
    /// </summary>
    protected void SendStateChangedEvent()
    {
        if (!this.DeviceMode.IsSyncMode())
        {
            this.stateChangedListeners?.Invoke(this, new (this));
        }
    }

    protected void SendSyncRequestEvent(DeviceStateSyncRequestEventArgs eventArgs)
    {
        if (this.DeviceMode.IsSyncMode())
        {
            this.syncRequestListeners?.Invoke(this, eventArgs);
        }
    }

    /// <summary>
    /// Inside ResetScreenSaverSingle.Execute it returns without work when no listener is attached,
    /// and otherwise passes the combined delegate to Helpers.BeginInvoke.
    /// </summary>
    protected void ResetScreenSaver()
    {
        this.ResetScreenSaverSingle.Execute(() =>{
            if (this.resetScreenSaverListeners is not { } listeners)
            {
                return;
            }
            Helpers.BeginInvoke(listeners, this, EventArgs.Empty);

        });
    }

    protected virtual void OnProfileStateChanged(ProfileState profileState) {}

    /// <summary>
    /// False both when no entry exists and when the entry is not a T, because the as-cast yields
    /// null; in both cases the out value is null. Example: asking for one ProfileState subclass
    /// when the cached entry is another type returns false.
    /// </summary>
    protected Boolean TryGetProfileState<T>(String applicationName, String modeName, out T profileStateT) where T : ProfileState
        => (profileStateT = (this.profileStates.TryGetValue(applicationName, modeName, out ProfileState profileStateTemp) ? profileStateTemp as T : default(T)) ) != null;

    /// <summary>
    /// With no profile given it uses the application's default profile. It reuses a cached entry
    /// only when the profile names match (case-insensitive), and otherwise detaches, removes and
    /// rebuilds the entry.
    /// </summary>
    protected ProfileState GetProfileState(SupportedApplication application, String modeName, ApplicationProfile applicationProfile = null)
    {
        lock (this.profileStates)
        {
            applicationProfile ??= application.GetDefaultProfile();

            if (this.profileStates.TryGetValue(application.Name, modeName, out ProfileState profileState))
            {
                if (profileState.Profile.Name.EqualsNoCase(applicationProfile.Name))
                {
                    return profileState;
                }

                this.UnsubscribeApplicationProfileEvents(profileState.Profile);

                this.profileStates.Remove(profileState);
            }


            if (applicationProfile.Layout.GetLayoutMode(modeName) is not { } layoutMode)
            {
                Tracer.Warning($"GetProfileState \"{modeName}\" mode not found for profile \"{applicationProfile.Name}\" ({applicationProfile.ApplicationName}/{applicationProfile.DeviceType})");
                layoutMode = applicationProfile.Layout.CreateLayoutMode(application.DeviceType, modeName);
            }


            Tracer.Trace($"GetProfileState Adding profile state for {application.Name}/{this.DeviceInfo.Type}/{modeName}");

            // Created through SupportedDevices with this device's type, then cached and given the
            // layout handler before it is returned, the same as in AddProfileState.
            profileState = SupportedDevices.CreateProfileState(this._evteFen, this.DeviceInfo.Type, application, modeName, applicationProfile, layoutMode);

            this.profileStates.Add(profileState);

            profileState.Profile.LayoutModified += this.OnApplicationProfileLayoutModified;

            return profileState;
        }
    }

    /// <summary>
    /// Traces and forwards the element type and name to the protected overload. The private
    /// handlers below follow the same trace-then-forward pattern.
    /// </summary>
    void OnApplicationProfileLayoutModified(Object sender, ApplicationProfileLayoutModifiedEventArgs e)
    {
        Tracer.Verbose($"Profile {e.ElementType} element \"{e.ElementName}\" modified");

        this.OnApplicationProfileLayoutModified(e.ElementType, e.ElementName);
    }

    protected virtual void OnApplicationProfileLayoutModified(Object elementType, String elementName) { }

    void OnPluginActionImageChanged(Object sender, PluginActionImageChangedEventArgs e)
    {
        // The verbose trace is skipped for the color palette action and for actions starting with
        // the color parameter prefix; forwarding happens in every case.
        if (Tracer.IsVerboseEnabled() && !e.ActionName.EqualsNoCase("ZalbevanCT.parameter.ColorPalette") && !e.ActionName.StartsWithNoCase("ZalbevanCT.parameter.Color."))
        {
            Tracer.Verbose($"Image for plugin action \"{e.ActionName}\" ({e.AffectsAllParameters}) changed");
        }

        this.OnPluginActionImageChanged(e.ActionName, e.AffectsAllParameters);
    }

    protected virtual void OnPluginActionImageChanged(String actionName, Boolean affectsAllParameters) {}

    void OnPluginAdjustmentValueChanged(Object sender, PluginAdjustmentValueChangedEventArgs e)
    {
        Tracer.Verbose($"Value for plugin adjustment \"{e.ActionName}\" changed");

        this.OnPluginAdjustmentValueChanged(e.ActionName);
    }

    protected virtual void OnPluginAdjustmentValueChanged(String actionName) {}

    void OnPluginDynamicPageActionsChanged(Object sender, PluginDynamicPageActionsChangedEventArgs e)
    {
        Tracer.Verbose($"PluginDynamicPageActionsChanged \"{e.PluginName}\" dynamic page \"{e.PageName}\" changed");

        this.OnPluginDynamicPageActionsChanged(e.PluginName, e.PageName);
    }

    protected virtual void OnPluginDynamicPageActionsChanged(String pluginName, String pageName) { }

    void OnPluginDynamicFolderActionNamesChanged(Object sender, PluginDynamicFolderActionNamesChangedEventArgs e)
    {
        Tracer.Verbose($"PluginDynamicFolderActionNamesChanged \"{e.PluginName}\" dynamic folder \"{e.DynamicFolderName}\" changed ({e.DeviceControlTypes})");

        this.OnPluginDynamicFolderActionNamesChanged(e.PluginName, e.DynamicFolderName, e.DeviceControlTypes);
    }

    protected virtual void OnPluginDynamicFolderActionNamesChanged(String pluginName, String dynamicFolderName, DeviceControlType deviceControlTypes) { }

    void OnPluginStatusChanged(Object sender, PluginStatusChangedEventArgs e)
    {
        Tracer.Verbose($"Plugin {e.PluginStatus.PluginName} changed status to {e.PluginStatus.Status} (\"{e.PluginStatus.Message}\")");

        this.OnPluginStatusChanged(e.PluginStatus);
    }

    protected virtual void OnPluginStatusChanged(PluginStatusMessage pluginStatusMessage) {}

    void OnPluginLoaded(Object sender, PluginLoadedEventArgs e)
    {
        Tracer.Verbose($"Plugin {e.PluginName} loaded");

        this.OnPluginLoaded(e.PluginName);
    }

    protected virtual void OnPluginLoaded(String pluginName) {}

    void OnPluginUnloaded(Object sender, PluginUnloadedEventArgs e)
    {
        Tracer.Verbose($"Plugin {e.PluginName} unloaded");

        this.OnPluginUnloaded(e.PluginName);
    }

    protected virtual void OnPluginUnloaded(String pluginName) { }

    void OnPluginActionsChanged(Object sender, PluginActionsChangedEventArgs e)
    {
        Tracer.Verbose($"Actions on plugin {e.PluginName} changed (Commands: {e.CommandsModified}, Adjustments: {e.AdjustmentsModified})");
        this.OnPluginActionsChanged(e.PluginName, e.CommandsModified, e.AdjustmentsModified);
    }

    protected virtual void OnPluginActionsChanged(String pluginName, Boolean commandsModified, Boolean adjustmentsModified) { }

    /// <summary>
    /// A null plugin name always forwards. Otherwise the hook runs only when the active profile
    /// uses that plugin, which requires ApplicationProfile to be set.
    /// </summary>
    void OnPluginLanguageChanged(Object sender, LanguageChangedEventArgs e)
    {
        if (e.PluginName == null || this.ApplicationProfile.HasPlugin(e.PluginName))
        {
            Tracer.Verbose($"Language on plugin {e.PluginName} changed");

            this.OnPluginLanguageChanged();
        }
    }

    protected virtual void OnPluginLanguageChanged() { }

    void OnApplicationLockChanged(Object sender, ApplicationLockChangedEventArgs e)
    {
        // A null or empty application name applies to every application. Otherwise only a lock
        // change for the active application is forwarded, so Application must be set.
        if (String.IsNullOrEmpty(e.ApplicationName) || e.ApplicationName.EqualsNoCase(this.Application.Name))
        {
            Tracer.Verbose("Application lock changed");

            this.OnApplicationLockChanged();
        }
    }

    protected virtual void OnApplicationLockChanged() { }

    void OnFollowActiveApplicationModeChanged(Object sender, FollowActiveApplicationModeChangedEventArgs e)
    {
        // Events for other device types are ignored.
        if (e.DeviceType == this.DeviceInfo.Type)
        {
            Tracer.Verbose("FollowActiveApplication changed");

            this.OnFollowActiveApplicationModeChanged(e.FollowActiveApplication);
        }
    }

    protected virtual void OnFollowActiveApplicationModeChanged(Boolean followActiveApplication) { }

    void OnApplicationProfileChanged(Object sender, ApplicationProfileChangedEventArgs e)
    {
        // No hook is called here: a profile change for this device type only triggers a redraw.
        if (e.DeviceType == this.DeviceInfo.Type)
        {
            this.RedrawDevice();
        }
    }

    /// <summary>
    /// Every cached state using the replaced profile name of the same application and device type
    /// takes the new profile; only the redraw is limited to this device type.
    /// </summary>
    void OnApplicationProfileReplaced(Object sender, ApplicationProfileReplacedEventArgs e)
    {
        // The loop calls a method on each matching state and adds or removes no entries. A state
        // keeps its old profile when TryGetApplicationProfile finds no replacement.
        foreach (ProfileState profileState in this.GetProfileStates())
        {
            if (e.DeviceType == this.DeviceInfo.Type && profileState.Profile.ApplicationName.EqualsNoCase(e.ApplicationName) && profileState.Profile.Name.EqualsNoCase(e.ProfileName) && this._evteFen.ProfileManager.TryGetApplicationProfile(e.DeviceType, e.ApplicationName, e.ProfileName, out ApplicationProfile newApplicationProfile))
            {
                profileState.ReplaceApplicationProfile(newApplicationProfile);
            }
        }

        if (e.DeviceType == this.DeviceInfo.Type)
        {
            this.RedrawDevice();
        }
    }

    void OnContextualWheelAdjustmentChanged(Object sender, ContextualWheelAdjustmentChangedEventArgs e)
    {
        Tracer.Verbose($"OnContextualWheelAdjustmentChanged Contextual wheel adjustment changed");

        this.OnContextualWheelAdjustmentChanged(e.ActionNames);
    }

    protected virtual void OnContextualWheelAdjustmentChanged(List<String> actionNames) {}

    /// <summary>
    /// Treats the end of a wheel rotation as an image change for both the adjustment and the
    /// command, with affectsAllParameters false. It calls the protected hook directly, so the
    /// verbose trace is bypassed.
    /// </summary>
    void OnContextualWheelRotationStopped(Object sender, ContextualWheelRotationStoppedEventArgs e)
    {
        this.OnPluginActionImageChanged(e.AdjustmentName, false);
        this.OnPluginActionImageChanged(e.CommandName, false);
    }

    /// <summary>
    /// Whether the active profile is the replaced one is decided before the cache is cleared, and
    /// this requires ProfileState to be set. All cached states of that application are dropped, not
    /// only those using this profile. For the active profile, ProfileState is nulled so
    /// OnApplicationStateChanged rebuilds instead of returning early. The rebuilt state comes from
    /// the application's default profile, ApplicationProfile is then taken from it, and the device
    /// is redrawn.
    /// </summary>
    public void ReplaceApplicationProfile(ApplicationProfile newApplicationProfile)
    {
        Boolean updateActiveApplicationProfile = newApplicationProfile.DeviceType == this.DeviceInfo.Type && this.ProfileState.Profile.ApplicationName.EqualsNoCase(newApplicationProfile.ApplicationName) && this.ProfileState.Profile.Name.EqualsNoCase(newApplicationProfile.Name);

        this.DeleteApplicationProfileStates(newApplicationProfile.ApplicationName);

        if (updateActiveApplicationProfile)
        {
            this.ApplicationProfile = newApplicationProfile;
            this.ProfileState = null;
            this.OnApplicationStateChanged(this.Application, this.ModeName);
            this.RedrawDevice();
        }
    }

    /// <summary>
    /// Collects matches first and removes them afterwards, so profileStates is not modified while
    /// it is being enumerated. Matching uses the profile's application name, case-insensitive,
    /// across all modes. The ProfileState field is not cleared here.
    /// </summary>
    public void DeleteApplicationProfileStates(String applicationName)
    {
        List<ProfileState> profileStatesToDelete = new List<ProfileState>();

        foreach (ProfileState profileState in this.profileStates)
        {
            if (profileState.Profile.ApplicationName.EqualsNoCase(applicationName))
            {
                profileStatesToDelete.Add(profileState);
            }
        }

        foreach (ProfileState profileStateToDelete in profileStatesToDelete)
        {
            this.UnsubscribeApplicationProfileEvents(profileStateToDelete.Profile);

            this.profileStates.Remove(profileStateToDelete);
        }
    }

    /// <summary>
    /// Read by subclasses; written only inside the sleepLock sections of GoToSleep and WakeUp.
    /// </summary>
    protected Boolean IsSleeping { get => this.isSleeping; private set => this.isSleeping = value; }

    public void GoToSleep()
    {
        // Runs on a background task so the caller never blocks on sleepLock. IsSleeping is set
        // and OnGoToSleep runs under sleepLock, so a second GoToSleep returns early and a
        // WakeUp waits until OnGoToSleep has finished.
        _ = Helpers.StartNewTask(() =>
        {
            Boolean lockTaken = false;

            // With Timeout.Infinite, TryEnter waits until the lock is free.
            Monitor.TryEnter(this.sleepLock, Timeout.Infinite, ref lockTaken);
            if (!lockTaken)
            {
                Tracer.Warning("GoToSleep timeout reached while waiting for lock");
                return;
            }
            try
            {
                if (this.IsSleeping)
                {
                    return;
                }

                // Set before the hook runs, so if OnGoToSleep throws, the error is logged and the
                // device still counts as sleeping; a later WakeUp then calls OnWakeUp.
                this.IsSleeping = true;

                this.OnGoToSleep();
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, $"GoToSleep failed ");
            }
            finally
            {
                Monitor.Exit(this.sleepLock);
            }

        });
    }

    protected virtual void OnGoToSleep() {}

    public void WakeUp()
    {
        // WakeUp takes sleepLock, so a wake cannot run concurrently with a sleep request.
        // OnWakeUp runs inline and IsSleeping is cleared only after it
        // returns, so if OnWakeUp throws the device stays marked as sleeping and a later WakeUp
        // retries.
        _ = Helpers.StartNewTask(() =>
        {
            Boolean lockTaken = false;
            Monitor.TryEnter(this.sleepLock, Timeout.Infinite, ref lockTaken);
            if (!lockTaken)
            {
                Tracer.Warning("WakeUp timeout reached while waiting for lock");
                return;
            }
            try
            {
                // A wake request while not sleeping returns without calling OnWakeUp.
                if (!this.IsSleeping)
                {
                    return;
                }

                this.OnWakeUp();
                this.IsSleeping = false;
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, $"WakeUp failed ");
            }
            finally
            {
                Monitor.Exit(this.sleepLock);
            }

        });
    }

    protected virtual void OnWakeUp() {}

    /// <summary>
    /// Routes through the virtual hook so a device type can replace the default overlay.
    /// </summary>
    public void ShowOverlay(String primaryText, BitmapImage primaryIcon, String secondaryText, ZalbevanOverlaySecondaryIcon secondaryIcon, String actionName, ProfileState profileState)
    {
        this.OnShowOverlay(primaryText, primaryIcon, secondaryText, secondaryIcon, actionName, profileState);
    }

    protected virtual void OnShowOverlay(String primaryText, BitmapImage primaryIcon, String secondaryText, ZalbevanOverlaySecondaryIcon secondaryIcon, String actionName, ProfileState profileState)
    {
        this._evteFen.Overlay.Show(primaryText, primaryIcon, secondaryText, secondaryIcon, actionName, profileState);
    }

    /// <summary>
    /// The overloads without a rate limit pass -1 as clickRateLimit. Every overload hands this
    /// device to ExecuteAction along with the action.
    /// </summary>
    public void SendAction(String actionName, Int32 clicks)
    {
        this.SendAction(new ActionString(actionName), clicks);
    }

    public void SendAction(ActionString actionString, Int32 clicks)
    {
        this._evteFen.ActionExecutor.ExecuteAction(this, actionString, clicks, -1);
    }

    public void SendAction(ActionString actionString, Int32 clicks, Int32 clickRateLimit)
    {
        this._evteFen.ActionExecutor.ExecuteAction(this, actionString, clicks, clickRateLimit);
    }

    /// <summary>
    /// Public entry to the fallback hook; the base hook returns false.
    /// </summary>
    public Boolean CallActionFallback(ActionString actionString, Int32 clicks) => this.OnSendActionFallback(actionString, clicks);
    protected virtual Boolean OnSendActionFallback(ActionString actionString, Int32 clicks) => false;

    public void CallContextualWheelAdjustmentFallback(String adjustmentName)
    {
        this.OnContextualWheelAdjustmentFallback(adjustmentName);
    }

    protected virtual void OnContextualWheelAdjustmentFallback(String adjustmentName) { }

    /// <summary>
    /// Two-step dispatch. If the action refers to a profile action, the plugin manager is first
    /// given that action's template name and stored parameters. If the action is not a profile
    /// action, or the manager returns false, the original action string is tried. The encoder and
    /// touch variants below follow the same order.
    /// </summary>
    protected Boolean TryProcessButtonEvent(ActionString actionString, DeviceButtonEvent2 deviceButtonEvent)
    {
        if (this.TryGetProfileAction(actionString, out ApplicationProfileAction applicationProfileAction))
        {
            if (this._evteFen.PluginManager.TryProcessButtonEvent(new ActionString(applicationProfileAction.TemplateActionName), applicationProfileAction.ActionParameters, deviceButtonEvent))
            {
                return true;
            }
        }

        return this._evteFen.PluginManager.TryProcessButtonEvent(actionString, deviceButtonEvent);
    }

    protected Boolean TryProcessEncoderEvent(ActionString actionString, DeviceEncoderEvent deviceEncoderEvent)
    {
        if (this.TryGetProfileAction(actionString, out ApplicationProfileAction applicationProfileAction))
        {
            if (this._evteFen.PluginManager.TryProcessEncoderEvent(new ActionString(applicationProfileAction.TemplateActionName), applicationProfileAction.ActionParameters, deviceEncoderEvent))
            {
                return true;
            }
        }

        return this._evteFen.PluginManager.TryProcessEncoderEvent(actionString, deviceEncoderEvent);
    }

    protected Boolean TryProcessTouchEvent(ActionString actionString, DeviceTouchEvent deviceTouchEvent)
    {
        if (this.TryGetProfileAction(actionString, out ApplicationProfileAction applicationProfileAction))
        {
            if (this._evteFen.PluginManager.TryProcessTouchEvent(new ActionString(applicationProfileAction.TemplateActionName), applicationProfileAction.ActionParameters, deviceTouchEvent))
            {
                return true;
            }
        }

        return this._evteFen.PluginManager.TryProcessTouchEvent(actionString, deviceTouchEvent);
    }

    /// <summary>
    /// Recognizes only the SAction name on a generic plugin, then looks up the action parameter in
    /// the active profile, so ApplicationProfile must be set for such actions. Every other action
    /// returns false with a null out value.
    /// </summary>
    protected Boolean TryGetProfileAction(ActionString actionString, out ApplicationProfileAction applicationProfileAction)
    {
        applicationProfileAction = null;

        if (actionString.ActionName.EqualsNoCase(ServiceStrings.SAction) && ServiceStrings.IsGenericPlugin(actionString))
        {
            return this.ApplicationProfile.TryGetProfileAction(actionString.ActionParameter, out applicationProfileAction);
        }

        return false;
    }

    #endregion Private Methods
}
