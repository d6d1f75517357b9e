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
        /// True when the action is named; false for null.
        /// </summary>
        public static Boolean IsValid(ActionString actionString) => actionString != null && actionString.IsValid;

        public static Boolean IsGenericPlugin(this ActionString actionString) => global::EvteFen.ServiceStrings.IsGenericPlugin(actionString);

        public static Boolean IsProfileAction(this ActionString actionString) => global::EvteFen.ServiceStrings.IsProfileAction(actionString);

        public static Boolean IsMacroAction(this ActionString actionString) => global::EvteFen.ServiceStrings.IsMacroAction(actionString);
    }
}
