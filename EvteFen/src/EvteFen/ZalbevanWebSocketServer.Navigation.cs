namespace EvteFen
{
    using System;

    using Zalbevan;

    /// <summary>
    /// The navigation entries of the page model: the generic plugin's navigation command names
    /// and the command model of one navigation target, as the page model factory slices call them.
    /// </summary>
    public partial class ZalbevanWebSocketServer
    {
        /// <summary>
        /// The names the navigation actions of the generic plugin are built from.
        /// </summary>
        private static class GenericPlugin
        {
            // Opens a workspace; its parameter is "mode/workspace".
            public const String NavigationCommandAppCommand = GenericActions.WorkspaceChangeName;

            public const String NavigationCommandResetActionName = "GenericChangePage";

            public const String WorkspaceParamSeparator = "/";

            // The copies that carry the prefixes of the original family's generated workspace and
            // button page names hide them; they are empty here, as the hidden-value stand-in answers.
            public const String HomePluginModeWorkspacePrefix = "";

            public const String PluginModeHomeWorkspacePrefix = "";

            public const String HomePluginModeButtonPageName = "";

            public const String PluginModeHomeButtonPageName = "";
        }

        /// <summary>
        /// Which layout modes of a profile with a native plugin the page model shows, per console
        /// family: the modes the plugin declares as customizable (its widget modes).
        /// </summary>
        private static class Zalbevan10WebSocket
        {
            public static Boolean IsValidWidgetModeName(String modeName, Plugin plugin) => IsCustomizableModeOf(modeName, plugin);
        }

        private static class Zalbevan20WebSocket
        {
            public static Boolean IsValidWidgetModeName(String modeName, Plugin plugin) => IsCustomizableModeOf(modeName, plugin);
        }

        private static class Zalbevan7WebSocket
        {
            public static Boolean IsValidWidgetModeName(String modeName, Plugin plugin) => IsCustomizableModeOf(modeName, plugin);
        }

        private static Boolean IsCustomizableModeOf(String modeName, Plugin plugin)
            => plugin != null && plugin.TryGetModeOrSubMode(modeName, out var mode) && mode.IsCustomizable;

        private partial class CommandActionModel
        {
            /// <summary>
            /// The action that resets what this command changed (null if none).
            /// </summary>
            public String ResetCommandName { get; }

            /// <summary>
            /// A command of the generic plugin that is not declared by a plugin action: a
            /// navigation target named by its parameter.
            /// </summary>
            public CommandActionModel(String pluginName, String actionName, String actionParameter, String displayName, String description, String resetCommandName, String superGroupName, String groupName, Boolean isHidden)
                : base(new ActionString(pluginName, actionName, actionParameter), displayName, description, groupName, superGroupName, true, null, isHidden, false, null)
            {
                this.ResetCommandName = resetCommandName;
            }
        }

        private partial class PageModelFactory
        {
            /// <summary>
            /// The action that navigates to one page of a workspace: the page name is the
            /// parameter, the page's display name follows the prefix.
            /// </summary>
            private Action2 CreateNavigationAction(String pageName, ProfileLayoutItem page, String commandName, String displayNamePrefix, String superGroupName, String groupName)
            {
                var displayName = $"{displayNamePrefix} {(String.IsNullOrEmpty(page?.DisplayName) ? pageName : page.DisplayName)}";
                return new CommandActionModel(CommonStrings.GenericPluginName, commandName, pageName, displayName, page?.Description, null, superGroupName, groupName, false);
            }
        }
    }
}
