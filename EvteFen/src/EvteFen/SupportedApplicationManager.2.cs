/*
 * Keeps the in-memory registry of supported applications, keyed by device type and application
 * name, and manages the profiles each application owns. Start converts stored profiles, loads the
 * registry and attaches to each application's events; Stop detaches and clears it, and
 * LoadApplications, UnloadApplications and ResetApplications do the same for one device type.
 * Lookups match by name, native plugin name or process name, and process lookups ask the plugin
 * contexts before falling back to the stored process or bundle name. Profile create, import,
 * duplicate and snapshot paths write files, load the result back into the owning application with
 * LoadProfile, then report telemetry and raise events. Changes raised by the applications
 * themselves are forwarded through this manager's events while the application stays attached.
 */
namespace EvteFen
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using EvteFen = global::Zalbevan.EvteFen;

    public partial class SupportedApplicationManager
    {
        /// <summary>
        /// Guards _supportedApplications in the lookup, add and remove methods. A C# lock can be
        /// re-entered by the thread that already holds it, so AddApplication and RemoveApplication
        /// can call TryGetApplication while holding it without deadlocking.
        /// </summary>
        private readonly Object _defaultApplicationLock = new Object();

        /// <summary>
        /// Makes profile-level operations (create, create-new, duplicate and the delete check) run
        /// one at a time. It is separate from the list lock, so these operations take the list lock
        /// only briefly inside their lookups while this one stays held for the whole operation.
        /// </summary>
        private readonly Object _applicationProfileLock = new Object();
        
        /// <summary>
        /// AddApplication refuses a second entry with the same device type and application name.
        /// Start and Stop clear the list, and LoadApplications, AddDefaultApplication and
        /// AddApplication append to it.
        /// </summary>
        private readonly List<SupportedApplication> _supportedApplications = new List<SupportedApplication>();

        /// <summary>
        /// Shared context reached for the plugin manager, profile manager, state manager, profile
        /// converter and configuration window. Nothing here works before it is set in the
        /// constructor.
        /// </summary>
        private readonly EvteFen _evteFen;

        /// <summary>
        /// Started by Start and stopped by Stop; between those calls it is exposed as-is through
        /// ApplicationBackup.
        /// </summary>
        private readonly SupportedApplicationBackup _applicationBackup = new SupportedApplicationBackup();

        public SupportedApplicationBackup ApplicationBackup => this._applicationBackup;

        /// <summary>
        /// Raised through SendApplicationListChangedEvent when AddApplication adds an entry,
        /// RemoveApplication removes one or EnableApplication actually changes the enabled state.
        /// </summary>
        public event EventHandler<ApplicationChangedEventArgs> ApplicationListChanged;
        /// <summary>
        /// Raised directly when an attached application reports its own change, and through
        /// SendApplicationChangedEvent after a profile is created or imported.
        /// </summary>
        public event EventHandler<ApplicationChangedEventArgs> ApplicationChanged;
        /// <summary>
        /// Raised when an attached application changes its default profile, and by
        /// ResetApplications for the application shown in the configuration window.
        /// </summary>
        public event EventHandler<ApplicationProfileChangedEventArgs> ApplicationDefaultProfileChanged;
        /// <summary>
        /// Raised only from SendApplicationProfileChangedEvent, which runs when an attached
        /// application raises ApplicationProfileChanged.
        /// </summary>
        public event EventHandler<ApplicationProfileChangedEventArgs> ApplicationProfileChanged;
        /// <summary>
        /// Raised only by RestoreApplicationProfileSnapshot, after device states have been switched
        /// to the restored profile object.
        /// </summary>
        public event EventHandler<ApplicationProfileReplacedEventArgs> ApplicationProfileReplaced;

        /// <summary>
        /// Only stores the context; the registry stays empty until Start loads it.
        /// </summary>
        public SupportedApplicationManager(EvteFen evteFen)
        {
            this._evteFen = evteFen;
        }

        public IEnumerable<SupportedApplication> GetApplications()
        {
            // Returns the list field itself rather than a copy, so the caller sees later additions
            // and removals. The lock covers only fetching the reference.
            lock (this._defaultApplicationLock) {
                return this._supportedApplications;
            }
        }

        public IEnumerable<SupportedApplication> GetApplications(DeviceType deviceType)
        {
            lock (this._defaultApplicationLock) {
                // Keeps an application when every bit of its device type is also set in the
                // requested mask. Example: for a requested mask of 0b0110, an app typed 0b0010
                // gives 0b0110 & 0b0010 = 0b0010, which is equal, so it is kept; an app typed
                // 0b1010 gives 0b0010, which differs, so it is dropped. The Where query is
                // deferred, so the filter runs when the caller enumerates it.
                if (deviceType != DeviceType.All) {
                    return this._supportedApplications.Where(a => (UInt32)a.DeviceType == ((UInt32)deviceType & (UInt32)a.DeviceType));
                }
                return this._supportedApplications;
            }
        }

        public IEnumerable<SupportedApplication> GetApplications(string applicationName)
        {
            lock (this._defaultApplicationLock) {
                // The name is compared with EqualsNoCase and the device type is ignored, so this
                // can yield one entry per device type that registered the name. The query is
                // deferred like the one above.
                return this._supportedApplications.Where(a => a.Name.EqualsNoCase(applicationName));
            }
        }

        public SupportedApplication GetApplication(DeviceType deviceType, string applicationName)
        {
            // Wrapper that turns a failed lookup into null and a logged warning. Callers that
            // treat absence as normal use TryGetApplication to avoid the log.
            if (this.TryGetApplication(deviceType, applicationName, out var application)) {
                return application;
            }
            Tracer.Warning($"GetApplication: No supported application exist for {deviceType} device and application '{applicationName}'");
            return null;
        }

        public Boolean TryGetApplication(DeviceType deviceType, String applicationName, out SupportedApplication application)
        {
            lock (this._defaultApplicationLock) {
                // A zero device type or a null or empty name returns false without scanning.
                // Otherwise the first entry in list order that has exactly this device type and a
                // matching name wins. Unlike GetApplications(DeviceType), this does no mask
                // matching.
                application = deviceType == 0 || String.IsNullOrEmpty(applicationName) ? null : this._supportedApplications.FirstOrDefault(a => a.DeviceType == deviceType && a.Name.EqualsNoCase(applicationName));
                return application != null;
            }
        }

        public SupportedApplication GetApplicationByPluginName(DeviceType deviceType, string pluginName)
        {
            if (this.TryGetApplicationByPluginName(deviceType, pluginName, out var application)) {
                return application;
            }
            Tracer.Warning($"GetApplication: No supported application exist for {deviceType} device and plugin '{pluginName}'");
            return null;
        }

        public Boolean TryGetApplicationByPluginName(DeviceType deviceType, String pluginName, out SupportedApplication application)
        {
            lock (this._defaultApplicationLock) {
                // HasNativePlugin is tested before NativePluginName is compared, so applications
                // without a native plugin never match. The device type must match exactly.
                application = this._supportedApplications.FirstOrDefault(a => a.DeviceType == deviceType && a.HasNativePlugin && a.NativePluginName.EqualsNoCase(pluginName));
                return application != null;
            }
        }

        public SupportedApplication GetApplicationByProcessName(DeviceType deviceType, string processName, string processFilePath)
        {
            if (this.TryGetApplicationByProcessName(deviceType, processName, processFilePath, out var application)) {
                return application;
            }
            Tracer.Warning($"GetApplicationByProcessName: Unknown application - device: {deviceType}, processName: {processName}");
            return null;
        }

        public Boolean TryGetApplicationByProcessName(DeviceType deviceType, String processName, String processFilePath, out SupportedApplication application)
        {
            lock (this._defaultApplicationLock) {
                // Plugin contexts are searched in the plugin manager's order, and the first
                // enabled application found wins. A match whose application is disabled does not
                // end the search; the loop goes on to the next context and then to the fallback
                // below.
                foreach (PluginContext pluginContext in this._evteFen.PluginManager.PluginContexts) {

                    // First check: an application-type package whose metadata claims this process
                    // name or file path. The supported application is then looked up under the
                    // plugin context's name.
                    if (pluginContext.LibraryPackageMetadata.IsApplicationPlugin && pluginContext.LibraryPackageMetadata.MatchesApplication(processName, processFilePath)) {

                        if (this.TryGetApplicationByPluginName(deviceType, pluginContext.Name, out var genericApp) && genericApp.IsEnabled) {
                            application = genericApp;
                            return true;
                        }
                    }

                    var plugin = pluginContext.Plugin;
                    // Second check: the plugin's own client application decides through
                    // IsProcessNameSupportedProxy. HasNoApplication is tested first, so
                    // ClientApplication is only touched for plugins that report an application.
                    if (!plugin.HasNoApplication && plugin.ClientApplication.IsProcessNameSupportedProxy(processName, processFilePath) && this.TryGetApplicationByPluginName(deviceType, plugin.Name, out var nativeApp)) {
                        if (nativeApp.IsEnabled) {
                            application = nativeApp;
                            return true;
                        }
                    }
                }

                // Fallback when no plugin claimed the process. It compares the application's
                // stored process or bundle name and uses only the process name, not the file path.
                var defaultApp = this._supportedApplications.FirstOrDefault(a => a.DeviceType == deviceType && a.ProcessOrBundleName.EqualsNoCase(processName));
                // `?.IsEnabled == true` is false both when nothing matched and when the match is
                // disabled, so both cases fall through to the false result.
                if (defaultApp?.IsEnabled == true) {
                    application = defaultApp;
                    return true;
                }

                application = null;
                return false;
            }
        }

        public Boolean TryGetApplicationNameByProcessName(String processName, out String applicationName)
        {
            lock (this._defaultApplicationLock) {
                // Ignores device type and the enabled state and returns the first name in list
                // order. Applications with a native plugin let their plugin judge the process
                // name; all others compare ProcessOrBundleName.
                applicationName = this._supportedApplications.FirstOrDefault(a => a.HasNativePlugin ? this.IsProcessNameSupportedByPlugin(processName, a) : a.ProcessOrBundleName.EqualsNoCase(processName))?.Name;
                return applicationName != null;
            }
        }

        private Boolean IsProcessNameSupportedByPlugin(string processName, SupportedApplication application)
        {
            // A plugin that is not loaded, or one without a client application (`?.` then `==
            // true`), counts as not supporting the process.
            if (!this._evteFen.PluginManager.TryGetPlugin(application.NativePluginName, out var plugin)) {
                return false;
            }
            return plugin.ClientApplication?.IsProcessNameSupportedProxy(processName) == true;
        }

        private Boolean AddApplication(SupportedApplication application)
        {
            lock (this._defaultApplicationLock) {
                // A duplicate (same device type and name) is refused with a warning and false. The
                // new instance is then neither saved nor attached.
                if (this.TryGetApplication(application.DeviceType, application.Name, out _)) {
                    Tracer.Warning($"AddApplication: Supported application already exist for {application.DeviceType} device and application '{application.Name}'");
                    return false;
                }
                // Order: persist first, then subscribe and insert, and only then notify. Listeners
                // reacting to ApplicationListChanged can therefore already find the entry through
                // the lookup methods.
                application.Save();
                this.AttachEvents(application);
                this._supportedApplications.Add(application);
                this.SendApplicationListChangedEvent(application.DeviceType, application.Name);
                return true;
            }
        }

        private Boolean RemoveApplication(DeviceType deviceType, String applicationName)
        {
            lock (this._defaultApplicationLock) {
                // An application that is already absent counts as removed, so repeated removals
                // return true.
                if (!this.TryGetApplication(deviceType, applicationName, out var application)) {
                    return true;
                }
                // Events are detached before the entry leaves the list, so a removed application
                // can no longer push changes through this manager's events.
                this.DetachEvents(application);
                if (!this._supportedApplications.Remove(application)) {
                    return false;
                }
                this.SendApplicationListChangedEvent(deviceType, applicationName);
                return true;
            }
        }

        private void AttachEvents(SupportedApplication application)
        {
            // Every AttachEvents needs a matching DetachEvents when the entry is dropped
            // (RemoveApplication, UnloadApplications, Stop). Otherwise a discarded application
            // would keep raising this manager's events.
            application.ApplicationChanged += this.OnApplicationChanged;
            application.ApplicationProfileChanged += this.OnApplicationProfileChanged;
            application.DefaultProfileChanged += this.OnApplicationDefaultProfileChanged;
        }

        private void DetachEvents(SupportedApplication application)
        {
            application.ApplicationChanged -= this.OnApplicationChanged;
            application.DefaultProfileChanged -= this.OnApplicationDefaultProfileChanged;
            application.ApplicationProfileChanged -= this.OnApplicationProfileChanged;
        }

        private void OnApplicationChanged(Object sender, ApplicationChangedEventArgs e)
        {
            // Re-raises synchronously with the manager as sender and the application's own args
            // object, unlike the Send helpers, which go through Helpers.BeginInvoke.
            this.ApplicationChanged?.Invoke(this, e);
        }

        private void OnApplicationProfileChanged(Object sender, ApplicationProfileChangedEventArgs e)
        {
            // Routed through the Send helper rather than raised directly, so the breadcrumb and
            // telemetry context update happen for every profile change an application reports.
            this.SendApplicationProfileChangedEvent(e.DeviceType, e.ApplicationName, e.ProfileName);
        }

        private void OnApplicationDefaultProfileChanged(Object sender, ApplicationProfileChangedEventArgs e)
        {
            this.SendApplicationDefaultProfileChangedEvent(e.DeviceType, e.ApplicationName, e.ProfileName);
        }

        /// <summary>
        /// Picks the platform-specific localized name: the Windows string on Windows and the Mac
        /// string everywhere else.
        /// </summary>
        public String GetDefaultApplicationName()
        {
            if (!Helpers.IsWindows()) {
                return Strings.LC.SupportManager.DefaultApplication.PluginNameMac;
            }
            return Strings.LC.SupportManager.DefaultApplication.PluginNameWin;
        }

        public SupportedApplication GetDefaultApplication(DeviceType deviceType)
        {
            // On first use GetApplication logs a "no supported application" warning before the
            // default application is created.
            String defaultApplicationName = this.GetDefaultApplicationName();

            var application = this.GetApplication(deviceType, defaultApplicationName);
            if (application == null) {
                application = this.AddDefaultApplication(deviceType);
            }
            // The result comes from a second lookup under GetDefaultApplicationName, not from the
            // value AddDefaultApplication returned.
            return this.GetApplication(deviceType, defaultApplicationName);
        }

        /// <summary>
        /// Resolves the default application in three steps: one already registered, then one loaded
        /// from disk, then a new one built from the default plugin and saved. The name used here
        /// comes from the profile manager, not from GetDefaultApplicationName.
        /// </summary>
        private SupportedApplication AddDefaultApplication(DeviceType deviceType)
        {
            Tracer.Trace($"AddDefaultApplication: Adding default application for {deviceType} device.");
            Plugin plugin = this._evteFen.PluginManager.GetDefaultPlugin();
            String defaultApplicationName = this._evteFen.ProfileManager.GetDefaultApplicationName();
            if (this.TryGetApplication(deviceType, defaultApplicationName, out var application)) {
                Tracer.Warning("AddDefaultApplication: Supported application already exist.");
                return application;
            }
            // An application restored from disk is attached and added under the list lock without
            // saving again. Neither this path nor the newly built one raises
            // ApplicationListChanged.
            if (SupportedApplication.TryLoad(this._evteFen, deviceType, defaultApplicationName, out application)) {
                lock (this._defaultApplicationLock) {
                    this.AttachEvents(application);
                    this._supportedApplications.Add(application);
                }
                Tracer.Trace("AddDefaultApplication: Supported application loaded from disk.");
                return application;
            }
            var guid = Helpers.NewGuid();
            var name = "Default";
            var applicationName = defaultApplicationName;
            var nativePluginName = plugin.Name;
            // Exactly one mode. A plugin with modes [A, B] gives one ApplicationMode built from A;
            // a plugin with no modes gives one default ApplicationMode.
            var modes = new[] { plugin.Modes.Length > 0 ? new ApplicationMode(plugin.Modes[0]) : new ApplicationMode() };
            var applicationProfile = new ApplicationProfile(guid, name, deviceType, applicationName, nativePluginName, modes, ApplicationProfileFlags.None);
            if (applicationProfile != null) {
                applicationProfile.ApplicationName = defaultApplicationName;
                applicationProfile.NativePluginName = plugin.Name;
                applicationProfile.AddAllAdditionalNativePluginsToProfile(this._evteFen);
            }
            application = new SupportedApplication(defaultApplicationName, SupportedApplication.GetDisplayName(plugin), deviceType, plugin, null, applicationProfile);
            // The application is saved before the profile file, and both happen before the entry
            // becomes visible in the list.
            application.Save();
            applicationProfile.SaveFile();
            lock (this._defaultApplicationLock) {
                this.AttachEvents(application);
                this._supportedApplications.Add(application);
            }
            Tracer.Trace("AddDefaultApplication: Supported application added.");
            return application;
        }

        public BitmapImage GetApplicationIcon(string applicationName)
        {
            // Searches every device type's entry with this name in list order and returns the
            // first icon found, or null if none has one.
            foreach (var app in this.GetApplications(applicationName)) {
                if (app.TryGetIcon(out var icon)) {
                    return icon;
                }
            }
            return null;
        }

        public Boolean SetApplicationIcon(String applicationName, BitmapImage applicationIcon)
        {
            // Sets the icon on each matching entry across device types. It returns true even when
            // no entry matches.
            foreach (var app in this.GetApplications(applicationName)) {
                app.SetIcon(applicationIcon);
            }
            return true;
        }

        public ApplicationProfile GetDefaultApplicationProfile(DeviceType deviceType, String applicationName)
        {
            // Null when the application is missing (a warning is logged by GetApplication) or when
            // it has no default profile.
            return this.GetApplication(deviceType, applicationName)?.GetDefaultProfile();
        }

        public String GetDefaultApplicationProfileName(DeviceType deviceType, String applicationName)
        {
            return this.GetDefaultApplicationProfile(deviceType, applicationName)?.Name;
        }

        public Boolean SetDefaultApplicationProfile(DeviceType deviceType, String applicationName, String profileName)
        {
            // A missing application gives a null setResult, so it takes the same error path as a
            // refused profile name.
            bool? setResult = GetApplication(deviceType, applicationName)?.SetDefaultProfile(profileName);
            if (setResult == true) {
                return true;
            }
            Tracer.Error($"SetDefaultAppProfile: failed to set default profile {deviceType}, application '{applicationName}', profile '{profileName}'");
            return false;
        }

        public Boolean IsApplicationEnabled(DeviceType deviceType, String applicationName)
        {
            bool? isEnabled = this.GetApplication(deviceType, applicationName)?.IsEnabled;
            return isEnabled == true;
        }

        public Boolean EnableApplication(DeviceType deviceType, String applicationName, Boolean enable)
        {
            // Returns false only when the application is missing or the application refuses the
            // change.
            SupportedApplication application = this.GetApplication(deviceType, applicationName);
            if (application == null) {
                return false;
            }
            // Asking for the current state succeeds without calling the application and without
            // raising an event.
            if (application.IsEnabled == enable) {
                return true;
            }
            // ApplicationListChanged is raised only after the enabled state really changed.
            if (application.EnableApplication(enable)) {
                this.SendApplicationListChangedEvent(deviceType, applicationName);
                return true;
            }
            return false;
        }

        public Boolean TryGetApplicationProfile(ApplicationProfileInfo applicationProfileInfo, out ApplicationProfile profile)
             => this.TryGetApplicationProfile(applicationProfileInfo.DeviceType, applicationProfileInfo.ApplicationName, applicationProfileInfo.Name, out profile);

        /// <summary>
        /// profile is reset to null first, so it is null on every false path, including an unknown
        /// application.
        /// </summary>
        public Boolean TryGetApplicationProfile(DeviceType deviceType, String applicationName, String profileName, out ApplicationProfile profile)
        {
            profile = null;
            if (this.TryGetApplication(deviceType, applicationName, out var app)) {
                return app.TryGetProfile(profileName, out profile);
            }
            return false;
        }

        public String CreateApplicationProfile(DeviceType deviceType, String applicationName, String displayName, String templateName, ApplicationProfileFlags profileFlags, Boolean createEmptyProfile)
        {
            // The whole creation runs under the profile lock, so two concurrent creations for the
            // same application cannot interleave their save and load steps.
            lock (this._applicationProfileLock) {
                Tracer.Trace($"CreateApplicationProfile: Create profile for {deviceType}:{applicationName} using template {templateName}:{profileFlags}; createEmptyProfile: {createEmptyProfile}");
                var supportedApplication = this.GetApplication(deviceType, applicationName);
                if (supportedApplication == null) {
                    Tracer.Warning($"CreateApplicationProfile: Failed to get application {deviceType}:{applicationName}");
                    return null;
                }
                ApplicationProfile applicationProfile;
                if (templateName.IsNullOrEmpty()) {
                    // Source of the new profile: with no template, an empty profile (when
                    // requested, or always for an application without a native plugin) or the
                    // native plugin's default profile. With a template, it requires a native
                    // plugin and loads the named template from it. A template without a native
                    // plugin is refused.
                    if (createEmptyProfile || !supportedApplication.HasNativePlugin) {
                        // Create empty for generic plugin
                        applicationProfile = new ApplicationProfile(Helpers.NewGuid(), displayName, supportedApplication.DeviceType, supportedApplication.Name, supportedApplication.NativePluginName, supportedApplication.Modes, profileFlags);
                    }
                    else {
                        // Native plugin handling
                        var plugin = this._evteFen.PluginManager.GetPlugin(supportedApplication.NativePluginName);
                        if (plugin == null) {
                            return null;
                        }
                        // Without a template, an application with a native plugin gets the
                        // plugin's default profile unless an empty one was explicitly asked for.
                        applicationProfile = SupportedApplicationLoader.LoadDefaultProfileFromNativePlugin(plugin, deviceType);
                    }
                }
                else if (supportedApplication.HasNativePlugin) {
                    // Native plugin handling
                    var plugin = this._evteFen.PluginManager.GetPlugin(supportedApplication.NativePluginName);
                    if (plugin == null) {
                        return null;
                    }
                    // A null result here (an unknown template) is caught by the shared null check
                    // just below.
                    applicationProfile = ApplicationProfile.LoadFromNativePlugin(plugin, deviceType, templateName);
                }
                else {
                    // A named template can only come from a native plugin; generic applications
                    // have no template source.
                    Tracer.Warning($"CreateApplicationProfile: Cannot create profile from default template {templateName} for {deviceType}:{applicationName}");
                    return null;
                }
                if (applicationProfile == null) {
                    return null;
                }
                // Plugin-loaded profiles are re-stamped with the requested device type. The
                // display name is overwritten only when one was given, so an empty argument keeps
                // the plugin's own name.
                applicationProfile.DeviceType = deviceType;
                if (!displayName.IsNullOrEmpty()) {
                    applicationProfile.DisplayName = displayName;
                }
                applicationProfile.AddAllAdditionalNativePluginsToProfile(this._evteFen);
                // The profile is written first and then read back through LoadProfile from its
                // info file. The application keeps the loaded instance, and a null load is
                // reported as failed creation telemetry.
                applicationProfile.SaveFile();
                Tracer.Trace($"CreateApplicationProfile: Post-fixed profile {applicationProfile.Name} on device {deviceType}:{applicationName}");
                if (supportedApplication.LoadProfile(this._evteFen, applicationProfile.GetProfileInfoFilePath()) == null) {
                    ServiceTelemetrySender.AddProfile(deviceType, applicationProfile.Name, applicationName, false);
                    return null;
                }
                this.SendApplicationChangedEvent(applicationProfile.DeviceType, applicationProfile.ApplicationName, applicationProfile.Name);
                ServiceTelemetrySender.AddProfile(deviceType, applicationProfile.Name, applicationName, true);
                return applicationProfile.Name;
            }
        }

        public String CreateNewApplicationProfile(DeviceType deviceType, String processOrBundleName, String applicationDisplayName, String profileDisplayName, ApplicationProfileFlags profileFlags)
        {
            lock (this._applicationProfileLock) {
                Tracer.Trace($"CreateNewApplicationProfile: Create profile for {deviceType}:{processOrBundleName}; profileFlags: {profileFlags}");
                // The application name is derived from the process or bundle name, so two
                // processes that differ only in letter case or, on Windows, in extension map to
                // the same application and the second call is refused.
                var applicationName = this.CreateApplicationName(processOrBundleName);
                if (this.TryGetApplication(deviceType, applicationName, out _)) {
                    Tracer.Warning("CreateNewApplicationProfile: The provided application already exists");
                    return null;
                }
                // A profile with no native plugin and a single default mode; the default plugin is
                // attached only as an additional native plugin just below.
                var applicationProfile = new ApplicationProfile(
                    Helpers.NewGuid(), 
                    profileDisplayName, 
                    deviceType, 
                    applicationName, 
                    null, 
                    new[] { 
                        new ApplicationMode()
                    }, 
                    profileFlags);
                applicationProfile.AddAdditionalNativePlugin(this._evteFen.PluginManager.GetDefaultPlugin().Name);
                applicationProfile.AddAllAdditionalNativePluginsToProfile(this._evteFen);
                Tracer.Trace($"CreateNewApplicationProfile: Created profile '{applicationProfile.Name}' for {deviceType}:{applicationName}");
                // The new application has no plugin object and remembers the process or bundle
                // name given by the caller.
                var app = new SupportedApplication(applicationName, applicationDisplayName, deviceType, null, processOrBundleName);
                // AddApplication saves the application, attaches its events and raises
                // ApplicationListChanged. A false result means an entry with the same name
                // appeared in the meantime.
                if (!this.AddApplication(app)) {
                    ServiceTelemetrySender.AddProfile(deviceType, applicationProfile.Name, applicationName, false);
                    return null;
                }
                if (app.LoadProfile(this._evteFen, applicationProfile.GetProfileInfoFilePath()) == null) {
                    ServiceTelemetrySender.AddProfile(deviceType, applicationProfile.Name, applicationName, false);
                    return null;
                }
                this.SendApplicationChangedEvent(applicationProfile.DeviceType, applicationProfile.ApplicationName, applicationProfile.Name);
                ServiceTelemetrySender.AddProfile(deviceType, applicationProfile.Name, applicationName, true);

                return applicationProfile.Name;
            }
        }

        public String DuplicateApplicationProfile(DeviceType deviceType, String applicationName, String profileName, String displayName, String description)
        {
            lock (this._applicationProfileLock) {
                // Duplication is an export to a scratch archive followed by an import. The
                // temporary directory, and with it the archive, is disposed when the using block
                // ends.
                using (var temporaryDirectory = new TemporaryDirectory()) {
                    Tracer.Trace($"DuplicateApplicationProfile: Duplicating {deviceType}:{applicationName}:{profileName}");
                    var profileArchiveFilePath = temporaryDirectory.MakeFilePath("Duplicate.lzip");

                    // overwrite is false because the scratch path inside a fresh temporary
                    // directory cannot already exist.
                    if (!this.ExportApplicationProfile(deviceType, applicationName, profileName, profileArchiveFilePath, false)) {
                        return null;
                    }
                    // Import gives the copy a new GUID name, so it never replaces the source
                    // profile. A null description keeps the source's description.
                    var loadedProfileName = this.ImportApplicationProfile(profileArchiveFilePath, deviceType, applicationName, displayName, description);
                    Tracer.Trace($"DuplicateApplicationProfile: Duplicated {deviceType}:{applicationName}:{profileName} as {loadedProfileName}");
                    ServiceTelemetrySender.AddProfile(deviceType, loadedProfileName, applicationName, true);

                    return loadedProfileName;
                }
            }
        }

        /// <summary>
        /// Both out values are null on the first failing step. An application without a native
        /// plugin may lose any of its profiles; one with a native plugin must keep at least one.
        /// Example: a native-plugin application with a single profile returns false and logs the
        /// warning.
        /// </summary>
        private Boolean CanDeleteApplicationProfile(DeviceType deviceType, String applicationName, String profileName, out SupportedApplication application, out ApplicationProfile profile)
        {
            application = null;
            profile = null;
            lock (this._applicationProfileLock) {
                if ((application = this.GetApplication(deviceType, applicationName)) == null) {
                    return false;
                }
                if ((profile = application.GetProfile(profileName)) == null) {
                    return false;
                }
                if (!application.HasNativePlugin) {
                    return true;
                }
                if (application.Profiles.Count > 1) {
                    return true;
                }
                Tracer.Warning("Unable to delete last profile for application without native plugin");
                return false;
            }
        }

        public Boolean CanDeleteApplicationProfile(DeviceType deviceType, String applicationName, String profileName)
        {
            // Public form that discards the application and profile found by the private overload.
            return this.CanDeleteApplicationProfile(deviceType, applicationName, profileName, out var _, out var _);
        }

        public Boolean ModifyApplicationProfile(DeviceType deviceType, String applicationName, String profileName, String displayName, String description)
        {
            // `app` actually holds the profile found here; Modify is applied to that profile.
            if (this.TryGetApplicationProfile(deviceType, applicationName, profileName, out var app)) {
                return app.Modify(displayName, description);
            }
            return false;
        }

        /// <summary>
        /// Windows strips the last extension before lowering the case; other platforms only lower
        /// the case. Examples: "Editor.exe" becomes "editor" and "My.Tool.exe" becomes "my.tool" on
        /// Windows, while "Some.Bundle" becomes "some.bundle" elsewhere.
        /// </summary>
        private String CreateApplicationName(String processOrBundleName)
        {
            if (!Helpers.IsWindows()) {
                return processOrBundleName.ToLower();
            }
            return Path.ChangeExtension(processOrBundleName, null).ToLower();
        }

        public Boolean ExportApplicationProfile(DeviceType deviceType, String applicationName, String profileName, String archiveFileName, Boolean overwrite)
        {
            // Every exception, including one from archive creation, is logged and turned into
            // false, so callers such as duplication and snapshots only need to check the Boolean.
            try {
                Tracer.Trace($"ExportApplicationProfile: {deviceType}, {applicationName}, profile: {profileName}, to: {archiveFileName}; overwrite: {overwrite}");
                if (!this.TryGetApplication(deviceType, applicationName, out var app)) {
                    Tracer.Warning("ExportApplicationProfile: Application profile not found");
                    return false;
                }
                if (!app.TryGetProfile(profileName, out var profile)) {
                    Tracer.Warning("ExportApplicationProfile: Application profile not found");
                    return false;
                }
                return ApplicationProfileArchive.Create(this._evteFen, app, profile, archiveFileName, overwrite);
            }
            catch (Exception ex) {
                Tracer.Warning(ex, $"ExportApplicationProfile: Failed to create a profile archive {archiveFileName}; overwrite: {overwrite}");
                return false;
            }
        }

        /// <summary>
        /// Imports a layout file or profile archive into an existing application and returns the
        /// new profile's name, or null on failure. Failures after the profile is parsed are
        /// reported to telemetry with a ZalbevanErrorCodes value.
        /// </summary>
        public String ImportApplicationProfile(String profileFilePath, DeviceType deviceType, String applicationName, String profileDisplayName, String profileDescription)
        {
            try {
                Tracer.Trace($"ImportApplicationProfile: {profileFilePath}, device: {deviceType}, application: {applicationName}.");
                String profileFileName = Path.GetFileName(profileFilePath);
                // The archive's info is read before anything else because its device type may
                // replace the requested one below.
                if (!ApplicationProfileArchive.TryReadProfileInfo(profileFilePath, out var profileInfo)) {
                    Tracer.Error("ImportApplicationProfile: Failed to read archive file info " + profileFilePath + ".");
                    return null;
                }
                // For the extended device family the caller's device type is not used; the device
                // type recorded in the archive decides which application receives the profile.
                if (deviceType.IsZalbevanExtendedFamily()) {
                    deviceType = profileInfo.DeviceType;
                    Tracer.Trace($"ImportApplicationProfile: Forced the device type to {deviceType}.");
                }

                var app = this.GetApplication(deviceType, applicationName);
                if (app == null) {
                    Tracer.Error($"ImportApplicationProfile: Application profile {deviceType}:{applicationName} is not supported");
                    return null;
                }
                ApplicationProfileArchive applicationProfileArchive = null;
                // A layout file is tried first. Otherwise the file is treated as an archive, which
                // is kept so its contents can be extracted later.
                if (!ApplicationProfileImporter.TryImportLayoutFile(profileFilePath, deviceType, out var applicationProfile)) {
                    Tracer.Trace("ImportApplicationProfile: Trying to import profile as LZip...");
                    applicationProfileArchive = new ApplicationProfileArchive(profileFilePath);
                    applicationProfile = applicationProfileArchive.ReadProfile();
                    if (applicationProfile == null) {
                        return null;
                    }
                }

                // Fix is applied against the target application before the plugin check, so the
                // check sees the adjusted native plugin name.
                applicationProfile.Fix(app);
                if (!IsMainPluginAvailable(applicationProfile)) {
                    return null;
                }
                // A fresh GUID name keeps the import from overwriting an existing profile,
                // including the source profile when DuplicateApplicationProfile imports into the
                // same application.
                applicationProfile.Name = Helpers.NewGuid();
                applicationProfile.DeviceType = deviceType;
                applicationProfile.ApplicationName = applicationName;
                applicationProfile.DisplayName = profileDisplayName;
                applicationProfile.Description = (profileDescription ?? applicationProfile.Description);
                Tracer.Verbose($"ImportApplicationProfile: Importing profile for {app.DeviceType}:{app.Name}.");
                // The directory path is read only after the name, device type and application name
                // were replaced, so any of those it depends on already hold their new values.
                String profileDirectoryPath = applicationProfile.GetProfileDirectoryPath();
                try {
                    // Layout-file imports have no archive and nothing to extract, so only the
                    // archive path can fail here.
                    if (applicationProfileArchive != null && !applicationProfileArchive.ExtractToDirectory(profileDirectoryPath)) {
                        this.ReportProfileImport(applicationProfile, profileFileName, ZalbevanErrorCodes.ProfileExtractionFailure, profileDisplayName);
                        return null;
                    }
                    applicationProfile.SaveFile();
                    // The variable is replaced by the instance LoadProfile returns. When that is
                    // null, ReportProfileImport takes its null-profile branch and reports the
                    // caller's display name instead.
                    applicationProfile = app.LoadProfile(this._evteFen, applicationProfile.GetProfileInfoFilePath());
                    if (applicationProfile == null) {
                        this.ReportProfileImport(applicationProfile, profileFileName, ZalbevanErrorCodes.ProfileLoadFailure, profileDisplayName);
                        return null;
                    }
                    this.ReportProfileImport(applicationProfile, profileFileName);
                    this.SendApplicationChangedEvent(applicationProfile.DeviceType, applicationProfile.ApplicationName, applicationProfile.Name);
                    // A disabled application is switched on so the imported profile can be used.
                    // EnableApplication raises ApplicationListChanged as well.
                    if (!app.IsEnabled) {
                        this.EnableApplication(app.DeviceType, app.Name, true);
                    }
                    Tracer.Trace($"ImportApplicationProfile: Successfully imported new profile '{applicationProfile.Name}' from archive {profileFilePath}.");
                    return applicationProfile.Name;
                }
                catch (Exception ex) {
                    // Cleanup for a failure during extraction, save or load: the new profile
                    // directory is deleted, the profile is removed from the application, and a
                    // save error is reported.
                    Tracer.Warning(ex, "ImportApplicationProfile: Failed to extract profile to directory");
                    IoHelpers.DeleteDirectory(profileDirectoryPath);
                    app.DeleteProfile(applicationProfile.Name);
                    this.ReportProfileImport(applicationProfile, profileFileName, ZalbevanErrorCodes.ProfileSave);
                    return null;
                }
            }
            catch (Exception ex) {
                // Failures before the inner try (reading the archive, layout import, Fix) end here
                // and are reported as ProfileLastStep, with the display name given by the caller.
                String profileFileName = Path.GetFileName(profileFilePath);
                this.ReportProfileImport(null, profileFileName, ZalbevanErrorCodes.ProfileLastStep, profileDisplayName);
                Tracer.Warning(ex, "Failed to import application profile");
                return null;
            }
        }

        /// <summary>
        /// Like ImportApplicationProfile, but it creates a new application named from the process
        /// or bundle name. Nothing is registered until the profile files are written and loaded.
        /// </summary>
        public String ImportNewApplicationProfile(String profileFilePath, DeviceType deviceType, String processOrBundleName, String applicationDisplayName, String profileDisplayName)
        {
            try {
                Tracer.Trace($"ImportNewApplicationProfile: {profileFilePath}, device: {deviceType}, processOrBundleName: {processOrBundleName}");
                String profileFileName = Path.GetFileName(profileFilePath);
                if (!ApplicationProfileArchive.TryReadProfileInfo(profileFilePath, out var profileInfo)) {
                    Tracer.Error("ImportNewApplicationProfile: Failed to read archive file info " + profileFilePath + ".");
                    return null;
                }
                if (deviceType.IsZalbevanExtendedFamily()) {
                    deviceType = profileInfo.DeviceType;
                    Tracer.Trace($"ImportNewApplicationProfile: Forced the device type to {deviceType}.");
                }
                String applicationName = this.CreateApplicationName(processOrBundleName);
                // Refuses when the derived application already exists for the (possibly replaced)
                // device type.
                if (this.TryGetApplication(deviceType, applicationName, out var _)) {
                    Tracer.Warning($"ImportNewApplicationProfile: Profile import failed, found existing application {deviceType}:{applicationName}");
                    return null;
                }
                ApplicationProfileArchive applicationProfileArchive = null;
                if (!ApplicationProfileImporter.TryImportLayoutFile(profileFilePath, deviceType, out var applicationProfile)) {
                    Tracer.Trace("ImportNewApplicationProfile: Not a Layout file, trying Profile.json file...");
                    applicationProfileArchive = new ApplicationProfileArchive(profileFilePath);
                    applicationProfile = applicationProfileArchive.ReadProfile();
                    if (applicationProfile == null) {
                        return null;
                    }
                }
                // Checked before NativePluginName is cleared below, so the archive's required
                // plugin must still be present even though the new application will not use it as
                // its main plugin.
                if (!IsMainPluginAvailable(applicationProfile)) {
                    return null;
                }
                applicationProfile.Name = Helpers.NewGuid();
                applicationProfile.DeviceType = deviceType;
                applicationProfile.ApplicationName = applicationName;
                applicationProfile.DisplayName = profileDisplayName;
                // The imported profile is stripped of its native plugin because the new
                // application is generic.
                applicationProfile.NativePluginName = null;
                try {
                    String profileDirectoryPath = applicationProfile.GetProfileDirectoryPath();
                    if (applicationProfileArchive != null && !applicationProfileArchive.ExtractToDirectory(profileDirectoryPath)) {
                        this.ReportProfileImport(applicationProfile, profileFileName, ZalbevanErrorCodes.ProfileImportExtractionFailure, profileDisplayName);
                        return null;
                    }
                    applicationProfile.SaveFile();
                }
                catch (Exception ex) {
                    Tracer.Warning(ex, "ImportNewApplicationProfile: Failed to extract profile files to directory");
                    // The application directory can be removed as a whole here because the
                    // application is new and not yet registered.
                    IoHelpers.DeleteDirectory(SupportedApplicationHelpers.GetApplicationDirectoryPath(deviceType, applicationName));
                    this.ReportProfileImport(applicationProfile, profileFileName, ZalbevanErrorCodes.ProfileSave);
                    return null;
                }
                // The application is saved before LoadProfile so the profile can load into it. On
                // a load failure the whole application directory is removed again, which undoes
                // that save.
                var newApplication = new SupportedApplication(applicationName, applicationDisplayName, deviceType, null, processOrBundleName);
                newApplication.Save();
                applicationProfile = newApplication.LoadProfile(this._evteFen, applicationProfile.GetProfileInfoFilePath());
                if (applicationProfile == null) {
                    IoHelpers.DeleteDirectory(SupportedApplicationHelpers.GetApplicationDirectoryPath(deviceType, applicationName));
                    this.ReportProfileImport(null, profileFileName, ZalbevanErrorCodes.ProfileLoadFailure, profileDisplayName);
                    return null;
                }
                this.ReportProfileImport(applicationProfile, profileFileName);
                // AddApplication saves once more, attaches events and raises
                // ApplicationListChanged; a false result means the name was taken after the
                // existence check.
                if (!this.AddApplication(newApplication)) {
                    return null;
                }
                this.SendApplicationListChangedEvent(newApplication.DeviceType, newApplication.Name);
                Tracer.Trace("ImportNewApplicationProfile: Successfully imported application profile " + applicationProfile.Name + ".");
                return applicationProfile.Name;
            }
            catch (Exception ex) {
                String profileFileName = Path.GetFileName(profileFilePath);
                this.ReportProfileImport(null, profileFileName, ZalbevanErrorCodes.ProfileLastStep, profileDisplayName);
                Tracer.Warning(ex, "ImportNewApplicationProfile: Failed to import application profile");
                return null;
            }
        }

        /// <summary>
        /// The default errorCode of 0 is what a successful import reports. With no profile, the
        /// package name and version are reported as null and the caller's display name is used.
        /// </summary>
        private void ReportProfileImport(ApplicationProfile profile, string profileFileName, ZalbevanErrorCodes errorCode = 0, String profileDisplayName = null)
        {
            if (profile != null) {
                ServiceTelemetrySender.LibraryPackageInstalled(LibraryPackageType.ProfilePlugin, profile.Name, profile.PackageVersion, profileFileName, errorCode, null, profile.DisplayName);
            }
            else {
                ServiceTelemetrySender.LibraryPackageInstalled(LibraryPackageType.ProfilePlugin, null, null, profileFileName, errorCode, null, profileDisplayName);
            }
        }

        private Boolean IsMainPluginAvailable(ApplicationProfile profile)
        {
            // No native plugin, or either platform's default plugin name, needs no lookup. Any
            // other name must be a plugin the plugin manager can resolve.
            if (!profile.HasNativePlugin || profile.NativePluginName.EqualsNoCase(ServiceStrings.DefaultPluginNameWin)) {
                return true;
            }
            if (profile.NativePluginName.EqualsNoCase(ServiceStrings.DefaultPluginNameMac)) {
                return true;
            }
            if (this._evteFen.PluginManager.TryGetPlugin(profile.NativePluginName, out var _)) {
                return true;
            }
            Tracer.Error("ImportApplicationProfile: Required plugin " + profile.NativePluginName + " not found.");
            return false;
        }

        public ApplicationProfile ParseApplicationProfileFile(String profileFileName)
        {
            try {
                // A layout file that names a plugin but no application gets the name of the
                // application registered for that plugin and device type. If none is found,
                // GetApplicationByPluginName logs a warning and the name stays null.
                if (ApplicationProfileImporter.TryParseLayoutFile(profileFileName, out var applicationProfile)) {
                    if (string.IsNullOrEmpty(applicationProfile.ApplicationName) && !string.IsNullOrEmpty(applicationProfile.NativePluginName)) {
                        applicationProfile.ApplicationName = this.GetApplicationByPluginName(applicationProfile.DeviceType, applicationProfile.NativePluginName)?.Name;
                    }
                    return applicationProfile;
                }
                Tracer.Trace("ParseApplicationProfile: Not a Layout file: " + profileFileName + ", trying Profile.json file...");
                // Otherwise the file is treated as an archive extracted to a disposable temporary
                // directory. A null result means extraction failed and nothing needs to be
                // disposed.
                var temporaryDirectory = new ApplicationProfileArchive(profileFileName).ExtractToTemporaryDirectory(this._evteFen, out string profileDirectoryPath);
                if (temporaryDirectory == null) {
                    return null;
                }
                using (temporaryDirectory) {
                    // The extracted profile is converted in place before loading, so
                    // TryLoadFromDirectory reads converted content.
                    this._evteFen.ProfileConverter.ConvertOneProfile(profileDirectoryPath, true);
                    if (!ApplicationProfile.TryLoadFromDirectory(profileDirectoryPath, out applicationProfile)) {
                        return null;
                    }
                    // Package metadata is read from the temporary directory root, not from
                    // profileDirectoryPath. When present, it supplies the package name and
                    // version.
                    if (LibraryPackageMetadata.TryReadFromDirectory(temporaryDirectory.DirectoryPath, out var libraryPackageMetadata)) {
                        applicationProfile.PackageName = libraryPackageMetadata.Name;
                        applicationProfile.PackageVersion = libraryPackageMetadata.Version;
                    }
                    return applicationProfile;
                }
            }
            catch (Exception ex) {
                Tracer.Warning(ex, "ParseApplicationProfile: Failed to parse profile file");
                return null;
            }
        }

        /// <summary>
        /// Builds a preview from a native plugin template without keeping the profile. Applications
        /// whose native plugin cannot be resolved get false.
        /// </summary>
        public Boolean TryGetApplicationProfilePreview(DeviceType deviceType, String applicationName, String templateName, out ApplicationProfilePreview profilePreview)
        {
            Tracer.Trace($"Get file preview: {deviceType}, application: {applicationName}; profileTemplateName: {templateName}");
            profilePreview = null;
            if (!this.TryGetApplication(deviceType, applicationName, out var application)) {
                Tracer.Warning("Get file preview: application not found");
                return false;
            }
            if (!this._evteFen.PluginManager.TryGetPlugin(application.NativePluginName, out var plugin)) {
                Tracer.Warning("Get file preview: plugin not found " + application.NativePluginName);
                return false;
            }
            var profile = ApplicationProfile.LoadFromNativePlugin(plugin, deviceType, templateName);
            if (profile == null) {
                Tracer.Warning("Could not load profile preview");
                return false;
            }
            var hasPreview = profile.TryGetPreview(this._evteFen, out profilePreview);
            // The template profile was loaded only to produce the preview, so it is deleted even
            // when no preview was produced; hasPreview is captured first.
            profile.Delete();
            return hasPreview;
        }

        /// <summary>
        /// A snapshot is an export of the profile to Snapshots/&lt;new GUID&gt;.lzip. The GUID is
        /// returned as the snapshot id, and null means failure.
        /// </summary>
        public String CreateApplicationProfileSnapshot(DeviceType deviceType, String applicationName, String profileName)
        {
            try {
                // The profile is checked first so a missing profile returns null without creating
                // a snapshot file name.
                if (!this.TryGetApplicationProfile(deviceType, applicationName, profileName, out var applicationProfile)) {
                    return null;
                }
                var profileSnapshotId = Helpers.NewGuid();
                Tracer.Trace($"CreateApplicationProfileSnapshot: Creating a new {profileSnapshotId} snapshot");
                var snapshotArchiveFilePath = GetSnapshotFilePath(profileSnapshotId);
                // overwrite is true; the GUID name makes a clash unlikely, and export still
                // succeeds if a file of that name exists.
                if (!this.ExportApplicationProfile(deviceType, applicationName, profileName, snapshotArchiveFilePath, true)) {
                    return null;
                }
                return profileSnapshotId;
            }
            catch (Exception ex) {
                Tracer.Warning(ex, "CreateApplicationProfileSnapshot: Failed to create profile snapshot");
                return null;
            }
        }

        public Boolean DeleteApplicationProfileSnapshot(String snapshotId)
        {
            try {
                Tracer.Trace("DeleteApplicationProfileSnapshot: Deleting snapshot " + snapshotId + ".");
                // GetSnapshotFilePath creates the Snapshots directory as a side effect, even when
                // only deleting.
                return IoHelpers.DeleteFile(GetSnapshotFilePath(snapshotId));
            }
            catch (Exception ex) {
                Tracer.Warning(ex, "DeleteApplicationProfileSnapshot: Failed to delete profile snapshot");
                return false;
            }
        }

        public Boolean DeleteApplicationProfileSnapshots(string[] snapshotIds)
        {
            try {
                Tracer.Trace($"DeleteApplicationProfileSnapshots: Deleting {snapshotIds.Length} snapshots.");
                var success = true;
                // Each id is tried even after a failure, and &= keeps the overall result false
                // once any deletion fails. Example: results true, false, true give true, then
                // false, then false. A null array throws inside the try and returns false.
                for (var i = 0; i < snapshotIds.Length; i++) {
                    var snapshotId = snapshotIds[i];
                    success &= DeleteApplicationProfileSnapshot(snapshotId);
                }
                return success;
            }
            catch (Exception ex) {
                Tracer.Warning(ex, "Failed to delete profile snapshots");
                return false;
            }
        }

        public Boolean RestoreApplicationProfileSnapshot(String snapshotId)
        {
            try {
                Tracer.Trace("RestoreApplicationProfileSnapshot: Restoring " + snapshotId + ".");
                var profileSnapshotFilePath = GetSnapshotFilePath(snapshotId);
                // The snapshot must still exist; Start and Stop delete every snapshot, so ids do
                // not survive a restart.
                if (!File.Exists(profileSnapshotFilePath)) {
                    Tracer.Warning("RestoreApplicationProfileSnapshot: Snapshot not found!");
                    return false;
                }

                var applicationProfileArchive = new ApplicationProfileArchive(profileSnapshotFilePath);
                var applicationProfile = applicationProfileArchive.ReadProfile();
                if (applicationProfile == null) {
                    return false;
                }

                Tracer.Trace($"RestoreApplicationProfileSnapshot: Restoring device {applicationProfile.DeviceType}, application {applicationProfile.ApplicationName}, profile {applicationProfile.Name}.");
                // The target is located by the device type, application name and profile name
                // stored in the archive, not by the caller. Both the application and the existing
                // profile must still exist.
                SupportedApplication supportedApplication = this.GetApplication(applicationProfile.DeviceType, applicationProfile.ApplicationName);
                if (supportedApplication == null) {
                    return false;
                }
                ApplicationProfile oldProfile = supportedApplication.GetProfile(applicationProfile.Name);
                if (oldProfile == null) {
                    return false;
                }
                String destinationDirectoryPath = oldProfile.GetProfileDirectoryPath();
                
                // The archive contents are extracted over the existing profile's directory before
                // the in-memory object is swapped.
                applicationProfileArchive.ExtractToDirectory(destinationDirectoryPath);
                // The old entry is removed by name and the restored object appended, so the
                // restored profile moves to the end of Profiles.
                supportedApplication.Profiles.RemoveAll(a => a.Name.EqualsNoCase(oldProfile.Name));
                supportedApplication.Profiles.Add(applicationProfile);

                // Device states are switched to the new object before the old profile is disposed,
                // so no device state is left holding the disposed instance.
                foreach (var deviceState in this._evteFen.StateManager.GetDeviceStates()) {
                    deviceState.ReplaceApplicationProfile(applicationProfile);
                }
                applicationProfile.SaveFile();
                oldProfile.Dispose();
                var applicationProfileReplaced = this.ApplicationProfileReplaced;
                if (applicationProfileReplaced != null) {
                    Helpers.BeginInvoke(applicationProfileReplaced, this, new ApplicationProfileReplacedEventArgs(applicationProfile.DeviceType, applicationProfile.ApplicationName, applicationProfile.Name));
                }
                return true;
            }
            catch (Exception ex) {
                Tracer.Warning(ex, "RestoreApplicationProfileSnapshot: Failed to restore profile snapshot");
                return false;
            }
        }

        public Boolean DeleteAllApplicationProfileSnapshots()
        {
            try {
                Tracer.Trace("DeleteAllApplicationProfileSnapshots: Deleting all application profile snapshots.");
                // Removes the whole Snapshots directory; Start and Stop call this so snapshots
                // never outlive one run.
                return IoHelpers.DeleteDirectory(this.GetSnapshotDirectoryPath());
            }
            catch (Exception ex) {
                Tracer.Warning(ex, "DeleteAllApplicationProfileSnapshots: Failed to delete application profile snapshots.");
                return false;
            }
        }

        private String GetSnapshotDirectoryPath()
        {
            return Path.Combine(Helpers.GetZalbevanDataDirectory(), "Snapshots");
        }

        private String GetSnapshotFilePath(String snapshotId)
        {
            var directory = this.GetSnapshotDirectoryPath();
            // The directory is created on every path lookup, so export and restore can rely on it
            // existing.
            IoHelpers.EnsureDirectoryExists(directory);
            return Path.Combine(directory, snapshotId + ".lzip");
        }

        public void Start()
        {
            // Clearing first makes a second Start reload from disk instead of appending
            // duplicates.
            this._supportedApplications.Clear();
            this.DeleteAllApplicationProfileSnapshots();
            this._applicationBackup.Start();
            // All stored profiles are converted before SupportedApplicationLoader reads them, so
            // the loader only sees converted data.
            this._evteFen.ProfileConverter.ConvertAllProfiles();
            SupportedApplicationLoader.Load(this._evteFen, this._supportedApplications);
            // Events are attached only after loading, so the load does not trigger forwarded
            // change events.
            foreach (SupportedApplication supportedApplication in this._supportedApplications) {
                this.AttachEvents(supportedApplication);
            }
        }

        public void Stop()
        {
            // Order is the reverse of Start: stop the backup, drop snapshots, detach every
            // application and then clear the list. No ApplicationListChanged is raised.
            this._applicationBackup.Stop();
            this.DeleteAllApplicationProfileSnapshots();
            foreach (SupportedApplication supportedApplication in this._supportedApplications) {
                this.DetachEvents(supportedApplication);
            }
            this._supportedApplications.Clear();
        }

        public void LoadApplications(DeviceType deviceType)
        {
            // Loading is all-or-nothing per device type: if any entry for this device type is
            // present, nothing more is loaded, even when others are missing from memory.
            if (this._supportedApplications.Any(a => a.DeviceType == deviceType)) {
                return;
            }
            List<SupportedApplication> loadedApplications = new List<SupportedApplication>();
            SupportedApplicationLoader.Load(this._evteFen, deviceType, loadedApplications);
            // Newly loaded applications are attached and added without ApplicationListChanged,
            // like at Start.
            foreach (SupportedApplication supportedApplication in loadedApplications) {
                this.AttachEvents(supportedApplication);
                this._supportedApplications.Add(supportedApplication);
            }
        }

        public void UnloadApplications(DeviceType deviceType)
        {
            // The Where query is deferred and enumerates the live list.
            var unloadApplications = this._supportedApplications.Where(a => a.DeviceType == deviceType);
            List<SupportedApplication> removedApplications = new List<SupportedApplication>();
            // Matches are collected first and removed in a second loop, because removing from a
            // List<T> while enumerating it throws InvalidOperationException.
            foreach (var unloadApplication in unloadApplications) {
                this.DetachEvents(unloadApplication);
                removedApplications.Add(unloadApplication);
            }
            foreach (SupportedApplication supportedApplication in removedApplications) {
                this._supportedApplications.Remove(supportedApplication);
            }
        }

        public void ResetApplications(DeviceType deviceType)
        {
            // Unloading first detaches the in-memory entries so they cannot write back over the
            // directory deleted next.
            this.UnloadApplications(deviceType);

            var deviceProfilesDirectory = SupportedApplicationHelpers.GetApplicationsDirectoryPath(deviceType);
            // Deleting the device's applications directory means the following LoadApplications
            // finds no saved data for this device type; it is allowed to load because the unload
            // left no entries of that type in memory.
            IoHelpers.DeleteDirectory(deviceProfilesDirectory);

            this.LoadApplications(deviceType);
            // The state manager is reset after the applications are reloaded, so any state it
            // rebuilds refers to the fresh entries.
            this._evteFen.StateManager.Reset(deviceType);

            // Only the application shown in the configuration window is told about its (possibly
            // null) default profile; with no window state or no application name, no event is
            // raised.
            if (!this._evteFen.ConfigurationWindow.TryGetState(deviceType, out ConfigurationWindowState configurationWindowState)) {
                return;
            }
            var applicationName = configurationWindowState?.ApplicationName;
            if (applicationName == null) {
                return;
            }

            this.SendApplicationDefaultProfileChangedEvent(
                deviceType, 
                applicationName, 
                this.GetDefaultApplicationProfile(deviceType, applicationName)?.Name);
        }

        public Boolean AddPluginApplication(Plugin plugin)
        {
            // Plugins without an application are refused with false; any other plugin returns true
            // even if adding failed for some device types.
            plugin.CheckNullArgument(nameof(plugin));
            if (plugin.HasNoApplication) {
                Tracer.Warning($"AddPluginApplication: Plugin {plugin.Name} does not have an application!");
                return false;
            }

            var applicationName = ServiceStrings.MakeApplicationName(plugin.Name);
            var icon = plugin.Info.Icon;
            var supportedApplicationCount = 0;

            Tracer.Trace($"AddPluginApplication: Adding supported applications for plugin {applicationName}...");
            // Each supported device type gets its own entry; device types that already have one
            // are skipped, so repeated calls add only what is missing.
            foreach (var deviceType in SupportedDevices.DeviceTypes) {

                if (this.TryGetApplication(deviceType, applicationName, out var _)) {
                    continue;
                }

                // A saved application is reused from disk. Otherwise one is built around the
                // plugin's default profile file.
                if (!SupportedApplication.TryLoad(this._evteFen, deviceType, applicationName, out var supportedApplication)) {
                    var profileFilePath = "";

                    // Create new profile from native plugin
                    var applicationProfile = ApplicationProfile.LoadFromNativePlugin(plugin, deviceType, CommonStrings.DefaultProfileFileName);
                    // If the plugin has no default profile, profileFilePath stays empty and the
                    // application is created without one.
                    if (applicationProfile != null) {
                        applicationProfile.ApplicationName = applicationName;
                        applicationProfile.NativePluginName = plugin.Name;
                        applicationProfile.AddAllAdditionalNativePluginsToProfile(this._evteFen);
                        profileFilePath = applicationProfile.GetProfileInfoFilePath();
                    }

                    // Save the application
                    supportedApplication = new SupportedApplication(applicationName, SupportedApplication.GetDisplayName(plugin), deviceType, plugin, null, applicationProfile);
                    // The plugin's icon is applied only when the application has none, so an icon
                    // set earlier is not replaced.
                    if (icon != null && !supportedApplication.TryGetIcon(out _)) {
                        supportedApplication.SetIcon(icon);
                    }

                    supportedApplication.Save();
                    
                    // Need to save the newly created profile by the native plugin
                    if (!String.IsNullOrEmpty(profileFilePath)) {
                        // Profiles is cleared and the profile reloaded from its info file, so the
                        // application holds the instance LoadProfile returns. It is then saved a
                        // second time.
                        supportedApplication.Profiles.Clear();
                        supportedApplication.LoadProfile(this._evteFen, profileFilePath);
                        supportedApplication.Save();
                    }
                }

                // AddApplication saves again, attaches events and raises ApplicationListChanged;
                // only successful adds are counted in the trace.
                if (this.AddApplication(supportedApplication)) {
                    ++supportedApplicationCount;
                    Tracer.Trace($"AddPluginApplication: Supported application added for {supportedApplication.DeviceType}: {supportedApplication.Name}.");
                }
                else {
                    Tracer.Error($"AddPluginApplication: Failed to add application for {supportedApplication.DeviceType}: {supportedApplication.Name}.");
                }
            }

            Tracer.Trace($"{supportedApplicationCount} supported applications added by AddPluginApplication.");

            return true;
        }

        public Boolean RemovePluginApplication(String pluginName)
        {
            var supportedApplicationCount = 0;
            var applicationName = ServiceStrings.MakeApplicationName(pluginName);

            Tracer.Trace($"RemovePluginApplication: Removing applications {applicationName} for plugin {pluginName}...");
            foreach (var deviceType in SupportedDevices.DeviceTypes) {

                // Only device types that currently have the plugin's application are processed.
                if (!this.TryGetApplication(deviceType, applicationName, out var _)) {
                    continue;
                }

                if (this.RemoveApplication(deviceType, applicationName))
                {
                    ++supportedApplicationCount;
                }

                // Profile state for the application is dropped from each device state of this
                // device type, even when RemoveApplication returned false.
                foreach (var deviceState in this._evteFen.StateManager.GetDeviceStates(deviceType)) {
                    deviceState.DeleteProfileState(applicationName);
                }
            }

            Tracer.Trace($"{supportedApplicationCount} applications removed by RemovePluginApplication.");
            // The result is true regardless of how many applications were removed.
            return true;
        }

        private void SendApplicationListChangedEvent(DeviceType deviceType, String applicationName)
        {
            // The delegate is copied to a local so a subscriber leaving between the null check and
            // the call cannot produce a null invocation.
            var applicationListChanged = this.ApplicationListChanged;
            if (applicationListChanged == null) {
                return;
            }
            Helpers.BeginInvoke(applicationListChanged, this, new ApplicationChangedEventArgs(deviceType, applicationName));
        }

        private void SendApplicationChangedEvent(DeviceType deviceType, String applicationName, String profileName)
        {
            var applicationChanged = this.ApplicationChanged;
            if (applicationChanged == null) {
                return;
            }
            // Same local-copy pattern as above; the event args carry only the device type and
            // application name.
            Helpers.BeginInvoke(applicationChanged, this, new ApplicationChangedEventArgs(deviceType, applicationName));
        }

        private void SendApplicationProfileChangedEvent(DeviceType deviceType, String applicationName, String profileName)
        {
            var breadcrumbMessage = "Set default profile";
            var breadcrumbType = "info";
            var breadcrumbData = new String[] {
                    "activeAppName", applicationName,
                    "activeProfileName",  profileName,
                    "device", deviceType.ToString()
                };
            // The breadcrumb and telemetry context are updated before the subscriber check, so
            // they run even when no one listens to ApplicationProfileChanged.
            SentryErrorMonitoring.AddBreadcrumb(breadcrumbMessage, breadcrumbType, breadcrumbData);

            ServiceTelemetrySender.UpdateProfileContext(applicationName, profileName, deviceType);
            var applicationProfileChanged = this.ApplicationProfileChanged;
            if (applicationProfileChanged == null) {
                return;
            }
            Helpers.BeginInvoke(applicationProfileChanged, this, new ApplicationProfileChangedEventArgs(deviceType, applicationName, profileName));
        }

        private void SendApplicationDefaultProfileChangedEvent(DeviceType deviceType, String applicationName, String profileName)
        {
            var applicationDefaultProfileChanged = this.ApplicationDefaultProfileChanged;
            if (applicationDefaultProfileChanged == null) {
                return;
            }
            // Same local-copy pattern, passing the profile name; it is used both for forwarded
            // application events and by ResetApplications.
            Helpers.BeginInvoke(applicationDefaultProfileChanged, this, new ApplicationProfileChangedEventArgs(deviceType, applicationName, profileName));
        }
    }
}
