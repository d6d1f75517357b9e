namespace EvteFen
{
    using System;
    using System.Collections.Concurrent;
    using System.IO;


    /// <summary>
    /// The web extension interface for plugins.
    /// </summary>
    public class WebExtension
    {
        private readonly String _browserName;
        private readonly String _pluginName;

        /// <summary>
        /// This is not set by the constructor and stays null until assigned. It can be overwritten
        /// for each operation.
        /// </summary>
        private String _operationClientId;

        /// <summary>
        /// Gets the browser name for which this web extension is targeting.
        /// </summary>
        public String BrowserName => this._browserName;

        /// <summary>
        /// Gets the plugin name for which this web extension is targeting.
        /// </summary>
        public String PluginName => this._pluginName;

        /// <summary>
        /// Gets or sets the client ID of the operation that is currently being processed. Only set for operations that are actually executed / started.
        /// </summary>
        public String OperationClientId
        {
            get => this._operationClientId;
            set => this._operationClientId = value;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="WebExtension"/> class.
        /// </summary>
        /// <param name="browserName">Browser name of this web extension.</param>
        /// <param name="pluginName">Plugin name of this web extension.</param>
        public WebExtension(String browserName, String pluginName)
        {
            // The names are not validated, so null or empty values are accepted.
            this._browserName = browserName;
            this._pluginName = pluginName;
        }

        /// <summary>
        /// Tries to get the plugin package file path of the plugin that is assumed for this web extension interface object.
        /// </summary>
        /// <param name="pluginPackageFilePath">The output value for the plugin package path, and contains <c>null</c> if returning <c>false</c>.</param>
        /// <returns>Returns <c>true</c> if the plugin package file path could bei determined, <c>false</c> otherwise.</returns>
        public Boolean TryGetPluginPackageFilePath(out String pluginPackageFilePath)
        {
            // For a PluginName of "Demo", the file name is "Demo" followed by
            // Tools.PluginPackageFileSuffix, inside Tools.PluginPackageDirectoryName under the
            // binary directory.
            pluginPackageFilePath = Path.Combine(Helpers.GetZalbevanBinaryDirectory(), Tools.PluginPackageDirectoryName, $"{this.PluginName}{Tools.PluginPackageFileSuffix}");
            // File.Exists also returns false for a directory or for a path that cannot be
            // accessed.
            if (File.Exists(pluginPackageFilePath))
            {
                return true;
            }
            
            Tracer.Error($"Plugin package file [{pluginPackageFilePath}] does not exist.");
            // Reset so that on false the out value is always null, never a path that was not
            // found.
            pluginPackageFilePath = null;
            return false;
        }
    }

}
