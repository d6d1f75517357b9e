namespace Zalbevan
{
    using System;

    public static class ActionStringExtensions
    {
        /// <summary>
        /// True when the action is named (an action name, with or without a plugin name); false
        /// for null.
        /// </summary>
        public static Boolean IsValid(this ActionString actionString) => actionString != null && !String.IsNullOrEmpty(actionString.ActionName);
    }
}
