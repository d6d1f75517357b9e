/*
 * Collects a plugin's localizable strings into XLIFF files: one main file with a general section
 * (general strings, mode names, assembly resource strings) followed by one section per flat mode
 * listing that mode's commands, adjustments and dynamic folders. Two more files then receive the
 * short action strings for two further image sizes. Within each mode section, a groups list
 * collects group names while actions are written, and the names are emitted together just before
 * the section closes. Writer calls come in nested Start/End pairs. Any exception is traced and
 * turned into a false result, and files written before the failure are left on disk.
 */
namespace EvteFen
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public static class PluginLocalization
    {
        private static readonly String ActionResetAndParameters = "ActionResetAndParameters";

        public static Boolean WriteStringsToLocalize(this Plugin plugin, String xliffDirectoryPath, PluginManager pluginManager, Boolean useFakeLanguage = false)
        {
            try
            {
                var modes = plugin.GetFlatModes();
                // The main file's path is built from the integer that EmbeddedData returns for
                // index 0, cast to PluginImageSize.
                var xliffFilePath = XliffFileWriter.CreateXliffFilePath(xliffDirectoryPath, plugin.Name, (PluginImageSize)EmbeddedData.GetIntValue(0), useFakeLanguage);
                using (var xliffFileWriter = new XliffFileWriter(plugin.Name, xliffFilePath, useFakeLanguage))
                {
                    // Collect strings
                    xliffFileWriter.WriteStartSection(ActionString.ToString(plugin.Name, StringResources.Lookup(177)));
                    xliffFileWriter.WriteGeneralStrings();

                    // Mode names
                    xliffFileWriter.WriteModeNames(modes);
                    xliffFileWriter.WriteResourceStrings(plugin.Assembly, plugin.Name);
                    xliffFileWriter.WriteEndSection();

                    for (var modeIndex = 0; modeIndex < modes.Length; modeIndex++)
                    {
                        var mode = modes[modeIndex];

                        xliffFileWriter.WriteStartSection(ActionString.ToString(plugin.Name, mode.Name));

                        // A new list is created for each mode, so AddUnique only deduplicates
                        // group names within one section, and the same name can appear again in
                        // the next mode's section.
                        var groups = new List<String>();

                        // Commands are written before adjustments, each inside its own group, and
                        // both calls share the one groups list.
                        plugin.WriteActionsToLocalize(xliffFileWriter, groups, mode, true);
                        plugin.WriteActionsToLocalize(xliffFileWriter, groups, mode, false);

                        // Plugin dynamic folders
                        if (pluginManager.TryGetPluginWrapper(plugin.Name, out var pluginWrapper) && pluginWrapper != null)
                        {
                            // The folder lookup does not depend on the mode, so every dynamic
                            // folder is repeated in every mode's section. Each folder's key joins
                            // the plugin name, a looked-up segment and the folder name.
                            foreach (var dynamicFolder in pluginWrapper.DynamicFolders.GetFolders().Values)
                            {
                                var key = ActionString.ToString(plugin.Name, StringResources.Lookup(736), dynamicFolder.Name);
                                plugin.WriteStringsToLocalize(xliffFileWriter, groups, key, dynamicFolder.DisplayName, dynamicFolder.Description, dynamicFolder.GroupName);
                            }
                        }

                        xliffFileWriter.WriteGroupNames(groups);
                        xliffFileWriter.WriteEndSection();
                    }
                }

                // The short-string files are written only after the main writer has been disposed.
                // An exception in either one still makes the whole method return false.
                WriteShortStringsToLocalize(plugin, xliffDirectoryPath, (PluginImageSize)EmbeddedData.GetIntValue(9), useFakeLanguage);
                WriteShortStringsToLocalize(plugin, xliffDirectoryPath, (PluginImageSize)EmbeddedData.GetIntValue(1), useFakeLanguage);

                return true;
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, $"Error occurred in the process of localization string collection for the plugin '{plugin.Name}'.");
                return false;
            }
        }

        /// <summary>
        /// Order of entries inside the group: generic actions (only for plugins that
        /// IsGenericPlugin accepts), then the plugin's dynamic commands or adjustments for this
        /// mode, then the mode's static actions that have Localize set.
        /// </summary>
        private static void WriteActionsToLocalize(this Plugin plugin, XliffFileWriter xliffFileWriter, List<String> groups, PluginMode mode, Boolean isCommand)
        {
            xliffFileWriter.WriteStartGroup(isCommand ? StringResources.Lookup(1872) : StringResources.Lookup(1185));

            if (ServiceStrings.IsGenericPlugin(plugin))
            {
                // Generic actions are dropped when the ActionResetAndParameters constant
                // ContainsNoCase their name. The test runs on the constant, not on the action
                // name.
                var genericActions = GenericActions.GetActions(isCommand).Where(a => a.Localize && !ActionResetAndParameters.ContainsNoCase(a.Name));
                plugin.WritePluginActionsToLocalize(xliffFileWriter, groups, genericActions);
            }

            if (isCommand)
            {
                plugin.WriteDynamicActionsToLocalize(xliffFileWriter, mode.Name, groups, plugin.DynamicCommands);
            }
            else
            {
                plugin.WriteDynamicActionsToLocalize(xliffFileWriter, mode.Name, groups, plugin.DynamicAdjustments);
            }

            var actions = plugin.GetPluginActions(mode, isCommand).Where(a => a.Localize);
            plugin.WritePluginActionsToLocalize(xliffFileWriter, groups, actions);

            xliffFileWriter.WriteEndGroup();
        }

        private static void WritePluginActionsToLocalize(this Plugin plugin, XliffFileWriter xliffFileWriter, List<String> groups, IEnumerable<PluginAction> actions)
        {
            // The actions sequence is enumerated twice, once here and once in the loop below, so a
            // deferred query behind it is evaluated each time.
            var actionBar = actions.Where(a => !a.HasParameter).ToList();
            if (actionBar.Any())
            {
                actionBar.ForEach(a => plugin.WriteActionToLocalize<PluginAction>(xliffFileWriter, groups, a, a.Name));
            }

            foreach (var action in actions.Where(a => a.HasParameter))
            {
                var actionName = action.Name;

                // Reset actions and dynamic-folder actions that take parameters produce no entries
                // and do not record their group name either.
                if (action.IsResetAction())
                {
                    continue;
                }

                if (action.IsDynamicFolderAction())
                {
                    continue;
                }

                // The null-conditional covers a null result from GetActionParameters, and only
                // parameters with Localize set are kept.
                var parameters = plugin.GetActionParameters(actionName, DeviceType.All)?.Where(p => p.Localize).ToList();
                if (parameters is null || parameters.Count == 0)
                {
                    // Without localizable parameters, only the action's group name is collected;
                    // its display name and description are not written. When parameters exist but
                    // LocalizeParameters is false, nothing is recorded at all.
                    groups.AddUnique(action.GroupName);
                }
                else if (action.LocalizeParameters)
                {
                    xliffFileWriter.WriteStartGroup(ActionString.ToString(plugin.Name, actionName));
                    parameters.ForEach(p => plugin.WriteActionToLocalize<PluginActionParameter>(xliffFileWriter, groups, p, action.Name));
                    xliffFileWriter.WriteEndGroup();
                }
            }
        }

        private static void WriteDynamicActionsToLocalize<T>(this Plugin plugin, XliffFileWriter xliffFileWriter, String mode, List<String> groups, Plugin.PluginDynamicActions<T> dynamicActions)
            where T : PluginDynamicAction
        {
            foreach (var action in dynamicActions)
            {
                // Dynamic actions whose Localize flag is off, or that IsModeSupported rejects for
                // this mode name, are skipped entirely.
                if (!action.Localize || !action.IsModeSupported(mode))
                {
                    continue;
                }

                var actionName = action.Name;
                if (action.HasParameter)
                {
                    PluginActionParameter[] parameters = null;
                    // The && chain stops early, so TryGetParameters is never called when
                    // LocalizeParameters is false, and that case falls to the else branch.
                    if (action.LocalizeParameters && action.TryGetParameters(out parameters) && parameters != null && parameters.Length > 0)
                    {
                        xliffFileWriter.WriteStartGroup(ActionString.ToString(plugin.Name, actionName));
                        foreach (var parameter in parameters)
                        {
                            if (parameter.Localize)
                            {
                                plugin.WriteActionToLocalize<PluginActionParameter>(xliffFileWriter, groups, parameter, actionName);
                            }
                        }
                        xliffFileWriter.WriteEndGroup();
                    }
                    else
                    {
                        // Unlike the static path, this branch also records the group name when
                        // parameters exist but are not localized.
                        groups.AddUnique(action.GroupName);
                    }
                }
                else if (!action.IsProfileAction)
                {
                    plugin.WriteActionToLocalize<PluginAction>(xliffFileWriter, groups, action, actionName);
                }
            }
        }

        private static void WriteActionToLocalize<T>(this Plugin plugin, XliffFileWriter xliffFileWriter, List<String> groups, PluginActionBase<T> action, String actionName)
            where T : PluginActionBase<T>
        {
            // Casting through Object lets the generic action be tested as a parameter. For
            // ordinary actions the name is null, so the key is built only from the plugin and
            // action names; a parameter "Master" of action "Volume" gets a key from (plugin,
            // "Volume", "Master").
            var parameterName = ((Object)action as PluginActionParameter)?.Name;
            var key = ActionString.ToString(plugin.Name, actionName, parameterName);
            plugin.WriteStringsToLocalize(xliffFileWriter, groups, key, action.DisplayName, action.Description, action.GroupName);
            if (!String.IsNullOrEmpty(action.ResetGroupName))
            {
                groups.AddUnique(action.ResetGroupName);
            }
        }

        /// <summary>
        /// Empty or null display names and descriptions produce no entry. The description's key is
        /// the display-name key with a looked-up suffix appended, which keeps the two strings
        /// apart.
        /// </summary>
        private static void WriteStringsToLocalize(this Plugin plugin, XliffFileWriter xliffFileWriter, List<String> groups, String key, String displayName, String description, String groupName)
        {
            if (!String.IsNullOrEmpty(displayName))
            {
                xliffFileWriter.WriteString(key, displayName);
            }

            if (!String.IsNullOrEmpty(description))
            {
                xliffFileWriter.WriteString(key + StringResources.Lookup(1817), description);
            }

            if (!String.IsNullOrEmpty(groupName))
            {
                groups.AddUnique(groupName);
            }
        }

        private static void WriteShortStringsToLocalize(this Plugin plugin, String xliffDirectoryPath, PluginImageSize imageSize, Boolean useFakeLanguage)
        {
            var hasStrings = false;
            // Each image size gets its own file, containing one section and one group whose name
            // is a looked-up prefix followed by the lowercased image size.
            var xliffFilePath = XliffFileWriter.CreateXliffFilePath(xliffDirectoryPath, plugin.Name, imageSize, useFakeLanguage);
            using (var xliffFileWriter = new XliffFileWriter(plugin.Name, xliffFilePath, useFakeLanguage))
            {
                xliffFileWriter.WriteStartSection(ActionString.ToString(plugin.Name, null));
                xliffFileWriter.WriteStartGroup($"{StringResources.Lookup(1607)}{imageSize}".ToLowerInvariant());

                if (plugin.Configuration2?.ActionStrings != null)
                {
                    // Only the strings that AsEnumerable returns for this image size are written.
                    // A null Configuration2 or ActionStrings leaves the group empty.
                    foreach (var actionString in plugin.Configuration2.ActionStrings.AsEnumerable(imageSize))
                    {
                        xliffFileWriter.WriteString(actionString.Key, actionString.Value.Text);
                        hasStrings = true;
                    }
                }

                xliffFileWriter.WriteEndGroup();
                xliffFileWriter.WriteEndSection();
            }

            // The empty file is deleted only after the using block has disposed the writer, so the
            // file is no longer held open by it.
            if (!hasStrings)
            {
                IoHelpers.DeleteFile(xliffFilePath);
            }
        }
    }
}
