/*
 * Maps a plugin name to the super group name its actions are grouped under. Generic plugins take
 * the caller's group or the desktop group, the default plugin always takes the desktop group, and
 * any other plugin takes its own name in lower case.
 */
namespace EvteFen
{
    using System;

    public static class SuperGroups
    {
        public static String GetSuperGroupName(this ActionString actionString, String pluginActionSuperGroupName = null)
            => GetSuperGroupName(actionString.PluginName, pluginActionSuperGroupName);

        /// <summary>
        /// Gets internal super group name. Do not use for subaction folder and group constants.
        /// </summary>
        public static String GetSuperGroupName(String pluginName, String pluginActionSuperGroupName = null)
        {
            // This test runs before the default-plugin test, so a name that matches both takes the
            // generic branch.
            if (ServiceStrings.IsGenericPluginName(pluginName))
            {
                return pluginActionSuperGroupName ?? GenericActions.DesktopSuperGroupName;
            }
            if (ServiceStrings.IsDefaultPluginName(pluginName))
            {
                return GenericActions.DesktopSuperGroupName;
            }
            return pluginName.ToLowerSafe();
        }
    }
}
