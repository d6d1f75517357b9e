/*
 * Builds the four action lists for one device type and plugin mode: commands and adjustments that
 * are not profile actions, plus profile command and profile adjustment templates. Each list comes
 * from the plugin, split by the adjustment flag. Parameterised actions are expanded into one entry
 * per parameter that the plugin manager returns. Localization is applied when the plugin provides
 * it. The result is then given the lower-cased plugin name as its super group and sorted.
 */
namespace EvteFen;

using System;
using System.Collections.Generic;
using System.Linq;

using Zalbevan;

public class ApplicationModePluginActionsBuilder
{
    private readonly EvteFen evteFen;

    public ApplicationModePluginActionsBuilder(EvteFen evteFen)
    {
        this.evteFen = evteFen;

        _ = this.evteFen.PluginManager.GetGenericPlugin();
    }

    public ApplicationModePluginActions Build(DeviceType deviceType, Plugin plugin, PluginMode pluginMode)
    {
        var mode = new ApplicationModePluginActions
        {
            PluginCommands           = this.GetPluginActions(deviceType, plugin, pluginMode, true),
            PluginAdjustments        = this.GetPluginActions(deviceType, plugin, pluginMode, false),
            ProfileCommandTemplates  = this.GetPluginProfileActions(deviceType, plugin, pluginMode, true),
            ProfileAdjustmentTemplates = this.GetPluginProfileActions(deviceType, plugin, pluginMode, false),
        };

        // ToLower uses the current culture, so a plugin named "Audio" gets the super group
        // "audio".
        var superGroupName = plugin.Name.ToLower();
        mode.SetSuperGroupName(superGroupName);

        mode.Sort();
        return mode;
    }

    private List<ApplicationAction> GetPluginActions(DeviceType deviceType, Plugin plugin, PluginMode pluginMode, Boolean getAdjustments)
    {
        // Holds the name used for the parameter lookup of the current parameterised action, and is
        // overwritten on each pass.
        var pluginName = String.Empty;

        try
        {
            // This filtered query is deferred and is enumerated twice, by the two queries below,
            // so the sequence the plugin returns is walked twice.
            var pluginActions = plugin
                .GetPluginActions(pluginMode, getAdjustments, deviceType)
                .Where(t => t.IsProfileAction == false);

            // Actions without parameters map one-to-one onto application actions.
            var applicationActions = pluginActions
                .Where(t => t.HasParameter == false)
                .Select(a => new ApplicationAction(plugin.Name, a))
                .ToList();

            var pluginActionsWithParameter = pluginActions.Where(t => t.HasParameter);
            foreach (var pluginAction in pluginActionsWithParameter)
            {
                pluginName = pluginAction.Name;

                // A reset command's parameters are looked up under the name of the adjustment it
                // resets, not under its own name.
                if (pluginAction.IsResetAction())
                {
                    pluginName = pluginAction.GetAdjustmentNameOfResetCommand();
                }

                // A null result is treated as empty, so that action adds nothing, while an action
                // with three parameters adds three entries.
                var actionParameters = this.evteFen.PluginManager.GetActionParameters(plugin, pluginName, deviceType) ?? Array.Empty<PluginActionParameter>();
                applicationActions.AddRange(actionParameters.Select(p => new ApplicationAction(plugin.Name, pluginAction, p)));
            }

            this.TranslateActions(plugin, applicationActions);
            return applicationActions;
        }
        catch (Exception ex)
        {
            // Ignore 3rd party exception so the app can continue loading
            Tracer.Warning(ex, $"Ignoring failing {deviceType} plugin \"{plugin.Name}\" with mode \"{pluginMode.Name}\" and adjustment = {getAdjustments}");
            // Continue loading the mode even though no actions were associated with it
            return new List<ApplicationAction>();
        }
    }

    /// <summary>
    /// Has no try/catch, so an exception from the plugin here reaches Build and its caller instead
    /// of yielding an empty list.
    /// </summary>
    private List<ApplicationAction> GetPluginProfileActions(DeviceType deviceType, Plugin plugin, PluginMode pluginMode, Boolean getAdjustments)
    {
        var enableProfileCommands = plugin
            .GetPluginActions(pluginMode, getAdjustments, deviceType)
            .Where(t => t.IsProfileAction)
            .Select(a => new ApplicationAction(plugin.Name, a))
            .ToList();

        this.TranslateActions(plugin, enableProfileCommands);
        return enableProfileCommands;
    }

    /// <summary>
    /// Changes the given actions in place; when the plugin has no localization, names and
    /// descriptions stay as they are.
    /// </summary>
    private void TranslateActions<T>(Plugin plugin, List<T> applicationActions) where T : ApplicationAction
    {
        if (plugin.Localization == null)
        {
            return;
        }

        foreach (var action in applicationActions)
        {
            action.GroupName   = plugin.Localization.LocalizeGroupName(action.GroupName);
            action.DisplayName = plugin.Localization.LocalizeDisplayName(action.DisplayName);
            action.Description = plugin.Localization.GetString(action.Description);
        }
    }
}
