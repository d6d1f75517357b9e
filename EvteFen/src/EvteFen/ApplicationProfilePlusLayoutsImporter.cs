/*
 * Performs a one-time import of device layouts exported under the Zalbevan data directory into new
 * application profiles. Import does nothing when the "LayoutsExport" directory is missing or its
 * "LayoutsImported.txt" marker exists; otherwise it zips the directory into the applications
 * directory and then tries every pairing of two device types with a fixed list of plugin names.
 * For each pairing whose plugin is installed, an empty profile is built, each of its layout modes
 * is filled from one matching layout file, and the profile is saved, together with a
 * SupportedApplication record when none exists. The marker is written only when at least one
 * profile was imported, so otherwise a later call tries again.
 */
namespace EvteFen;

using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Xml.Serialization;
using Service.Devices.Zalbevan1Devices;

using Layout = Service.Devices.Zalbevan1Devices.ProfileLayout10;
using LayoutMode = Service.Devices.Zalbevan1Devices.ProfileLayoutMode10;
using LayoutWorkspace = Service.Devices.Zalbevan1Devices.ProfileLayoutWorkspace10;

public class ApplicationProfilePlusLayoutsImporter
{
    /// <summary>
    /// Value of each layout file entry; XmlType sets the element name the serializer expects.
    /// </summary>
    [XmlType("DeviceLayoutItem")]
    public class DeviceLayoutItem
    {
        public string ActionName { get; set; }

        public string ActionParameter { get; set; }
    }

    private readonly EvteFen evteFen;
    /// <summary>
    /// Set by Import before ImportLayouts runs; TryGetLayoutFilePath builds every file path from
    /// it.
    /// </summary>
    private string profileLayoutsDirectoryPath;

    public ApplicationProfilePlusLayoutsImporter(EvteFen evteFen)
        => this.evteFen = evteFen;

    public void Import()
    {
        try
        {
            Tracer.Verbose("[ApplicationProfilePlusLayoutsImporter.Import]");

            this.profileLayoutsDirectoryPath = Path.Combine(Helpers.GetZalbevanDataDirectory(), "LayoutsExport");
            if (IoHelpers.DirectoryExists(this.profileLayoutsDirectoryPath) == false)
            {
                Tracer.Verbose("Profile layouts export directory doesn't exist; skip the profile+layout exporting.");
                return;
            }
            var exportFilePath = Path.Combine(this.profileLayoutsDirectoryPath, "LayoutsImported.txt");
            if (File.Exists(exportFilePath))
            {
                Tracer.Verbose("Profile+Layout package is imported earlier. Skip importing again.");
                return;
            }

            var profilesDirectoryPath = SupportedApplicationHelpers.GetApplicationsDirectoryPath() + "/";
            IoHelpers.EnsureDirectoryExists(profilesDirectoryPath);
            // Local time to the second; the same stamp names the archive and, on success, is
            // written into the marker.
            var exportDateAndTime = DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss");
            var exportFileName = $"Profile Plus Layouts Package {exportDateAndTime}.zip";
            var archiveFilePath = Path.Combine(profilesDirectoryPath, exportFileName);

            // The whole export directory, with its own folder as the root entry, is archived
            // before any import runs, so the archive exists even when nothing imports.
            ZipFile.CreateFromDirectory(this.profileLayoutsDirectoryPath, archiveFilePath, CompressionLevel.Optimal, true);
            if (this.ImportLayouts())
            {
                IoHelpers.WriteTextFile(exportFilePath, exportDateAndTime);
                Tracer.Verbose("Profile+Layout package imported.");
                return;
            }

            Tracer.Verbose("No valid layouts imported; skip the package exporting.");
        }
        catch (Exception exception)
        {
            // Any failure, including archive creation, ends the import without writing the marker.
            Tracer.Error(exception, "Profile+Layout importing failed.");
        }
    }

    private bool ImportLayouts()
    {
        // Two device types times ten plugin names gives at most twenty profiles; names whose
        // plugin is not installed are skipped.
        var deviceTypes = new[]
        {
            DeviceType.Zalbevan1,
            DeviceType.ZalbevanCombo,
        };

        var numberOfImportedLayouts = 0;
        foreach (var deviceType in deviceTypes)
        {
            var defaultPluginNames = new[]
            {
                "Adobe Premiere Pro",
                "Adobe Photoshop",
                "Adobe Lightroom Classic",
                "Adobe After Effects",
                "Adobe InDesign",
                "Adobe Media Encoder",
                "Adobe Audition",
                "DaVinci Resolve",
                "Excel",
                "Final Cut Pro",
            };

            foreach (var pluginName in defaultPluginNames)
            {
                if (this.ImportLayouts(deviceType, pluginName))
                {
                    ++numberOfImportedLayouts;
                }
            }
        }

        // True when any single profile imported, even if the rest failed.
        return numberOfImportedLayouts > 0;
    }

    /// <summary>
    /// All or nothing per profile: a missing, unreadable or unusable file for any mode returns
    /// false before SaveFile, so no partial profile is saved. Exceptions are logged and also give
    /// false.
    /// </summary>
    private bool ImportLayouts(DeviceType deviceType, string pluginName)
    {
        try
        {
            if (this.evteFen.PluginManager.TryGetPlugin(pluginName, out var plugin) == false)
            {
                return false;
            }

            Tracer.Verbose($"Converting the device layouts to the profile started: {deviceType}: {plugin.Name}.");
            var applicationProfile = this.CreateEmptyApplicationProfile(deviceType, plugin);
            var profileLayout = applicationProfile.Layout as Layout;
            // The modes come from the plugin's application modes set in
            // CreateEmptyApplicationProfile, and each needs its own layout file.
            foreach (var layoutMode in profileLayout.LayoutModes)
            {
                // The out path is filled even when the file is missing, so the log line can name
                // it.
                if (this.TryGetLayoutFilePath(layoutMode as LayoutMode, plugin.Name, out var layoutFilePath) == false)
                {
                    Tracer.Verbose("Converting the device layouts to the profile failed. The file not found: " + layoutFilePath + ".");
                    return false;
                }

                if (this.TryLoadLayoutFile(layoutFilePath, out var layoutDictionary) == false)
                {
                    return false;
                }

                if (this.TryUpdateLayoutMode(profileLayout, layoutMode.ModeName, plugin.Name, layoutDictionary) == false)
                {
                    return false;
                }
            }

            if (applicationProfile.SaveFile() == false)
            {
                return false;
            }

            // The application record is created only when none exists for this device type and
            // application name; an existing one is left as it is.
            var supportedApplicationInfo = SupportedApplicationInfo.Load(applicationProfile.DeviceType, applicationProfile.ApplicationName);
            if (supportedApplicationInfo == null)
            {
#pragma warning disable CA2000
                // The analyzer warning about an undisposed object is suppressed around an instance
                // that is only saved and not kept.
                new SupportedApplication(
                    applicationProfile.ApplicationName,
                    SupportedApplication.GetDisplayName(plugin),
                    applicationProfile.DeviceType,
                    plugin, null,
                    applicationProfile).Save();
#pragma warning restore CA2000
            }

            return true;
        }
        catch (Exception exception)
        {
            Tracer.Error(exception, "Converting the device layouts to the profile failed.");
        }

        return false;
    }

    private ApplicationProfile CreateEmptyApplicationProfile(DeviceType deviceType, Plugin plugin)
    {
        // The profile gets a new id, the name "Imported" and today's local date in its
        // description. The default plugin is added as an additional native plugin before
        // AddAllAdditionalNativePluginsToProfile runs.
        var applicationName = ServiceStrings.MakeApplicationName(plugin.Name);
        var applicationModes = SupportedApplicationHelpers.GetApplicationModes(plugin);
        var currentDateAndTime = DateTime.Now;
        var applicationProfile = new ApplicationProfile(
            Helpers.NewGuid(),
            "Imported",
            deviceType,
            applicationName,
            plugin.Name,
            applicationModes,
            ApplicationProfileFlags.None)
        {
            Description = "Imported on " + currentDateAndTime.ToString("yyyy-MM-dd")
        };

        applicationProfile.AddAdditionalNativePlugin(this.evteFen.PluginManager.GetDefaultPlugin().Name);
        applicationProfile.AddAllAdditionalNativePluginsToProfile(this.evteFen);
        return applicationProfile;
    }

    /// <summary>
    /// Name pattern is "&lt;device type in lowercase&gt;-&lt;plugin&gt;-&lt;parent
    /// mode&gt;-&lt;mode&gt;.json". A top-level mode has no mode part, because a null interpolates
    /// as empty. Example: for Zalbevan1 and plugin "P", top mode "M" gives "zalbevan1-P-M-.json",
    /// while child "S" of "M" gives "zalbevan1-P-M-S.json".
    /// </summary>
    private bool TryGetLayoutFilePath(LayoutMode layoutMode, string pluginName, out string layoutFilePath)
    {
        // A top-level mode supplies the parent part itself and leaves the mode part null.
        var parentModeName = layoutMode.ParentModeName ?? layoutMode.ModeName;
        var modeName = layoutMode.ParentModeName == null ? null : layoutMode.ModeName;

        // Exact, case-sensitive match: for this plugin, parent mode "Excel" becomes "Microsoft
        // Excel", and a top-level Excel mode gets mode part "Excel", giving "zalbevan1-Microsoft
        // Office 365 Lite-Microsoft Excel-Excel.json" for Zalbevan1.
        if (pluginName.Equals("Microsoft Office 365 Lite"))
        {
            if (parentModeName.Equals("Excel"))
            {
                if (modeName == null)
                {
                    modeName = "Excel";
                }

                parentModeName = "Microsoft Excel";
            }
        }

        var layoutFileName = $"{layoutMode.DeviceType.ToString().ToLower()}-{pluginName}-{parentModeName}-{modeName}.json";
        layoutFilePath = Path.Combine(this.profileLayoutsDirectoryPath, layoutFileName);
        return File.Exists(layoutFilePath);
    }

    /// <summary>
    /// The file is read with XmlSerializer as a SerializableDictionary, whatever its extension; a
    /// read or parse error is logged and gives false, and a null result also gives false.
    /// </summary>
    private bool TryLoadLayoutFile(string fileName, out Dictionary<DeviceControl, DeviceLayoutItem> layoutDictionary)
    {
        layoutDictionary = new Dictionary<DeviceControl, DeviceLayoutItem>();
        try
        {
            var xmlSerializer = new XmlSerializer(typeof(SerializableDictionary<DeviceControl, DeviceLayoutItem>));
            using var streamReader = new StreamReader(fileName);
            layoutDictionary = (SerializableDictionary<DeviceControl, DeviceLayoutItem>)xmlSerializer.Deserialize(streamReader);
            streamReader.Close();
        }
        catch (Exception exception)
        {
            Tracer.Error(exception, "ApplicationProfilePlusLayoutsImporter.TryLoadLayoutFile failed. The file: " + fileName + ".");
            return false;
        }

        return layoutDictionary != null;
    }

    private bool TryUpdateLayoutMode(Layout profileLayout, string deviceModeName, string pluginName, Dictionary<DeviceControl, DeviceLayoutItem> layoutDictionary)
    {
        foreach (var kv in layoutDictionary)
        {
            var deviceControl = kv.Key;
            var layoutItem = kv.Value;
            // Entries holding the no-action value are skipped, leaving that control unassigned.
            if (GenericActionNames.IsNoAction(layoutItem.ActionName))
            {
                continue;
            }

            // An action name starting with '|' is bound to the generic plugin; any other name is
            // bound to the plugin being imported.
            var importActionPluginName = layoutItem.ActionName[0] == '|' ? CommonStrings.GenericPluginName : pluginName;
            var actionName = new ActionString(importActionPluginName, layoutItem.ActionName, layoutItem.ActionParameter);
            // The Shift and Fn flags pick which workspace of the mode receives the action, so one
            // control code can carry different actions per modifier combination.
            var workspace = profileLayout.GetWorkspace(deviceModeName, deviceControl.Modifiers.HasFlag(DeviceControlModifier.Shift), deviceControl.Modifiers.HasFlag(DeviceControlModifier.Fn));
            // Buttons get a press action and encoders a rotate action; other control types are
            // ignored.
            switch (deviceControl.ControlType)
            {
                case DeviceControlType.Button:
                    workspace.SetPressActionName(deviceControl.Code, actionName.ToString());
                    break;

                case DeviceControlType.Encoder:
                    workspace.SetRotateActionName(deviceControl.Code, actionName.ToString());
                    break;
            }
        }

        // Always true; an exception inside propagates to ImportLayouts, which logs it and gives
        // false.
        return true;
    }
}
