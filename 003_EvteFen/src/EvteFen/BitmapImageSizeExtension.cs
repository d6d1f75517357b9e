namespace EvteFen
{
    using System;

    using Zalbevan;

    public static class BitmapImageSizeExtension
    {
        /// <summary>
        /// The plugin image size of a bitmap size: plugin image sizes are named by their width.
        /// </summary>
        public static PluginImageSize ToPluginImageSize(BitmapImageSize size) => (PluginImageSize)size.Width;
    }
}
