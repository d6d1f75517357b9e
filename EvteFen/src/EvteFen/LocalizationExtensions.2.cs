/*
 * Extension methods that apply a plugin's localization. One builds a localized copy of a plugin
 * status message, finding the plugin by name through the EvteFen plugin manager. The other
 * rewrites an action icon's text items in place.
 */
namespace EvteFen
{
    using System;
    using System.Linq;

    public static class LocalizationExtensions
    {
        /// <summary>
        /// Returns the input unchanged, possibly null, when there is no EvteFen instance, no
        /// plugin name, or no loaded plugin of that name.
        /// </summary>
        public static PluginStatusMessage Localize(this PluginStatusMessage pluginStatus, EvteFen evteFen)
        {
            var pluginName = pluginStatus?.PluginName;
            if (evteFen == null || String.IsNullOrEmpty(pluginName) || !evteFen.PluginManager.TryGetPlugin(pluginName, out var plugin))
            {
                return pluginStatus;
            }

            // A new message is built, so the caller's instance is left untouched. The name and
            // status are copied as they are, and the other three strings go through the plugin.
            return new PluginStatusMessage(
                pluginName,
                pluginStatus.Status,
                plugin.LocalizeString(pluginStatus.Message),
                plugin.LocalizeString(pluginStatus.SupportUrl),
                plugin.LocalizeString(pluginStatus.SupportUrlTitle));
        }

        public static Boolean LocalizeActionIcon(this Plugin plugin, ActionIcon actionIcon)
        {
            String localizedText = null;

            // False is returned only for a missing plugin, missing localization or missing icon.
            // Otherwise the result is true, even when no text item changed.
            if (plugin?.Localization == null || actionIcon == null)
            {
                return false;
            }

            foreach (var textItem in actionIcon.Items.OfType<ActionIconTextItem>())
            {
                // Empty texts and texts that fail to localize are skipped and keep their current
                // value.
                if (String.IsNullOrEmpty(textItem.Text) || !plugin.Localization.TryLocalizeDisplayName(textItem.Text, ref localizedText))
                {
                    continue;
                }

                // Each text item is mutated in place on the icon passed in.
                textItem.Text = localizedText;
            }

            return true;
        }
    }
}
