/*
 * Fills a caller-supplied list with the supported applications for each device type, appending in
 * place. The parameterless path first copies legacy "*.lca" files into a backup subfolder and runs
 * the profile-plus-layouts importer. Then, for every type in Service.SupportedDevices.DeviceTypes,
 * it loads application directories, creates applications for native plugins that lack one, and
 * imports pending "*.lcp" archives. It finishes by filling in plugin icons and parent-mode names.
 * Every addition goes through LoadApplication, so the list holds what TryLoad reads back from
 * storage. ApplicationExists checks that same list, so stage order decides which source wins when
 * two provide the same name.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using Zalbevan;
using EvteFen;

/// <summary>
/// Instances live only for one Load call, and the constructor is private, so the two static Load
/// methods are the entry points.
/// </summary>
class SupportedApplicationLoader
{
    private readonly Zalbevan.EvteFen service;

    /// <summary>
    /// Owned by the caller and only ever appended to here, never cleared.
    /// </summary>
    private readonly List<Service.SupportedApplication> applications;

    public static void Load(Zalbevan.EvteFen service, List<Service.SupportedApplication> applications)
    {
        var loader = new SupportedApplicationLoader(service, applications);
        loader.Load();
    }

    /// <summary>
    /// Loads a single device type without the legacy backup or the importer run.
    /// </summary>
    public static void Load(Zalbevan.EvteFen service, DeviceType deviceType, List<Service.SupportedApplication> applications)
    {
        var loader = new SupportedApplicationLoader(service, applications);
        loader.Load(deviceType);
    }

    private bool ApplicationExists(DeviceType deviceType, string applicationName)
    {
        // Names match case-insensitively and only within one device type, so the same name under
        // another device type does not count as existing.
        return this.applications.Any<Service.SupportedApplication>(q => q.DeviceType == deviceType && q.Name.EqualsNoCase(applicationName));
    }

    SupportedApplicationLoader(Zalbevan.EvteFen service, List<Service.SupportedApplication> applications)
    {
        this.service = service;
        this.applications = applications;
    }

    private void Load()
    {
        this.BackupOldLayouts();

        var importer = new Service.ApplicationProfilePlusLayoutsImporter(this.service);
        importer.Import();

        foreach (var devType in Service.SupportedDevices.DeviceTypes)
        {
            this.Load(devType);
        }
    }

    private void Load(DeviceType deviceType)
    {
        Tracer.Trace($"ApplicationLoader.Load: starting loading profiles for device {deviceType}");

        // The later traces subtract this same starting count, so their numbers are cumulative. For
        // example, 3 loaded from directories and 1 created for a plugin makes the second trace
        // report 4.
        var initialCount = this.applications.Count;

        var applicationsPath = Service.SupportedApplicationHelpers.GetApplicationsDirectoryPath(deviceType);
        var applicationsDirectory = new DirectoryInfo(applicationsPath);
        // A missing directory is not an error; plugin defaults and imports still run for this
        // device type.
        if (applicationsDirectory.Exists)
        {
            foreach (DirectoryInfo directoryInfo in applicationsDirectory.EnumerateDirectories())
            {
                // The subdirectory name is taken as the application name; if TryLoad fails,
                // LoadApplication returns null and the entry is skipped.
                this.LoadApplication(deviceType, directoryInfo.Name);
            }
        }

        Tracer.Trace($"ApplicationLoader.Load: loaded {this.applications.Count - initialCount} profile(s) from app directory");

        this.AddMissingNativePluginApplications(deviceType);

        Tracer.Trace($"ApplicationLoader.Load: created {this.applications.Count - initialCount} new profile(s) for native plugin(s)");

        this.ImportInstalledProfiles(deviceType);

        Tracer.Trace($"ApplicationLoader.Load: imported {this.applications.Count - initialCount} profile(s) from (imported) profiles directory");

        // Both passes walk the whole list, including applications of device types loaded earlier,
        // so a full Load repeats them once per device type.
        this.AddMissingIcons();

        this.AddMissingModes();

        Tracer.Trace($"{this.applications.Count - initialCount} application(s) loaded for device {deviceType}:");

        this.applications.Where(q => q.DeviceType == deviceType).ForEach(app =>
        {
            Tracer.Trace($"    [{app.Name}] ({app.DisplayName})");
        });
    }

    private void AddMissingNativePluginApplications(DeviceType deviceType)
    {
        foreach (var plugin in this.service.PluginManager.Plugins)
        {
            // Hidden plugins and plugins without an application never get an entry.
            if (plugin.IsHiddenPlugin || plugin.HasNoApplication)
            {
                continue;
            }

            if (!this.service.PluginManager.IsPluginSupportedByDevice(plugin, deviceType))
            {
                continue;
            }

            var applicationName = Service.ServiceStrings.MakeApplicationName(plugin.Name);
            // A saved application loaded earlier from the directory blocks this step, so its
            // stored profile is kept rather than replaced by the plugin default.
            if (!this.ApplicationExists(deviceType, applicationName))
            {
                var defaultProfile = SupportedApplicationLoader.LoadDefaultProfileFromNativePlugin(plugin, deviceType);
                // With no default profile, the application is still created and saved, with a null
                // profile.
                if (defaultProfile != null)
                {
                    defaultProfile.ApplicationName = applicationName;
                    defaultProfile.NativePluginName = plugin.Name;
                    defaultProfile.AddAllAdditionalNativePluginsToProfile(this.service);
                }

                var supportedApplication = new Service.SupportedApplication(applicationName,
                    Service.SupportedApplication.GetDisplayName(plugin), deviceType, plugin, null, defaultProfile);
                // The list receives the object re-read from storage, not this in-memory instance;
                // if that read fails, nothing is added for the plugin.
                supportedApplication.Save();
                this.LoadApplication(deviceType, supportedApplication.Name);
            }
        }
    }

    private void ImportInstalledProfiles(DeviceType deviceType)
    {
        try
        {
            Tracer.Verbose($"ApplicationLoader.ImportInstalledProfiles({deviceType}): starting loading profiles");
            var deviceTypeNumber = deviceType.GetDeviceTypeNumber();
            // Pending archives sit in the data directory under a folder suffixed with the device
            // type number.
            var path = Path.Combine(Helpers.GetZalbevanDataDirectory(), $"ImportedProfiles-{deviceTypeNumber}");
            if (!Directory.Exists(path))
            {
                Tracer.Verbose("OK: no extra profiles are waiting to be loaded");
                return;
            }

            var dir = new DirectoryInfo(path);

            foreach (var fileInfo in dir.EnumerateFiles("*.lcp"))
            {
                try
                {
                    Tracer.Trace($"Reading the import archive {fileInfo.Name}...");
                    var applicationProfileArchive = new Service.ApplicationProfileArchive(fileInfo.FullName);
                    // Unreadable archives and ones whose name already exists are skipped and left
                    // on disk.
                    if (!applicationProfileArchive.TryReadApplicationInfo(out var applicationInfo) ||
                        this.ApplicationExists(deviceType, applicationInfo.Name))
                    {
                        continue;
                    }

                    var applicationProfile = applicationProfileArchive.ExtractProfile(deviceType);
                    if (applicationProfile == null)
                        continue;

                    var plugin = string.IsNullOrEmpty(applicationInfo.NativePluginName)
                        ? null
                        : this.service.PluginManager.GetPlugin(applicationInfo.NativePluginName);
                    var newSupportedApplication = new Service.SupportedApplication(applicationInfo.Name,
                        applicationInfo.DisplayName,
                        deviceType, plugin, applicationInfo.ProcessOrBundleName, applicationProfile);
                    newSupportedApplication.Save();
                    this.LoadApplication(deviceType, newSupportedApplication.Name);
                    // The archive is deleted once Save has not thrown, even when LoadApplication
                    // returned null.
                    IoHelpers.DeleteFile(fileInfo.FullName);
                }
                catch (Exception ex)
                {
                    // This per-file catch lets one bad archive fail without stopping the rest; the
                    // outer catch covers directory enumeration and cleanup.
                    Tracer.Warning(ex, "Failed to import profile, skipping");
                }
            }

            IoHelpers.DeleteEmptyDirectory(path);
            Tracer.Trace($"Done: imported extra profiles for device type {deviceType}");
        }
        catch (Exception ex)
        {
            Tracer.Warning(ex, "Failed to import profiles");
        }
    }

    private Service.SupportedApplication LoadApplication(DeviceType deviceType, string applicationName)
    {
        Service.SupportedApplication supportedApplication;
        if (Service.SupportedApplication.TryLoad(this.service, deviceType, applicationName, out supportedApplication))
        {
            // A duplicate is logged but still added, so the list can hold two entries with the
            // same name.
            if (this.ApplicationExists(deviceType, applicationName))
                Tracer.Warning($"Duplicate application for device {deviceType}: {applicationName}");

            this.applications.Add(supportedApplication);
            return supportedApplication;
        }
        return null;
    }

    public static ApplicationProfile LoadDefaultProfileFromNativePlugin(Plugin plugin, DeviceType deviceType)
    {
        return ApplicationProfile.LoadFromNativePlugin(plugin, deviceType, CommonStrings.DefaultProfileFileName);
    }

    private void BackupOldLayouts()
    {
        string path = Path.Combine(Helpers.GetZalbevanDataDirectory(), "ApplicationProfiles");
        BackupLegacyProfiles(ref path);
        path = Path.Combine(Helpers.GetZalbevanDataDirectory(), "ApplicationLayouts");
        BackupLegacyProfiles(ref path);
    }

    private void AddMissingModes()
    {
        foreach (var supportedApplication in this.applications)
        {
            if (!supportedApplication.HasNativePlugin)
                continue;

            var plugin = this.service.PluginManager.GetPlugin(supportedApplication.NativePluginName);
            if (plugin == null)
                continue;
            // Single-mode plugins are skipped, so their modes keep whatever ParentModeName they
            // already had.
            if (plugin.HasOnlyOneMode())
                continue;

            // Maps every sub-mode name except the first to the first sub-mode's name. For
            // sub-modes A, B, C this gives B→A and C→A, and A gets no parent.
            var parentModes = new StringDictionaryNoCase();

            var pluginModes = plugin.Modes;

            for (int i = 0; i < pluginModes.Length; i++)
            {
                var pluginMode = pluginModes[i];
                if (!pluginMode.HasSubModes)
                    continue;

                var subModes = pluginMode.GetSubModes();

                var value = subModes[0].Name;
                for (int j = 1; j < subModes.Length; j++)
                {
                    parentModes.Add(subModes[j].Name, value);
                }
            }

            var modes = supportedApplication.Modes;
            for (int i = 0; i < modes.Length; i++)
            {
                var mode = modes[i];
                // Every mode is overwritten, and modes absent from the map are reset to null.
                mode.ParentModeName = parentModes.TryGetValue(mode.Name, out var value) ? value : null;
            }

            // The same mapping is applied to the layout modes of every profile of the application.
            Service.SupportedApplicationHelpers.ForEachLayoutMode(supportedApplication, (app, profile, layoutMode) =>
            {
                string value;
                layoutMode.ParentModeName = parentModes.TryGetValue(layoutMode.ModeName, out value) ? value : null;
            });
        }
    }

    private void AddMissingIcons()
    {
        foreach (var supportedApplication in this.applications)
        {
            if (!supportedApplication.HasNativePlugin)
                continue;

            // An icon that already exists is kept; only applications without one take the plugin
            // icon.
            if (supportedApplication.TryGetIcon(out _))
                continue;

            // Skips the application when the plugin is not found or has no icon.
            var bitmapImage = this.service.PluginManager.GetPlugin(supportedApplication.NativePluginName)?.Info.Icon;
            if (bitmapImage == null)
                continue;

            supportedApplication.SetIcon(bitmapImage);
        }
    }

    private static void BackupLegacyProfiles(ref string directoryPath)
    {
        try
        {
            Tracer.Trace($"Checking for database in legacy folder {directoryPath}");
            var directoryInfo = new DirectoryInfo(directoryPath);
            if (!directoryInfo.Exists)
            {
                Tracer.Trace("The directory doesn't exist, continuing;");
                return;
            }

            // Only top-level "*.lca" files are considered; subfolders, including the backup
            // folder, are not searched.
            var files = directoryInfo.GetFiles("*.lca");
            if (files.Length == 0)
            {
                Tracer.Trace("The directory doesn't contain any profiles, continuing;");
                return;
            }

            // The backup folder is created inside the legacy folder itself, joined with a literal
            // backslash.
            var backupDirectoryPath = $"{directoryPath}\\Legacy275Profiles";
            IoHelpers.EnsureDirectoryExists(backupDirectoryPath);
            var copiedCount = 0;
            foreach (var fileInfo in files)
            {
                if (IoHelpers.CopyFile(fileInfo.FullName, Path.Combine(backupDirectoryPath, fileInfo.Name),
                    true))
                {
                    // Counts only copies that report success, so the trace may read, for example,
                    // "Backed up 2 of 3 profiles".
                    copiedCount++;
                }
            }

            Tracer.Trace($"Done. Backed up {copiedCount} of {files.Length} profiles");
        }
        catch (Exception ex)
        {
            // A failure is only logged and loading continues; the original files are neither moved
            // nor deleted here.
            Tracer.Warning(ex, "Failed to backup old profiles");
        }
    }
}
