/*
 * Keeps the in-memory registry of supported applications, each identified by device type and name,
 * and does the profile work on them: lookups by name, plugin or process, and creating,
 * duplicating, importing and exporting profiles. It also keeps zip snapshots of a profile that can
 * be restored later. Start must run before use: it clears the list, removes old snapshots,
 * converts stored profiles, loads them through SupportedApplicationLoader and attaches handlers,
 * and Stop undoes this. Handlers attached to each listed application forward its change events to
 * this manager's own events, most of which are raised through Helpers.BeginInvoke with the manager
 * as sender. ListLock guards the list, and TransactionLock serializes the profile create,
 * duplicate and can-delete operations.
 */
namespace EvteFen;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

public class SupportedApplicationManager
{
    /// <summary>
    /// Guards applicationList for lookups, adds and removes. Monitor locks are reentrant, so a
    /// method already holding it, such as AddApplication, can call TryGetApplication on the same
    /// thread without deadlocking.
    /// </summary>
    private readonly Object ListLock = new Object();

    /// <summary>
    /// Held by CreateApplicationProfile, CreateNewApplicationProfile, DuplicateApplicationProfile
    /// and the private CanDeleteApplicationProfile so that these do not interleave with each other.
    /// It is separate from ListLock, which the lookups they call take on their own.
    /// </summary>
    private readonly Object TransactionLock = new Object();

    /// <summary>
    /// Service root giving access to PluginManager, ProfileManager, StateManager, ProfileConverter
    /// and ConfigurationWindow; set once by the constructor.
    /// </summary>
    private readonly EvteFen service;

    /// <summary>
    /// AddApplication and AddDefaultApplication refuse a second entry with the same device type and
    /// name, but Start and LoadApplications add the loader's results without that check.
    /// </summary>
    private readonly List<SupportedApplication> applicationList = new List<SupportedApplication>();

    /// <summary>
    /// Exposed through ApplicationBackup; Start starts it and Stop stops it.
    /// </summary>
    private readonly SupportedApplicationBackup applicationBackup = new SupportedApplicationBackup();

    /// <summary>
    /// Backing delegate fields for the events below. They change only through the compare-and-swap
    /// accessors and are read by OnApplicationChanged, RestoreApplicationProfileSnapshot and the
    /// Send helpers.
    /// </summary>
    private EventHandler<ApplicationChangedEventArgs> applicationListChangedHandler;

    private EventHandler<ApplicationChangedEventArgs> applicationChangedHandler;

    private EventHandler<ApplicationProfileChangedEventArgs> applicationDefaultProfileChangedHandler;

    private EventHandler<ApplicationProfileChangedEventArgs> applicationProfileChangedHandler;

    private EventHandler<ApplicationProfileReplacedEventArgs> applicationProfileReplacedHandler;

    public SupportedApplicationBackup ApplicationBackup => this.applicationBackup;

    /// <summary>
    /// Raised when an application is added, removed, enabled or disabled, and when
    /// ImportNewApplicationProfile completes.
    /// </summary>
    public event EventHandler<ApplicationChangedEventArgs> ApplicationListChanged
    {
        add
        {
            EventHandler<ApplicationChangedEventArgs> eventHandler;
            var applicationListChanged = this.applicationListChangedHandler;
            do
            {
                eventHandler = applicationListChanged;
                // CompareExchange stores the combined delegate only if the field still holds the
                // snapshot, and returns what it found. If another thread subscribed or
                // unsubscribed in the meantime, the returned value differs, the loop retries with
                // it, and no handler is lost. Combining with a null snapshot yields just the new
                // handler.
                applicationListChanged = Interlocked.CompareExchange(
                    ref this.applicationListChangedHandler,
                    (EventHandler<ApplicationChangedEventArgs>)Delegate.Combine(eventHandler, value),
                    eventHandler);
            }
            while (applicationListChanged != eventHandler);
        }

        remove
        {
            EventHandler<ApplicationChangedEventArgs> eventHandler;
            var applicationListChanged = this.applicationListChangedHandler;
            do
            {
                eventHandler = applicationListChanged;
                // Removing the last handler leaves the field null, which every raise site checks
                // for. Retries follow the same rule as in add.
                applicationListChanged = Interlocked.CompareExchange(
                    ref this.applicationListChangedHandler,
                    (EventHandler<ApplicationChangedEventArgs>)Delegate.Remove(eventHandler, value),
                    eventHandler);
            }
            while (applicationListChanged != eventHandler);
        }
    }

    /// <summary>
    /// Raised by OnApplicationChanged for a change reported by a listed application, and after a
    /// profile is created, imported or duplicated.
    /// </summary>
    public event EventHandler<ApplicationChangedEventArgs> ApplicationChanged
    {
        add
        {
            EventHandler<ApplicationChangedEventArgs> eventHandler;
            var applicationChanged = this.applicationChangedHandler;
            do
            {
                eventHandler = applicationChanged;
                // Same lock-free retry loop as ApplicationListChanged, over
                // applicationChangedHandler.
                applicationChanged = Interlocked.CompareExchange(
                    ref this.applicationChangedHandler,
                    (EventHandler<ApplicationChangedEventArgs>)Delegate.Combine(eventHandler, value),
                    eventHandler);
            }
            while (applicationChanged != eventHandler);
        }

        remove
        {
            EventHandler<ApplicationChangedEventArgs> eventHandler;
            var applicationChanged = this.applicationChangedHandler;
            do
            {
                eventHandler = applicationChanged;
                applicationChanged = Interlocked.CompareExchange(
                    ref this.applicationChangedHandler,
                    (EventHandler<ApplicationChangedEventArgs>)Delegate.Remove(eventHandler, value),
                    eventHandler);
            }
            while (applicationChanged != eventHandler);
        }
    }

    /// <summary>
    /// Raised when a listed application's default profile changes, and by ResetApplications for the
    /// application shown in the configuration window.
    /// </summary>
    public event EventHandler<ApplicationProfileChangedEventArgs> ApplicationDefaultProfileChanged
    {
        add
        {
            EventHandler<ApplicationProfileChangedEventArgs> eventHandler;
            var applicationDefaultProfileChanged = this.applicationDefaultProfileChangedHandler;
            do
            {
                eventHandler = applicationDefaultProfileChanged;
                // Same retry loop, over applicationDefaultProfileChangedHandler.
                applicationDefaultProfileChanged = Interlocked.CompareExchange(
                    ref this.applicationDefaultProfileChangedHandler,
                    (EventHandler<ApplicationProfileChangedEventArgs>)Delegate.Combine(eventHandler, value),
                    eventHandler);
            }
            while (applicationDefaultProfileChanged != eventHandler);
        }

        remove
        {
            EventHandler<ApplicationProfileChangedEventArgs> eventHandler;
            var applicationDefaultProfileChanged = this.applicationDefaultProfileChangedHandler;
            do
            {
                eventHandler = applicationDefaultProfileChanged;
                applicationDefaultProfileChanged = Interlocked.CompareExchange(
                    ref this.applicationDefaultProfileChangedHandler,
                    (EventHandler<ApplicationProfileChangedEventArgs>)Delegate.Remove(eventHandler, value),
                    eventHandler);
            }
            while (applicationDefaultProfileChanged != eventHandler);
        }
    }

    /// <summary>
    /// Raised when a listed application switches profile. The switch is first recorded for error
    /// monitoring and telemetry.
    /// </summary>
    public event EventHandler<ApplicationProfileChangedEventArgs> ApplicationProfileChanged
    {
        add
        {
            EventHandler<ApplicationProfileChangedEventArgs> eventHandler;
            var applicationProfileChanged = this.applicationProfileChangedHandler;
            do
            {
                eventHandler = applicationProfileChanged;
                // Same retry loop, over applicationProfileChangedHandler.
                applicationProfileChanged = Interlocked.CompareExchange(
                    ref this.applicationProfileChangedHandler,
                    (EventHandler<ApplicationProfileChangedEventArgs>)Delegate.Combine(eventHandler, value),
                    eventHandler);
            }
            while (applicationProfileChanged != eventHandler);
        }

        remove
        {
            EventHandler<ApplicationProfileChangedEventArgs> eventHandler;
            var applicationProfileChanged = this.applicationProfileChangedHandler;
            do
            {
                eventHandler = applicationProfileChanged;
                applicationProfileChanged = Interlocked.CompareExchange(
                    ref this.applicationProfileChangedHandler,
                    (EventHandler<ApplicationProfileChangedEventArgs>)Delegate.Remove(eventHandler, value),
                    eventHandler);
            }
            while (applicationProfileChanged != eventHandler);
        }
    }

    /// <summary>
    /// Raised only by RestoreApplicationProfileSnapshot, after a profile object has been swapped
    /// for the one restored from a snapshot.
    /// </summary>
    public event EventHandler<ApplicationProfileReplacedEventArgs> ApplicationProfileReplaced
    {
        add
        {
            EventHandler<ApplicationProfileReplacedEventArgs> eventHandler;
            var applicationProfileReplaced = this.applicationProfileReplacedHandler;
            do
            {
                eventHandler = applicationProfileReplaced;
                // Same retry loop, over applicationProfileReplacedHandler.
                applicationProfileReplaced = Interlocked.CompareExchange(
                    ref this.applicationProfileReplacedHandler,
                    (EventHandler<ApplicationProfileReplacedEventArgs>)Delegate.Combine(eventHandler, value),
                    eventHandler);
            }
            while (applicationProfileReplaced != eventHandler);
        }

        remove
        {
            EventHandler<ApplicationProfileReplacedEventArgs> eventHandler;
            var applicationProfileReplaced = this.applicationProfileReplacedHandler;
            do
            {
                eventHandler = applicationProfileReplaced;
                applicationProfileReplaced = Interlocked.CompareExchange(
                    ref this.applicationProfileReplacedHandler,
                    (EventHandler<ApplicationProfileReplacedEventArgs>)Delegate.Remove(eventHandler, value),
                    eventHandler);
            }
            while (applicationProfileReplaced != eventHandler);
        }
    }

    /// <summary>
    /// Only stores the service; the list stays empty until Start, LoadApplications or
    /// AddDefaultApplication fills it.
    /// </summary>
    public SupportedApplicationManager(EvteFen evteFen) => this.service = evteFen;

    /// <summary>
    /// Returns the backing list instance itself rather than a snapshot of it.
    /// </summary>
    public IEnumerable<SupportedApplication> GetApplications()
    {
        lock (this.ListLock)
        {
            return this.applicationList;
        }
    }

    /// <summary>
    /// DeviceType.All returns the whole list. Any other value keeps applications whose type bits
    /// all lie inside the requested mask. For example, an application with bits 0010 against a
    /// request of 0110 gives 0010 &amp; 0110 = 0010, which equals its own bits, so it is kept. Bits
    /// 0011 give 0010, which is not equal, so it is dropped. The Where query is deferred and runs
    /// only when the caller enumerates it.
    /// </summary>
    public IEnumerable<SupportedApplication> GetApplications(DeviceType deviceType)
    {
        lock (this.ListLock)
        {
            return deviceType != DeviceType.All
                ? this.applicationList.Where(a => ((Int32)a.DeviceType & (Int32)deviceType) == (Int32)a.DeviceType)
                : this.applicationList;
        }
    }

    /// <summary>
    /// Can yield several applications that share the name, one per device type; the filter is
    /// deferred like the one above.
    /// </summary>
    public IEnumerable<SupportedApplication> GetApplications(String applicationName)
    {
        lock (this.ListLock)
        {
            return this.applicationList.Where(a => a.Name.EqualsNoCase(applicationName));
        }
    }

    /// <summary>
    /// On a miss this logs a warning and returns null, and many methods below use that null as
    /// their own failure path.
    /// </summary>
    public SupportedApplication GetApplication(DeviceType deviceType, String applicationName)
    {
        if (this.TryGetApplication(deviceType, applicationName, out var application))
        {
            return application;
        }

        Tracer.Warning($"GetApplication(): No application for device type {deviceType}, application name \"{applicationName}\"");
        return null;
    }

    /// <summary>
    /// A zero device type or a null or empty name gives a miss without scanning. Otherwise the
    /// first entry with exactly this device type (no flag matching here) and a name matched by
    /// EqualsNoCase is returned.
    /// </summary>
    public Boolean TryGetApplication(DeviceType deviceType, String applicationName, out SupportedApplication application)
    {
        lock (this.ListLock)
        {
            application = deviceType == 0 || String.IsNullOrEmpty(applicationName)
                ? null
                : this.applicationList.FirstOrDefault(a => a.DeviceType == deviceType && StringExtensions.EqualsNoCase(a.Name, applicationName));
        }

        return application != null;
    }

    public SupportedApplication GetApplicationByPluginName(DeviceType deviceType, String pluginName)
    {
        if (this.TryGetApplicationByPluginName(deviceType, pluginName, out var application))
        {
            return application;
        }

        Tracer.Warning($"GetApplicationByPluginName(): No application for device type {deviceType}, plugin name \"{pluginName}\"");
        return null;
    }

    /// <summary>
    /// Only applications with a native plugin can match. Enabled state is not checked here, unlike
    /// in TryGetApplicationByProcessName.
    /// </summary>
    public Boolean TryGetApplicationByPluginName(DeviceType deviceType, String pluginName, out SupportedApplication application)
    {
        lock (this.ListLock)
        {
            application = this.applicationList.FirstOrDefault(a => a.DeviceType == deviceType && a.HasNativePlugin && StringExtensions.EqualsNoCase(a.NativePluginName, pluginName));
        }

        return application != null;
    }

    public SupportedApplication GetApplicationByProcessName(DeviceType deviceType, String processName, String processFilePath)
    {
        if (this.TryGetApplicationByProcessName(deviceType, processName, processFilePath, out var application))
        {
            return application;
        }

        Tracer.Warning($"GetApplication(): No application for device type {deviceType}, process name \"{processName}\"");
        return null;
    }

    /// <summary>
    /// Resolves a process to an enabled application in a fixed order. For each plugin context, its
    /// package metadata is tried first and then its plugin's client application, and the first hit
    /// whose application is enabled wins. Only when no plugin yields one does it fall back to
    /// comparing ProcessOrBundleName. A disabled match is skipped in the plugin pass and gives
    /// false in the fallback.
    /// </summary>
    public Boolean TryGetApplicationByProcessName(DeviceType deviceType, String processName, String processFilePath, out SupportedApplication application)
    {
        lock (this.ListLock)
        {
            // ListLock stays held while plugin contexts are scanned, and the nested
            // TryGetApplicationByPluginName calls re-enter it on the same thread.
            foreach (var pluginContext in this.service.PluginManager.PluginContexts)
            {
                if (pluginContext.LibraryPackageMetadata.IsApplicationPlugin && pluginContext.LibraryPackageMetadata.MatchesApplication(processName, processFilePath))
                {
                    if (this.TryGetApplicationByPluginName(deviceType, pluginContext.Name, out var app) && app.IsEnabled)
                    {
                        application = app;
                        return true;
                    }
                }

                var plugin = pluginContext.Plugin;
                // HasNoApplication is tested first, so ClientApplication is only consulted on
                // plugins that have one.
                if (!plugin.HasNoApplication && plugin.ClientApplication.IsProcessNameSupportedProxy(processName, processFilePath))
                {
                    if (this.TryGetApplicationByPluginName(deviceType, plugin.Name, out var app2) && app2.IsEnabled)
                    {
                        application = app2;
                        return true;
                    }
                }
            }

            // Only the first entry whose stored process or bundle name matches is considered. If
            // that first match is disabled, the result is false even when a later entry would be
            // enabled.
            var application2 = this.applicationList.FirstOrDefault(a => a.DeviceType == deviceType && StringExtensions.EqualsNoCase(a.ProcessOrBundleName, processName));
            var isEnabled = application2?.IsEnabled;
            // A null application gives a null bool?, which GetValueOrDefault turns into false.
            if (isEnabled.GetValueOrDefault())
            {
                application = application2;
                return true;
            }
        }

        application = null;
        return false;
    }

    /// <summary>
    /// Device type and enabled state are ignored here; the first match in list order supplies the
    /// name. Applications with a native plugin are matched through that plugin, and the rest by
    /// ProcessOrBundleName.
    /// </summary>
    public Boolean TryGetApplicationNameByProcessName(String processName, out String applicationName)
    {
        lock (this.ListLock)
        {
            applicationName = this.applicationList.FirstOrDefault(a => a.HasNativePlugin ? this.IsProcessNameSupportedByPlugin(processName, a) : StringExtensions.EqualsNoCase(a.ProcessOrBundleName, processName))?.Name;
            return applicationName != null;
        }
    }

    /// <summary>
    /// Returns false when the plugin is not loaded or has no ClientApplication; in the second case
    /// the null-conditional call yields null, which becomes false.
    /// </summary>
    private Boolean IsProcessNameSupportedByPlugin(String processName, SupportedApplication application)
    {
        if (this.service.PluginManager.TryGetPlugin(application.NativePluginName, out var plugin))
        {
            var isSupported = plugin.ClientApplication?.IsProcessNameSupportedProxy(processName);
            return isSupported.GetValueOrDefault();
        }

        return false;
    }

    /// <summary>
    /// A duplicate device type and name is rejected with false. On success the application is saved
    /// before it is attached and listed, and ApplicationListChanged is raised while ListLock is
    /// still held.
    /// </summary>
    private Boolean AddApplication(SupportedApplication application)
    {
        lock (this.ListLock)
        {
            // This re-entrant lookup is the duplicate check, so it must run inside the same lock
            // as the Add below.
            if (this.TryGetApplication(application.DeviceType, application.Name, out _))
            {
                Tracer.Warning($"AddApplication(): Application already exists - DeviceType: {application.DeviceType}, Name: {application.Name}");
                return false;
            }

            application.Save();
            this.AttachEvents(application);
            this.applicationList.Add(application);
            this.SendApplicationListChangedEvent(application.DeviceType, application.Name);
            return true;
        }
    }

    /// <summary>
    /// Absence counts as success, so removing the same application twice returns true both times.
    /// </summary>
    private Boolean RemoveApplication(DeviceType deviceType, String applicationName)
    {
        lock (this.ListLock)
        {
            if (!this.TryGetApplication(deviceType, applicationName, out var application))
            {
                return true;
            }

            // Handlers are detached first, so the manager stops forwarding this application's
            // events once it leaves the list.
            this.DetachEvents(application);
            if (!this.applicationList.Remove(application))
            {
                return false;
            }

            this.SendApplicationListChangedEvent(deviceType, applicationName);
            return true;
        }
    }

    /// <summary>
    /// Each application put in the list needs these three subscriptions so its own events reach the
    /// manager's events. DetachEvents must be called with the same instance when it leaves the
    /// list, or the removed object keeps forwarding.
    /// </summary>
    private void AttachEvents(SupportedApplication application)
    {
        application.ApplicationChanged += this.OnApplicationChanged;
        application.DefaultProfileChanged += this.OnApplicationDefaultProfileChanged;
        application.ApplicationProfileChanged += this.OnApplicationProfileChanged;
    }

    private void DetachEvents(SupportedApplication application)
    {
        application.ApplicationChanged -= this.OnApplicationChanged;
        application.DefaultProfileChanged -= this.OnApplicationDefaultProfileChanged;
        application.ApplicationProfileChanged -= this.OnApplicationProfileChanged;
    }

    /// <summary>
    /// Forwards synchronously with the manager as sender, unlike the Send helpers, which go through
    /// Helpers.BeginInvoke.
    /// </summary>
    private void OnApplicationChanged(Object sender, ApplicationChangedEventArgs e) => this.applicationChangedHandler?.Invoke(this, e);

    /// <summary>
    /// Profile switches go through SendApplicationProfileChangedEvent, so they also update the
    /// monitoring breadcrumb and the telemetry profile context.
    /// </summary>
    private void OnApplicationProfileChanged(Object sender, ApplicationProfileChangedEventArgs e) => this.SendApplicationProfileChangedEvent(e.DeviceType, e.ApplicationName, e.ProfileName);

    private void OnApplicationDefaultProfileChanged(Object sender, ApplicationProfileChangedEventArgs e) => this.SendApplicationDefaultProfileChangedEvent(e.DeviceType, e.ApplicationName, e.ProfileName);

    /// <summary>
    /// Chosen only by the platform check: "Default.Win" when Helpers.IsWindows() is true,
    /// "Default.Mac" otherwise.
    /// </summary>
    public String GetDefaultApplicationName() => !Helpers.IsWindows() ? "Default.Mac" : "Default.Win";

    /// <summary>
    /// The first lookup logs a warning on a miss before AddDefaultApplication creates or loads the
    /// entry. The second lookup returns whatever is then listed under this name.
    /// </summary>
    public SupportedApplication GetDefaultApplication(DeviceType deviceType)
    {
        var defaultApplicationName = this.GetDefaultApplicationName();
        var application = this.GetApplication(deviceType, defaultApplicationName);
        if (application == null)
        {
            this.AddDefaultApplication(deviceType);
        }

        return this.GetApplication(deviceType, defaultApplicationName);
    }

    /// <summary>
    /// Has three outcomes. A listed default is returned as is; a default saved on disk is loaded
    /// with TryLoad, attached and listed; otherwise a new one is built around the default plugin,
    /// saved with its profile, attached and listed. None of these paths raises
    /// ApplicationListChanged.
    /// </summary>
    private SupportedApplication AddDefaultApplication(DeviceType deviceType)
    {
        Tracer.Trace($"AddDefaultApplication(): deviceType=\"{deviceType}\"");
        var plugin = this.service.PluginManager.GetDefaultPlugin();
        var defaultApplicationName = this.service.ProfileManager.GetDefaultApplicationName();
        if (this.TryGetApplication(deviceType, defaultApplicationName, out var application))
        {
            Tracer.Warning("AddDefaultApplication(): Default application already exists");
            return application;
        }

        // A saved application is preferred over building a new one, so an existing default keeps
        // its stored profiles.
        if (SupportedApplication.TryLoad(this.service, deviceType, defaultApplicationName, out application))
        {
            this.AttachEvents(application);
            lock (this.ListLock)
            {
                this.applicationList.Add(application);
            }

            Tracer.Trace("AddDefaultApplication(): An application already existed");
            return application;
        }

        // The new "Default" profile gets its name from Helpers.NewGuid and a single mode copied
        // from plugin.Modes[0], so the default plugin must expose at least one mode.
        var profile = new ApplicationProfile(
            Helpers.NewGuid(), "Default", deviceType, defaultApplicationName, plugin.Name, new ApplicationMode[]
            {
                new ApplicationMode(plugin.Modes[0]),
            }, 0);

        profile.NativePluginName = plugin.Name;
        profile.ApplicationName = defaultApplicationName;
        profile.AddAllAdditionalNativePluginsToProfile(this.service);

        application = new SupportedApplication(defaultApplicationName, SupportedApplication.GetDisplayName(plugin), deviceType, plugin, null, profile);
        application.Save();
        profile.SaveFile();
        this.AttachEvents(application);
        lock (this.ListLock)
        {
            this.applicationList.Add(application);
        }

        Tracer.Trace("AddDefaultApplication(): Default application created");

        return application;
    }

    /// <summary>
    /// Searches that name's entry on every device type and returns the first icon found, or null if
    /// none has one.
    /// </summary>
    public BitmapImage GetApplicationIcon(String applicationName)
    {
        foreach (var supportedApplication in this.GetApplications(applicationName))
        {
            if (supportedApplication.TryGetIcon(out var icon))
            {
                return icon;
            }
        }

        return null;
    }

    /// <summary>
    /// Sets the icon on each matching entry across device types, and returns true even when no
    /// application has the name.
    /// </summary>
    public Boolean SetApplicationIcon(String applicationName, BitmapImage applicationIcon)
    {
        foreach (var supportedApplication in this.GetApplications(applicationName))
        {
            supportedApplication.SetIcon(applicationIcon);
        }

        return true;
    }

    /// <summary>
    /// Gives null when the application is missing (after GetApplication's warning) or when it has
    /// no default profile.
    /// </summary>
    public ApplicationProfile GetDefaultApplicationProfile(DeviceType deviceType, String applicationName) => this.GetApplication(deviceType, applicationName)?.GetDefaultProfile();

    public String GetDefaultApplicationProfileName(DeviceType deviceType, String applicationName) => this.GetDefaultApplicationProfile(deviceType, applicationName)?.Name;

    /// <summary>
    /// A missing application and a refused SetDefaultProfile both leave setResult false or null, so
    /// both log the same error and return false.
    /// </summary>
    public Boolean SetDefaultApplicationProfile(DeviceType deviceType, String applicationName, String profileName)
    {
        var setResult = this.GetApplication(deviceType, applicationName)?.SetDefaultProfile(profileName);
        if (setResult.GetValueOrDefault())
        {
            return true;
        }

        Tracer.Error($"SetDefaultApplicationProfile(): Error occurred while setting default application profile (deviceType = {deviceType}, applicationName = \"{applicationName}\", profileName = \"{profileName}\")");
        return false;
    }

    /// <summary>
    /// A missing application counts as disabled.
    /// </summary>
    public Boolean IsApplicationEnabled(DeviceType deviceType, String applicationName)
    {
        var isEnabled = this.GetApplication(deviceType, applicationName)?.IsEnabled;
        return isEnabled.GetValueOrDefault();
    }

    /// <summary>
    /// Asking for the current state is a successful no-op with no event. ApplicationListChanged is
    /// raised only when the application actually switches state.
    /// </summary>
    public Boolean EnableApplication(DeviceType deviceType, String applicationName, Boolean enable)
    {
        var application = this.GetApplication(deviceType, applicationName);
        if (application == null)
        {
            return false;
        }

        if (application.IsEnabled == enable)
        {
            return true;
        }

        if (application.EnableApplication(enable))
        {
            this.SendApplicationListChangedEvent(deviceType, applicationName);
            return true;
        }

        return false;
    }

    public Boolean TryGetApplicationProfile(ApplicationProfileInfo applicationProfileInfo, out ApplicationProfile profile) => this.TryGetApplicationProfile(
        applicationProfileInfo.DeviceType,
        applicationProfileInfo.ApplicationName,
        applicationProfileInfo.Name,
        out profile);

    /// <summary>
    /// profile is cleared first so the out value is set even when the application lookup fails and
    /// TryGetProfile never runs.
    /// </summary>
    public Boolean TryGetApplicationProfile(DeviceType deviceType, String applicationName, String profileName, out ApplicationProfile profile)
    {
        profile = null;
        return this.TryGetApplication(deviceType, applicationName, out var application) && application.TryGetProfile(profileName, out profile);
    }

    /// <summary>
    /// Builds a profile for an existing application in one of three ways. Without a template it is
    /// either an empty profile from the application's modes (when createEmptyProfile is set or
    /// there is no native plugin) or the plugin's default profile. With a template it is the
    /// plugin's template, which requires a native plugin. The result is saved, loaded into the
    /// application and reported to telemetry, and the method returns its name or null on any
    /// failure.
    /// </summary>
    public String CreateApplicationProfile(DeviceType deviceType, String applicationName, String displayName, String templateName, ApplicationProfileFlags profileFlags, Boolean createEmptyProfile)
    {
        lock (this.TransactionLock)
        {
            Tracer.Trace($"CreateApplicationProfile(deviceType = {deviceType}, applicationName = \"{applicationName}\", templateName = \"{templateName}\", profileFlags = {profileFlags}, createEmptyProfile = {createEmptyProfile})");
            var application = this.GetApplication(deviceType, applicationName);
            if (application == null)
            {
                Tracer.Warning($"CreateApplicationProfile(): No application for device type {deviceType} with application name \"{applicationName}\"");
                return null;
            }

            ApplicationProfile applicationProfile;
            // templateName null or empty selects one of the no-template branches;
            // createEmptyProfile matters only in that case.
            if (templateName.IsNullOrEmpty())
            {
                if (createEmptyProfile || !application.HasNativePlugin)
                {
                    // The name comes from Helpers.NewGuid, while displayName becomes the visible
                    // name.
                    applicationProfile = new ApplicationProfile(Helpers.NewGuid(), displayName, application.DeviceType, application.Name, application.NativePluginName, application.Modes, profileFlags);
                }
                else
                {
                    var plugin = this.service.PluginManager.GetPlugin(application.NativePluginName);
                    if (plugin == null)
                    {
                        return null;
                    }

                    // A profile from the plugin does not take displayName here; the override below
                    // applies it when one is given.
                    applicationProfile = SupportedApplicationLoader.LoadDefaultProfileFromNativePlugin(plugin, deviceType);
                }
            }
            else if (application.HasNativePlugin)
            {
                var plugin = this.service.PluginManager.GetPlugin(application.NativePluginName);
                if (plugin == null)
                {
                    return null;
                }

                applicationProfile = ApplicationProfile.LoadFromNativePlugin(plugin, deviceType, templateName);
            }
            else
            {
                Tracer.Warning($"CreateApplicationProfile(): Cannot use template \"{templateName}\", there is no native plugin associated with device type {deviceType} with application name \"{applicationName}\"");
                return null;
            }

            if (applicationProfile == null)
            {
                return null;
            }

            // Overwrites whatever device type the plugin-provided profile carried, so it matches
            // the requested device type.
            applicationProfile.DeviceType = deviceType;
            // An empty displayName keeps the name given by the plugin, its template or the
            // constructor.
            if (!displayName.IsNullOrEmpty())
            {
                applicationProfile.DisplayName = displayName;
            }

            applicationProfile.AddAllAdditionalNativePluginsToProfile(this.service);
            // The profile has to be on disk before LoadProfile, which reads it back through its
            // profile info path. A failed load is reported to telemetry as a failed add.
            applicationProfile.SaveFile();
            Tracer.Trace($"CreateApplicationProfile(): Profile \"{applicationProfile.Name}\" saved for device type {deviceType} with application name \"{applicationName}\"");
            if (application.LoadProfile(this.service, applicationProfile.GetProfileInfoFilePath()) == null)
            {
                ServiceTelemetrySender.AddProfile(deviceType, applicationProfile.Name, applicationName, false);
                return null;
            }

            this.SendApplicationChangedEvent(applicationProfile.DeviceType, applicationProfile.ApplicationName, applicationProfile.Name);
            ServiceTelemetrySender.AddProfile(deviceType, applicationProfile.Name, applicationName, true);
            return applicationProfile.Name;
        }
    }

    /// <summary>
    /// Creates a new application from a process or bundle name, together with its first profile.
    /// The application name comes from CreateApplicationName, so "Editor.exe" on Windows becomes
    /// "editor". If an application with that name and device type already exists, the method
    /// returns null.
    /// </summary>
    public String CreateNewApplicationProfile(DeviceType deviceType, String processOrBundleName, String applicationDisplayName, String profileDisplayName, ApplicationProfileFlags profileFlags)
    {
        lock (this.TransactionLock)
        {
            Tracer.Trace($"CreateNewApplicationProfile(deviceType = {deviceType}, processOrBundleName = \"{processOrBundleName}\", profileFlags = {profileFlags})");
            var applicationName = this.CreateApplicationName(processOrBundleName);
            if (this.TryGetApplication(deviceType, applicationName, out _))
            {
                Tracer.Warning("CreateNewApplicationProfile(): Application already exists");
                return null;
            }

            // The profile has no native plugin and one default mode.
            var profile = new ApplicationProfile(Helpers.NewGuid(), profileDisplayName, deviceType, applicationName, null, new ApplicationMode[]
            {
                new ApplicationMode(),
            }, profileFlags);
            // The default plugin is attached as an additional plugin rather than as the profile's
            // native plugin.
            profile.AddAdditionalNativePlugin(this.service.PluginManager.GetDefaultPlugin().Name);
            profile.AddAllAdditionalNativePluginsToProfile(this.service);
            Tracer.Trace($"CreateNewApplicationProfile(): Profile \"{profile.Name}\", deviceType = {deviceType}, applicationName = \"{applicationName}\"");
            // Created with a null plugin and the given process or bundle name, which the
            // process-name fallbacks above compare against.
            var supportedApplication = new SupportedApplication(applicationName, applicationDisplayName, deviceType, null, processOrBundleName);
            // AddApplication saves the application and raises ApplicationListChanged before the
            // profile is loaded, so listeners may see the application before it has a profile.
            if (!this.AddApplication(supportedApplication))
            {
                ServiceTelemetrySender.AddProfile(deviceType, profile.Name, applicationName, false);
                return null;
            }

            if (supportedApplication.LoadProfile(this.service, profile.GetProfileInfoFilePath()) == null)
            {
                ServiceTelemetrySender.AddProfile(deviceType, profile.Name, applicationName, false);
                return null;
            }

            this.SendApplicationChangedEvent(profile.DeviceType, profile.ApplicationName, profile.Name);
            ServiceTelemetrySender.AddProfile(deviceType, profile.Name, applicationName, true);
            return profile.Name;
        }
    }

    /// <summary>
    /// Copies a profile by exporting it to an archive in a temporary directory and importing that
    /// archive back into the same application. The copy gets a new generated name plus the given
    /// display name and description. The using block disposes the temporary directory whether the
    /// import succeeds or not.
    /// </summary>
    public String DuplicateApplicationProfile(DeviceType deviceType, String applicationName, String profileName, String displayName, String description)
    {
        lock (this.TransactionLock)
        {
            using (var tempCopyPath = new TemporaryDirectory())
            {
                Tracer.Trace($"DuplicateApplicationProfile(): Exporting application profile for deviceType = {deviceType}, application named \"{applicationName}\", profile named \"{profileName}\"");
                var archiveFilePath = tempCopyPath.MakeFilePath("DuplicateOperation");
                if (!this.ExportApplicationProfile(deviceType, applicationName, profileName, archiveFilePath, false))
                {
                    return null;
                }

                // Import may replace the device type with the one recorded in the archive when the
                // given type is in the extended family.
                var newProfileName = this.ImportApplicationProfile(archiveFilePath, deviceType, applicationName, displayName, description);
                Tracer.Trace($"DuplicateApplicationProfile(): Duplicated application profile for deviceType = {deviceType}, application named \"{applicationName}\", profile named \"{profileName}\" as \"{newProfileName}\"");
                ServiceTelemetrySender.AddProfile(deviceType, newProfileName, applicationName, true);
                return newProfileName;
            }
        }
    }

    /// <summary>
    /// The application and the profile must both exist. Applications without a native plugin may
    /// lose any profile, including their last; plugin applications must keep at least one. For
    /// example, Profiles.Count == 1 gives false and Profiles.Count == 2 gives true.
    /// </summary>
    private Boolean CanDeleteApplicationProfile(DeviceType deviceType, String applicationName, String profileName, out SupportedApplication application, out ApplicationProfile profile)
    {
        application = null;
        profile = null;
        lock (this.TransactionLock)
        {
            application = this.GetApplication(deviceType, applicationName);
            if (application == null)
            {
                return false;
            }

            profile = application.GetProfile(profileName);
            if (profile == null)
            {
                return false;
            }

            if (!application.HasNativePlugin)
            {
                return true;
            }

            if (application.Profiles.Count <= 1)
            {
                Tracer.Warning("CanDeleteApplicationProfile(): Cannot delete the last profile from a native plugin");
                return false;
            }

            return true;
        }
    }

    public Boolean CanDeleteApplicationProfile(DeviceType deviceType, String applicationName, String profileName) => this.CanDeleteApplicationProfile(deviceType, applicationName, profileName, out _, out _);

    public Boolean ModifyApplicationProfile(DeviceType deviceType, String applicationName, String profileName, String displayName, String description)
    {
        if (this.TryGetApplicationProfile(deviceType, applicationName, profileName, out var profile))
        {
            return profile.Modify(displayName, description);
        }

        return false;
    }

    /// <summary>
    /// On Windows the extension is stripped before lowercasing ("Foo.EXE" becomes "foo"). Elsewhere
    /// only lowercasing happens ("Foo.app" becomes "foo.app").
    /// </summary>
    private String CreateApplicationName(String processOrBundleName)
    {
        if (!Helpers.IsWindows())
        {
            return processOrBundleName.ToLower();
        }

        return Path.ChangeExtension(processOrBundleName, null).ToLower();
    }

    /// <summary>
    /// Writes the profile to an archive through ApplicationProfileArchive.Create. Any exception is
    /// logged and turned into false, so callers such as DuplicateApplicationProfile and
    /// CreateApplicationProfileSnapshot see only the Boolean.
    /// </summary>
    public Boolean ExportApplicationProfile(DeviceType deviceType, String applicationName, String profileName, String archiveFileName, Boolean overwrite)
    {
        try
        {
            Tracer.Trace($"ExportApplicationProfile(): Exporting application profile for deviceType = {deviceType}, application named \"{applicationName}\", profile named \"{profileName}\", archiveFileName = {archiveFileName}, overwrite = {overwrite}");
            if (!this.TryGetApplication(deviceType, applicationName, out var application))
            {
                Tracer.Warning("ExportApplicationProfile(): Unable to retrieve an application profile");
                return false;
            }

            if (!application.TryGetProfile(profileName, out var profile))
            {
                Tracer.Warning("ExportApplicationProfile(): Unable to retrieve an application profile");
                return false;
            }

            return ApplicationProfileArchive.Create(this.service, application, profile, archiveFileName, overwrite);
        }
        catch (Exception ex)
        {
            Tracer.Warning(ex, $"ExportApplicationProfile(): Error occurred while exporting application profile file. Output archive file = \"{archiveFileName}\", overwrite = {overwrite}");
            return false;
        }
    }

    /// <summary>
    /// Imports a profile file into an existing application. A layout file is tried first; otherwise
    /// the file is read as an archive, whose contents are later extracted into the new profile's
    /// directory. The profile is fixed against the application, renamed, saved and loaded, and the
    /// application is enabled if needed. Returns the new profile name or null, and each failure is
    /// logged or reported to telemetry.
    /// </summary>
    public String ImportApplicationProfile(String profileFilePath, DeviceType deviceType, String applicationName, String profileDisplayName, String profileDescription)
    {
        try
        {
            Tracer.Trace($"ImportApplicationProfile(): Importing application profile file \"{profileFilePath}\", for device {deviceType}, application name \"{applicationName}\"");
            var fileName = Path.GetFileName(profileFilePath);
            // Reading the profile info rejects an unreadable file up front and supplies the
            // recorded device type used just below.
            if (!ApplicationProfileArchive.TryReadProfileInfo(profileFilePath, out var applicationProfileInfo))
            {
                Tracer.Error("ImportApplicationProfile(): Profile file \"" + profileFilePath + "\" is not valid");
                return null;
            }

            // For a device type in the extended family, the caller's type is replaced by the one
            // recorded in the file, and the application is then looked up under that type.
            if (DeviceTypeExtensions.IsZalbevanExtendedFamily(deviceType))
            {
                deviceType = applicationProfileInfo.DeviceType;
                Tracer.Trace($"ImportApplicationProfile(): Device type for imported profile updated to {deviceType}");
            }

            var application = this.GetApplication(deviceType, applicationName);
            if (application == null)
            {
                Tracer.Error($"ImportApplicationProfile(): There is no application for device {deviceType}, application name \"{applicationName}\"");
                return null;
            }

            ApplicationProfileArchive applicationProfileArchive = null;
            ApplicationProfile applicationProfile;
            // A layout file yields a profile directly and leaves applicationProfileArchive null,
            // which later skips extraction.
            if (!ApplicationProfileImporter.TryImportLayoutFile(profileFilePath, deviceType, out applicationProfile))
            {
                Tracer.Trace("ImportApplicationProfile(): Did not import from a layout file");
                applicationProfileArchive = new ApplicationProfileArchive(profileFilePath);
                applicationProfile = applicationProfileArchive.ReadProfile();
                if (applicationProfile == null)
                {
                    return null;
                }
            }

            // Fix is called with the target application before the plugin availability check;
            // ImportNewApplicationProfile has no such step.
            applicationProfile.Fix(application);
            if (!this.IsMainPluginAvailable(applicationProfile))
            {
                return null;
            }

            // A fresh name from Helpers.NewGuid keeps the import from reusing the name of the
            // profile that was exported, including when duplicating within one application.
            applicationProfile.Name = Helpers.NewGuid();
            applicationProfile.DeviceType = deviceType;
            applicationProfile.ApplicationName = applicationName;
            // DisplayName is set even when profileDisplayName is null, while a null description
            // keeps the one read from the file.
            applicationProfile.DisplayName = profileDisplayName;
            applicationProfile.Description = profileDescription ?? applicationProfile.Description;
            Tracer.Verbose($"ImportApplicationProfile(): Target application device type {application.DeviceType}, name \"{application.Name}\"");
            var profileDirectoryPath = applicationProfile.GetProfileDirectoryPath();
            try
            {
                // profileDirectoryPath was taken after renaming, so extraction targets the new
                // profile's directory; only archive imports extract.
                if (applicationProfileArchive != null && !applicationProfileArchive.ExtractToDirectory(profileDirectoryPath))
                {
                    this.ReportProfileImport(applicationProfile, fileName, ZalbevanErrorCodes.FILE_UNPACK_ERROR, profileDisplayName);
                    return null;
                }

                applicationProfile.SaveFile();
                // LoadProfile's result replaces the local, so a failed load leaves
                // applicationProfile null.
                applicationProfile = application.LoadProfile(this.service, applicationProfile.GetProfileInfoFilePath());
                if (applicationProfile == null)
                {
                    // applicationProfile is null here, so ReportProfileImport takes its no-profile
                    // branch and uses profileDisplayName.
                    this.ReportProfileImport(applicationProfile, fileName, ZalbevanErrorCodes.GENERIC, profileDisplayName);
                    return null;
                }

                this.ReportProfileImport(applicationProfile, fileName);
                this.SendApplicationChangedEvent(applicationProfile.DeviceType, applicationProfile.ApplicationName, applicationProfile.Name);
                // Importing into a disabled application enables it, and EnableApplication then
                // raises ApplicationListChanged.
                if (!application.IsEnabled)
                {
                    this.EnableApplication(application.DeviceType, application.Name, true);
                }

                Tracer.Trace("Completed importing application = " + applicationProfile.Name + ", profile file " + profileFilePath);
                return applicationProfile.Name;
            }
            catch (Exception ex)
            {
                // Cleanup for a failure after renaming: the new profile directory is deleted and
                // the application is asked to drop the profile by its new name.
                Tracer.Warning(ex, "ImportApplicationProfile(): Error occurred expanding profile archive to profile directory");
                IoHelpers.DeleteDirectory(profileDirectoryPath);
                application.DeleteProfile(applicationProfile.Name);
                this.ReportProfileImport(applicationProfile, fileName, ZalbevanErrorCodes.TELEMETRY_UNKNOWN);
                return null;
            }
        }
        catch (Exception ex)
        {
            // The outer handler also covers failures before a profile exists, so telemetry gets
            // only the file name and the requested display name.
            var fileName2 = Path.GetFileName(profileFilePath);
            this.ReportProfileImport(null, fileName2, ZalbevanErrorCodes.TELEMETRY_UNKNOWN, profileDisplayName);
            Tracer.Warning(ex, "ImportApplicationProfile(): Error occurred while importing application profile file");
            return null;
        }
    }

    /// <summary>
    /// Imports a profile file as the first profile of a new application named from
    /// processOrBundleName. Device type handling and the choice between layout file and archive
    /// match ImportApplicationProfile. Unlike that method, the profile is not passed through Fix,
    /// and its native plugin name is cleared after the availability check.
    /// </summary>
    public String ImportNewApplicationProfile(String profileFilePath, DeviceType deviceType, String processOrBundleName, String applicationDisplayName, String profileDisplayName)
    {
        try
        {
            Tracer.Trace($"ImportNewApplicationProfile(): Importing application profile file \"{profileFilePath}\", process or bundle name \"{processOrBundleName}\", for device {deviceType}");
            var fileName = Path.GetFileName(profileFilePath);
            if (!ApplicationProfileArchive.TryReadProfileInfo(profileFilePath, out var applicationProfileInfo))
            {
                Tracer.Error("ImportNewApplicationProfile(): Profile file \"" + profileFilePath + "\" is not valid");
                return null;
            }

            if (DeviceTypeExtensions.IsZalbevanExtendedFamily(deviceType))
            {
                deviceType = applicationProfileInfo.DeviceType;
                Tracer.Trace($"ImportNewApplicationProfile(): Device type for imported profile updated to {deviceType}");
            }

            var applicationName = this.CreateApplicationName(processOrBundleName);
            if (this.TryGetApplication(deviceType, applicationName, out _))
            {
                Tracer.Warning($"ImportNewApplicationProfile(): Application already exists, deviceType = {deviceType}, name = \"{applicationName}\"");
                return null;
            }

            ApplicationProfileArchive applicationProfileArchive = null;
            ApplicationProfile applicationProfile;
            if (!ApplicationProfileImporter.TryImportLayoutFile(profileFilePath, deviceType, out applicationProfile))
            {
                Tracer.Trace("ImportNewApplicationProfile(): Did not import from a layout file");
                applicationProfileArchive = new ApplicationProfileArchive(profileFilePath);
                applicationProfile = applicationProfileArchive.ReadProfile();
                if (applicationProfile == null)
                {
                    return null;
                }
            }

            // The availability check runs before NativePluginName is cleared below, so a profile
            // naming an unloaded plugin is still rejected.
            if (!this.IsMainPluginAvailable(applicationProfile))
            {
                return null;
            }

            applicationProfile.Name = Helpers.NewGuid();
            applicationProfile.DeviceType = deviceType;
            applicationProfile.ApplicationName = applicationName;
            applicationProfile.DisplayName = profileDisplayName;
            // Cleared so that the profile belongs to the new application, which is created below
            // with a null plugin.
            applicationProfile.NativePluginName = null;
            try
            {
                var profileDirectoryPath = applicationProfile.GetProfileDirectoryPath();
                if (applicationProfileArchive != null && !applicationProfileArchive.ExtractToDirectory(profileDirectoryPath))
                {
                    this.ReportProfileImport(applicationProfile, fileName, ZalbevanErrorCodes.UUID_OPEN_FAILED, profileDisplayName);
                    return null;
                }

                applicationProfile.SaveFile();
            }
            catch (Exception ex)
            {
                // Because the application is not yet created or listed at this point, its whole
                // directory is deleted rather than just the profile directory.
                Tracer.Warning(ex, "ImportNewApplicationProfile(): Error occurred while extracting profile. Cleaning up intermediate profile directory");
                var applicationDirectoryPath = SupportedApplicationHelpers.GetApplicationDirectoryPath(deviceType, applicationName);
                IoHelpers.DeleteDirectory(applicationDirectoryPath);
                this.ReportProfileImport(applicationProfile, fileName, ZalbevanErrorCodes.TELEMETRY_UNKNOWN);
                return null;
            }

            // The application is saved and its profile loaded before AddApplication, which saves
            // again, lists the application and raises ApplicationListChanged.
            var supportedApplication = new SupportedApplication(applicationName, applicationDisplayName, deviceType, null, processOrBundleName);
            supportedApplication.Save();
            applicationProfile = supportedApplication.LoadProfile(this.service, applicationProfile.GetProfileInfoFilePath());
            this.ReportProfileImport(applicationProfile, fileName);
            if (!this.AddApplication(supportedApplication))
            {
                return null;
            }

            this.SendApplicationListChangedEvent(supportedApplication.DeviceType, supportedApplication.Name);
            Tracer.Trace("ImportNewApplicationProfile(): Completed importing profile named \"" + applicationProfile.Name + "\"");
            return applicationProfile.Name;
        }
        catch (Exception ex)
        {
            var fileName2 = Path.GetFileName(profileFilePath);
            this.ReportProfileImport(null, fileName2, ZalbevanErrorCodes.TELEMETRY_UNKNOWN, profileDisplayName);
            Tracer.Warning(ex, "ImportNewApplicationProfile(): Error occurred while importing application profile file");
            return null;
        }
    }

    /// <summary>
    /// With a profile, telemetry gets its name, package version and display name; without one, only
    /// the file name and the given display name are sent. Callers that omit errorCode pass the
    /// enum's default value.
    /// </summary>
    private void ReportProfileImport(ApplicationProfile profile, String fileName, ZalbevanErrorCodes errorCode = default, String displayName = null)
    {
        if (profile != null)
        {
            ServiceTelemetrySender.LibraryPackageInstalled(
                LibraryPackageType.Application, profile.Name, profile.PackageVersion, fileName, errorCode, null, profile.DisplayName);
            return;
        }

        ServiceTelemetrySender.LibraryPackageInstalled(LibraryPackageType.Application, null, null, fileName, errorCode, null, displayName);
    }

    /// <summary>
    /// Returns true when the profile has no native plugin or names either platform's default
    /// plugin; both names are accepted whatever the current platform. Any other plugin name must be
    /// loaded in PluginManager.
    /// </summary>
    private Boolean IsMainPluginAvailable(ApplicationProfile profile)
    {
        if (profile.HasNativePlugin)
        {
            var isNotWindowsDefaultPlugin = !profile.NativePluginName.EqualsNoCase(ServiceStrings.DefaultPluginNameWin);
            if (isNotWindowsDefaultPlugin)
            {
                var isNotMacDefaultPlugin = !profile.NativePluginName.EqualsNoCase(ServiceStrings.DefaultPluginNameMac);
                if (isNotMacDefaultPlugin)
                {
                    if (!this.service.PluginManager.TryGetPlugin(profile.NativePluginName, out var _))
                    {
                        Tracer.Error("IsMainPluginAvailable(): Plugin named \"" + profile.NativePluginName + "\" is not loaded");
                        return false;
                    }
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Reads a profile file without importing it. Layout files are parsed directly. Otherwise the
    /// archive is extracted to a temporary directory, converted in place and loaded, and it is
    /// tagged with the package name and version from any package metadata found there. The
    /// temporary directory is disposed when the using block ends, and any exception gives null.
    /// </summary>
    public ApplicationProfile ParseApplicationProfileFile(String profileFileName)
    {
        try
        {
            if (ApplicationProfileImporter.TryParseLayoutFile(profileFileName, out var applicationProfile))
            {
                // A layout file that names a plugin but no application gets the name of the
                // application owning that plugin, or stays null (with a warning) if none does.
                if (String.IsNullOrEmpty(applicationProfile.ApplicationName) && !String.IsNullOrEmpty(applicationProfile.NativePluginName))
                {
                    applicationProfile.ApplicationName = this.GetApplicationByPluginName(applicationProfile.DeviceType, applicationProfile.NativePluginName)?.Name;
                }

                return applicationProfile;
            }

            Tracer.Trace("ParseApplicationProfileFile(): Profile file \"" + profileFileName + "\" is not valid");
            // Returns null when extraction fails; on success profileDirectoryPath points inside
            // the temporary directory.
            var temporaryDirectory = new ApplicationProfileArchive(profileFileName).ExtractToTemporaryDirectory(this.service, out var profileDirectoryPath);
            if (temporaryDirectory == null)
            {
                return null;
            }

            using (temporaryDirectory)
            {
                // Converted in place before TryLoadFromDirectory reads it, in the same order as
                // Start, which converts all stored profiles before loading.
                this.service.ProfileConverter.ConvertOneProfile(profileDirectoryPath, true);
                if (!ApplicationProfile.TryLoadFromDirectory(profileDirectoryPath, out var loadedProfile))
                {
                    return null;
                }

                // Package metadata is looked for at the root of the temporary directory, not
                // inside the profile directory.
                if (LibraryPackageMetadata.TryReadFromDirectory(temporaryDirectory.DirectoryPath, out var libraryPackageMetadata))
                {
                    loadedProfile.PackageName = libraryPackageMetadata.Name;
                    loadedProfile.PackageVersion = libraryPackageMetadata.Version;
                }

                return loadedProfile;
            }
        }
        catch (Exception ex)
        {
            Tracer.Warning(ex, "ParseApplicationProfileFile(): Error occurred while parsing application profile file");
        }

        return null;
    }

    /// <summary>
    /// Builds a throwaway profile from the plugin's template only to get its preview. It returns
    /// false when the application is missing, when TryGetPlugin finds no plugin under its
    /// NativePluginName, or when the template does not load.
    /// </summary>
    public Boolean TryGetApplicationProfilePreview(DeviceType deviceType, String applicationName, String templateName, out ApplicationProfilePreview profilePreview)
    {
        Tracer.Trace($"TryGetApplicationProfilePreview(): Device {deviceType}, application name \"{applicationName}\", template \"{templateName}\"");
        profilePreview = null;
        if (!this.TryGetApplication(deviceType, applicationName, out var application))
        {
            Tracer.Warning("TryGetApplicationProfilePreview(): Application could not be found");
            return false;
        }

        if (!this.service.PluginManager.TryGetPlugin(application.NativePluginName, out var plugin))
        {
            Tracer.Warning("TryGetApplicationProfilePreview(): Plugin \"" + application.NativePluginName + "\" could not be found");
            return false;
        }

        var applicationProfile = ApplicationProfile.LoadFromNativePlugin(plugin, deviceType, templateName);
        if (applicationProfile == null)
        {
            Tracer.Warning("TryGetApplicationProfilePreview(): Template is not valid");
            return false;
        }

        var hasPreview = applicationProfile.TryGetPreview(this.service, out profilePreview);
        // The temporary profile is deleted whether or not a preview was produced, and the result
        // of TryGetPreview is returned afterwards.
        applicationProfile.Delete();
        return hasPreview;
    }

    /// <summary>
    /// Saves a restorable copy of an existing profile as "&lt;id&gt;.zip" in the snapshot directory
    /// and returns the id. Returns null if the profile is missing or the export fails.
    /// </summary>
    public String CreateApplicationProfileSnapshot(DeviceType deviceType, String applicationName, String profileName)
    {
        try
        {
            if (!this.TryGetApplicationProfile(deviceType, applicationName, profileName, out _))
            {
                return null;
            }

            // The id comes from Helpers.NewGuid and becomes the file name; the export below runs
            // with overwrite set to true.
            var snapshotId = Helpers.NewGuid();
            Tracer.Trace("CreateApplicationProfileSnapshot(): Creating snapshot \"" + snapshotId + "\"");
            var snapshotFilePath = this.GetSnapshotFilePath(snapshotId);
            return this.ExportApplicationProfile(deviceType, applicationName, profileName, snapshotFilePath, true) ? snapshotId : null;
        }
        catch (Exception ex)
        {
            Tracer.Warning(ex, "CreateApplicationProfileSnapshot(): Error occurred while creating snapshot");
        }

        return null;
    }

    public Boolean DeleteApplicationProfileSnapshot(String snapshotId)
    {
        try
        {
            Tracer.Trace("DeleteApplicationProfileSnapshot(): Deleting snapshot \"" + snapshotId + "\"");
            var snapshotFilePath = this.GetSnapshotFilePath(snapshotId);
            return IoHelpers.DeleteFile(snapshotFilePath);
        }
        catch (Exception ex)
        {
            Tracer.Warning(ex, "DeleteApplicationProfileSnapshot(): Error occurred while deleting snapshot file");
        }

        return false;
    }

    /// <summary>
    /// Every id is tried even after a failure, and &amp;= makes the result true only if each delete
    /// succeeded. For example, results true, false, true give false after all three have run. A
    /// null array throws inside the try and gives false.
    /// </summary>
    public Boolean DeleteApplicationProfileSnapshots(String[] snapshotIds)
    {
        try
        {
            Boolean success = true;
            Tracer.Trace("DeleteApplicationProfileSnapshots(" + snapshotIds.Length + ")");
            for (int i = 0; i < snapshotIds.Length; i++)
            {
                var snapshotId = snapshotIds[i];
                success &= this.DeleteApplicationProfileSnapshot(snapshotId);
            }

            return success;
        }
        catch (Exception ex)
        {
            Tracer.Warning(ex, "DeleteApplicationProfileSnapshot(): Error occurred while deleting snapshot file");
        }

        return false;
    }

    /// <summary>
    /// Restores a profile in place from a snapshot archive. The archive names the device type,
    /// application and profile, and both that application and that profile must still exist. The
    /// profile files are overwritten, the profile object is swapped for the one read from the
    /// archive, and every device state is given the new object. Then it is saved, the old object is
    /// disposed, and ApplicationProfileReplaced is raised.
    /// </summary>
    public Boolean RestoreApplicationProfileSnapshot(String snapshotId)
    {
        try
        {
            Tracer.Trace("RestoreApplicationProfileSnapshot(): From snapshot \"" + snapshotId + "\"");
            var fileName = this.GetSnapshotFilePath(snapshotId);
            if (!File.Exists(fileName))
            {
                Tracer.Warning("RestoreApplicationProfileSnapshot(): Cannot open file");
                return false;
            }

            var applicationProfileArchive = new ApplicationProfileArchive(fileName);
            var applicationProfile = applicationProfileArchive.ReadProfile();
            if (applicationProfile == null)
            {
                return false;
            }

            Tracer.Trace($"RestoreApplicationProfileSnapshot(): Device type {applicationProfile.DeviceType}, application name = \"{applicationProfile.ApplicationName}\", profile name = \"{applicationProfile.Name}\"");
            var application = this.GetApplication(applicationProfile.DeviceType, applicationProfile.ApplicationName);
            if (application == null)
            {
                return false;
            }

            var existingProfile = application.GetProfile(applicationProfile.Name);
            if (existingProfile == null)
            {
                return false;
            }

            var profileDirectoryPath = existingProfile.GetProfileDirectoryPath();
            // Files are written over the existing profile directory, so the restored profile keeps
            // its original location.
            applicationProfileArchive.ExtractToDirectory(profileDirectoryPath);
            // RemoveAll matches names with EqualsNoCase, so every entry under that name is dropped
            // before the single replacement is added.
            application.Profiles.RemoveAll(p => StringExtensions.EqualsNoCase(p.Name, existingProfile.Name));
            application.Profiles.Add(applicationProfile);

            // Every device state is handed the replacement before the old profile object is
            // disposed below.
            foreach (var deviceState in this.service.StateManager.GetDeviceStates())
            {
                deviceState.ReplaceApplicationProfile(applicationProfile);
            }

            applicationProfile.SaveFile();
            existingProfile.Dispose();

            // The handler is copied to a local before the null check and invoked through
            // Helpers.BeginInvoke, as in the Send helpers.
            var handler = this.applicationProfileReplacedHandler;
            if (handler != null)
            {
                Helpers.BeginInvoke(handler, this, new ApplicationProfileReplacedEventArgs(applicationProfile.DeviceType, applicationProfile.ApplicationName, applicationProfile.Name));
            }

            return true;
        }
        catch (Exception ex)
        {
            Tracer.Warning(ex, "RestoreApplicationProfileSnapshot(): Error");
        }

        return false;
    }

    /// <summary>
    /// Deletes the whole snapshot directory. Start and Stop both call this, so snapshots do not
    /// outlive one run of the manager.
    /// </summary>
    public Boolean DeleteAllApplicationProfileSnapshots()
    {
        try
        {
            Tracer.Trace("DeleteAllApplicationProfileSnapshots(): Deleting snapshot directory");

            return IoHelpers.DeleteDirectory(this.GetSnapshotDirectoryPath());
        }
        catch (Exception exc)
        {
            Tracer.Warning(exc, "DeleteAllApplicationProfileSnapshots(): Exception caught while deleting directory");
        }

        return false;
    }

    private String GetSnapshotDirectoryPath() => Path.Combine(Helpers.GetZalbevanDataDirectory(), "snapshot");

    /// <summary>
    /// Creates the snapshot directory on every call, including when the path is only needed for a
    /// delete or an existence check.
    /// </summary>
    private String GetSnapshotFilePath(String snapshotId)
    {
        var snapshotDirectoryPath = this.GetSnapshotDirectoryPath();
        IoHelpers.EnsureDirectoryExists(snapshotDirectoryPath);
        return Path.Combine(snapshotDirectoryPath, snapshotId + ".zip");
    }

    /// <summary>
    /// The order matters: snapshots from earlier are deleted and all stored profiles are converted
    /// before SupportedApplicationLoader reads them, and handlers are attached before plugin modes
    /// are set. The initial load raises no events.
    /// </summary>
    public void Start()
    {
        this.applicationList.Clear();
        this.DeleteAllApplicationProfileSnapshots();
        this.ApplicationBackup.Start();
        // Conversion comes before the loader so that applications are loaded from converted
        // profiles.
        this.service.ProfileConverter.ConvertAllProfiles();
        SupportedApplicationLoader.Load(this.service, this.applicationList);
        foreach (var supportedApplication in this.applicationList)
        {
            this.AttachEvents(supportedApplication);
        }

        this.SetDisabledPluginModes();
    }

    /// <summary>
    /// For each plugin named by at least one application (names grouped with OrdinalIgnoreCase), a
    /// loaded but disabled plugin gets the modes of the first application in its group that yields
    /// a non-empty mode array, and its current mode is set to the first of those. Enabled plugins
    /// and plugins that are not loaded are left alone.
    /// </summary>
    private void SetDisabledPluginModes()
    {
        var groupings = this.applicationList
            .Where(a => a.HasNativePlugin)
            .GroupBy(a => a.NativePluginName, StringComparer.OrdinalIgnoreCase);
        foreach (var grouping in groupings)
        {
            if (!this.service.PluginManager.TryGetPlugin(grouping.Key, out var plugin))
            {
                continue;
            }

            if (plugin.IsEnabled)
            {
                continue;
            }

            // Applications are tried in list order; null and empty arrays are skipped, so one
            // application without modes does not block the next.
            var modes = grouping.Select(GetPluginModesOrDefault).FirstOrDefault(m => m != null && m.Length > 0);
            if (modes == null)
            {
                continue;
            }

            plugin.SetModes(modes);
            plugin.SetCurrentMode(modes[0].Name);
        }
    }

    /// <summary>
    /// Prefers the modes from SupportedApplicationHelpers, and only a null result falls back to the
    /// first profile's modes. An application with no profiles gives null. A non-null empty array is
    /// returned as is and is then skipped by the Length check in SetDisabledPluginModes.
    /// </summary>
    private static PluginMode[] GetPluginModesOrDefault(SupportedApplication application)
    {
        var modes = SupportedApplicationHelpers.GetPluginModes(application);
        if (modes == null)
        {
            var profile = application.Profiles.FirstOrDefault();
            if (profile == null)
            {
                return null;
            }

            modes = ProfileExtensions.GetPluginModes(profile);
        }

        return modes;
    }

    /// <summary>
    /// The backup stops, snapshots are deleted, and each application is detached before the list is
    /// cleared.
    /// </summary>
    public void Stop()
    {
        this.ApplicationBackup.Stop();
        this.DeleteAllApplicationProfileSnapshots();
        foreach (var supportedApplication in this.applicationList)
        {
            this.DetachEvents(supportedApplication);
        }

        this.applicationList.Clear();
    }

    /// <summary>
    /// Loads one device type lazily. If any application of exactly that type is already listed,
    /// nothing happens, so a partly loaded set is never topped up. Loaded applications are attached
    /// and listed without raising ApplicationListChanged.
    /// </summary>
    public void LoadApplications(DeviceType deviceType)
    {
        var applications = this.applicationList.Where(a => a.DeviceType == deviceType);
        if (applications.Any())
        {
            return;
        }

        var loadedApplications = new List<SupportedApplication>();
        SupportedApplicationLoader.Load(this.service, deviceType, loadedApplications);
        foreach (var item in loadedApplications)
        {
            this.AttachEvents(item);
            this.applicationList.Add(item);
        }
    }

    /// <summary>
    /// Matches are collected first and removed in a second loop, because removing from a
    /// List&lt;T&gt; while the deferred Where over it is being enumerated throws
    /// InvalidOperationException.
    /// </summary>
    public void UnloadApplications(DeviceType deviceType)
    {
        var applicationList = this.applicationList.Where(a => a.DeviceType == deviceType);
        var removedApplications = new List<SupportedApplication>();
        foreach (var supportedApplication in applicationList)
        {
            this.DetachEvents(supportedApplication);
            removedApplications.Add(supportedApplication);
        }

        foreach (var item in removedApplications)
        {
            this.applicationList.Remove(item);
        }
    }

    /// <summary>
    /// Unloads the device type, deletes its applications directory, reloads from what is then on
    /// disk and resets its device states. No list-changed events are raised along the way.
    /// </summary>
    public void ResetApplications(DeviceType deviceType)
    {
        this.UnloadApplications(deviceType);
        IoHelpers.DeleteDirectory(SupportedApplicationHelpers.GetApplicationsDirectoryPath(deviceType));
        this.LoadApplications(deviceType);
        this.service.StateManager.Reset(deviceType);

        // Stops here when the configuration window has no state for this device type. Otherwise
        // its application, if it has one, is announced with its current default profile name,
        // which may be null.
        if (!this.service.ConfigurationWindow.TryGetState(deviceType, out ConfigurationWindowState configurationWindowState))
        {
            return;
        }

        String applicationName = configurationWindowState?.ApplicationName;
        if (applicationName != null)
        {
            this.SendApplicationDefaultProfileChangedEvent(
                deviceType,
                applicationName,
                this.GetDefaultApplicationProfile(deviceType, applicationName)?.Name);
        }
    }

    /// <summary>
    /// Removes the application named from the plugin on every supported device type and deletes
    /// that application's profile state from the type's device states. Always returns true; the
    /// removal count is only logged.
    /// </summary>
    public Boolean RemovePluginApplication(String pluginName)
    {
        var applicationName = ServiceStrings.MakeApplicationName(pluginName);
        Tracer.Trace($"RemovePluginApplication(): applicationName = \"{applicationName}\", pluginName = \"{pluginName}\"");
        var applicationRemovedCount = 0;
        foreach (var deviceType in SupportedDevices.DeviceTypes)
        {
            if (this.TryGetApplication(deviceType, applicationName, out var _))
            {
                var removed = this.RemoveApplication(deviceType, applicationName);
                if (removed)
                {
                    applicationRemovedCount++;
                }

                // Profile state is deleted for any device type that had the application, even if
                // RemoveApplication returned false.
                foreach (var deviceState in this.service.StateManager.GetDeviceStates(deviceType))
                {
                    deviceState.DeleteProfileState(applicationName);
                }
            }
        }

        Tracer.Trace($"RemovePluginApplication(): applicationRemovedCount = {applicationRemovedCount}");
        return true;
    }

    /// <summary>
    /// The handler is copied to a local before the null check, so a concurrent unsubscribe cannot
    /// clear it between the check and the call. The call goes through Helpers.BeginInvoke with the
    /// manager as sender.
    /// </summary>
    private void SendApplicationListChangedEvent(DeviceType deviceType, String applicationName)
    {
        var handler = this.applicationListChangedHandler;
        if (handler != null)
        {
            Helpers.BeginInvoke(handler, this, new ApplicationChangedEventArgs(deviceType, applicationName));
        }
    }

    private void SendApplicationChangedEvent(DeviceType deviceType, String applicationName, String profileName)
    {
        var handler = this.applicationChangedHandler;
        if (handler != null)
        {
            Helpers.BeginInvoke(handler, this, new ApplicationChangedEventArgs(deviceType, applicationName));
        }
    }

    /// <summary>
    /// Records the switch as an error-monitoring breadcrumb and in the telemetry profile context
    /// before notifying listeners, whether or not anyone is subscribed.
    /// </summary>
    private void SendApplicationProfileChangedEvent(DeviceType deviceType, String applicationName, String profileName)
    {
        SentryErrorMonitoring.AddBreadcrumb(
            "Client",
            "Switched profile",
            "application", applicationName,
            "profile", profileName,
            "deviceType", deviceType.ToString());

        ServiceTelemetrySender.UpdateProfileContext(applicationName, profileName, deviceType);

        var handler = this.applicationProfileChangedHandler;
        if (handler != null)
        {
            Helpers.BeginInvoke(handler, this, new ApplicationProfileChangedEventArgs(deviceType, applicationName, profileName));
        }
    }

    /// <summary>
    /// Uses the same raise pattern as SendApplicationListChangedEvent, with the default profile
    /// name carried in the arguments.
    /// </summary>
    private void SendApplicationDefaultProfileChangedEvent(DeviceType deviceType, String applicationName, String profileName)
    {
        var handler = this.applicationDefaultProfileChangedHandler;
        if (handler != null)
        {
            Helpers.BeginInvoke(handler, this, new ApplicationProfileChangedEventArgs(deviceType, applicationName, profileName));
        }
    }
}
