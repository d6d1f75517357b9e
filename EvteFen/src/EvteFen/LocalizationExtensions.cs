/*
 * Extension methods that translate user-facing text through a plugin's own localization. Localize
 * reads a plugin status message and returns a new message with translated text, and for status
 * text it falls back to the shared LocalizationManager. LocalizeActionIcon instead rewrites the
 * text items of an existing action icon in place.
 */
namespace EvteFen
{
    using System;
    using System.Linq;
    using EvteFen = global::Zalbevan.EvteFen;

    public static class LocalizationExtensions
    {
        /// <summary>
        /// Returns the same instance when there is no name, no evteFen or no loaded plugin. A null
        /// message gives null. Otherwise it builds a new message and leaves the input untouched.
        /// </summary>
        public static PluginStatusMessage Localize(this PluginStatusMessage pluginStatus, EvteFen evteFen)
        {
            var pluginName = pluginStatus?.PluginName;
            // The null-conditional read makes a null message produce a null name, so a null input
            // falls into this branch and is returned as null. A name the plugin manager does not
            // know also returns the original instance.
            if (String.IsNullOrEmpty(pluginName) || evteFen == null || !evteFen.PluginManager.TryGetPlugin(pluginName, out var plugin))
            {
                return pluginStatus;
            }

            // Status is copied as is. SupportUrl goes only through plugin.LocalizeString with no
            // global fallback, while Message and SupportUrlTitle use the helper below.
            return new PluginStatusMessage(pluginName,
                                           pluginStatus.Status,
                                           LocalizeStatusText(plugin, pluginStatus.Message),
                                           plugin.LocalizeString(pluginStatus.SupportUrl),
                                           LocalizeStatusText(plugin, pluginStatus.SupportUrlTitle));

            // Tries the plugin's translation first. If that fails, non-empty text goes to
            // LocalizationManager.Instance.GetString, and null or empty text is returned
            // unchanged.
            static String LocalizeStatusText(Plugin plugin, String text)
            {
                if (!plugin.TryLocalizeString(text, out var result))
                {
                    if (!String.IsNullOrEmpty(text))
                    {
                        return LocalizationManager.Instance.GetString(text);
                    }
                    return text;
                }
                return result;
            }
        }

        public static Boolean LocalizeActionIcon(this Plugin plugin, ActionIcon actionIcon)
        {
            if (plugin?.Localization == null || actionIcon == null)
            {
                return false;
            }
            // Only ActionIconTextItem entries are touched; other item kinds stay as they are.
            foreach (var itmText in actionIcon.Items.OfType<ActionIconTextItem>())
            {
                if (String.IsNullOrEmpty(itmText.Text))
                {
                    continue;
                }
                if (!plugin.Localization.TryLocalizeDisplayName(itmText.Text, out var localizedDisplayName))
                {
                    continue;
                }
                itmText.Text = localizedDisplayName;
            }
            // True only means that localization ran. It is returned even when no item found a
            // translation.
            return true;
        }
    }
}
