namespace EvteFen
{
    #region Using Directives

    using System;
    using System.Collections.Generic;
    using System.Linq;

    #endregion

    public static class PluginLocalization
    {
        #region Private Fields

        /// <summary>
        /// The type name is compared with each generic action's name. Generic actions whose name is
        /// contained in it are left out of localization.
        /// </summary>
        private static readonly String GenericProfileActionTypeName = nameof(InstallGenericProfileAction);

        #endregion

        #region Public and private methods

        //============================================================================================================
        // Method:      WriteStringsToLocalize
        // Description: Write all strings of the given plugin that have to be translated to a XLIFF file.
        // Parameters:  plugin: Plugin that has to be parsed to extract all strings.
        //              xliffDirectoryPath: Path to a folder where the plugin's XLIFF file shall be stored.
        //              pluginManager: PluginManager that is used to get all dynamic folders of the given plugin.
        //              useFakeLanguage: Indicates whether to create the fake language XLIFF file.
        // Returns:     Success or failure of the operation.
        //============================================================================================================
        public static Boolean WriteStringsToLocalize(
            this Plugin plugin,
            String xliffDirectoryPath,
            PluginManager pluginManager,
            Boolean useFakeLanguage = false)
        {
            try
            {
                var modes = plugin.GetFlatModes();

                // The main file uses PluginImageSize.None so that its path differs from the two
                // width-specific short-text files written after it.
                var xliffFilePath = XliffFileWriter.CreateXliffFilePath(xliffDirectoryPath, plugin.Name, PluginImageSize.None, useFakeLanguage);

                // This writer is disposed before the short-text files are created, so the main
                // file is closed by the time they are written.
                using (var xliffFileWriter = new XliffFileWriter(plugin.Name, xliffFilePath, useFakeLanguage))
                {
                    // The plugin-wide section comes first, followed by one section per mode. Every
                    // WriteStartSection must be paired with a WriteEndSection, and the extra
                    // braces only mirror that nesting.
                    xliffFileWriter.WriteStartSection(plugin.Name.ToString(nameof(ActionString.Plugin)));
                    {
                        // Description, command prefixes and other generic strings
                        xliffFileWriter.WriteGeneralStrings();

                        // All mode names
                        xliffFileWriter.WriteModeNames(modes);

                        // All strings from resources
                        xliffFileWriter.WriteResourceStrings(plugin.Assembly, plugin.Name);
                    }
                    xliffFileWriter.WriteEndSection();

                    foreach (var mode in modes)
                    {
                        // A fresh group-name list is created for each mode. Group names gathered
                        // from commands, adjustments and dynamic folders are therefore written
                        // once, inside that mode's own section.
                        xliffFileWriter.WriteStartSection(plugin.Name.ToString(mode.Name));
                        {
                            // All strings from all actions
                            var groupNames = new List<String>();
                            // Commands are written before adjustments. Both share groupNames, so a
                            // group used by both appears only once.
                            plugin.WriteActionsToLocalize(xliffFileWriter, groupNames, mode, isCommand: true);
                            plugin.WriteActionsToLocalize(xliffFileWriter, groupNames, mode, isCommand: false);

                            // Additional folder names and folder strings to localize
                            if (pluginManager.TryGetPluginWrapper(plugin.Name, out var pluginWrapper))
                            {
                                // The null-conditional covers a wrapper that is returned as null
                                // even though the lookup succeeded.
                                var dynamicFolders = pluginWrapper?.DynamicFolders.GetFolders().Values;
                                if (dynamicFolders != null)
                                {
                                    foreach (var dynamicFolder in dynamicFolders)
                                    {
                                        // Folder keys combine the Folder prefix with the folder
                                        // name, which keeps them apart from action keys.
                                        var dynamicFolderName = plugin.Name.ToString(nameof(ActionString.Folder), dynamicFolder.Name);
                                        plugin.WriteStringsToLocalize(
                                            xliffFileWriter,
                                            groupNames,
                                            dynamicFolderName,
                                            dynamicFolder.DisplayName,
                                            dynamicFolder.Description,
                                            dynamicFolder.GroupName);
                                    }
                                }
                            }

                            // All group names
                            xliffFileWriter.WriteGroupNames(groupNames);
                        }
                        xliffFileWriter.WriteEndSection();
                    }
                }

                // Write X90 strings
                plugin.WriteShortStringsToLocalize(xliffDirectoryPath, PluginImageSize.Width90, useFakeLanguage);

                // Write X300 strings
                plugin.WriteShortStringsToLocalize(xliffDirectoryPath, PluginImageSize.Width300, useFakeLanguage);
            }
            catch (Exception ex)
            {
                // Any exception from any step lands here, including one from the short-text files,
                // and makes the whole call return false.
                Tracer.Error(ex, "WriteStringsToLocalize(): Failed to process plugin " + plugin.Name + ".");
                return false;
            }

            return true;
        }

        //============================================================================================================
        // Method:      WriteActionsToLocalize
        // Description: Write strings of all actions of the specified plugin to the XLIFF file.
        // Parameters:  plugin: Action plugin
        //              xliffFileWriter: XLIFF file writer instance
        //              groupNames: Source file group names
        //              mode: Plugin mode
        //              isCommand: Indicates wether to use command or adjustment actions
        // Returns:     None
        //============================================================================================================
        private static void WriteActionsToLocalize(
            this Plugin plugin,
            XliffFileWriter xliffFileWriter,
            List<String> groupNames,
            PluginMode mode,
            Boolean isCommand)
        {
            var groupName = isCommand ? nameof(ActionString.Commands) : nameof(ActionString.Adjustments);
            xliffFileWriter.WriteStartGroup(groupName);

            IEnumerable<PluginAction> actions;

            // Generic plugins write their generic actions first. Every plugin then writes dynamic
            // actions and finally its own mode actions, all in the same group.
            if (plugin.IsGenericPlugin())
            {
                var originActions = GenericActions.GetActions(isCommand)
                    .Where(x => x.Localize && !GenericProfileActionTypeName.ContainsNoCase(x.Name));

                plugin.WritePluginActionsToLocalize(xliffFileWriter, groupNames, originActions);
            }

            if (isCommand)
            {
                plugin.WriteDynamicActionsToLocalize(xliffFileWriter, mode.Name, groupNames, plugin.DynamicCommands);
            }
            else
            {
                plugin.WriteDynamicActionsToLocalize(xliffFileWriter, mode.Name, groupNames, plugin.DynamicAdjustments);
            }

            actions = ((IEnumerable<PluginAction>)plugin.GetPluginActions(mode, isCommand)).Where(a => a.Localize);

            plugin.WritePluginActionsToLocalize(xliffFileWriter, groupNames, actions);

            xliffFileWriter.WriteEndGroup();
        }

        private static void WritePluginActionsToLocalize(
            this Plugin plugin,
            XliffFileWriter xliffFileWriter,
            List<String> groupNames,
            IEnumerable<PluginAction> actions)
        {
            // Parameterless actions are written first. The sequence is enumerated a second time
            // below, so a lazy source is evaluated twice.
            actions
                .Where(a => !a.HasParameter)
                .ToList()
                .ForEach(a => plugin.WriteActionToLocalize(xliffFileWriter, groupNames, a, a.Name));

            foreach (var action in actions.Where(a => a.HasParameter))
            {
                // Parameterized dynamic-folder actions and reset actions are skipped completely,
                // and their group names are not collected either.
                if (action.IsDynamicFolderAction())
                {
                    continue;
                }

                if (action.IsResetAction())
                {
                    continue;
                }

                var actionName = action.Name;

                var parameters = plugin.GetActionParameters(actionName)
                    ?.Where(x => x.Localize)
                    .ToList();

                // An action without localizable parameters only records its group name. Its own
                // display name and description are not written.
                if (parameters == null || parameters.Count == 0)
                {
                    groupNames.AddUnique(action.GroupName);
                    continue;
                }

                // If parameters exist but LocalizeParameters is false, nothing is written for the
                // action, not even its group name.
                if (action.LocalizeParameters)
                {
                    xliffFileWriter.WriteStartGroup(plugin.Name.ToString(actionName));

                    parameters.ForEach(pa => plugin.WriteActionToLocalize(xliffFileWriter, groupNames, pa, actionName));

                    xliffFileWriter.WriteEndGroup();
                }
            }
        }

        //============================================================================================================
        // Method:      WriteDynamicActionsToLocalize<T>
        // Description: Writes the names, display names and descriptions of dynamic plugin actions to localize.
        // Parameters:  plugin: Plugin to check for localization
        //              xliffFileWriter: XliffFileWriter instance which writes XLIFF files.
        //              mode: Name of the plugin mode.
        //              groupNames: List of all group names of the plugin that must be translated to XLIFF files.
        //              dynamicActions: List of dynamic actions
        // Returns:     None
        //============================================================================================================
        private static void WriteDynamicActionsToLocalize<T>(
            this Plugin plugin,
            XliffFileWriter xliffFileWriter,
            String mode,
            List<String> groupNames,
            Plugin.PluginDynamicActions<T> dynamicActions)
            where T : PluginDynamicAction
        {
            foreach (var action in dynamicActions)
            {
                // The mode filter applies only to dynamic actions.
                if (!action.IsModeSupported(mode) ||
                    !action.Localize)
                {
                    continue;
                }

                var actionName = action.Name;

                // Don't write action parameters to XLIFF file for static actions
                if (!action.HasParameter)
                {
                    // A parameterless profile action is skipped entirely, including its group
                    // name.
                    if (!action.IsProfileAction)
                    {
                        plugin.WriteActionToLocalize(xliffFileWriter, groupNames, action, actionName);
                    }

                    continue;
                }

                // Write an action and its parameters to XLIFF file for dynamic actions as we don't know how
                // many parameters they have
                PluginActionParameter[] parameters = null;
                // The group is written only when parameters were obtained and the array is
                // non-empty. In every other case control falls through to recording just the group
                // name.
                if (action.LocalizeParameters && action.TryGetParameters(ref parameters))
                {
                    if (parameters?.Length > 0)
                    {
                        // The group is opened even if no parameter has Localize set, so it can end
                        // up empty.
                        xliffFileWriter.WriteStartGroup(plugin.Name.ToString(actionName));
                        {
                            if (parameters != null)
                            {
                                foreach (var parameter in parameters)
                                {
                                    if (!parameter.Localize)
                                    {
                                        continue;
                                    }

                                    plugin.WriteActionToLocalize(xliffFileWriter, groupNames, parameter, actionName);
                                }
                            }
                        }
                        xliffFileWriter.WriteEndGroup();
                        continue;
                    }
                }

                groupNames.AddUnique(action.GroupName);
            }
        }

        //============================================================================================================
        // Method:      WriteActionToLocalize
        // Description: Writes the name, display name, description and group of an action to localize.
        // Parameters:  plugin: Plugin to check for localization
        //              xliffFileWriter: XliffFileWriter instance which writes XLIFF files.
        //              groupNames: List of all group names of the plugin that must be translated to XLIFF files.
        //              action: Action to localize
        //              name: Name of the action.
        // Returns:     None
        //============================================================================================================
        private static void WriteActionToLocalize<T>(
            this Plugin plugin,
            XliffFileWriter xliffFileWriter,
            List<String> groupNames,
            PluginActionBase<T> action,
            String name)
            where T : PluginActionBase<T>
        {
            // parameterName is non-null only for parameters, so a parameter key combines the
            // action name with the parameter name.
            var parameterName = (action as PluginActionParameter)?.Name;
            var actionName = plugin.Name.ToString(name, parameterName);

            plugin.WriteStringsToLocalize(xliffFileWriter, groupNames, actionName, action.DisplayName, action.Description, action.GroupName);

            // A reset group name is collected separately because it is not one of the strings
            // passed on below.
            if (!String.IsNullOrEmpty(action.ResetGroupName))
            {
                groupNames.AddUnique(action.ResetGroupName);
            }
        }

        private static void WriteStringsToLocalize(
            this Plugin plugin,
            XliffFileWriter xliffFileWriter,
            List<String> groupNames,
            String key,
            String displayNameValue,
            String descriptionValue,
            String groupNameValue)
        {
            // Empty values produce no entry at all. The description key is the key with
            // "Description" appended, so key "Foo" gives "FooDescription".
            if (!String.IsNullOrEmpty(displayNameValue))
            {
                xliffFileWriter.WriteString(key, displayNameValue);
            }

            if (!String.IsNullOrEmpty(descriptionValue))
            {
                xliffFileWriter.WriteString(key + nameof(PluginAction.Description), descriptionValue);
            }

            // AddUnique keeps each group name once, however many actions share it.
            if (!String.IsNullOrEmpty(groupNameValue))
            {
                groupNames.AddUnique(groupNameValue);
            }
        }

        //============================================================================================================
        // Method:      WriteShortStringsToLocalize
        // Description: Writes all plugin action strings of the given plugin size to localize.
        // Parameters:  plugin: Plugin to check for strings to localize.
        //              path: Directory path where the XLIFF files will be written to.
        //              imageSize: Display size of the plugin image (plugin icon).
        //              useFakeLanguage: Indicates whether to create the fake language XLIFF file.
        // Returns:     None
        //============================================================================================================
        private static void WriteShortStringsToLocalize(this Plugin plugin, String path, PluginImageSize imageSize, Boolean useFakeLanguage)
        {
            // This flag is set once any short text is written. It decides whether the file is
            // kept.
            var hasStringsToLocalize = false;

            var xliffFilePath = XliffFileWriter.CreateXliffFilePath(path, plugin.Name, imageSize, useFakeLanguage);
            using (var xliffFileWriter = new XliffFileWriter(plugin.Name, xliffFilePath, useFakeLanguage))
            {
                xliffFileWriter.WriteStartSection(plugin.Name.ToString(null, null));
                {
                    // The group name is lowercased, so PluginImageSize.Width90 gives
                    // "shortstringswidth90".
                    xliffFileWriter.WriteStartGroup($"ShortStrings{imageSize}".ToLowerInvariant());
                    {
                        if (plugin.Configuration2?.ActionStrings != null)
                        {
                            // Only the texts defined for this image size are enumerated.
                            foreach (var resource in plugin.Configuration2.ActionStrings.AsEnumerable(imageSize))
                            {
                                xliffFileWriter.WriteString(resource.Key, resource.Value.Text);
                                hasStringsToLocalize = true;
                            }
                        }
                    }
                    xliffFileWriter.WriteEndGroup();
                }
                xliffFileWriter.WriteEndSection();
            }

            // Delete empty XLIFF file
            if (!hasStringsToLocalize)
            {
                // The file is always created and then removed when empty. Deletion happens after
                // the writer is disposed, so the file is closed at that point.
                IoHelpers.DeleteFile(xliffFilePath);
            }
        }

        #endregion
    }
}
