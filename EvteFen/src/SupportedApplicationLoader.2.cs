/// <summary>
/// Builds the caller's list of supported applications for each device type. It loads saved
/// application folders, adds entries for native plugins that have none, and imports dropped-in
/// profile archives. It then fills in missing icons and mode parents. The full load first backs up
/// P1/P2 layout files and runs a layouts importer, then loads each device type listed in
/// SupportedDevices.DeviceTypes. The single-device entry skips those two steps. The list passed in
/// is shared state: every step appends to it or reads it, and ApplicationExists checks it so later
/// steps skip names already present.
/// </summary>
internal class SupportedApplicationLoader
{
    private readonly global::Zalbevan.EvteFen service;
    /// <summary>
    /// The caller's list, appended to in place and never cleared here, so entries it already held
    /// before a call count as existing for the duplicate checks.
    /// </summary>
    private readonly global::System.Collections.Generic.List<global::EvteFen.SupportedApplication> applications;
    /// <summary>
    /// Full load across all supported device types; a fresh loader is built for each call, so
    /// nothing carries over between calls except the list itself.
    /// </summary>
    public static void Load(global::Zalbevan.EvteFen service, global::System.Collections.Generic.List<global::EvteFen.SupportedApplication> applications)
    {
        var loader = new SupportedApplicationLoader(service, applications);
        loader.Load();
        return;
    }

    /// <summary>
    /// Loads one device type only, without the old-layout backup or the profile-and-layouts
    /// importer that the full load runs first.
    /// </summary>
    public static void Load(global::Zalbevan.EvteFen service, global::Zalbevan.DeviceType deviceType, global::System.Collections.Generic.List<global::EvteFen.SupportedApplication> applications)
    {
        var loader = new SupportedApplicationLoader(service, applications);
        loader.Load(deviceType);
        return;
    }

    /// <summary>
    /// Device type must match exactly, but names compare case-insensitively, so "Foo" and "foo"
    /// under the same device type count as the same application.
    /// </summary>
    private bool ApplicationExists(global::Zalbevan.DeviceType deviceType, string applicationName)
    {
        return global::System.Linq.Enumerable.Any(this.applications, (global::EvteFen.SupportedApplication application) => application.DeviceType == deviceType && global::Zalbevan.StringExtensions.EqualsNoCase(application.Name, applicationName));
    }

    private SupportedApplicationLoader(global::Zalbevan.EvteFen service, global::System.Collections.Generic.List<global::EvteFen.SupportedApplication> applications)
    {
        this.service = service;
        this.applications = applications;
        return;
    }

    private void Load()
    {
        // Backup runs ahead of the importer and all per-device loading.
        this.BackupOldLayouts();
        var importer = new global::EvteFen.ApplicationProfilePlusLayoutsImporter(this.service);
        importer.Import();
        foreach (var deviceType in global::EvteFen.SupportedDevices.DeviceTypes)
        {
            this.Load(deviceType);
        }

        return;
    }

    private void Load(global::Zalbevan.DeviceType deviceType)
    {
        // Taken so each trace reports only what this call added; e.g. a list holding 5 that ends
        // at 12 logs Count=7.
        var initialCount = this.applications.Count;
        global::Zalbevan.Tracer.Trace($"LoadDevice DeviceType={deviceType}");
        var applicationsDirectory = new global::System.IO.DirectoryInfo(global::EvteFen.SupportedApplicationHelpers.GetApplicationsDirectoryPath(deviceType));
        // A missing applications folder is not an error; the plugin, profile, icon and mode steps
        // still run.
        if (applicationsDirectory.Exists)
        {
            foreach (var applicationDirectory in applicationsDirectory.EnumerateDirectories())
            {
                // Each subfolder name is taken as an application name, and it is only added if
                // TryLoad succeeds.
                this.LoadApplication(deviceType, applicationDirectory.Name);
            }
        }

        global::Zalbevan.Tracer.Trace($"LoadDevice Count={this.applications.Count - initialCount}");
        this.AddMissingNativePluginApplications(deviceType);
        global::Zalbevan.Tracer.Trace($"LoadDevice AddMissingNativePluginApplications Count={this.applications.Count - initialCount}");
        this.ImportInstalledProfiles(deviceType);
        global::Zalbevan.Tracer.Trace($"LoadDevice ImportInstalledProfiles Count={this.applications.Count - initialCount}");
        // Both passes walk the whole list, not just this device type, so applications of other
        // device types are visited again on every per-device call.
        this.AddMissingIcons();
        this.AddMissingModes();
        global::Zalbevan.Tracer.Trace($"LoadDevice Count={this.applications.Count - initialCount}, DeviceType={deviceType}");
        foreach (var application in global::System.Linq.Enumerable.Where(this.applications, (global::EvteFen.SupportedApplication candidate) => candidate.DeviceType == deviceType))
        {
            global::Zalbevan.Tracer.Trace($"App Name: {application.Name}, DisplayName={application.DisplayName}");
        }

        return;
    }

    private void AddMissingNativePluginApplications(global::Zalbevan.DeviceType deviceType)
    {
        foreach (var plugin in this.service.PluginManager.Plugins)
        {
            // Plugins are skipped if the device doesn't support them, if they are hidden, or if
            // they are flagged as having no application.
            if (!this.service.PluginManager.IsPluginSupportedByDevice(plugin, deviceType))
            {
                continue;
            }

            if (plugin.IsHiddenPlugin)
            {
                continue;
            }

            if (plugin.HasNoApplication)
            {
                continue;
            }

            var applicationName = global::EvteFen.ServiceStrings.MakeApplicationName(plugin.Name);
            // The existence check uses the derived application name, not the raw plugin name.
            if (this.ApplicationExists(deviceType, applicationName))
            {
                continue;
            }

            global::EvteFen.ApplicationProfile profile = null;
            profile = SupportedApplicationLoader.LoadDefaultProfileFromNativePlugin(plugin, deviceType);
            // A plugin with no default profile still gets an application, built with a null
            // profile.
            if (profile != null)
            {
                profile.ApplicationName = applicationName;
                profile.NativePluginName = plugin.Name;
                profile.AddAllAdditionalNativePluginsToProfile(this.service);
            }

            var application = new global::EvteFen.SupportedApplication(applicationName, global::EvteFen.SupportedApplication.GetDisplayName(plugin), deviceType, plugin, null, profile);
            // Saved first, then reloaded through LoadApplication, so the list receives the
            // instance read back from storage; if that load fails, nothing is added even though
            // the save happened.
            application.Save();
            this.LoadApplication(deviceType, application.Name);
        }

        return;
    }

    private void ImportInstalledProfiles(global::Zalbevan.DeviceType deviceType)
    {
        string profilesDirectoryPath;
        int deviceTypeNumber;
        try
        {
            global::Zalbevan.Tracer.Verbose($"Processing profiles for {deviceType}");
            deviceTypeNumber = global::Zalbevan.DeviceTypeExtensions.GetDeviceTypeNumber(deviceType);
            var dataDirectoryPath = global::Zalbevan.Helpers.GetZalbevanDataDirectory();
            // The profiles folder sits under the data directory and is named from the device type
            // number, e.g. number 2 gives "P2".
            profilesDirectoryPath = global::System.IO.Path.Combine(dataDirectoryPath, "P" + deviceTypeNumber);
            if (!global::System.IO.Directory.Exists(profilesDirectoryPath))
            {
                global::Zalbevan.Tracer.Verbose("No profiles");
                return;
            }

            var profilesDirectory = new global::System.IO.DirectoryInfo(profilesDirectoryPath);
            foreach (var profileFile in profilesDirectory.EnumerateFiles("*.lpa"))
            {
                try
                {
                    global::Zalbevan.Tracer.Trace($"Process profile {profileFile.Name}");
                    var archive = new global::EvteFen.ApplicationProfileArchive(profileFile.FullName);
                    var applicationInfo = archive.ReadApplicationInfo();
                    // Archives without application info, or whose name is already present for this
                    // device type, are skipped and stay on disk.
                    if (applicationInfo == null || this.ApplicationExists(deviceType, applicationInfo.Name))
                    {
                        continue;
                    }

                    var profile = archive.ExtractProfile(deviceType);
                    if (profile == null)
                    {
                        continue;
                    }

                    // A plugin lookup is made only when the archive names a native plugin;
                    // otherwise the application has no plugin.
                    var plugin = string.IsNullOrEmpty(applicationInfo.NativePluginName) ? null : this.service.PluginManager.GetPlugin(applicationInfo.NativePluginName);
                    var application = new global::EvteFen.SupportedApplication(applicationInfo.Name, applicationInfo.DisplayName, deviceType, plugin, applicationInfo.ProcessOrBundleName, profile);
                    application.Save();
                    this.LoadApplication(deviceType, application.Name);
                    // The archive is deleted only after save and load; an exception anywhere for
                    // this archive is caught below, leaves the file in place, and moves on to the
                    // next one.
                    global::Zalbevan.IoHelpers.DeleteFile(profileFile.FullName);
                }
                catch (global::System.Exception ex)
                {
                    global::Zalbevan.Tracer.Warning(ex, "Failed to read/install profile");
                }
            }

            // Runs after the loop, so it sees the folder after successfully imported archives have
            // been removed.
            global::Zalbevan.IoHelpers.DeleteEmptyDirectory(profilesDirectoryPath);
        }
        catch (global::System.Exception ex)
        {
            // Any failure outside a single archive ends the import for this device type before the
            // final trace.
            global::Zalbevan.Tracer.Warning(ex, "Failed to import installed profiles");
            return;
        }

        global::Zalbevan.Tracer.Trace($"Done processing profiles for {deviceType}");
        return;
    }

    private global::EvteFen.SupportedApplication LoadApplication(global::Zalbevan.DeviceType deviceType, string applicationName)
    {
        global::EvteFen.SupportedApplication application;
        if (global::EvteFen.SupportedApplication.TryLoad(this.service, deviceType, applicationName, out application))
        {
            // A duplicate is logged as a warning but still appended, so the list can hold two
            // entries for one name.
            if (this.ApplicationExists(deviceType, applicationName))
            {
                global::Zalbevan.Tracer.Warning($"Application for {deviceType} already present: {applicationName}");
            }

            this.applications.Add(application);
            return application;
        }

        return null;
    }

    public static global::EvteFen.ApplicationProfile LoadDefaultProfileFromNativePlugin(global::Zalbevan.Plugin plugin, global::Zalbevan.DeviceType deviceType)
    {
        return global::EvteFen.ApplicationProfile.LoadFromNativePlugin(plugin, deviceType, global::Zalbevan.CommonStrings.DefaultProfileFileName);
    }

    private void BackupOldLayouts()
    {
        // The local function captures directoryPath itself, so reassigning it before the second
        // call makes that call back up P2 instead of P1.
        var directoryPath = global::System.IO.Path.Combine(global::Zalbevan.Helpers.GetZalbevanDataDirectory(), "P1");
        BackupDirectory();
        directoryPath = global::System.IO.Path.Combine(global::Zalbevan.Helpers.GetZalbevanDataDirectory(), "P2");
        BackupDirectory();
        return;

        void BackupDirectory()
        {
            try
            {
                global::Zalbevan.Tracer.Trace("Upgrade profiles from v3.4 " + directoryPath + "...");
                var directory = new global::System.IO.DirectoryInfo(directoryPath);
                if (!directory.Exists)
                {
                    global::Zalbevan.Tracer.Trace("IMPORT: directory does not exist");
                    return;
                }

                // Only top-level files matching P3*.lpx are backed up.
                var files = directory.GetFiles("P3*.lpx");
                if (files.Length == 0)
                {
                    global::Zalbevan.Tracer.Trace("IMPORT: nothing to do");
                    return;
                }

                // The backup folder is a sibling with "_old" appended, e.g. P1 becomes P1_old.
                var backupDirectoryPath = directoryPath + "_old";
                global::Zalbevan.IoHelpers.EnsureDirectoryExists(backupDirectoryPath);
                var copiedCount = 0;
                for (var fileIndex = 0; fileIndex < files.Length; fileIndex++)
                {
                    var file = files[fileIndex];
                    var backupFilePath = global::System.IO.Path.Combine(backupDirectoryPath, file.Name);
                    // Copies overwrite existing backups; a failed copy is skipped and not counted,
                    // so the trace may read e.g. "Copied 3 of 4".
                    if (!global::Zalbevan.IoHelpers.CopyFile(file.FullName, backupFilePath, true))
                    {
                        continue;
                    }

                    copiedCount = copiedCount + 1;
                }

                global::Zalbevan.Tracer.Trace("IMPORT: Copied " + copiedCount + " of " + files.Length);
            }
            catch (global::System.Exception ex)
            {
                // A failure here is only logged, and the other folder's backup still runs.
                global::Zalbevan.Tracer.Warning(ex, "Failed to import old profiles");
            }
        }
    }

    private void AddMissingModes()
    {
        foreach (var application in this.applications)
        {
            if (!application.HasNativePlugin)
            {
                continue;
            }

            var plugin = this.service.PluginManager.GetPlugin(application.NativePluginName);
            if (plugin == null)
            {
                continue;
            }

            // Plugins with a single mode need no parent mapping.
            if (global::Zalbevan.PluginExtensions.HasOnlyOneMode(plugin))
            {
                continue;
            }

            // Maps each submode name to the first submode of its group; for submodes A, B, C it
            // holds B→A and C→A, and A itself gets no entry.
            var parentModeNames = new global::Zalbevan.StringDictionaryNoCase();
            var pluginModes = plugin.Modes;
            for (var modeIndex = 0; modeIndex < pluginModes.Length; modeIndex++)
            {
                var pluginMode = pluginModes[modeIndex];
                if (!pluginMode.HasSubModes)
                {
                    continue;
                }

                var subModes = pluginMode.GetSubModes();
                var firstSubModeName = subModes[0].Name;
                for (var subModeIndex = 1; subModeIndex < subModes.Length; subModeIndex++)
                {
                    parentModeNames.Add(subModes[subModeIndex].Name, firstSubModeName);
                }
            }

            var applicationModes = application.Modes;
            for (var modeIndex = 0; modeIndex < applicationModes.Length; modeIndex++)
            {
                var applicationMode = applicationModes[modeIndex];
                // Every application mode is reassigned, so modes not in the map, including each
                // group's first submode, have any earlier parent cleared to null.
                applicationMode.ParentModeName = parentModeNames.TryGetValue(applicationMode.Name, out var parentModeName) ? parentModeName : null;
            }

            // The same mapping is applied to every layout mode in the application's profiles,
            // keeping layouts consistent with the application's modes.
            global::EvteFen.SupportedApplicationHelpers.ForEachLayoutMode(application, (global::EvteFen.SupportedApplication layoutApplication, global::EvteFen.ApplicationProfile profile, global::EvteFen.ProfileLayoutMode layoutMode) =>
            {
                layoutMode.ParentModeName = parentModeNames.TryGetValue(layoutMode.ModeName, out var layoutParentModeName) ? layoutParentModeName : null;
            });
        }

        return;
    }

    private void AddMissingIcons()
    {
        global::Zalbevan.BitmapImage icon = null;
        foreach (var application in this.applications)
        {
            if (!application.HasNativePlugin)
            {
                continue;
            }

            // Applications that already have an icon keep it.
            if (application.TryGetIcon(out var existingIcon))
            {
                continue;
            }

            // A plugin that can't be found yields a null icon through the null-conditional, and
            // that application is skipped.
            icon = this.service.PluginManager.GetPlugin(application.NativePluginName)?.Info.Icon;
            if (icon == null)
            {
                continue;
            }

            application.SetIcon(icon);
        }

        return;
    }
}
