namespace Zalbevan
{
    using System;

    /// <summary>
    /// A plugin that bridges one browser's extension: the service relays the extension's requests to
    /// ReceiveBrowserMessage and the messages the plugin sends (SendBrowserMessage) to the extension, over
    /// the browser's message-server channel (GetChannelName).
    /// </summary>
    public abstract partial class WebExtensionPlugin : Plugin
    {
        public event EventHandler<WebExtensionMessageEventArgs> BrowserMessageSent;

        /// <summary>The browser whose extension this plugin serves ("Chrome", for example).</summary>
        public abstract String BrowserName { get; }

        /// <summary>A request of the browser's extension, relayed by the service.</summary>
        public abstract void ReceiveBrowserMessage(WebExtensionMessage message);

        protected void SendBrowserMessage(WebExtensionMessage message)
            => this.BrowserMessageSent?.Invoke(this, new WebExtensionMessageEventArgs(this.Name, message));
    }
}
