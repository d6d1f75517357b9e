namespace EvteFen
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using Zalbevan;

    public partial class ZalbevanWebSocketServer
    {
        /// <summary>
        /// How the profile actions that extend a plugin are grouped: under the plugin's name.
        /// </summary>
        private static class PluginNames
        {
            public const String SuperGroupPrefix = "";

            public const String ExtensionPluginSuffix = "";
        }

        private static partial class ModelFactory
        {
            /// <summary>
            /// The model of a profile action (as the application action made of it).
            /// </summary>
            public static ProfileActionModel CreateProfileActionModel(ApplicationProfileAction profileAction)
                => profileAction == null ? null : new ProfileActionModel(profileAction);

            /// <summary>
            /// The template entry of a plugin's profile action: the plugin action (with the
            /// parameter) offered as a template for new profile actions. The action is named as
            /// the plugin declares it (without the plugin's name): the plugin that declares a
            /// profile action of that name gives it.
            /// </summary>
            public static Action2 CreateProfileActionModel(EvteFen service, String actionName, PluginActionParameter parameter)
            {
                foreach (var plugin in service.PluginManager.Plugins)
                {
                    if (plugin.TryGetAction(actionName, out var pluginAction) && pluginAction.IsProfileAction && pluginAction.Name == actionName)
                    {
                        return new CommandActionModel(plugin.Name, pluginAction, parameter);
                    }
                }

                return null;
            }
        }

        private partial class ProfileActionModel
        {
            /// <summary>
            /// A profile action as the window lists it (as the application action made of it), with
            /// what the window edits it by: its template action and the editor's values.
            /// </summary>
            public ProfileActionModel(ApplicationProfileAction profileAction)
                : this(new ApplicationAction(profileAction), null)
            {
                this.isProfileAction = true;
                this.templateActionName = profileAction.TemplateActionName;
                this.actionParameters = profileAction.ActionParameters?.Parameters;
                this.IsMultiState = profileAction.IsMultiState;
            }
        }

        /// <summary>
        /// The actions of a plugin as the window lists them: one per parameter for an action with
        /// parameters, else one per action; profile actions are listed by the profile.
        /// </summary>
        private IEnumerable<Action2> EnumeratePluginActions(Plugin plugin)
        {
            foreach (var action in plugin.GetActions().Where(a => !a.IsProfileAction))
            {
                // A reset command is given the parameters of the adjustment it resets.
                var parameters = action.HasParameter ? this.evteFen.PluginManager.GetActionParameters(plugin, action.GetAdjustmentNameOfResetCommand()) : null;
                if (parameters == null || parameters.Length == 0)
                {
                    yield return CreatePluginActionModel(action, null, plugin);
                    continue;
                }

                foreach (var parameter in parameters)
                {
                    yield return CreatePluginActionModel(action, parameter, plugin);
                }
            }
        }
    }
}
