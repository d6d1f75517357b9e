/*
 * Serves control-bus requests by turning each request's parameters into a call on the EvteFen
 * service and returning that call's result as the response value. The calls go to the plugin
 * manager, plugin installer, library package manager, configuration window, URL handler, web
 * extension manager or lifecycle methods. The handler is built with a null channel, unlike the
 * other handlers here. Between OnStart and OnStop it listens to the plugin installer and forwards
 * finished plugin installs and uninstalls to clients as events.
 */
namespace EvteFen
{
    public class ControlBusMessageHandler : EvteFenMessageHandler
    {
        public ControlBusMessageHandler(EvteFen evteFen)
            : base(evteFen, null)
        {
        }

        protected override bool OnStart()
        {
            // The subscription made here must be removed in OnStop with the same method; otherwise
            // installer events would keep being forwarded after the handler stops.
            this.EvteFen.PluginManager.PluginInstaller.InstallationFinished += OnPluginInstallationFinished;

            return true;
        }

        protected override bool OnStop()
        {
            this.EvteFen.PluginManager.PluginInstaller.InstallationFinished -= OnPluginInstallationFinished;

            return true;
        }

        private void OnPluginInstallationFinished(object sender, PluginInstallerInstallationFinishedEventArgs e)
        {
            // Only installation and uninstallation are forwarded, and any other operation value is
            // dropped without an event. Both events carry the plugin name and the installer's
            // error code in the same argument type.
            if (e.Operation == PluginInstallerOperations.PluginInstallation)
            {
                this.SendEvent(ServiceConsts.PluginInstalldEvent, new ControlBusPluginInstallationFinishedEventArgs(e.PluginName, e.ErrorCode));
            }
            else if (e.Operation == PluginInstallerOperations.PluginUninstallation)
            {
                this.SendEvent(ServiceConsts.PluginUninstalldEvent, new ControlBusPluginInstallationFinishedEventArgs(e.PluginName, e.ErrorCode));
            }
        }

        private object InstallLibraryPackage(ZalbevanMessageRequest request)
        {
            var filePath = request.GetRequiredParameterString(ServiceConsts.FilePathPath);

            return this.EvteFen.LibraryPackageManager.InstallFile(null, filePath);
        }

        private object UninstallLibraryPackage(ZalbevanMessageRequest request)
        {
            var name = request.GetRequiredParameterString(ServiceConsts.NamePath);

            return this.EvteFen.LibraryPackageManager.UninstallFile(name);
        }

        private object IsPluginInstalled(ZalbevanMessageRequest request)
        {
            var pluginName = request.GetPluginName();
            // Only the success flag is used and the metadata read into plmd is discarded, so the
            // answer says whether metadata could be read for that name.
            var isInstalled = InstalledPlugins.TryReadPluginMetadataFromName(pluginName, out var plmd);

            return new ControlBusModels.IsPluginInstalledModel() { PluginName = pluginName, IsPluginInstalled = isInstalled };
        }

        private object LoadOrReloadPlugin(ZalbevanMessageRequest request)
        {
            var pluginName = request.GetPluginName();

            return this.EvteFen.PluginManager.LoadOrReloadSecondaryPlugin(pluginName);
        }

        private object UnloadPlugin(ZalbevanMessageRequest request)
        {
            var pluginName = request.GetPluginName();

            return this.EvteFen.PluginManager.UnloadPlugin(pluginName);
        }

        private object InstallPlugin(ZalbevanMessageRequest request)
        {
            var filePath = request.GetFilePath();

            // Unlike InstallPluginFromFile, this goes through the installer's marketplace request
            // path for the file.
            return this.EvteFen.PluginManager.PluginInstaller.RequestPluginInstallationFromMarketplaceByFile(filePath);
        }

        private object UninstallPlugin(ZalbevanMessageRequest request)
        {
            var filePath = request.GetFilePath();

            return this.EvteFen.PluginManager.PluginInstaller.UninstallPluginFromFile(null, filePath);
        }

        private object InstallPluginFromFile(ZalbevanMessageRequest request)
        {
            var filePath = request.GetFilePath();

            return this.EvteFen.PluginManager.PluginInstaller.InstallPluginFromFile(null, filePath);
        }

        private object UninstallPluginFromName(ZalbevanMessageRequest request)
        {
            var pluginName = request.GetPluginName();

            return this.EvteFen.PluginManager.PluginInstaller.UninstallPlugin(null, pluginName);
        }

        private object ReinstallPluginFromName(ZalbevanMessageRequest request)
        {
            var pluginName = request.GetPluginName();

            return this.EvteFen.PluginManager.PluginInstaller.ReinstallPlugin(null, pluginName);
        }

        private object GeneratePluginXliffFiles(ZalbevanMessageRequest request)
        {
            var pluginName = request.GetPluginName();
            // XLIFF output needs a loaded plugin instance; if the name is not loaded, the error is
            // traced and false is returned instead of throwing.
            if (!this.EvteFen.PluginManager.TryGetPlugin(pluginName, out var plugin))
            {
                Tracer.Error("PLUGIN_LOCALIZATION\tCannot find the plugin '" + pluginName + "', it's not loaded in the service");
                return false;
            }

            var directory = request.GetDirectoryPath();
            // flatTree defaults to false when the request omits it.
            var flatTree = request.GetParameterBoolean(ServiceConsts.FlatTreePath, false);
            return PluginLocalization.WriteStringsToLocalize(plugin, directory, this.EvteFen.PluginManager, flatTree);
        }

        private object Ping(ZalbevanMessageRequest request)
        {
            // A missing times parameter defaults to -1, and the reply is the count times 160:
            // times 3 gives 480, and an absent value gives -160.
            var times = request.GetParameterInt32(ServiceConsts.TimesPath, -1);

            return times * 160;
        }

        private object IsServiceStarted(ZalbevanMessageRequest request)
            => this.EvteFen.IsStarted;

        private object StopService(ZalbevanMessageRequest request)
        {
            // The stop is started without waiting on StopAsync, so true is returned while the
            // service may still be stopping.
            this.EvteFen.StopAsync();
            return true;
        }

        private object OpenConfigurationWindow(ZalbevanMessageRequest request)
        {
            var type = request.GetConfigurationWindowType();

            this.EvteFen.ConfigurationWindow.Open(type);

            return true;
        }

        private object CloseConfigurationWindow(ZalbevanMessageRequest request)
        {
            var type = request.GetConfigurationWindowType();

            this.EvteFen.ConfigurationWindow.Close(type);

            return true;
        }

        private object ExecuteUrl(ZalbevanMessageRequest request)
        {
            var url = request.GetRequiredParameterString(ServiceConsts.UrlPath);

            return this.EvteFen.UrlProtocolHandler.ExecuteUrl(url, null);
        }

        private object GoToSleep(ZalbevanMessageRequest request)
        {
            this.EvteFen.GoSleep();

            return true;
        }

        private object WakeUp(ZalbevanMessageRequest request)
        {
            this.EvteFen.WakeUp();

            return true;
        }

        private object InstallWebExtension(ZalbevanMessageRequest request)
        {
            var browserName = request.GetBrowserName();

            return this.EvteFen.WebExtensionManager.InstallWebExtension(request.ClientId, browserName);
        }

        private object UninstallWebExtension(ZalbevanMessageRequest request)
        {
            var browserName = request.GetBrowserName();

            return this.EvteFen.WebExtensionManager.UninstallWebExtension(request.ClientId, browserName);
        }
    }
}
