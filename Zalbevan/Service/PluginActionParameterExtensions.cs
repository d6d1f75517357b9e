namespace Zalbevan
{
    using System;

    public static class PluginActionParameterExtensions
    {
        /// <summary>
        /// The name a parameter of the action is listed under: its own display name, else the
        /// action's.
        /// </summary>
        public static String GetDisplayName(this PluginActionParameter actionParameter, PluginAction action)
            => String.IsNullOrEmpty(actionParameter.DisplayName) ? action?.DisplayName ?? actionParameter.Name : actionParameter.DisplayName;
    }
}
