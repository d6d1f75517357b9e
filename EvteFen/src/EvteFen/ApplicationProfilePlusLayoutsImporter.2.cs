/*
 * Runs a one-time import of button and encoder layouts from an "Emergency Import" folder under the
 * data directory. Import returns early when the folder is missing or already holds an
 * ImportUsed.txt marker. Otherwise it zips the folder into a timestamped archive and tries every
 * pairing of two emulator device types with a fixed plugin list. For each installed plugin it
 * builds an empty profile, reads one XML file per layout mode into that mode's workspaces, saves
 * the profile and registers a supported application if none exists. The marker is written only
 * when at least one pairing succeeds, so an import that finds nothing is attempted again on the
 * next call.
 */
namespace EvteFen
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;
    using System.Xml.Serialization;

    using EvteFen.Devices.Zalbevan1Devices;
    using EvteFen = global::Zalbevan.EvteFen;

    public class ApplicationProfilePlusLayoutsImporter
    {
        /// <summary>
        /// Sets the XML type name that the serializer expects for the value items in the layout
        /// files.
        /// </summary>
        [XmlType("DeviceLayoutItem")]

        public class DeviceLayoutItem
        {
            /// <summary>
            /// An ActionName beginning with '/' is later assigned to the generic plugin rather than
            /// to the plugin being imported.
            /// </summary>
            private string m_strActionName;
            private string m_strActionParameter;

            public string ActionName
            {
                get { return m_strActionName; }
                set { m_strActionName = value; }
            }

            public string ActionParameter
            {
                get { return m_strActionParameter; }
                set { m_strActionParameter = value; }
            }
        }

        private readonly EvteFen m_EvteFen;
        /// <summary>
        /// Assigned at the start of Import and read by TryGetLayoutFilePath, so the layout lookups
        /// only work after Import has set it.
        /// </summary>
        private string m_strEmergencyImportZipExportDirectoryPath;

        public ApplicationProfilePlusLayoutsImporter(EvteFen evteFen)
        {
            m_EvteFen = evteFen;
        }

        public void Import()
        {
            // Any exception is traced and swallowed; because the marker is written last, a failure
            // before that point leaves the import pending.
            try
            {
                Tracer.Verbose("Phase 5 (v2.9.4.2140-beta) Emergency Import");

                m_strEmergencyImportZipExportDirectoryPath = Path.Combine(Helpers.GetZalbevanDataDirectory(), "Emergency Import");

                if (!IoHelpers.DirectoryExists(m_strEmergencyImportZipExportDirectoryPath))
                {
                    Tracer.Verbose("No imports present.");
                    return;
                }

                var strEmergencyImportUsedFilePath = Path.Combine(m_strEmergencyImportZipExportDirectoryPath, "ImportUsed.txt");

                // The marker makes Import a no-op after one successful run, however often it is
                // called.
                if (File.Exists(strEmergencyImportUsedFilePath))
                {
                    Tracer.Verbose("Import has been detected, but has already been applied.");
                    return;
                }

                var settingsUsedFilePath = SupportedApplicationHelpers.GetApplicationsDirectoryPath() + "Import Settings";

                // The archive directory is created on demand, so the first import does not fail
                // for lack of it.
                IoHelpers.EnsureDirectoryExists(settingsUsedFilePath);

                // The format has no colons, so it is valid in a file name; the same text is
                // written into the marker, tying the marker to its archive.
                var settingsUsedFileDateTime = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");
                var settingsUsedFileName = $"{settingsUsedFileDateTime}.zip";
                var settingsUsedFilePathAndFileName = Path.Combine(settingsUsedFilePath, settingsUsedFileName);

                // The folder is archived before any import is tried, so a copy exists even when
                // nothing imports; with includeBaseDirectory false the archive holds the folder's
                // contents at its root.
                ZipFile.CreateFromDirectory(m_strEmergencyImportZipExportDirectoryPath, settingsUsedFilePathAndFileName, System.IO.Compression.CompressionLevel.Optimal, false);

                // Only a run that imported at least one profile writes the marker.
                if (!ImportLayouts())
                {
                    Tracer.Verbose($"No valid layouts found to import");
                }
                else
                {
                    IoHelpers.WriteTextFile(strEmergencyImportUsedFilePath, settingsUsedFileDateTime);
                    Tracer.Verbose("Import has been applied.");
                }
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "Unexpected exception during the import.");
            }
        }

        private bool ImportLayouts()
        {
            var nImportCount = 0;

            // Two device types times ten plugin names gives twenty attempts; the method reports
            // true if any one of them succeeds.
            var deviceTypeList = new DeviceType[]
                                 {
                                     DeviceType.HyperblockEmu,
                                     DeviceType.HyperblockEmuWindowed
                                 };

            for (var nDeviceTypeIndex = 0; nDeviceTypeIndex < deviceTypeList.Length; nDeviceTypeIndex++)
            {
                var deviceType = deviceTypeList[nDeviceTypeIndex];

                var pluginNameList = new string[]
                                       {
                                           "AdobePhotoshop",
                                           "ClaroLineToola",
                                           "GenericPlugin",
                                           "GMusicOld",
                                           "MicrosoftOutlook",
                                           "MicrosoftPowerPointV2",
                                           "MicrosoftWord2021Plus365_v2",
                                           "SpotifyDesktop",
                                           "TwitchStudio",
                                           "WindowsRegistry"
                                       };

                for (var nPluginNameIndex = 0; nPluginNameIndex < pluginNameList.Length; nPluginNameIndex++)
                {
                    var pluginName = pluginNameList[nPluginNameIndex];

                    if (ImportLayouts(deviceType, pluginName))
                    {
                        nImportCount++;
                    }
                }
            }

            return nImportCount > 0;
        }

        /// <summary>
        /// Fails when the plugin is not installed, when any mode lacks a readable file, when saving
        /// fails or when anything throws. A single missing mode file stops the loop before
        /// SaveFile, so no partial profile is saved.
        /// </summary>
        private bool ImportLayouts(DeviceType deviceType, string pluginName)
        {
            try
            {
                if (!m_EvteFen.PluginManager.TryGetPlugin(pluginName, out var plugin))
                {
                    return false;
                }

                Tracer.Verbose($"To be imported from XML files only : {deviceType}, process '{plugin.Name}' ...");

                var defaultApplicationProfile = CreateEmptyApplicationProfile(deviceType, plugin);
                var defaultLayout = defaultApplicationProfile.Layout as ProfileLayout10;

                foreach (ProfileLayoutMode profileLayoutMode in defaultLayout.LayoutModes)
                {
                    // Every layout mode of the new profile needs its own XML file; modes are tried
                    // in the layout's order.
                    if (!TryGetLayoutFilePath(profileLayoutMode as ProfileLayoutMode10,plugin.Name,out var layoutImportFilePath))
                    {
                        Tracer.Verbose($"No layout XML file was found for '{layoutImportFilePath}'");
                        return false;
                    }
                    if (!TryLoadLayoutFile(layoutImportFilePath,out var profileCollection))
                    {
                        return false;
                    }
                    if (!TryUpdateLayoutMode(defaultLayout,profileLayoutMode.ModeName,plugin.Name,profileCollection))
                    {
                        return false;
                    }
                }
                if (!defaultApplicationProfile.SaveFile())
                {
                    return false;
                }

                // An existing supported application record is kept; a new one is created and saved
                // only when none loads.
                var supportedApplicationInfo = SupportedApplicationInfo.Load(defaultApplicationProfile.DeviceType,defaultApplicationProfile.ApplicationName);

                if (supportedApplicationInfo is null)
                {
                    var supportedApplicationNext = new SupportedApplication(defaultApplicationProfile.ApplicationName,SupportedApplication.GetDisplayName(plugin),defaultApplicationProfile.DeviceType,plugin,null,defaultApplicationProfile);
                    supportedApplicationNext.Save();
                }

                return true;
            }
            catch (Exception ex)
            {
                Tracer.Error(ex,"Exception thrown during method ImportLayouts");
                return false;
            }
        }

        /// <summary>
        /// Creates a fresh profile with a new GUID, this class's name as creator and the plugin's
        /// flat modes. The default plugin is added as an additional plugin before all additional
        /// plugins are added to the profile.
        /// </summary>
        private ApplicationProfile CreateEmptyApplicationProfile(DeviceType deviceType, Plugin plugin)
        {
            var applicationName = ServiceStrings.MakeApplicationName(plugin.Name);
            var applicationModes = SupportedApplicationHelpers.GetFlatModes(plugin);

            var applicationProfile = new ApplicationProfile(Helpers.NewGuid(), nameof(ApplicationProfilePlusLayoutsImporter), deviceType, applicationName, plugin.Name, applicationModes, ApplicationProfileFlags.None)
                                     {
                                         Description = "Initial version imported from previous version on " + DateTime.Now.ToString("dd MMMM yyyy @ HH:mm"),
                                     };
            applicationProfile.AddAdditionalNativePlugin(m_EvteFen.PluginManager.GetDefaultPlugin().Name);
            applicationProfile.AddAllAdditionalNativePluginsToProfile(m_EvteFen);

            return applicationProfile;
        }

        private bool TryGetLayoutFilePath(ProfileLayoutMode10 profileLayoutMode,string pluginName,out string layoutImportFilePath)
        {
            // A top-level mode yields its own name as parent and a null sub-mode; a sub-mode
            // yields its parent's name and its own name.
            var parentModeName = profileLayoutMode.ParentModeName ?? profileLayoutMode.ModeName;
            var subModeName = profileLayoutMode.ParentModeName == null ? null : profileLayoutMode.ModeName;

            // Example: GenericPlugin's top-level "PC Control" mode becomes parent
            // "GenericCommandSelector" with sub-mode "PC Control".
            if (pluginName.Equals("GenericPlugin"))
            {
                if (parentModeName.Equals("PC Control"))
                {
                    if (subModeName == null)
                    {
                        subModeName = "PC Control";
                    }
                    parentModeName = "GenericCommandSelector";
                }
            }

            // Example: a device type named HyperblockEmu, plugin "SpotifyDesktop" and top-level
            // mode "Main" give "hyperblockemu_SpotifyDesktop_Main_.xml"; a null sub-mode
            // interpolates as empty, leaving the trailing underscore.
            layoutImportFilePath = $"{profileLayoutMode.DeviceType.ToString().ToLower()}_{pluginName}_{parentModeName}_{subModeName}.xml";
            layoutImportFilePath = Path.Combine(m_strEmergencyImportZipExportDirectoryPath,layoutImportFilePath);
            // Only existence is checked here; parsing happens in TryLoadLayoutFile.
            return File.Exists(layoutImportFilePath);
        }

        /// <summary>
        /// A parse error is logged and leaves profileCollection as the empty dictionary set above,
        /// and the result is false, as for a missing file.
        /// </summary>
        private bool TryLoadLayoutFile(string layoutImportFilePath,out Dictionary<DeviceControl,DeviceLayoutItem> profileCollection)
        {
            profileCollection = new Dictionary<DeviceControl,DeviceLayoutItem>();

            try
            {
                // The file's root is a serializable dictionary keyed by DeviceControl with
                // DeviceLayoutItem values.
                var xmlSerializer = new XmlSerializer(typeof(SerializableDictionary<DeviceControl,DeviceLayoutItem>));
                using (var streamReader = new StreamReader(layoutImportFilePath))
                {
                    profileCollection = (SerializableDictionary<DeviceControl,DeviceLayoutItem>)xmlSerializer.Deserialize(streamReader);
                    streamReader.Close();
                }
            }
            catch (Exception ex)
            {
                Tracer.Error(ex,$"Exception thrown while deserialising '{layoutImportFilePath}'");
                return false;
            }

            // A null result from Deserialize is reported as failure.
            return profileCollection != null;
        }

        /// <summary>
        /// Returns true whenever it completes; entries whose ActionName IsNoAction accepts are
        /// skipped.
        /// </summary>
        private bool TryUpdateLayoutMode(ProfileLayout10 defaultLayout,string modeName,string pluginName,Dictionary<DeviceControl,DeviceLayoutItem> profileCollection)
        {
            foreach (var profileDictionaryEntry in profileCollection)
            {
                var deviceLayoutItem = profileDictionaryEntry.Value;
                if (GenericActionNames.IsNoAction(deviceLayoutItem.ActionName))
                {
                    continue;
                }
                // A leading '/' in the action name selects the generic plugin; any other name is
                // bound to the plugin being imported.
                var actionString = new ActionString(deviceLayoutItem.ActionName[0] == '/' ? CommonStrings.GenericPluginName : pluginName,deviceLayoutItem.ActionName,deviceLayoutItem.ActionParameter);

                // The target workspace depends on the mode and on whether the control carries the
                // Extra and Shift modifiers.
                var workspace = GetWorkspace(defaultLayout,modeName,profileDictionaryEntry.Key);
                // Buttons receive a press action and encoders a rotate action; entries for any
                // other control type are left out.
                switch (profileDictionaryEntry.Key.ControlType)
                {
                    case DeviceControl.UIControlType.Button:
                        workspace.SetPressActionName(profileDictionaryEntry.Key.Code,actionString.ToString());
                        break;
                    case DeviceControl.UIControlType.Encoder:
                        workspace.SetRotateActionName(profileDictionaryEntry.Key.Code,actionString.ToString());
                        break;
                }
            }

            return true;
        }

        /// <summary>
        /// Maps the control's Extra and Shift modifier flags to the two booleans that select a
        /// workspace within the mode.
        /// </summary>
        private static ProfileLayoutWorkspace10 GetWorkspace(ProfileLayout10 layout,string mode,DeviceControl deviceControl)
        {
            return layout.GetWorkspace(mode,deviceControl.Modifiers.HasFlag(DeviceControlModifier.Extra),deviceControl.Modifiers.HasFlag(DeviceControlModifier.Shift));
        }
    }
}
