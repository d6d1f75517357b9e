namespace Zalbevan
{
    using System;

    /// <summary>
    /// The image an action of a loaded plugin draws itself, by the action's full name
    /// ("Plugin___Action___Parameter").
    /// </summary>
    public static class PluginImage
    {
        /// <summary>
        /// Null when the plugin is not loaded or the action draws no image of its own.
        /// </summary>
        public static BitmapImage GetImage(String actionString, PluginImageSize imageSize)
        {
            var name = new ActionString(actionString);
            return Plugin.TryGetLoadedPlugin(name.PluginName, out var plugin) && plugin.TryGetActionImageProxy(name, imageSize, out var image) ? image : null;
        }

        /// <summary>
        /// The image as Base64 (PNG or what the plugin gave); null when there is none.
        /// </summary>
        public static String GetImageString(String actionString, PluginImageSize imageSize) => PluginImage.GetImage(actionString, imageSize)?.ToBase64String();
    }
}
