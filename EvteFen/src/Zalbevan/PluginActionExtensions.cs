/*
 * Null-tolerant helpers that classify a plugin action: whether it exists, whether its name marks
 * it as a dynamic folder action, whether it is one of the two multistate command types, and which
 * state list and group name apply to it.
 */
namespace Zalbevan
{
    using System;
    using System.Collections.Generic;

    public static class PluginActionExtensions
    {
        public static Boolean IsValid(this PluginAction pluginAction) => pluginAction != null;

        public static Boolean IsDynamicFolderAction(this PluginAction pluginAction)
        {
            // A null action is never a dynamic folder action, and no name is read for it.
            return (pluginAction.IsValid() == false)
                ? false
                : (pluginAction.Name.StartsWithExactly("pid_load_") || pluginAction.Name.StartsWithExactly("pid_switch_"));
        }

        public static Boolean IsMultiStateAction(this PluginAction pluginAction) =>
            pluginAction.IsValid()
                ? pluginAction is PluginMultistateDynamicCommand || pluginAction is MultistateActionEditorCommand
                : false;

        public static IReadOnlyList<PluginMultistateDynamicCommandState> GetStates(this PluginAction pluginAction)
        {
            // Null, or any other action type, gives a null state list.
            if (pluginAction is PluginMultistateDynamicCommand multistateDynamicCommand)
            {
                return multistateDynamicCommand.States;
            }

            if (pluginAction is MultistateActionEditorCommand multistateActionEditorCommand)
            {
                return multistateActionEditorCommand.States;
            }

            return null;
        }

        /// <summary>
        /// A reset action prefers the parameter's reset group, then its own; when those are null,
        /// or for any other action, the parameter's group and then the action's group are used.
        /// </summary>
        public static String GetGroupName(this PluginAction pluginAction, PluginActionParameter pluginActionParameter) =>
            (pluginAction.IsResetAction() ? (pluginActionParameter?.ResetGroupName ?? pluginAction.ResetGroupName) : null)
                ?? pluginActionParameter?.GroupName ?? pluginAction.GroupName;
    }
}
