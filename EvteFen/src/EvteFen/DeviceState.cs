/*
 * Abstract base for a connected device's runtime state: it tracks which application, profile and
 * layout mode the device shows, keeps a cache of one ProfileState per application-and-mode pair,
 * and forwards host events to virtual hooks that subclasses override to redraw or react. Start
 * subscribes to the plugin, localization, state, profile and contextual-wheel events of the host
 * object, and Stop detaches them, detaches profile events and clears the cache.
 * OnApplicationStateChanged picks the active application, fetches or builds its state through
 * GetProfileState, and resets the stack used by PushProfileState and PopProfileState. Sleep and
 * wake-up run on background tasks that share one lock. Button, encoder and touch events try a
 * profile-defined action first and then the raw action string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace EvteFen
{
    using EvteFen = global::Zalbevan.EvteFen;
    /// <summary>
    /// Subclasses supply drawing and reset through the abstract hooks and may override any of the
    /// empty virtual hooks they need.
    /// </summary>
    public abstract class DeviceState
    {
        /// <summary>
        /// The encoder in the middle of the extended family's dials (their first encoder), which
        /// turns the contextual wheel's adjustment when there is one.
        /// </summary>
        public const Int32 CenterEncoderId = 0;

        /// <summary>
        /// Cache of profile states looked up by application name and mode name; it is also the lock
        /// object for AddProfileState, OnApplicationStateChanged and GetProfileState.
        /// </summary>
        private readonly ProfileStateList _profileStates = new ProfileStateList();

        /// <summary>
        /// Holds the states replaced by PushProfileState; it is emptied whenever the active
        /// application changes, so PopProfileState can only return to states pushed under the
        /// current application.
        /// </summary>
        private readonly Stack<ProfileState> _previousProfileStates = new Stack<ProfileState>();

        /// <summary>
        /// Used only by ResetScreenSaver, which passes the raising of ResetScreenSaverRequest
        /// through its Execute method.
        /// </summary>
        private readonly RunSingle _runScreenSaverResetter = new RunSingle();

        /// <summary>
        /// Both GoToSleep and WakeUp take this lock, and IsSleeping is read and written only while
        /// it is held.
        /// </summary>
        private readonly Object _goToSleepLock = new Object();

        private readonly Object _wakeUpLock = new Object();

        #region Properties

        protected INativeApi _nativeApi { get; }

        protected INativeMethods _nativeMethods { get; }

        /// <summary>
        /// Host object whose managers supply the events wired in Start and the services used for
        /// profiles, overlays and actions.
        /// </summary>
        protected EvteFen _evteFen { get; }

        public DeviceInfo DeviceInfo { get; }

        /// <summary>
        /// Starts as Static but the constructor overwrites it; whether it is a sync mode decides if
        /// StateChanged or SyncRequest is raised.
        /// </summary>
        public DeviceMode DeviceMode { get; private set; } = DeviceMode.Static;

        /// <summary>
        /// Null until the first OnApplicationStateChanged call assigns it; that call also moves the
        /// DefaultProfileChanged subscription to the new application.
        /// </summary>
        public SupportedApplication? Application { get; private set; }

        /// <summary>
        /// Profile of the active state; ReplaceApplicationProfile can also set it directly before
        /// rebuilding the state.
        /// </summary>
        public ApplicationProfile? ApplicationProfile { get; private set; }

        /// <summary>
        /// Kept equal to the mode of the active state by SetProfileState.
        /// </summary>
        public String? ModeName { get; private set; }

        public ProfileState? ProfileState { get; private set; }

        /// <summary>
        /// Last state whose application is not the default one; switching to the default
        /// application leaves it untouched, so it remembers the most recent non-default state.
        /// </summary>
        public ProfileState? NonDefaultProfileState { get; private set; }

        #endregion

        #region Events

        /// <summary>
        /// Raised only while the device mode is not a sync mode.
        /// </summary>
        public event EventHandler<DeviceStateChangedEventArgs>? StateChanged;
        /// <summary>
        /// Raised only while the device mode is a sync mode.
        /// </summary>
        public event EventHandler<DeviceStateSyncRequestEventArgs>? SyncRequest;
        /// <summary>
        /// Raised asynchronously, through BeginInvoke, by ResetScreenSaver.
        /// </summary>
        public event EventHandler<EventArgs>? ResetScreenSaverRequest;

        #endregion

        #region Constructor

        /// <summary>
        /// Stores dependencies only; no events are wired until Start is called.
        /// </summary>
        public DeviceState(INativeApi nativeApi, EvteFen evteFen, DeviceInfo deviceInfo, DeviceMode deviceMode)
        {
            this._nativeApi = nativeApi;
            // The native methods are fetched once here and reused for the object's lifetime.
            this._nativeMethods = this._nativeApi.GetNativeMethods();
            this._evteFen = evteFen;
            this.DeviceInfo = deviceInfo;
            this.DeviceMode = deviceMode;
        }

        #endregion

        #region Subscribe & UnSubscribe

        /// <summary>
        /// Each call adds the handlers again, so Start and Stop are meant to be called as a pair;
        /// every subscription here is removed one-for-one in Stop.
        /// </summary>
        public void Start()
        {
            this._evteFen.PluginManager.PluginActionImageChanged += this.OnPluginActionImageChanged;
            this._evteFen.PluginManager.PluginDynamicFolderActionNamesChanged += this.OnPluginDynamicFolderActionNamesChanged;
            this._evteFen.PluginManager.PluginStatusChanged += this.OnPluginStatusChanged;
            this._evteFen.PluginManager.PluginLoaded += this.OnPluginLoaded;
            this._evteFen.PluginManager.PluginUnloaded += this.OnPluginUnloaded;
            this._evteFen.PluginManager.PluginActionsChanged += this.OnPluginActionsChanged;
            this._evteFen.PluginManager.PluginAdjustmentValueChanged += this.OnPluginAdjustmentValueChanged;
            this._evteFen.PluginManager.PluginDynamicPageActionsChanged += this.OnPluginDynamicPageActionsChanged;
            this._evteFen.LocalizationManager.LanguageChanged += this.OnPluginLanguageChanged;
            this._evteFen.StateManager.ApplicationLockChanged += this.OnApplicationLockChanged;
            this._evteFen.StateManager.FollowActiveApplicationModeChanged += this.OnFollowActiveApplicationModeChanged;
            this._evteFen.ProfileManager.ApplicationProfileChanged += this.OnApplicationProfileChanged;
            this._evteFen.ProfileManager.ApplicationProfileReplaced += this.OnApplicationProfileReplaced;
            this._evteFen.ContextualWheel.AdjustmentChanged += this.OnContextualWheelAdjustmentChanged;
            this._evteFen.ContextualWheel.RotationStopped += this.OnContextualWheelRotationStopped;

            // The hook runs after all handlers are attached, so a subclass can rely on events
            // already being delivered.
            this.OnStart();
        }

        protected virtual void OnStart() { }

        /// <summary>
        /// Besides the host events, this also detaches the current application's
        /// DefaultProfileChanged handler and every cached profile's LayoutModified handler, so no
        /// profile keeps calling into this device after it stops.
        /// </summary>
        public void Stop()
        {
            this._evteFen.PluginManager.PluginActionImageChanged -= this.OnPluginActionImageChanged;
            this._evteFen.PluginManager.PluginDynamicFolderActionNamesChanged -= this.OnPluginDynamicFolderActionNamesChanged;
            this._evteFen.PluginManager.PluginStatusChanged -= this.OnPluginStatusChanged;
            this._evteFen.PluginManager.PluginLoaded -= this.OnPluginLoaded;
            this._evteFen.PluginManager.PluginUnloaded -= this.OnPluginUnloaded;
            this._evteFen.PluginManager.PluginActionsChanged -= this.OnPluginActionsChanged;
            this._evteFen.PluginManager.PluginAdjustmentValueChanged -= this.OnPluginAdjustmentValueChanged;
            this._evteFen.PluginManager.PluginDynamicPageActionsChanged -= this.OnPluginDynamicPageActionsChanged;
            this._evteFen.LocalizationManager.LanguageChanged -= this.OnPluginLanguageChanged;
            this._evteFen.StateManager.ApplicationLockChanged -= this.OnApplicationLockChanged;
            this._evteFen.StateManager.FollowActiveApplicationModeChanged -= this.OnFollowActiveApplicationModeChanged;
            this._evteFen.ProfileManager.ApplicationProfileChanged -= this.OnApplicationProfileChanged;
            this._evteFen.ProfileManager.ApplicationProfileReplaced -= this.OnApplicationProfileReplaced;
            this._evteFen.ContextualWheel.AdjustmentChanged -= this.OnContextualWheelAdjustmentChanged;
            this._evteFen.ContextualWheel.RotationStopped -= this.OnContextualWheelRotationStopped;

            this.UnsubscribeApplicationEvents();

            foreach (var profileState in this._profileStates)
            {
                this.UnsubscribeApplicationProfileEvents(profileState.Profile);
            }

            // Only the cache is cleared; Application, ProfileState and the other properties keep
            // their last values.
            this._profileStates.Clear();

            this.OnStop();
        }

        protected virtual void OnStop() { }

        #endregion

        #region Application state

        /// <summary>
        /// Returns the cache itself, not a snapshot, so callers see later additions and removals.
        /// </summary>
        public IEnumerable<ProfileState> GetProfileStates()
        {
            return this._profileStates;
        }

        /// <summary>
        /// Returns null when the device type has no application of that name or the application has
        /// neither the named nor a default profile. A cached state for the same application and
        /// mode is reused only if its profile name matches case-insensitively; for example, a
        /// cached state on profile "A" asked for "B" loses its LayoutModified handler, leaves the
        /// cache and is rebuilt on "B".
        /// </summary>
        public ProfileState? AddProfileState(String applicationName, String profileName, String modeName)
        {
            SupportedApplication? application;
            ProfileState? result;

            lock (this._profileStates)
            {
                if ((application = this._evteFen.ProfileManager.GetApplication(this.DeviceInfo.Type, applicationName)) == null)
                {
                    return null;
                }

                // A missing named profile falls back to the application's default profile.
                var applicationProfile = application.GetProfile(profileName) ?? application.GetDefaultProfile();

                if (applicationProfile == null)
                {
                    return null;
                }

                if (this._profileStates.TryGetValue(application.Name, modeName, out var profileState))
                {
                    if (profileState.Profile.Name.EqualsNoCase(profileName))
                    {
                        return profileState;
                    }

                    this.UnsubscribeApplicationProfileEvents(profileState.Profile);
                    this._profileStates.Remove(application.Name, modeName);
                }

                // A missing layout mode is logged and then created, so the state is always built
                // with a layout mode.
                var layoutMode = applicationProfile.Layout.GetLayoutMode(modeName);

                if (layoutMode == null)
                {
                    Tracer.Warning($"GetProfileState: Profile {applicationProfile.Name} for application {applicationProfile.ApplicationName} and device type {applicationProfile.DeviceType} doesn't contain layout mode: {modeName}");

                    layoutMode = applicationProfile.Layout.CreateLayoutMode(application.DeviceType, modeName);
                }

                Tracer.Trace($"AddProfileState: Create {application.Name}:{modeName}:{this.DeviceInfo.Type} and load profile {applicationProfile.Name}");

                profileState = SupportedDevices.CreateProfileState(this._evteFen, this.DeviceInfo.Type, application, modeName, applicationProfile, layoutMode);

                // The subscription lets layout edits reach OnApplicationProfileLayoutModified; it
                // is removed whenever the state leaves the cache.
                profileState.Profile.LayoutModified += this.OnApplicationProfileLayoutModified;

                this._profileStates.Add(profileState);

                result = profileState;
            }

            return result;
        }

        /// <summary>
        /// When the deleted application is the active one, the device first switches to its device
        /// type's default application in that application's first mode, and only then are the
        /// cached states removed.
        /// </summary>
        public void DeleteProfileState(String applicationName)
        {
            if (this.Application.Name.EqualsNoCase(applicationName))
            {
                var defaultApplication = this._evteFen.ProfileManager.GetDefaultApplication(this.DeviceInfo.Type);
                this.OnApplicationStateChanged(defaultApplication, defaultApplication.Modes[0].Name);
            }

            this.DeleteApplicationProfileStates(applicationName);
        }

        /// <summary>
        /// Asking for the current mode returns true without calling the hook. The new mode is set
        /// before the hook runs, so overrides already see it in DeviceMode; if the hook returns
        /// false the old mode is restored and false is returned, e.g. Static to another mode with a
        /// refusing hook leaves DeviceMode at Static.
        /// </summary>
        public Boolean SetDeviceMode(DeviceMode newDeviceMode)
        {
            if (this.DeviceMode == newDeviceMode)
            {
                return true;
            }

            Tracer.Trace($"SetDeviceMode: {this.DeviceInfo.DeviceId} Changing device mode from {this.DeviceMode} to {newDeviceMode}");

            var oldDeviceMode = this.DeviceMode;

            this.DeviceMode = newDeviceMode;

            if (!this.OnDeviceModeChanged(newDeviceMode, oldDeviceMode))
            {
                Tracer.Trace($"SetDeviceMode: {this.DeviceInfo.DeviceId} Changing device mode failed from {this.DeviceMode} to {newDeviceMode}");

                this.DeviceMode = oldDeviceMode;

                return false;
            }

            Tracer.Trace($"SetDeviceMode: {this.DeviceInfo.DeviceId} Changing device mode succeeded to {this.DeviceMode}");

            return true;
        }

        /// <summary>
        /// By default any mode change is accepted.
        /// </summary>
        protected virtual Boolean OnDeviceModeChanged(DeviceMode newDeviceMode, DeviceMode oldDeviceMode)
        {
            return true;
        }

        /// <summary>
        /// RedrawDevice, ClearImageCache and ResetDevice are public entry points that only call the
        /// matching protected hooks.
        /// </summary>
        public void RedrawDevice()
        {
            this.OnRedrawDevice();
        }

        protected abstract void OnRedrawDevice();

        public void ClearImageCache()
        {
            this.OnClearImageCache();
        }

        protected virtual void OnClearImageCache() { }

        public void ResetDevice()
        {
            this.OnResetDevice();
        }

        protected abstract void OnResetDevice();

        /// <summary>
        /// Null-safe, so it can be given the profile of any cached state.
        /// </summary>
        private void UnsubscribeApplicationProfileEvents(ApplicationProfile? applicationProfile)
        {
            if (applicationProfile != null)
            {
                applicationProfile.LayoutModified -= this.OnApplicationProfileLayoutModified;
            }
        }

        /// <summary>
        /// Does nothing when no application has been chosen yet.
        /// </summary>
        private void UnsubscribeApplicationEvents()
        {
            if (this.Application != null)
            {
                this.Application.DefaultProfileChanged -= this.OnDefaultProfileChanged;
            }
        }

        /// <summary>
        /// The whole switch runs under the cache lock, so two calls cannot interleave their
        /// property updates. After the early-return check, the state is fetched for the
        /// application's default profile, the DefaultProfileChanged subscription moves to the new
        /// application, the push stack is emptied, and the hook receives the new state.
        /// </summary>
        public void OnApplicationStateChanged(SupportedApplication application, String modeName)
        {
            lock (this._profileStates)
            {
                Tracer.Trace($"OnActiveApplicationChanged: {this.DeviceInfo.Type}:{application.Name}:{modeName}");

                // Application name, mode name and the application's default profile name are all
                // compared case-insensitively; because the default profile name is part of the
                // test, a changed default profile forces a rebuild even for the same application
                // and mode.
                if (this.ProfileState != null && application.Name.EqualsNoCase(this.ProfileState.Application?.Name) && modeName.EqualsNoCase(this.ProfileState.ModeName) && application.DefaultProfileName.EqualsNoCase(this.ApplicationProfile?.Name))
                {
                    return;
                }

                var profileState = this.GetProfileState(application, modeName);

                if (profileState == null)
                {
                    // If no state can be obtained, nothing is changed and the previous application
                    // stays active.
                    return;
                }

                Tracer.Trace($"OnActiveApplicationChanged: {this.DeviceInfo.Type}:{application.Name} - changing application profile: {profileState.Profile.Name}");

                // The old application must be detached before Application is replaced, or its
                // default-profile changes would still trigger this method.
                this.UnsubscribeApplicationEvents();

                this.Application = application;

                this.Application.DefaultProfileChanged += this.OnDefaultProfileChanged;

                this.ApplicationProfile = profileState.Profile;

                // States pushed under the previous application are discarded, so they can never be
                // popped back in.
                this._previousProfileStates.Clear();

                this.SetProfileState(profileState);

                this.OnProfileStateChanged(this.ProfileState);
            }
        }

        /// <summary>
        /// Only ProfileState, ModeName and possibly NonDefaultProfileState change; Application,
        /// ApplicationProfile and the push stack are left to the callers.
        /// </summary>
        protected void SetProfileState(ProfileState profileState)
        {
            this.ProfileState = profileState;

            this.ModeName = profileState.ModeName;

            Tracer.Trace($"SetProfileState: New profile {this.DeviceInfo.Type} for: {this.Application.Name} - {this.ProfileState.ModeName} - {profileState.Profile?.Name}");

            // NonDefaultProfileState is updated only when the state's application is not the
            // default application.
            if (!this._evteFen.StateManager.IsDefaultApplication(this.ProfileState.Application.Name))
            {
                Tracer.Trace("SetProfileState: Setting NonDefaultProfileState");

                this.NonDefaultProfileState = this.ProfileState;
            }
        }

        /// <summary>
        /// True when no state has been pushed since the last application change or since all pushed
        /// states were popped.
        /// </summary>
        protected Boolean IsTopProfileState()
        {
            return this._previousProfileStates.Count == 0;
        }

        /// <summary>
        /// The current state is saved before switching, so a matching PopProfileState returns to
        /// it.
        /// </summary>
        protected virtual void PushProfileState(ProfileState profileState)
        {
            this._previousProfileStates.Push(this.ProfileState);

            this.SetProfileState(profileState);
        }

        /// <summary>
        /// Returns false and leaves the state unchanged when nothing was pushed. For example, from
        /// A pushing B and then C, two pops restore B and then A, and a third pop returns false.
        /// </summary>
        protected virtual Boolean PopProfileState()
        {
            if (this._previousProfileStates.Count == 0)
            {
                return false;
            }

            var previousProfileState = this._previousProfileStates.Pop();

            this.SetProfileState(previousProfileState);

            return true;
        }

        /// <summary>
        /// Re-running the switch with the current application and mode fails the early-return
        /// check, because the default profile name no longer matches, so the state is rebuilt on
        /// the new default profile.
        /// </summary>
        private void OnDefaultProfileChanged(Object sender, ApplicationProfileChangedEventArgs e)
        {
            this.OnApplicationStateChanged(this.Application, this.ModeName);
        }

        /// <summary>
        /// In sync mode changes are reported through SendSyncRequestEvent instead.
        /// </summary>
        protected void SendStateChangedEvent()
        {
            if (this.DeviceMode.IsSyncMode())
            {
                return;
            }

            this.StateChanged?.Invoke(this, new DeviceStateChangedEventArgs(this));
        }

        /// <summary>
        /// Outside sync mode the request is dropped.
        /// </summary>
        protected void SendSyncRequestEvent(DeviceStateSyncRequestEventArgs eventArgs)
        {
            if (!this.DeviceMode.IsSyncMode())
            {
                return;
            }

            this.SyncRequest?.Invoke(this, eventArgs);
        }

        /// <summary>
        /// The handlers are raised through BeginInvoke, so the caller does not wait for them.
        /// </summary>
        protected void ResetScreenSaver()
        {
            this._runScreenSaverResetter.Execute(() => this.ResetScreenSaverRequest?.BeginInvoke(this, EventArgs.Empty));
        }

        protected virtual void OnProfileStateChanged(ProfileState profileState) { }

        /// <summary>
        /// True only when a state is cached for the application and mode and it is of type T; a
        /// cached state of another type gives false with a null out value.
        /// </summary>
        protected Boolean TryGetProfileState<T>(String applicationName, String modeName, out T? profileStateT) where T : ProfileState
        {
            return (profileStateT = this._profileStates.TryGetValue(applicationName, modeName, out var profileState) ? profileState as T : null) != null;
        }

        /// <summary>
        /// Same get-or-create logic as AddProfileState but given the application object; without a
        /// profile argument the application's default profile is used. A cached state on a
        /// different profile is detached from and removed before its replacement is built.
        /// </summary>
        protected ProfileState? GetProfileState(SupportedApplication application, String modeName, ApplicationProfile? applicationProfile = null)
        {
            ProfileState? result;

            lock (this._profileStates)
            {
                applicationProfile = applicationProfile ?? application.GetDefaultProfile();

                if (this._profileStates.TryGetValue(application.Name, modeName, out var profileState))
                {
                    if (profileState.Profile.Name.EqualsNoCase(applicationProfile.Name))
                    {
                        result = profileState;

                        return result;
                    }

                    this.UnsubscribeApplicationProfileEvents(profileState.Profile);

                    this._profileStates.Remove(profileState);
                }

                var layoutMode = applicationProfile.Layout.GetLayoutMode(modeName);

                if (layoutMode == null)
                {
                    Tracer.Warning($"GetProfileState: Profile {applicationProfile.Name} for application {applicationProfile.ApplicationName} and device type {applicationProfile.DeviceType} doesn't contain layout mode: {modeName}");

                    layoutMode = applicationProfile.Layout.CreateLayoutMode(application.DeviceType, modeName);
                }

                Tracer.Trace($"GetProfileState: Create {application.Name}:{modeName}:{this.DeviceInfo.Type} and load profile {applicationProfile.Name}");

                // The concrete state type comes from SupportedDevices for this device type, which
                // is what TryGetProfileState<T> later casts to.
                profileState = SupportedDevices.CreateProfileState(this._evteFen, this.DeviceInfo.Type, application, modeName, applicationProfile, layoutMode);

                this._profileStates.Add(profileState);

                profileState.Profile.LayoutModified += this.OnApplicationProfileLayoutModified;

                result = profileState;
            }

            return result;
        }

        /// <summary>
        /// Unpacks the event arguments so overrides receive only the element type and name.
        /// </summary>
        private void OnApplicationProfileLayoutModified(Object sender, ApplicationProfileLayoutModifiedEventArgs e)
        {
            Tracer.Verbose($"OnApplicationProfileLayoutModified: ElementType:{e.ElementType}, ElementName:\"{e.ElementName}\"");

            OnApplicationProfileLayoutModified(e.ElementType, e.ElementName);
        }

        protected virtual void OnApplicationProfileLayoutModified(Object elementType, String? elementName) { }

        private void OnPluginActionImageChanged(Object sender, PluginActionImageChangedEventArgs e)
        {
            // Supress the most common events
            if (Tracer.IsVerboseEnabled() && !e.ActionName.EqualsNoCase("Adjustment") && !e.ActionName.StartsWithNoCase("Encrypted"))
            {
                Tracer.Verbose($"OnPluginActionImageChanged: {e.ActionName} - AffectsAllParameters: {e.AffectsAllParameters}");
            }

            // Only the tracing above is filtered; every image change still reaches the hook.
            this.OnPluginActionImageChanged(e.ActionName, e.AffectsAllParameters);
        }

        protected virtual void OnPluginActionImageChanged(String? actionName, Boolean affectsAllParameters) { }

        /// <summary>
        /// Only the action name is forwarded; adjustment value changes never affect all parameters,
        /// as the trace text states.
        /// </summary>
        private void OnPluginAdjustmentValueChanged(Object sender, PluginAdjustmentValueChangedEventArgs e)
        {
            Tracer.Verbose($"OnPluginAdjustmentValueChanged: {e.ActionName} - AffectsAllParameters: false");

            this.OnPluginAdjustmentValueChanged(e.ActionName);
        }

        protected virtual void OnPluginAdjustmentValueChanged(String? actionName) { }

        /// <summary>
        /// This and the following private handlers log the event at verbose level and pass its
        /// fields to the protected hook of the same name.
        /// </summary>
        private void OnPluginDynamicPageActionsChanged(Object sender, PluginDynamicPageActionsChangedEventArgs e)
        {
            Tracer.Verbose($"OnPluginDynamicPageActionsChanged: {e.PluginName}:{e.PageName}");

            this.OnPluginDynamicPageActionsChanged(e.PluginName, e.PageName);
        }

        protected virtual void OnPluginDynamicPageActionsChanged(String? pluginName, String? pageName) { }

        private void OnPluginDynamicFolderActionNamesChanged(Object sender, PluginDynamicFolderActionNamesChangedEventArgs e)
        {
            Tracer.Verbose($"OnPluginDynamicFolderActionNamesChanged: {e.PluginName} : {e.DynamicFolderName} : {e.DeviceControlTypes}");

            this.OnPluginDynamicFolderActionNamesChanged(e.PluginName, e.DynamicFolderName, e.DeviceControlTypes);
        }

        protected virtual void OnPluginDynamicFolderActionNamesChanged(String pluginName, String dynamicFolderName, DeviceControlType deviceControlTypes) { }

        private void OnPluginStatusChanged(Object sender, PluginStatusChangedEventArgs e)
        {
            Tracer.Verbose($"OnPluginStatusChanged: {e.PluginStatus.PluginName} - {e.PluginStatus.Status} - {e.PluginStatus.Message}");

            this.OnPluginStatusChanged(e.PluginStatus);
        }

        protected virtual void OnPluginStatusChanged(PluginStatusMessage pluginStatusMessage) { }

        private void OnPluginLoaded(Object sender, PluginLoadedEventArgs e)
        {
            Tracer.Verbose($"OnPluginLoaded: {e.PluginName} plugin");

            this.OnPluginLoaded(e.PluginName);
        }

        protected virtual void OnPluginLoaded(String pluginName) { }

        private void OnPluginUnloaded(Object sender, PluginUnloadedEventArgs e)
        {
            Tracer.Verbose($"OnPluginUnloaded: {e.PluginName} plugin");

            this.OnPluginUnloaded(e.PluginName);
        }

        protected virtual void OnPluginUnloaded(String pluginName) { }

        private void OnPluginActionsChanged(Object sender, PluginActionsChangedEventArgs e)
        {
            Tracer.Verbose($"OnPluginActionsChanged: {e.PluginName} PluginName, CommandsModified: {e.CommandsModified}, AdjustmentsModified: {e.AdjustmentsModified}");

            this.OnPluginActionsChanged(e.PluginName, e.CommandsModified, e.AdjustmentsModified);
        }

        protected virtual void OnPluginActionsChanged(String pluginName, Boolean commandsModified, Boolean adjustmentsModified) { }

        /// <summary>
        /// A null plugin name applies to every device; otherwise the hook runs only when the
        /// current profile uses that plugin.
        /// </summary>
        private void OnPluginLanguageChanged(Object sender, LanguageChangedEventArgs e)
        {
            if (e.PluginName == null || this.ApplicationProfile.HasPlugin(e.PluginName))
            {
                Tracer.Verbose($"OnPluginLanguageChanged: Language changed callback invoked for plugin {e.PluginName}");

                this.OnPluginLanguageChanged();
            }
        }

        protected virtual void OnPluginLanguageChanged() { }
        /// <summary>
        /// An empty or null application name applies to every device; otherwise only the device
        /// whose current application has that name reacts.
        /// </summary>
        private void OnApplicationLockChanged(Object sender, ApplicationLockChangedEventArgs e)
        {
            if (String.IsNullOrEmpty(e.ApplicationName) || e.ApplicationName.EqualsNoCase(this.Application.Name))
            {
                Tracer.Verbose("OnApplicationLockChanged: Application lock changed callback invoked");

                this.OnApplicationLockChanged();
            }
        }

        protected virtual void OnApplicationLockChanged() { }

        /// <summary>
        /// Only events for this device's type reach the hook.
        /// </summary>
        private void OnFollowActiveApplicationModeChanged(Object sender, FollowActiveApplicationModeChangedEventArgs e)
        {
            if (e.DeviceType == this.DeviceInfo.Type)
            {
                Tracer.Verbose($"OnFollowActiveApplicationModeChanged:");

                this.OnFollowActiveApplicationModeChanged(e.FollowActiveApplication);
            }
        }

        protected virtual void OnFollowActiveApplicationModeChanged(Boolean followActiveApplication) { }

        /// <summary>
        /// Only a redraw follows; the cached states are not touched.
        /// </summary>
        private void OnApplicationProfileChanged(Object sender, ApplicationProfileChangedEventArgs e)
        {
            if (e.DeviceType == this.DeviceInfo.Type)
            {
                this.RedrawDevice();
            }
        }

        /// <summary>
        /// Cached states are matched by device type, application name and profile name. The redraw is limited to changes for
        /// this device type.
        /// </summary>
        private void OnApplicationProfileReplaced(Object sender, ApplicationProfileReplacedEventArgs e)
        {
            foreach (var profileState in this.GetProfileStates())
            {
                // Each matching cached state gets the replacement profile in place, so it stays in
                // the cache rather than being rebuilt.
                if (e.DeviceType == this.DeviceInfo.Type && profileState.Profile.ApplicationName.EqualsNoCase(e.ApplicationName) && this._evteFen.ProfileManager.TryGetApplicationProfile(e.DeviceType, e.ApplicationName, e.ProfileName, out var replacedProfile) && profileState.Profile.Name.EqualsNoCase(e.ProfileName))
                {
                    profileState.ReplaceApplicationProfile(replacedProfile);
                }
            }

            // One redraw follows the whole loop, and only for this device type.
            if (e.DeviceType == this.DeviceInfo.Type)
            {
                this.RedrawDevice();
            }
        }

        private void OnContextualWheelAdjustmentChanged(Object sender, ContextualWheelAdjustmentChangedEventArgs e)
        {
            Tracer.Verbose($"OnContextualWheelAdjustmentChanged:");

            this.OnContextualWheelAdjustmentChanged(e.ActionNames);
        }

        protected virtual void OnContextualWheelAdjustmentChanged(List<String> actionNames) { }

        /// <summary>
        /// When the contextual wheel stops, its adjustment and command images are treated as
        /// changed so their controls are redrawn, with affectsAllParameters false.
        /// </summary>
        private void OnContextualWheelRotationStopped(Object sender, ContextualWheelRotationStoppedEventArgs e)
        {
            this.OnPluginActionImageChanged(e.AdjustmentName, false);

            this.OnPluginActionImageChanged(e.CommandName, false);
        }

        /// <summary>
        /// Whether the new profile matches the current state by device type, application name and
        /// profile name is decided before the application's cached states are deleted.
        /// </summary>
        public void ReplaceApplicationProfile(ApplicationProfile newApplicationProfile)
        {
            var isCurrentState = newApplicationProfile.DeviceType == this.DeviceInfo.Type && this.ProfileState.Profile.ApplicationName.EqualsNoCase(newApplicationProfile.ApplicationName) && this.ProfileState.Profile.Name.EqualsNoCase(newApplicationProfile.Name);

            this.DeleteApplicationProfileStates(newApplicationProfile.ApplicationName);

            if (isCurrentState)
            {
                this.ApplicationProfile = newApplicationProfile;

                // Clearing ProfileState fails the early-return check in OnApplicationStateChanged,
                // so the state is always rebuilt here.
                this.ProfileState = null;

                this.OnApplicationStateChanged(this.Application, this.ModeName);

                this.RedrawDevice();
            }
        }

        /// <summary>
        /// Matching states are collected first and removed afterwards, since removing from the
        /// cache while enumerating it would break the enumeration.
        /// </summary>
        public void DeleteApplicationProfileStates(String applicationName)
        {
            var profileStatesToDelete = new List<ProfileState>();

            foreach (var profileState in this._profileStates)
            {
                if (profileState.Profile.ApplicationName.EqualsNoCase(applicationName))
                {
                    profileStatesToDelete.Add(profileState);
                }
            }

            foreach (var profileStateToDelete in profileStatesToDelete)
            {
                this.UnsubscribeApplicationProfileEvents(profileStateToDelete.Profile);

                this._profileStates.Remove(profileStateToDelete);
            }
        }

        #endregion

        #region Sleep

        /// <summary>
        /// Read and written only while _goToSleepLock is held.
        /// </summary>
        protected Boolean IsSleeping { get; private set; }

        /// <summary>
        /// Returns at once; the work runs on a background task started through
        /// Helpers.StartNewTask.
        /// </summary>
        public void GoToSleep()
        {
            Helpers.StartNewTask(() =>
            {
                var lockTaken = false;

                while (!lockTaken)
                {
                    // Tries the lock in 100 ms slices and logs a warning after each failed slice,
                    // so a long sleep or wake-up shows up as repeated warnings.
                    Monitor.TryEnter(this._goToSleepLock, 100, ref lockTaken);

                    if (!lockTaken)
                    {
                        Tracer.Warning($"Waiting for sleep lock");
                    }
                }
                try
                {
                    if (this.IsSleeping)
                    {
                        return;
                    }

                    // IsSleeping is set before OnGoToSleep runs, and the lock is held until it
                    // returns. A second GoToSleep therefore returns at once after waiting for the
                    // lock.
                    this.IsSleeping = true;

                    this.OnGoToSleep();
                }
                catch (Exception e)
                {
                    // If OnGoToSleep throws, IsSleeping stays true, so a later WakeUp still calls
                    // OnWakeUp.
                    Tracer.Error(e, $"Failed to sleep the device");
                }
                finally
                {
                    // The loop above only exits once the lock is taken, so this release always
                    // matches an acquisition, including on the early return.
                    Monitor.Exit(this._goToSleepLock);
                }
            });
        }

        protected virtual void OnGoToSleep() { }

        /// <summary>
        /// Wake-up also runs on a background task and polls the sleep lock in 100 ms slices, so it
        /// never overlaps a running sleep.
        /// </summary>
        public void WakeUp()
        {
            Helpers.StartNewTask(() =>
            {
                var lockTaken = false;

                while (!lockTaken)
                {
                    Monitor.TryEnter(this._goToSleepLock, 100, ref lockTaken);

                    if (!lockTaken)
                    {
                        Tracer.Warning($"Waiting for wake up lock");
                    }
                }
                try
                {
                    // Waking a device that is not asleep does nothing.
                    if (!this.IsSleeping)
                    {
                        return;
                    }

                    this.OnWakeUp();

                    // The flag is cleared only after OnWakeUp returns; if it throws, the device
                    // stays marked as sleeping and the next WakeUp calls the hook again.
                    this.IsSleeping = false;
                }
                catch (Exception e)
                {
                    Tracer.Error(e, $"Failed to wake up device");
                }
                finally
                {
                    Monitor.Exit(this._goToSleepLock);
                }
            });
        }

        protected virtual void OnWakeUp() { }

        #endregion

        #region Overlay

        public void ShowOverlay(String primaryText, BitmapImage? primaryIcon, String secondaryText, ZalbevanOverlaySecondaryIcon secondaryIcon, String actionName, ProfileState? profileState)
        {
            this.OnShowOverlay(primaryText, primaryIcon, secondaryText, secondaryIcon, actionName, profileState);
        }

        /// <summary>
        /// By default the overlay is shown by the host; a subclass can override this to present it
        /// differently.
        /// </summary>
        protected virtual void OnShowOverlay(String primaryText, BitmapImage? primaryIcon, String secondaryText, ZalbevanOverlaySecondaryIcon secondaryIcon, String actionName, ProfileState? profileState)
        {
            this._evteFen.Overlay.Show(primaryText, primaryIcon, secondaryText, secondaryIcon, actionName, profileState);
        }

        #endregion Overlay

        #region Fallback actions

        /// <summary>
        /// Wraps the name in an ActionString; with no click rate limit given, -1 is passed to the
        /// executor.
        /// </summary>
        public void SendAction(String actionName, Int32 clicks = 0)
        {
            this.SendAction(new ActionString(actionName), clicks);
        }

        public void SendAction(ActionString actionString, Int32 clicks = 0)
        {
            this._evteFen.ActionExecutor.ExecuteAction(this, actionString, clicks, -1);
        }

        /// <summary>
        /// Same as the overload above but with an explicit click rate limit.
        /// </summary>
        public void SendAction(ActionString actionString, Int32 clicks, Int32 clickRateLimit)
        {
            this._evteFen.ActionExecutor.ExecuteAction(this, actionString, clicks, clickRateLimit);
        }

        /// <summary>
        /// Returns whatever the hook returns; the default hook returns false, meaning the action
        /// was not handled.
        /// </summary>
        public Boolean CallActionFallback(ActionString actionString, Int32 clicks)
        {
            return this.OnSendActionFallback(actionString, clicks);
        }

        protected virtual Boolean OnSendActionFallback(ActionString actionString, Int32 clicks)
        {
            return false;
        }

        /// <summary>
        /// Delegates to a hook that does nothing unless overridden.
        /// </summary>
        public void CallContextualWheelAdjustmentFallback(String adjustmentName)
        {
            this.OnContextualWheelAdjustmentFallback(adjustmentName);
        }

        protected virtual void OnContextualWheelAdjustmentFallback(String adjustmentName) { }

        #endregion

        #region Actions

        /// <summary>
        /// A generic action is first resolved to a profile action and tried as its template action
        /// with the stored parameters; if that lookup fails or the plugin manager does not handle
        /// it, the raw action string is tried.
        /// </summary>
        protected Boolean TryProcessButtonEvent(ActionString actionString, DeviceButtonEvent2 deviceButtonEvent)
        {
            if (TryGetProfileAction(actionString, out var profileAction))
            {
                if (this._evteFen.PluginManager.TryProcessButtonEvent(new ActionString(profileAction.TemplateActionName), profileAction.ActionParameters, deviceButtonEvent))
                {
                    return true;
                }
            }

            return this._evteFen.PluginManager.TryProcessButtonEvent(actionString, deviceButtonEvent);
        }

        /// <summary>
        /// Same two-step lookup as TryProcessButtonEvent, for encoder events.
        /// </summary>
        protected Boolean TryProcessEncoderEvent(ActionString actionString, DeviceEncoderEvent deviceEncoderEvent)
        {
            if (TryGetProfileAction(actionString, out var profileAction))
            {
                if (this._evteFen.PluginManager.TryProcessEncoderEvent(new ActionString(profileAction.TemplateActionName), profileAction.ActionParameters, deviceEncoderEvent))
                {
                    return true;
                }
            }

            return this._evteFen.PluginManager.TryProcessEncoderEvent(actionString, deviceEncoderEvent);
        }

        /// <summary>
        /// Same two-step lookup as TryProcessButtonEvent, for touch events.
        /// </summary>
        protected Boolean TryProcessTouchEvent(ActionString actionString, DeviceTouchEvent deviceTouchEvent)
        {
            if (TryGetProfileAction(actionString, out var profileAction))
            {
                if (this._evteFen.PluginManager.TryProcessTouchEvent(new ActionString(profileAction.TemplateActionName), profileAction.ActionParameters, deviceTouchEvent))
                {
                    return true;
                }
            }

            return this._evteFen.PluginManager.TryProcessTouchEvent(actionString, deviceTouchEvent);
        }

        /// <summary>
        /// Only the generic button action or a generic plugin action is looked up, using its
        /// parameter as the profile action key; any other action returns false with a null out
        /// value.
        /// </summary>
        protected Boolean TryGetProfileAction(ActionString actionString, out ApplicationProfileAction applicationProfileAction)
        {
            applicationProfileAction = null;

            if (actionString.ActionName.EqualsNoCase(ServiceStrings.GenericButtonActionId) || ServiceStrings.IsGenericPlugin(actionString))
            {
                return this.ApplicationProfile.TryGetProfileAction(actionString.ActionParameter, out applicationProfileAction);
            }

            return false;
        }

        #endregion Actions
    }
}
