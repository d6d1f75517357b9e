/*
 * Builds the list of plugin actions and commands a client asks for, and answers requests for
 * action symbols. GetActions goes through the plugins that the plugin manager enumerates for the
 * requested names. For each plugin, GetActionsForPlugin appends flat ActionInfo records to two
 * shared lists: one record for each visible action without parameters, and one record for each
 * visible parameter value of a parameterized action. After a plugin's records are appended, only
 * that plugin's slice is passed to TranslateActions, so its texts are localized with that plugin's
 * own localization. Symbol requests go to ProfileExtensions, and the handler returns null when it
 * reports failure.
 */
namespace EvteFen
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public partial class PluginManagementMessageHandler : EvteFenMessageHandler
    {
        /// <summary>
        /// A flat record sent to the client for one action, or for one action and parameter pair.
        /// Name is the combined action string made by ActionString.ToString from the plugin name,
        /// the action name and, in the second constructor, the parameter name.
        /// </summary>
        private class ActionInfo
        {
            public String Name { get; set; }

            public String DisplayName { get; set; }

            public String Description { get; set; }

            public String GroupName { get; set; }

            public String SuperGroupName { get; set; }

            /// <summary>
            /// Both constructors take this from the action's IsProfileAction flag, so a parameter
            /// entry inherits it from its parent action.
            /// </summary>
            public Boolean IsActionTemplate { get; set; }

            public ActionInfo(String pluginName, PluginAction action)
            {
                this.Name = ActionString.ToString(pluginName, action.Name);

                this.DisplayName = action.DisplayName;

                this.Description = action.Description;

                this.GroupName = action.GroupName;

                this.SuperGroupName = action.SuperGroupName;

                this.IsActionTemplate = action.IsProfileAction;
            }

            /// <summary>
            /// Display name, description and groups come from the parameter rather than the action,
            /// so each parameter value is listed as its own entry under its own group.
            /// </summary>
            public ActionInfo(String pluginName, PluginAction action, PluginActionParameter actionParameter)
            {
                this.Name = ActionString.ToString(pluginName, action.Name, actionParameter.Name);

                this.DisplayName = actionParameter.DisplayName;

                this.Description = actionParameter.Description;

                this.GroupName = actionParameter.GroupName;

                this.SuperGroupName = actionParameter.SuperGroupName;

                this.IsActionTemplate = action.IsProfileAction;
            }
        }

        private Object GetActions(ZalbevanMessageRequest request)
        {
            var actionsToAdd = new List<ActionInfo>();
            var commandsToAdd = new List<ActionInfo>();

            // The request data is read as an array of plugin names and passed unchanged to
            // EnumeratePlugins.
            var providedPluginNames = request.GetDataAsStringArray();
            foreach (var plugin in this.EvteFen.PluginManager.EnumeratePlugins(providedPluginNames))
            {
                this.GetActionsForPlugin(plugin, actionsToAdd, commandsToAdd);
            }

            // Both lists are always present in the reply, even when they are empty.
            return new { actions = actionsToAdd, commands = commandsToAdd };
        }

        private Object GetPluginActionSymbols(ZalbevanMessageRequest request)
        {
            var requestedActionNamesParameters = request.GetDataAsStringArray();

            // The caller gets null when ProfileExtensions reports failure; otherwise it gets the
            // map filled through the out parameter.
            if (!ProfileExtensions.GetActionSymbolsBase64Strings(requestedActionNamesParameters, this.EvteFen.PluginManager, out var requestedActionSymbolMap))
            {
                return null;
            }

            return requestedActionSymbolMap;
        }

        private Object GetUniquePluginActionSymbols(ZalbevanMessageRequest request)
        {
            var requestedActionNamesParameters = request.GetDataAsStringArray();

            if (!ProfileExtensions.GetUniqueActionSymbolsBase64Strings(requestedActionNamesParameters, this.EvteFen.PluginManager, out var requestedActionSymbolMap, out var customActionSymbolMap))
            {
                return null;
            }

            // Besides the requested symbols, the reply carries the custom symbols and the default
            // symbol, so the client has a symbol for an action with no entry in either map.
            return new { requestedActionSymbols = requestedActionSymbolMap, customActionSymbols = customActionSymbolMap, defaultActionSymbol = PluginActionSymbols.DefaultActionSymbolBase64 };
        }

        private void GetActionsForPlugin(Plugin pluginFound, List<ActionInfo> actionsToAdd, List<ActionInfo> commandsToAdd)
        {
            // Filled by ref by TryGetParameterValues, or by GetActionParameterValues when neither
            // lookup succeeds. It lives outside the loop and is reused for each action.
            PluginActionParameter[] actionParameters = default(PluginActionParameter[]);

            try
            {
                var pluginName = pluginFound.Name;
                var isGenericPlugin = ServiceStrings.IsGenericPlugin(pluginFound);
                // The counts taken before this plugin runs mark where its entries start. For
                // example, if actionsToAdd held 5 entries and this plugin adds 3, GetRange(5, 3)
                // passes only those 3 on for translation, and entries from earlier plugins are not
                // translated a second time.
                var actionsStart = actionsToAdd.Count;
                var commandsStart = commandsToAdd.Count;

                // An action is left out if it is hidden, if it is not supported on every device
                // type, if it is one of the demo names inside a generic plugin, or if its name
                // equals or starts with one of the listed service names.
                Boolean ShouldSkipAction(PluginAction pluginAction)
                {
                    if (pluginAction.IsHidden || pluginAction.SupportedDevices != DeviceType.All)
                    {
                        return true;
                    }

                    var actionName = pluginAction.Name;

                    if (isGenericPlugin && (actionName.EqualsNoCase(ServiceStrings.MetaTranscriptionDemoPluginName)
                        || actionName.EqualsNoCase(ServiceStrings.TwitchDemoPluginName)
                        || actionName.EqualsNoCase(ServiceStrings.YouTubeDemoPluginName)
                        || actionName.EqualsNoCase(ServiceStrings.MoodleDemoPluginName)))
                    {
                        return true;
                    }

                    return actionName.EqualsNoCase(ServiceStrings.OneClickInstallPluginName)
                        || actionName.EqualsNoCase(ServiceStrings.GitHubReleasePluginName)
                        || actionName.StartsWithNoCase(ServiceStrings.LogiConnectPluginName)
                        || actionName.StartsWithNoCase(ServiceStrings.DebugPluginName)
                        || actionName.StartsWithNoCase(ServiceStrings.LocalWebServerStreamingPluginName)
                        || actionName.StartsWithNoCase(ServiceStrings.TemplatePluginName)
                        || actionName.StartsWithNoCase(ServiceStrings.PluginLocalizationTesting);
                }

                foreach (var action in pluginFound.EnumerateActions())
                {
                    if (ShouldSkipAction(action))
                    {
                        continue;
                    }

                    // Commands and actions go to separate lists, chosen by IsCommand.
                    var actionsList = action.IsCommand
                        ? commandsToAdd
                        : actionsToAdd;

                    if (!action.HasParameter)
                    {
                        actionsList.Add(new ActionInfo(pluginName, action));
                        continue;
                    }

                    var dynamicActions = action.Name;

                    // A reset action lists its adjustment's parameter values rather than its own,
                    // and always goes into commandsToAdd.
                    if (action.IsResetAction())
                    {
                        dynamicActions = action.GetAdjustmentNameOfResetCommand();

                        actionsList = commandsToAdd;
                    }

                    // Parameter values are looked up in this order: the plugin's dynamic commands,
                    // then its dynamic adjustments, then GetActionParameterValues.
                    if (!pluginFound.DynamicCommands.TryGetParameterValues(dynamicActions, ref actionParameters)
                        && !pluginFound.DynamicAdjustments.TryGetParameterValues(dynamicActions, ref actionParameters))
                    {
                        actionParameters = pluginFound.GetActionParameterValues(dynamicActions);
                    }

                    // Null means the action has no parameter values to list, so it adds no
                    // entries.
                    if (actionParameters == null)
                    {
                        continue;
                    }

                    // Parameters are filtered by the same rule ShouldSkipAction applies to
                    // actions: not hidden and supported on all device types.
                    actionsList.AddRange(actionParameters.Where(p => !p.IsHidden && p.SupportedDevices == DeviceType.All).Select(p => new ActionInfo(pluginName, action, p)));
                }

                // GetRange makes a shallow copy, so the new list holds the same ActionInfo
                // objects, and translating them updates the entries in the shared lists.
                this.TranslateActions(pluginFound, actionsToAdd.GetRange(actionsStart, actionsToAdd.Count - actionsStart));
                this.TranslateActions(pluginFound, commandsToAdd.GetRange(commandsStart, commandsToAdd.Count - commandsStart));
            }
            catch (Exception e)
            {
                // The exception is logged and swallowed. Entries already appended for this plugin
                // stay in the lists, possibly untranslated, and GetActions goes on to the next
                // plugin.
                Tracer.Error(e, $"Error retrieving actions for plugin '{pluginFound.Name}'");
            }
        }

        /// <summary>
        /// Without a Localization object the texts stay as supplied. Display and group names go
        /// through Localization's own methods, and descriptions go through plugin.LocalizeString.
        /// </summary>
        private void TranslateActions(Plugin pluginFound, List<ActionInfo> actionInfoList)
        {
            if (pluginFound.Localization != null)
            {
                foreach (var info in actionInfoList)
                {
                    info.DisplayName = pluginFound.Localization.LocalizeDisplayName(info.DisplayName);
                    info.GroupName = pluginFound.Localization.LocalizeGroupName(info.GroupName);
                    info.Description = pluginFound.LocalizeString(info.Description);
                }
            }
        }
    }
}
