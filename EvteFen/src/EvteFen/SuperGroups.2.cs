/*
 * Maps a plugin name, or an action string's plugin name, to the super group it belongs under.
 */
namespace EvteFen
{
    #region Usings

    using System;

    #endregion

    public static class SuperGroups
    {
        #region Public Methods and Operators

        public static String GetSuperGroupName(this ActionString actionString, String pluginActionSuperGroupName = null)
        {
            return SuperGroups.GetSuperGroupName(actionString.PluginName, pluginActionSuperGroupName);
        }

        public static String GetSuperGroupName(String pluginName, String pluginActionSuperGroupName = null)
        {
            // Generic plugins use the caller's super group name, falling back to the desktop group
            // when none is given.
            if (ServiceStrings.IsGenericPluginName(pluginName))
            {
                return pluginActionSuperGroupName ?? GenericActions.DesktopSuperGroupName;
            }

            // Default plugins always land in the desktop group, whatever name the caller passed.
            if (ServiceStrings.IsDefaultPluginName(pluginName))
            {
                return GenericActions.DesktopSuperGroupName;
            }

            return pluginName.ToLowerSafe();
        }

        #endregion
    }
}
