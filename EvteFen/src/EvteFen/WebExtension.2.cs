/*
 * Names a browser extension by browser and plugin and finds its package file in the
 * "web-extensions" folder beside the binaries.
 */
namespace EvteFen
{
    using System;
    using System.IO;

    public class WebExtension
    {
        public String BrowserName { get; }
        public String PluginName { get; }
        public String OperationClientId { get; set; }

        public WebExtension(string browserName, string pluginName)
        {
            this.BrowserName = browserName;
            this.PluginName = pluginName;
        }

        public bool TryGetPluginPackageFilePath(out String pluginPackageFilePath)
        {
            // For PluginName "x" this gives <binary dir>/web-extensions/x.lplug.
            pluginPackageFilePath = Path.Combine(Helpers.GetZalbevanBinaryDirectory(), "web-extensions", $"{this.PluginName}{".lplug"}");
            if (File.Exists(pluginPackageFilePath))
            {
                return true;
            }

            Tracer.Error($"Count not retrieve LPLUG file '{pluginPackageFilePath}'. File not found!");
            // On failure the out value is null, never the probed path.
            pluginPackageFilePath = null;
            return false;
        }
    }
}
