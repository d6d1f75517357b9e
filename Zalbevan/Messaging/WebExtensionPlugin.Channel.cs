namespace Zalbevan
{
    using System;

    // The channel part of the web-extension plugin (the plugin type that bridges one browser's extension),
    // written here because the service's web-extension channel and the browser's native-messaging host (004)
    // must name the same message-server channel. The plugin's other members belong with the plugin API.
    public partial class WebExtensionPlugin
    {
        /// <summary>The message-server channel of a browser's extension: the service serves it, the browser's native-messaging host attaches to it.</summary>
        public static String GetChannelName(String browserName) => "WebExtension_" + browserName;
    }
}
