namespace Zalbevan
{
    using System;

    /// <summary>The name that stands for "no action" in the layouts of imported profiles.</summary>
    public static class GenericActionNames
    {
        public const String NoAction = "NoAction";

        /// <summary>An empty name or the no-action name.</summary>
        public static Boolean IsNoAction(String actionName) => String.IsNullOrEmpty(actionName) || actionName.Equals(NoAction, StringComparison.OrdinalIgnoreCase);
    }
}
