// Stand-in for the browser extension's plugin (the web-extension plugin of Chrome, a package of its own that the
// service installs from its WebExtensions folder; not part of this tree): the WebExtensionPlugin whose browser
// the 004 host serves. It writes each request the extension passes to it into its plugin log, and its command
// "ReloadTab" sends the extension the message to reload the active tab.
namespace Zalbevan.WebExtensionStandIn
{
    using System;

    public class ChromeExtensionPlugin : WebExtensionPlugin
    {
        public override String BrowserName => "Chrome";

        public override void ReceiveBrowserMessage(WebExtensionMessage message)
            => this.Log.Info($"Browser message {message.Name}: {String.Join(", ", message.Parameters)}");

        internal void Send(WebExtensionMessage message) => this.SendBrowserMessage(message);
    }

    public class ReloadTabCommand : PluginDynamicCommand
    {
        public ReloadTabCommand()
            : base("Reload Tab", "Reloads the browser's active tab", "Browser")
        {
        }

        protected override void RunCommand(String actionParameter)
            => ((ChromeExtensionPlugin)this.Plugin).Send(new WebExtensionMessage("ReloadTab"));
    }
}
