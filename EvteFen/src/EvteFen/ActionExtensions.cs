/*
 * Helper extensions that resolve an action string to a plugin action in two steps: first the
 * plugin from the string, then the action by its ActionName inside that plugin.
 * ApplyCustomizations overlays optional customization values onto an action icon.
 */
using System.Runtime.CompilerServices;
using System.Threading.Tasks.Sources;

namespace EvteFen
{
    internal static class ActionExtensions
    {
        public static bool TryGetAction(this PluginManager _pluginManager, ActionString actionString, out PluginAction pluginAction)
        {
            // The out value must be assigned before the false return, so a failed plugin lookup
            // yields null.
            pluginAction = null;
            if (_pluginManager.TryGetPlugin(actionString, out Plugin plugin))
            {
                return TryGetAction(plugin, actionString, out pluginAction);
            }
            return false;
        }

        public static bool TryGetAction(this Plugin plugin, ActionString actionString, out PluginAction pluginAction)
        {
            return plugin.TryGetAction(actionString.ActionName, out pluginAction);
        }

        public static bool IsSystemPlugin(this ActionString actionString)
        {
            return ServiceStrings.IsSystemPluginName(actionString.PluginName);
        }

        public static void ApplyCustomizations(this ActionIcon icon, ActionIconCustomization customizations)
        {
            // A null icon or null customizations is a silent no-op rather than an error.
            if (icon is null || customizations == null)
            {
                return;
            }
            // Each property is copied only when it is set or valid, so any field left null or
            // invalid keeps the icon's existing value.
            if (customizations.BackgroundColor.IsValid())
            {
                icon.BackgroundColor = customizations.BackgroundColor;
            }
            if (customizations.Image != null)
            {
                icon.SetImage(customizations.Image);
            }
            if (customizations.ImageColor.IsValid())
            {
                icon.SetImageColor(customizations.ImageColor);
            }
            if (customizations.Text != null)
            {
                icon.SetText(customizations.Text);
            }
            if (customizations.TextColor.IsValid())
            {
                icon.SetTextColor(customizations.TextColor);
            }
        }
    }
}
