/*
 * Converts plugin-side macro and action objects into the profile's macro model and action strings.
 * The CopyTo overloads move a PluginMacroAction's fields onto an ApplicationProfileMacro and turn
 * an array of PluginActionItem into strings built by MakeActionString. MakeActionString renames
 * two legacy action names and picks which plugin name the string carries.
 */
namespace EvteFen
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public static class ApplicationProfileImporterExtensions
    {
        public static void CopyTo(this PluginMacroAction oldMacro, ApplicationProfileMacro macro)
        {
            macro.IsCommand = oldMacro.IsCommand;
            macro.DisplayName = oldMacro.DisplayName;
            macro.GroupName = oldMacro.GroupName;
            macro.SupportedOs = oldMacro.SupportedOs;
            // The plugin action's Value, not its Name, becomes the macro's Name.
            macro.Name = oldMacro.Value;

            // When ModeNames is null, SupportedModes is set to null and does not keep its default
            // empty list.
            macro.SupportedModes = oldMacro.ModeNames?.ToList();
        }

        public static void CopyTo(this PluginActionItem[] oldActions, List<String> actions, String pluginName)
        {
            // Entries are appended to the caller's list, so any existing entries are kept.
            foreach (var action in oldActions)
            {
                actions.Add(MakeActionString(pluginName, action.Name, action.Parameter));
            }
        }

        public static String MakeActionString(String pluginName, String actionName, String actionParameter)
        {
            if (actionName.EqualsNoCase("MakeKeyCursorUpDown"))
            {
                actionName = "KeyCursorUpDown";
            }
            else if (actionName.EqualsNoCase("MakeKeyCursorDownDown"))
            {
                actionName = "KeyCursorDownDown";
            }

            String actionPluginName;

            // Generic no-op actions and names starting with '*' go under
            // GenericActions.PluginName, and other actions use the caller's plugin, with null
            // turned into an empty string.
            if (!GenericActionNames.IsNoAction(actionName) && actionName[0] != '*')
            {
                actionPluginName = pluginName ?? String.Empty;
            }
            else
            {
                actionPluginName = GenericActions.PluginName;
            }

            // Example: ("P", "makekeycursorupdown", null) matches case-insensitively, so it
            // becomes name "KeyCursorUpDown", plugin "P" and an empty parameter.
            return ActionString.ToString(actionPluginName, String.IsNullOrEmpty(actionName) ? GenericActionNames.NoAction : actionName, actionParameter ?? String.Empty);
        }
    }
}
