/*
 * Builds the actions a plugin exposes for one device type and plugin mode as four lists: plain
 * commands, plain adjustments, and profile command and adjustment templates. Build fills each list
 * with a separate query to the plugin and wraps every plugin action in an ApplicationAction. When
 * the plugin has localization, it localizes their text. It then tags every action with the
 * lower-cased plugin name and sorts them. A non-profile action that takes parameters becomes one
 * ApplicationAction per parameter, with the parameters read from the plugin manager kept by the
 * builder.
 */
namespace EvteFen
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using EvteFen = global::Zalbevan.EvteFen;

    public class ApplicationModePluginActionsBuilder
    {
        private readonly EvteFen _evteFen;

        public ApplicationModePluginActionsBuilder(EvteFen evteFen)
        {
            this._evteFen = evteFen;
            this._evteFen.PluginManager.GetGenericPlugin();
        }

        /// <summary>
        /// The flag passed as true selects commands and false selects adjustments, so each build
        /// runs the plugin's action query four times, once per list.
        /// </summary>
        public ApplicationModePluginActions Build(DeviceType deviceType, Plugin plugin, PluginMode pluginMode)
        {
            var actions = new ApplicationModePluginActions
            {
                PluginCommands = this.GetPluginActions(deviceType, plugin, pluginMode, true),
                PluginAdjustments = this.GetPluginActions(deviceType, plugin, pluginMode, false),
                ProfileCommandTemplates = this.GetPluginProfileActions(deviceType, plugin, pluginMode, true),
                ProfileAdjustmentTemplates = this.GetPluginProfileActions(deviceType, plugin, pluginMode, false),
            };

            actions.SetSuperGroupName(plugin.Name.ToLower());
            actions.Sort();

            return actions;
        }

        /// <summary>
        /// Any exception while fetching or expanding actions is logged and turned into an empty
        /// list, so one failing list does not stop Build from returning the other three.
        /// </summary>
        private List<ApplicationAction> GetPluginActions(DeviceType deviceType, Plugin plugin, PluginMode pluginMode, Boolean isCommand)
        {
            try
            {
                var pluginActions = plugin.GetPluginActions(pluginMode, isCommand, deviceType).Where(a => a.IsProfileAction == false);

                // Add actions without parameters:
                var applicationActions = pluginActions.Where(a => a.HasParameter == false)
                                                      .Select(a => new ApplicationAction(plugin.Name, a))
                                                      .ToList();

                // Add actions with parameters:
                foreach (var pluginAction in pluginActions.Where(a => a.HasParameter))
                {
                    String actionName = pluginAction.Name;

                    // A reset action should use the name of the adjustment command:
                    if (pluginAction.IsResetAction())
                    {
                        actionName = pluginAction.GetAdjustmentNameOfResetCommand();
                    }

                    // Reset actions look up parameters under the adjustment they reset, so they
                    // get that adjustment's parameter set. A null result becomes an empty array,
                    // so such an action then adds no entries at all rather than a parameterless
                    // one. An action with three parameters adds three entries.
                    var actionParameters = this._evteFen.PluginManager.GetActionParameters(plugin, actionName, deviceType) ?? new PluginActionParameter[0];
                    var pluginParameters = actionParameters.Select(p => new ApplicationAction(plugin.Name, pluginAction, p));

                    if (pluginParameters == null)
                    {
                        Tracer.Warning($"Expected action parameters not found for: {actionName}.");
                        continue;
                    }

                    applicationActions.AddRange(pluginParameters);
                }

                this.TranslateActions(plugin, applicationActions);

                return applicationActions;
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, $"Unable to fetch plugin actions for device type {deviceType}, plugin '{plugin.Name}', plugin mode {pluginMode.Name} and isCommand {isCommand}");
                return new List<ApplicationAction>(); // Return an empty list of actions
            }
        }

        /// <summary>
        /// Profile actions are wrapped one to one, without parameter expansion. Unlike
        /// GetPluginActions, this method catches nothing, so a failure here propagates out of
        /// Build.
        /// </summary>
        private List<ApplicationAction> GetPluginProfileActions(DeviceType deviceType, Plugin plugin, PluginMode pluginMode, Boolean isCommand)
        {
            // Add profile actions
            var applicationActions = plugin.GetPluginActions(pluginMode, isCommand, deviceType).Where(a => a.IsProfileAction)
                .Select(p => new ApplicationAction(plugin.Name, p))
                .ToList();

            this.TranslateActions(plugin, applicationActions);

            return applicationActions;
        }

        /// <summary>
        /// Group name, display name and description are overwritten in place on each action.
        /// Without plugin localization the actions keep their original text.
        /// </summary>
        private void TranslateActions<T>(Plugin plugin, List<T> actions)
            where T : ApplicationAction
        {
            if (plugin.Localization != null)
            {
                foreach (var action in actions)
                {
                    action.GroupName = plugin.Localization.LocalizeGroupName(action.GroupName);
                    action.DisplayName = plugin.Localization.LocalizeDisplayName(action.DisplayName);
                    action.Description = plugin.Localization.GetString(action.Description);
                }
            }
        }
    }
}
