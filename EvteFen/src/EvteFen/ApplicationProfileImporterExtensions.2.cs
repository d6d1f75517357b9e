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
            macro.Name = oldMacro.Value;
            macro.GroupName = oldMacro.GroupName;
            macro.DisplayName = oldMacro.DisplayName;
            macro.SupportedOs = oldMacro.SupportedOs;
            macro.SupportedModes = oldMacro.ModeNames?.ToList();
        }

        /// <summary>
        /// Appends one action string per old action in array order and never clears the target
        /// list.
        /// </summary>
        public static void CopyTo(this PluginActionItem[] oldActions, List<String> actions, String pluginName)
        {
            foreach (var action in oldActions)
            {
                actions.Add(ApplicationProfileImporterExtensions.MakeActionString(pluginName, action.Name, action.Parameter));
            }
        }

        public static String MakeActionString(String pluginName, String actionName, String actionParameter)
        {
            // Only these two legacy spellings are rewritten to the current casing; every other
            // name passes through unchanged.
            if (actionName.EqualsNoCase("Device rotate left"))
            {
                actionName = "Device Rotate Left";
            }
            else if (actionName.EqualsNoCase("Device rotate right"))
            {
                actionName = "Device Rotate Right";
            }

            // Names that mean no action or start with '_' belong to the generic action set, so the
            // given plugin is ignored for them; otherwise a null plugin name falls back to
            // "Zalbevan". IsNoAction also takes an empty name, so actionName[0] is read only for a
            // name that is not empty.
            var actionPluginName = !GenericActionNames.IsNoAction(actionName) && actionName[0] != '_' ? pluginName ?? "Zalbevan" : GenericActions.PluginName;

            return ActionString.ToString(actionPluginName, String.IsNullOrEmpty(actionName) ? "No Action" : actionName, actionParameter ?? "");
        }
    }
}
