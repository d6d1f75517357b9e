/*
 * Keeps the browser-extension plugins known to the plugin manager wired to the message server, and
 * registers one shared event source for them. Start walks the loaded plugins, builds a
 * WebExtension record and a message-handler channel for each WebExtensionPlugin, extracts the
 * embedded event-source files, and then hooks plugin load, unload and installation events.
 * Messages travel both ways: a plugin's BrowserMessageSent is converted and handed to its channel,
 * and SendPluginMessage converts channel requests back into the plugin's ReceiveBrowserMessage.
 * Three case-insensitive dictionaries keyed by plugin name hold the shared state, and Start must
 * run before Stop or the install methods because it sets _pluginMgr.
 */
namespace EvteFen;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using EvteFen = global::Zalbevan.EvteFen;

// This class implements an Event Source component that manages the browser extension event source registration and communication.

public class WebExtensionManager : EvteFenManagerBase
{
    /// <summary>
    /// Assigned in Start from EvteFen.PluginManager and null before that, so Stop, the install
    /// methods and the plugin event handlers all depend on Start having run.
    /// </summary>
    private PluginManager _pluginMgr;

    private const EventSourceType EventSourceType = Service.EventSourceType.WebExtension;
    /// <summary>
    /// Serves both as the folder name under the temp directory for the extracted files and as the
    /// event-source name used by RemoveEventSource and RaiseEvent.
    /// </summary>
    private const String PluginFileName = "WebExtension___Default";

    public event EventHandler<WebExtensionInstallationFinishedEventArgs> WebExtensionInstallationFinished;
    public event EventHandler<WebExtensionUrlChangedEventArgs> UrlChanged;

    /// <summary>
    /// These three maps are filled together in AddWebExtension and emptied together in
    /// RemoveWebExtension, all keyed by plugin name without regard to case.
    /// </summary>
    private readonly DictionaryNoCase<WebExtension> _webExtensions = new();
    private readonly DictionaryNoCase<WebExtensionMessageHandler> _webExtensionMessageSenders = new();
    private readonly DictionaryNoCase<WebExtensionPlugin> _pluginInstances = new();

    public WebExtensionManager(INativeApi nativeApi, EvteFen evteFen)
        : base(nativeApi, evteFen)
    {
    }

    public void Start()
    {
        Tracer.Trace("Starting...");
        this._pluginMgr = this.EvteFen.PluginManager;
        // Non-web plugins in the loop below are skipped by the type test in AddWebExtension.
        this._webExtensions.Clear();
        foreach (var plugin in this._pluginMgr.Plugins)
        {
            this.AddWebExtension(plugin);
        }

        this.AddEventSource();

        // Hooked after the existing plugins are added, so plugins loaded from here on arrive
        // through OnPluginLoaded instead of the loop above.
        this._pluginMgr.PluginLoaded += this.OnPluginLoaded;
        this._pluginMgr.PluginUnloaded += this.OnPluginUnloaded;
        this._pluginMgr.PluginInstaller.InstallationFinished += this.OnPluginInstallationFinished;
        Tracer.Trace("Started.");
    }

    public void Stop()
    {
        Tracer.Trace("Stopping...");
        // Unhooking first stops load and unload events from changing the maps while the loop below
        // tears them down.
        this._pluginMgr.PluginLoaded -= this.OnPluginLoaded;
        this._pluginMgr.PluginUnloaded -= this.OnPluginUnloaded;
        this._pluginMgr.PluginInstaller.InstallationFinished -= this.OnPluginInstallationFinished;
        // The keys are copied to an array because RemoveWebExtension deletes from _webExtensions,
        // and changing a dictionary while enumerating it would throw.
        var webExtensionPluginNames = this._webExtensions.Keys.ToArray();
        for (var i = 0; i < webExtensionPluginNames.Length; ++i)
        {
            var webExtensionPluginName = webExtensionPluginNames[i];
            this.RemoveWebExtension(webExtensionPluginName);
        }

        this._webExtensions.Clear();

        this.RemoveEventSource();
        Tracer.Trace("Stopped.");
    }

    /// <summary>
    /// Returns false when the name is already in either lookup or when the plugin is not a
    /// WebExtensionPlugin. The duplicate checks run before the type test, so a non-web plugin with
    /// an existing name is logged as an error rather than silently ignored.
    /// </summary>
    internal Boolean AddWebExtension(Plugin plugin)
    {
        if (this._webExtensions.ContainsKey(plugin.Name))
        {
            Tracer.Error("The web extension plugin '" + plugin.Name + "' already exists.");
            return false;
        }

        if (this._webExtensionMessageSenders.ContainsKey(plugin.Name))
        {
            Tracer.Error("The web extension plugin '" + plugin.Name + "' already exists.");
            return false;
        }

        if (plugin is not WebExtensionPlugin wePlugin)
        {
            return false;
        }

        // WebExtension.PluginName comes from wePlugin.Name, so all three maps below share the same
        // key.
        var webExtension = new WebExtension(wePlugin.BrowserName, wePlugin.Name);
        var messageSender = new WebExtensionMessageHandler(this.EvteFen, this, webExtension);

        // Add the message sender as a channel in the message server.
        this.EvteFen.MessageServer.AddChannel(messageSender);

        // Keep a reference to the web extension.
        this._webExtensions[webExtension.PluginName] = webExtension;

        // Keep a reference to the message sender.
        this._webExtensionMessageSenders[webExtension.PluginName] = messageSender;

        // Keep a reference to the plugin.
        this._pluginInstances[wePlugin.Name] = wePlugin;

        // Hook events.
        wePlugin.BrowserMessageSent += this.OnBrowserMessageSent;

        return true;
    }

    /// <summary>
    /// Unhooks and drops the plugin entry even when no WebExtension exists for the name. Returns
    /// true only when _webExtensions held the name, and the channel is removed from the message
    /// server by its ChannelName.
    /// </summary>
    internal Boolean RemoveWebExtension(String pluginName)
    {
        // Unhook events.
        if (this._pluginInstances.TryGetValue(pluginName, out var pluginMgr))
        {
            pluginMgr.BrowserMessageSent -= this.OnBrowserMessageSent;
            this._pluginInstances.Remove(pluginName);
        }

        // Remove the web extension.
        if (this._webExtensions.TryGetValue(pluginName, out var webExtension))
        {
            // Remove the message sender.
            if (this._webExtensionMessageSenders.TryGetValue(pluginName, out var messageSender))
            {
                // Stop the message sender.
                this.EvteFen.MessageServer.RemoveChannel(messageSender.ChannelName);
                
                this._webExtensionMessageSenders.Remove(pluginName);
            }

            this._webExtensions.Remove(pluginName);

            return true;
        }

        return false;
    }

    private void OnPluginLoaded(Object s, PluginLoadedEventArgs e)
    {
        // The result of AddWebExtension is ignored, so loading a plugin that is not a web
        // extension changes nothing here.
        if (this._pluginMgr.TryGetPlugin(e.PluginName, out var plugin))
        {
            this.AddWebExtension(plugin);
        }
    }

    private void OnPluginUnloaded(Object s, PluginUnloadedEventArgs e)
    {
        this.RemoveWebExtension(e.PluginName);
    }

    /// <summary>
    /// Carries messages from a plugin toward its browser channel, the opposite direction to
    /// SendPluginMessage.
    /// </summary>
    private void OnBrowserMessageSent(Object s, WebExtensionMessageEventArgs e)
    {
        this.SendBrowserMessage(e.PluginName, e.Message);
    }

    private void SendBrowserMessage(String pluginName, WebExtensionMessage message)
    {
        // Find the plugin.
        if (this._webExtensionMessageSenders.TryGetValue(pluginName, out var sender))
        {
            var request = ConvertToZalbevanMessageRequest(message);
            sender.SendPluginMessage(request);
            return;
        }

        // A message from a plugin that has no sender, for example one removed in the meantime, is
        // dropped after logging rather than thrown.
        Tracer.Error("No message sender found for plugin '" + pluginName + "'.");
    }

    /// <summary>
    /// Carries requests from a channel into the plugin. Any exception the plugin throws is caught
    /// and logged, so it never propagates back to the caller.
    /// </summary>
    internal void SendPluginMessage(String pluginName, ZalbevanMessageRequest request)
    {
        // Find the plugin.
        if (this._pluginInstances.TryGetValue(pluginName, out var plugin))
        {
            try
            {
                plugin.ReceiveBrowserMessage(ConvertToWebExtensionMessage(request));
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "The browser message was not received by the plugin '" + pluginName + "'.");
            }
        }
        else
        {
            Tracer.Error("The plugin '" + pluginName + "' was not found.");
        }
    }

    /// <summary>
    /// Copies the name and every parameter through the indexer, so a key that repeats keeps its
    /// last value. ConvertToWebExtensionMessage below does the reverse mapping.
    /// </summary>
    internal static ZalbevanMessageRequest ConvertToZalbevanMessageRequest(WebExtensionMessage message)
    {
        var request = new ZalbevanMessageRequest(message.Name);
        foreach (var keyValuePair in message.Parameters)
        {
            request.Parameters[keyValuePair.Key] = keyValuePair.Value;
        }

        return request;
    }

    internal static WebExtensionMessage ConvertToWebExtensionMessage(ZalbevanMessageRequest request)
    {
        var message = new WebExtensionMessage(request.Name);
        foreach (var keyValuePair in request.Parameters)
        {
            message.Parameters[keyValuePair.Key] = keyValuePair.Value;
        }

        return message;
    }

    /// <summary>
    /// Extracts the embedded files into the PluginFileName folder, then reads and registers the
    /// event source. A missing embedded resource throws out of Start, while a failed read only logs
    /// a warning and leaves the event source unregistered.
    /// </summary>
    private void AddEventSource()
    {
        // Copy the manifest file.
        var manifestFile = Path.Combine(Helpers.GetZalbevanTempDirectory(), PluginFileName);

        CopyEmbeddedFile(@"Actions\Actions.yaml", @"Embedded\WebExtension\Actions.yaml");
        CopyEmbeddedFile(@"Images\Images.yaml", @"Embedded\WebExtension\Images.yaml");
        CopyEmbeddedFile(@"ZalbevanPlugin.xml", @"Embedded\WebExtension\Plugin.xml");
        // The event source itself (the events the message handler raises), read below from the package folder of the manifest path.
        CopyEmbeddedFile(Path.Combine(this.EvteFen.EvteFenPluginsPackageDirectoryName, EventSourceManager.DefaultPluginEventSourceFileName), @"Embedded\WebExtension\DefaultEventSource.yaml");

        // manifestFile is the extraction folder itself, the same path the copies below write
        // under.
        if (this.EvteFen.EventSourceManager.TryReadPluginEventSourceFile(manifestFile, out var eventSource))
        {
            Tracer.Trace($"Registering WebExtension event source {eventSource.Name} with {eventSource.Events.Count} async events.");
            this.EvteFen.EventSourceManager.AddEventSource(eventSource);
        }
        else
        {
            Tracer.Warning("Failed to read the browser extension manifest file.");
        }

        static void CopyEmbeddedFile(String filePath, String resourcePath)
        {
            // Backslashes become the platform separator, so on Unix "Actions\Actions.yaml" becomes
            // "Actions/Actions.yaml".
            var fullFilePath = Path.Combine(Helpers.GetZalbevanTempDirectory(), PluginFileName, filePath.Replace('\\', Path.DirectorySeparatorChar));

            // An existing file is never overwritten, so files extracted by an earlier Start are
            // kept as they are.
            if (File.Exists(fullFilePath))
            {
                return;
            }

            var srcPath = EmbeddedResources.FindFile(resourcePath);
            if (String.IsNullOrEmpty(srcPath))
            {
                throw new ZalbevanException("The embedded resource '" + resourcePath + "' was not found.", ZalbevanErrorCodes.FileNotFound, null);
            }

            EmbeddedResources.ExtractFile(srcPath, fullFilePath);
        }
    }

    private void RemoveEventSource()
    {
        // Uses the same type and PluginFileName pair as RaiseEvent, matching the source registered
        // in AddEventSource.
        this.EvteFen.EventSourceManager.RemoveEventSource(Service.EventSourceType.WebExtension, PluginFileName);
    }

    internal void RaiseEvent(String eventName)
    {
        this.EvteFen.EventSourceManager.SendEvent(Service.EventSourceType.WebExtension, PluginFileName, eventName);
    }

    internal void RaiseUrlChangedEvent(WebExtensionTabInfo tabInfo)
    {
        // The null-conditional call skips raising when there are no subscribers.
        this.UrlChanged?.BeginInvoke(this, new WebExtensionUrlChangedEventArgs(tabInfo));
    }

    /// <summary>
    /// Returns true once the background task is started, not when the install finishes; the outcome
    /// arrives later through WebExtensionInstallationFinished. Returns false when no extension
    /// matches the browser name or it has no package path.
    /// </summary>
    public Boolean InstallWebExtension(String clientId, String browserName)
    {
        if (this.TryGetWebExtensionByBrowserName(browserName, out var webExtension))
        {
            if (webExtension.TryGetPluginPackageFilePath(out var webExtensionPackage))
            {
                var fileName = Path.GetFileName(webExtensionPackage);
                Tracer.Trace("Installing web extension package '" + fileName + "'...");

                // Stored so the finished event can report which client asked. A second call before
                // completion overwrites it.
                webExtension.OperationClientId = clientId;

                // Use a background thread to install the plugin.
                Helpers.StartNewTask(() =>
                {
                    // Chooses reinstall or fresh install by whether the plugin manager currently
                    // has the plugin.
                    if (this._pluginMgr.PluginExists(webExtension.PluginName))
                    {
                        Tracer.Trace("Reinstalling web extension package '" + fileName + "'...");
                        this._pluginMgr.PluginInstaller.ReinstallPluginFromFile(clientId, webExtensionPackage);
                    }
                    else
                    {
                        Tracer.Trace("Installing new web extension package '" + fileName + "'...");
                        this._pluginMgr.PluginInstaller.InstallPluginFromFile(clientId, webExtensionPackage);
                    }
                }, TaskCreationOptions.LongRunning);

                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Mirrors InstallWebExtension: it returns true once the task starts, and the result comes
    /// through WebExtensionInstallationFinished.
    /// </summary>
    public Boolean UninstallWebExtension(String clientId, String browserName)
    {
        if (this.TryGetWebExtensionByBrowserName(browserName, out var webExtension))
        {
            if (webExtension.TryGetPluginPackageFilePath(out var webExtensionPackage))
            {
                var fileName = Path.GetFileName(webExtensionPackage);
                Tracer.Trace("Uninstalling web extension package '" + fileName + "'...");

                webExtension.OperationClientId = clientId;

                // Use a background thread to uninstall the plugin.
                Helpers.StartNewTask(() =>
                {
                    if (this._pluginMgr.PluginExists(webExtension.PluginName))
                    {
                        this._pluginMgr.PluginInstaller.UninstallPlugin(clientId, webExtension.PluginName);
                    }
                    else
                    {
                        // When the plugin is not installed there is nothing to remove, so the
                        // finished event is raised at once as a successful uninstall.
                        this.InvokeWebExtensionInstallationFinishedEvent(webExtension, PluginInstallationOperation.Uninstall, true);
                    }
                }, TaskCreationOptions.LongRunning);

                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Events for plugin names this class does not track are ignored. An ErrorCode of 0 counts as
    /// success and any other value as failure.
    /// </summary>
    private void OnPluginInstallationFinished(Object s, PluginInstallerInstallationFinishedEventArgs e)
    {
        if (this._webExtensions.TryGetValue(e.PluginName, out var webExtension))
        {
            var success = e.ErrorCode == 0;

            if (success)
            {
                Tracer.Trace($"Web extension plugin {e.Operation.ToString().ToLowerInvariant()} succeeded for browser '{webExtension.BrowserName}'. Plugin '{e.PluginName}', version '{e.PluginVersion}'.");
            }
            else
            {
                Tracer.Error($"Web extension plugin {e.Operation.ToString().ToLowerInvariant()} failed for browser '{webExtension.BrowserName}'. Error Code: {e.ErrorCode}, Error: {e.ErrorMessage}.");
            }

            this.InvokeWebExtensionInstallationFinishedEvent(webExtension, e.Operation, success);
        }
    }

    private void InvokeWebExtensionInstallationFinishedEvent(WebExtension webExtension, PluginInstallationOperation operation, Boolean isSuccessful)
    {
        this.WebExtensionInstallationFinished?.BeginInvoke(this, new WebExtensionInstallationFinishedEventArgs(webExtension.OperationClientId, webExtension, operation, isSuccessful));

        // Clearing the client id after raising means a later completion not started by
        // InstallWebExtension or UninstallWebExtension carries a null client id.
        webExtension.OperationClientId = null;
    }

    private Boolean TryGetWebExtensionByBrowserName(String browserName, out WebExtension webExtension)
    {
        // Browser names are compared without regard to case. When several extensions share a
        // browser name, the first one in dictionary enumeration order wins.
        webExtension = this._webExtensions.Values.FirstOrDefault(x => x.BrowserName.EqualsNoCase(browserName));

        if (webExtension == null)
        {
            Tracer.Error("The plugin '" + browserName + "' does not exist or is not a web browser extension.");
            return false;
        }

        return true;
    }
}
