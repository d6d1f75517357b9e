/*
 * Keeps one web-extension record and one message channel for each loaded plugin that is a
 * WebExtensionPlugin, and routes messages and install requests between those plugins and browser
 * extensions. Start reads the plugins already loaded, registers the web-extension event source and
 * then subscribes to plugin load, unload and installation-finished events. Stop reverses this, and
 * it must follow Start because it uses the plugin manager that Start stores. Install and uninstall
 * requests return as soon as the work is queued on a background task. Their outcome comes back
 * through the installer's finished event, which is re-raised as WebExtensionInstallationFinished
 * with the client id stored on the record.
 */
namespace EvteFen
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Threading.Tasks;
    using EvteFen = global::Zalbevan.EvteFen;

    /// <summary>
    /// Handles communication between plugin applications and web extension applications.
    /// Manages installation of web extensions.
    /// </summary>
    public class WebExtensionManager : EvteFenManagerBase
    {
        #region Private Fields

        /// <summary>
        /// RemoveEventSource and RaiseEvent use these two values to address the event source, while
        /// AddEventSource registers whatever source the extracted file describes.
        /// </summary>
        private const EventSourceType WebExtensionEventSourceType = EventSourceType.WebExtension;
        private const String WebExtensionEventSourceName = "WebExtension___Default";

        /// <summary>
        /// Both maps are keyed by plugin name; AddWebExtension and RemoveWebExtension add and
        /// remove an entry in each together.
        /// </summary>
        private readonly DictionaryNoCase<WebExtension> _webExtensions = new DictionaryNoCase<WebExtension>();
        private readonly DictionaryNoCase<WebExtensionMessageHandler> _webExtensionChannels = new DictionaryNoCase<WebExtensionMessageHandler>();
        
        /// <summary>
        /// This is null until Start runs, so Stop, SendPluginMessage and the install paths all
        /// depend on Start having been called first.
        /// </summary>
        private PluginManager _pluginManager;

        #endregion

        #region Constructors

        public WebExtensionManager(INativeApi nativeApi, EvteFen evteFen)
            : base(nativeApi, evteFen)
        {
        }

        #endregion

        #region Events
        
        public event EventHandler<WebExtensionInstallationFinishedEventArgs> WebExtensionInstallationFinished;

        public event EventHandler<WebExtensionUrlChangedEventArgs> UrlChanged;

        #endregion

        // ----- Internal methods --------------------------------------
        #region Internal Methods

        public void Start()
        {
            Tracer.Trace("WebExtensionManager.Start()");
            // Only the record map is cleared here; the channel map keeps whatever entries it
            // already has.
            _webExtensions.Clear();

            _pluginManager = EvteFen.PluginManager;
            foreach (var plugin in _pluginManager.Plugins)
            {
                AddWebExtension(plugin);
            }

            // The event source is set up before subscribing, so a missing embedded resource throws
            // out of Start and leaves the plugin events unsubscribed.
            AddEventSource();

            _pluginManager.PluginLoaded += OnPluginLoaded;

            _pluginManager.PluginUnloaded += OnPluginUnloaded;

            _pluginManager.PluginInstaller.InstallationFinished += OnPluginInstallationFinished;
            Tracer.Trace("WebExtensionManager: PluginInstaller InstallationFinished event += OnPluginInstallationFinished");
        }

        public void Stop()
        {
            Tracer.Trace("WebExtensionManager.Stop()");
            _pluginManager.PluginLoaded -= OnPluginLoaded;

            _pluginManager.PluginUnloaded -= OnPluginUnloaded;

            _pluginManager.PluginInstaller.InstallationFinished -= OnPluginInstallationFinished;

            // The keys are copied into an array because RemoveWebExtension removes entries, and
            // removing entries from a dictionary while enumerating it throws.
            var pluginNames = _webExtensions.Keys.ToArray();

            for (var i = 0; i < pluginNames.Length; ++i)
            {
                var pluginName = pluginNames[i];
                RemoveWebExtension(pluginName);
            }

            // The Clear also drops any record whose channel was missing, since RemoveWebExtension
            // returns false without removing anything in that case.
            _webExtensions.Clear();
            
            RemoveEventSource();
            Tracer.Trace("WebExtensionManager: PluginInstaller InstallationFinished event -= OnPluginInstallationFinished");
        }

        private Boolean AddWebExtension(Plugin plugin)
        {
            // A duplicate name is rejected before anything changes, so a plugin reported loaded
            // twice keeps its first record and channel.
            if (_webExtensions.ContainsKey(plugin.Name))
            {
                Tracer.Error($"WebPlugin({plugin.Name}): AddWebExtension: Failed. This Web Plugin was already in the list of Web Extensions.");
                return false;
            }
            if (_webExtensionChannels.ContainsKey(plugin.Name))
            {
                Tracer.Error($"WebPlugin({plugin.Name}): AddWebExtension: Failed. This Web Plugin was already in the list of Web Extensions.");
                return false;
            }
            /*  Get the actual instance (and not base class Plugin)
             *  to verify the plugin type.
             */
            if (!(plugin is WebExtensionPlugin webPlugin))
            {
                // A plugin that is not a WebExtensionPlugin is skipped without logging, which is
                // the normal case for ordinary plugins.
                return false;
            }

            // Set the WebExtensionManager's SendBrowserMessage() as the send callback for the plugin.
            // When a plugin sends a message, it calls the callback
            // that connects the message handling chain to sending it towards web extensions.
            webPlugin.InvokeMethod("SetSendPluginMessageCallback", new Action<String, ZalbevanMessageRequest>(this.SendBrowserMessage));

            // The record is stored before its channel is built because the handler is constructed
            // with both this manager and the record.
            var webExtension = new WebExtension(webPlugin.BrowserName, webPlugin.Name);
            _webExtensions[webExtension.PluginName] = webExtension;

            // Create and add a message handling channel to ZalbevanMessageServer
            // so that messages from this plugin can be routed towards browsers.
            var webExtensionChannel = new WebExtensionMessageHandler(this.EvteFen, this, webExtension);
            _webExtensionChannels[webExtension.PluginName] = webExtensionChannel;
            this.EvteFen.MessageServer.AddChannel(webExtensionChannel);

            return true;
        }

        private Boolean RemoveWebExtension(String pluginName)
        {
            // Removal goes ahead only when both maps hold the name, and it then deletes from the
            // message server and from both maps.
            if (!_webExtensions.TryGetValue(pluginName, out _))
            {
                return false;
            }

            if (!_webExtensionChannels.TryGetValue(pluginName, out var webExtensionChannel))
            {
                return false;
            }

            this.EvteFen.MessageServer.RemoveChannel(webExtensionChannel.ChannelName);
            _webExtensionChannels.Remove(pluginName);
            _webExtensions.Remove(pluginName);

            return true;
        }

        private void OnPluginLoaded(Object sender, PluginLoadedEventArgs e)
        {
            // The plugin object is looked up again because the event args carry only the name; if
            // the manager no longer has it, nothing is added.
            if (_pluginManager.TryGetPlugin(e.PluginName, out Plugin plugin))
            {
                AddWebExtension(plugin);
            }
        }

        private void OnPluginUnloaded(Object sender, PluginUnloadedEventArgs e)
        {
            RemoveWebExtension(e.PluginName);
        }

        /// <summary>
        /// Plugins reach this through the callback set in AddWebExtension. The name they pass is
        /// the key into the channel map, and when no channel is stored under it the message is
        /// dropped and only an error is logged.
        /// </summary>
        private void SendBrowserMessage(String browserName, ZalbevanMessageRequest request)
        {
            if (_webExtensionChannels.TryGetValue(browserName, out var webExtensionChannel))
            {
                webExtensionChannel.SendPluginMessage(request);
            }
            else
            {
                Tracer.Error("SendBrowserMessage: Could not find browser with name " + browserName + ".");
            }
        }

        /// <summary>
        /// Messages from a browser reach a plugin only when the name is registered here and the
        /// plugin manager still has the plugin. Delivery then goes through the plugin's
        /// OnWebExtensionMessageReceived method, invoked by name.
        /// </summary>
        internal void SendPluginMessage(String pluginName, ZalbevanMessageRequest request)
        {
            if (_webExtensions.ContainsKey(pluginName) && _pluginManager.TryGetPlugin(pluginName, out var plugin))
            {
                plugin.InvokeMethod("OnWebExtensionMessageReceived", request);
            }
            else
            {
                Tracer.Error("SendPluginMessage: Could not find plugin [" + pluginName + "].");
            }
        }

        private void AddEventSource()
        {
            // All three helper files and the event-source read below share this one directory, so
            // it is computed once and captured by the local function.
            var tempDir = Path.Combine(Helpers.GetZalbevanTempDirectory(), "WebExtension");

            ExtractResourceFile("java_script/WebExtensionEventSource.json", "json/WebExtensionEventSource.json");
            ExtractResourceFile("java_script/WebExtensionEventSource.js", "json/WebExtensionEventSource.js");
            ExtractResourceFile("java_script/background.js", "json/background_service_worker.js");

            // The event source is read from tempDir, the same folder the helper writes
            // into. A failed read only logs a warning, so Start still goes on to subscribe to
            // plugin events.
            if (EvteFen.EventSourceManager.TryReadPluginEventSourceFile(tempDir, out var eventSource))
            {
                EvteFen.EventSourceManager.AddEventSource(eventSource);
                Tracer.Trace($"WebExtension EventSource '{eventSource.Name}' has {eventSource.Events.Count} events.");
            }
            else
            {
                Tracer.Warning($"WebExtension EventSource init failed.");
            }

            // Files land under tempDir, that is
            // <temp>/WebExtension/java_script/... . An existing file is kept, so a
            // stale copy is never overwritten. A resource that cannot be found throws and aborts
            // AddEventSource.
            void ExtractResourceFile(String targetRelativePath, String resourceFileToFind)
            {
                // Make sure file gets extracted
                var path = Path.Combine(tempDir, targetRelativePath.Replace('/', Path.DirectorySeparatorChar));
                // If the file already exists, no resource lookup happens for it.
                if (File.Exists(path))
                {
                    return;
                }

                var resourceId = EmbeddedResources.FindFile(resourceFileToFind);
                if (String.IsNullOrEmpty(resourceId))
                {
                    throw new ZalbevanException($"Failed to load embedded resource '{resourceFileToFind}'.", ZalbevanErrorCodes.Fail);
                }

                EmbeddedResources.ExtractFile(resourceId, path);
            }
        }

        private void RemoveEventSource()
        {
            EvteFen.EventSourceManager.RemoveEventSource(WebExtensionEventSourceType, WebExtensionEventSourceName);
        }

        internal void RaiseEvent(String eventName)
        {
            // This works only after AddEventSource has registered a source under the same type and
            // name.
            EvteFen.EventSourceManager.SendEvent(WebExtensionEventSourceType, WebExtensionEventSourceName, eventName);
        }

        internal void RaiseUrlChangedEvent(WebExtensionTabInfo tabInfo)
        {
            // The delegate is copied to a local so that a handler removed on another thread
            // between the null check and the call cannot cause a null invocation.
            var urlChangedEvent = UrlChanged;
            if (urlChangedEvent is null)
            {
                return;
            }
            Helpers.BeginInvoke(urlChangedEvent, this, new WebExtensionUrlChangedEventArgs(tabInfo));
        }

        /// <summary>
        /// Install a web extension product from a file.
        /// </summary>
        /// <param name="clientId">ClientId or Origin of the browser plugin that initiated this method.</param>
        /// <param name="browserName">Name of the browser istallation that should receive and process this request.</param>
        public Boolean InstallWebExtension(String clientId, String browserName)
        {
            // False means no extension matches the browser or it has no package file; true means
            // the work was queued, not that it succeeded.
            if (!TryGetWebExtensionByBrowserName(browserName, out var webExtension))
            {
                return false;
            }

            if (!webExtension.TryGetPluginPackageFilePath(out var productPath))
            {
                return false;
            }

            // The client id is stored before the task starts, so it is in place when
            // OnPluginInstallationFinished passes it on. A second request for the same extension
            // overwrites it.
            webExtension.OperationClientId = clientId;
            Helpers.StartNewTask(() =>
            {
                /*  Installer doesn't support installing already installed web plugins.
                 *  This plugin should be reinstalled by uninstalling and then installing it. During the uninstall
                 *  phase one should not try to stop the plugin as it's will already be killed when the web extension 
                 *  was disconnected. To support this case we provide here part of the functionality that is needed
                 *  from new reinstall method so we can call it here.
                 */
                if (_pluginManager.PluginExists(webExtension.PluginName))
                {
                    // For example, a browser whose plugin is already known goes through
                    // ReinstallPluginFromFile, while a first-time install uses
                    // InstallPluginFromFile; both take the same package path.
                    _pluginManager.PluginInstaller.ReinstallPluginFromFile(clientId, productPath);
                }
                else
                {
                    _pluginManager.PluginInstaller.InstallPluginFromFile(clientId, productPath);
                }
            }, TaskCreationOptions.LongRunning);

            return true;
        }

        public Boolean UninstallWebExtension(String clientId, String browserName)
        {
            if (!TryGetWebExtensionByBrowserName(browserName, out var webExtension))
            {
                return false;
            }

            // The package path is not used for the uninstall itself, but an extension without one
            // is still refused here.
            if (!webExtension.TryGetPluginPackageFilePath(out _))
            {
                return false;
            }

            webExtension.OperationClientId = clientId;
            Helpers.StartNewTask(() =>
            {
                if (_pluginManager.PluginExists(webExtension.PluginName))
                {
                    _pluginManager.PluginInstaller.UninstallPlugin(clientId, webExtension.PluginName);
                }
                else
                {
                    // With no plugin left to remove there is no installer event, so a successful
                    // Delete is reported directly to keep callers' completion handling uniform.
                    this.InvokeWebExtensionInstallationFinishedEvent(webExtension, PluginInstallationOperation.Delete, true);
                }
            }, TaskCreationOptions.LongRunning);

            return true;
        }

        #endregion

        // ----- Private Methods ----------------------------------------
        #region Private Methods

        private void OnPluginInstallationFinished(Object sender, PluginInstallerInstallationFinishedEventArgs e)
        {
            // Installer results for plugins with no web-extension record are ignored. An error
            // code of zero counts as success, and any other value counts as failure.
            if (_webExtensions.TryGetValue(e.PluginName, out var webExtension))
            {
                var success = e.ErrorCode == 0;
                if (success)
                {
                    Tracer.Trace($"WebPlugin: {e.Operation.ToString().ToLowerInvariant()} in WebBrowser({webExtension.BrowserName}) succeeded for product({e.PluginName}) ver({e.PluginVersion}).");
                }
                else
                {
                    Tracer.Error($"WebPlugin: {e.Operation.ToString().ToLowerInvariant()} in WebBrowser({webExtension.BrowserName}) failed: error({e.ErrorCode}) message({e.ErrorMessage}).");
                }

                this.InvokeWebExtensionInstallationFinishedEvent(webExtension, e.Operation, success);
            }
        }

        private void InvokeWebExtensionInstallationFinishedEvent(WebExtension webExtension, PluginInstallationOperation operation, Boolean success)
        {
            // The client id is cleared on both paths so that a later operation on the same
            // extension does not carry over an old requester. It is cleared only after the args
            // have captured it.
            var webExtensionInstallationFinishedEvent = WebExtensionInstallationFinished;
            if (webExtensionInstallationFinishedEvent is null)
            {
                webExtension.OperationClientId = null;
                return;
            }
            Helpers.BeginInvoke(webExtensionInstallationFinishedEvent, this, new WebExtensionInstallationFinishedEventArgs(webExtension.OperationClientId, webExtension, operation, success));
            webExtension.OperationClientId = null;
        }

        private Boolean TryGetWebExtensionByBrowserName(String browserName, out WebExtension webExtension)
        {
            // The browser name is compared with EqualsNoCase over every record. If several records
            // share a browser name, the first one in the map's enumeration order is used.
            webExtension = _webExtensions.Values.FirstOrDefault(x => x.BrowserName.EqualsNoCase(browserName));
            if (webExtension is null)
            {
                Tracer.Error($"WebExtensionManager.TryGetWebExtensionByBrowserName({browserName}) failed. No registered plugin matching this parameter found.");
                return false;
            }
            return true;
        }

        #endregion
    }
}
