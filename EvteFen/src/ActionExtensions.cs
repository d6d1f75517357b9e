/*
 * Extension helpers that resolve an ActionString to a plugin action in two steps, plugin first and
 * then action by name, test whether it names a system plugin, and overlay icon customizations onto
 * an ActionIcon.
 */
using System;

using Zalbevan;
using EvteFen;

internal static class ActionExtensions
{
    public static Boolean TryGetAction(this PluginManager pluginManager, ActionString source, out PluginAction action)
    {
        // Cleared first so the out value is null when no plugin matches the source.
        action = null;
        if (!pluginManager.TryGetPlugin(source, out var plugin))
        {
            return false;
        }

        return plugin.TryGetAction(source, out action);
    }

    public static Boolean TryGetAction(this Plugin plugin, ActionString source, out PluginAction action)
    {
        return plugin.TryGetAction(source.ActionName, out action);
    }

    public static Boolean IsSystemPlugin(this ActionString source)
    {
        return ServiceStrings.IsSystemPluginName(source.PluginName);
    }

    public static void ApplyCustomizations(this ActionIcon icon, IconCustomizations customizations)
    {
        if (icon == null || customizations == null)
        {
            return;
        }

        // Each customization is applied only when set: null text or image and invalid colors leave
        // the icon's current value, and a null icon or customization set makes the whole call do
        // nothing.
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
