/*
 * Provides null-tolerant checks and lookups over plugin actions. They cover the dynamic folder
 * name prefixes and the two multistate command types with their state lists. They also resolve a
 * group name from an action and an optional parameter.
 */
namespace Zalbevan
{
    using System;
    using System.Collections.Generic;

    //-----------------------------------------------------------------------------

    public static class PluginActionExtensions
    {
        public static bool IsValid(this PluginAction pluginAction) => pluginAction != null;

        /// <summary>
        /// A null action gives false; otherwise true for names such as "pf1" or "pdfX".
        /// </summary>
        public static bool IsDynamicFolderAction(this PluginAction pluginAction)
        {
            return pluginAction.IsValid() && (
                pluginAction.Name.StartsWithExactly("pf") || pluginAction.Name.StartsWithExactly("pdf")
            );
        }

        public static bool IsMultiStateAction(this PluginAction pluginAction)
        {
            return pluginAction.IsValid() && (
                pluginAction is PluginMultistateDynamicCommand ||
                pluginAction is MultistateActionEditorCommand
            );
        }

        /// <summary>
        /// Returns null for a null action or any other type, so callers must check before use.
        /// </summary>
        public static IReadOnlyList<PluginMultistateDynamicCommandState> GetStates(this PluginAction pluginAction)
        {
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

        public static String GetGroupName(this PluginAction pluginAction, PluginActionParameter pluginActionParameter)
        {
            // Order of precedence: for a reset action, the parameter's reset group, then the
            // action's; then the parameter's group, then the action's. A null parameter simply
            // skips its values.
            return (pluginAction.IsResetAction() ? pluginActionParameter?.ResetGroupName ?? pluginAction.ResetGroupName : null) ??
                pluginActionParameter?.GroupName ??
                pluginAction.GroupName;
        }
    }
}
