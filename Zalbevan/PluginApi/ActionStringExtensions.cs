namespace Zalbevan
{
    using System;

    public static class ActionStringExtensions
    {
        /// <summary>
        /// Separates a dynamic folder's name from "Command" / "Adjustment" in the names of its
        /// command and adjustment.
        /// </summary>
        public const String DynamicFolderCommandSeparator = "__df__";

        /// <summary>
        /// True when the action is named (an action name, with or without a plugin name); false
        /// for null.
        /// </summary>
        public static Boolean IsValid(this ActionString actionString) => actionString != null && !String.IsNullOrEmpty(actionString.ActionName);

        public static Boolean IsGenericPlugin(this ActionString actionString) => global::EvteFen.ServiceStrings.IsGenericPlugin(actionString);

        public static Boolean IsProfileAction(this ActionString actionString) => global::EvteFen.ServiceStrings.IsProfileAction(actionString);

        public static Boolean IsMacroAction(this ActionString actionString) => global::EvteFen.ServiceStrings.IsMacroAction(actionString);
    }
}
