namespace Zalbevan
{
    using System;
    using System.Collections.Generic;

    /// <summary>A message between a web-extension plugin and its browser's extension: a name and named text values.</summary>
    public class WebExtensionMessage
    {
        public WebExtensionMessage(String name)
        {
            this.Name = name;
        }

        public String Name { get; }

        public Dictionary<String, String> Parameters { get; } = new Dictionary<String, String>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>A web-extension plugin sends a message to its browser's extension.</summary>
    public class WebExtensionMessageEventArgs : EventArgs
    {
        public WebExtensionMessageEventArgs(String pluginName, WebExtensionMessage message)
        {
            this.PluginName = pluginName;
            this.Message = message;
        }

        public String PluginName { get; }

        public WebExtensionMessage Message { get; }
    }
}
