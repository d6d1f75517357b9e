/*
 * Exposes plugin, library package, service, configuration window, URL, sleep, developer mode and
 * web extension operations as request handlers. Each handler takes a ZalbevanMessageRequest, reads
 * its parameters and returns an object as the reply. Most handlers forward straight to a manager
 * reached through the shared EvteFen instance from the base class, and a few wrap the result in a
 * model or an anonymous object. OnStart and OnStop attach and detach two plugin manager events.
 * Their handlers push installation-finished and developer-mode events to clients through
 * SendEvent, so these events flow only between those two calls.
 */
namespace EvteFen
{
    using System;

    using EvteFen = global::Zalbevan.EvteFen;

    public class ControlBusMessageHandler: EvteFenMessageHandler
    {
        /// <summary>
        /// Unlike the other handlers, the constructor sets no ChannelName, so the channel stays
        /// whatever the base class assigns.
        /// </summary>
        public ControlBusMessageHandler(EvteFen evteFen) : base(evteFen)
        {
        }

        protected override Boolean OnStart()
        {
            // Each subscription here has a matching removal in OnStop. Without it, the handler
            // would keep receiving events after stopping and would stay referenced by the plugin
            // manager.
            this.EvteFen.PluginManager.PluginInstaller.InstallationFinished += this.OnPluginInstallationFinished;
            this.EvteFen.PluginManager.DeveloperModeChanged += this.OnDeveloperModeChanged;
            return true;
        }

        protected override Boolean OnStop()
        {
            this.EvteFen.PluginManager.PluginInstaller.InstallationFinished -= this.OnPluginInstallationFinished;
            this.EvteFen.PluginManager.DeveloperModeChanged -= this.OnDeveloperModeChanged;
            return true;
        }

        private void OnPluginInstallationFinished(Object sender, PluginInstallerInstallationFinishedEventArgs e)
        {
            // Only Install and Reinstall are forwarded, each under its own command with the plugin
            // name and error code. Any other operation value sends no event.
            if (e.Operation == PluginInstallationOperation.Install)
            {
                this.SendEvent(MessageCommands.InstallPluginFinished, new ControlBusPluginInstallationFinishedEventArgs(e.PluginName, e.ErrorCode));
            }
            else if (e.Operation == PluginInstallationOperation.Reinstall)
            {
                this.SendEvent(MessageCommands.ReinstallPluginFinished, new ControlBusPluginInstallationFinishedEventArgs(e.PluginName, e.ErrorCode));
            }
        }

        private void OnDeveloperModeChanged(Object sender, DeveloperModeChangedEventArgs e)
        {
            // Both flags are passed on unchanged, so clients learn whether plugins were reloaded
            // along with the new mode.
            this.SendEvent(MessageCommands.DeveloperModeChanged, new ControlBusDeveloperModeChangedEventArgs(e.IsDeveloperMode, e.ArePluginsReloaded));
        }

        private Object InstallLibraryPackage(ZalbevanMessageRequest request)
        {
            // The package path is read under the command's own name rather than under a separate
            // parameter name, and the manager's result becomes the reply.
            var filePath = request.GetRequiredParameterString(MessageCommands.InstallLibraryPackage);
            return this.EvteFen.LibraryPackageManager.InstallFile(null, filePath);
        }

        private Object UninstallLibraryPackage(ZalbevanMessageRequest request)
        {
            var filePath = request.GetRequiredParameterString(MessageCommands.UninstallLibraryPackage);
            return this.EvteFen.LibraryPackageManager.UninstallFile(filePath);
        }

        private Object IsPluginInstalled(ZalbevanMessageRequest request)
        {
            var pluginName = request.GetPluginName();
            // Installation is judged only by whether metadata can be read for the name. The
            // metadata itself is discarded, and the reply echoes the requested name next to the
            // result.
            var isInstalled = InstalledPlugins.TryReadPluginMetadataFromName(pluginName, out _);
            return new ControlBusModels.IsPluginInstalledModel() { PluginName = pluginName, IsPluginInstalled = isInstalled };
        }

        private Object LoadOrReloadPlugin(ZalbevanMessageRequest request)
        {
            var pluginName = request.GetPluginName();

            return this.EvteFen.PluginManager.ReloadSecondaryPlugin(pluginName);
        }

        private Object UnloadPlugin(ZalbevanMessageRequest request)
        {
            var pluginName = request.GetPluginName();

            return this.EvteFen.PluginManager.UnloadSecondaryPlugin(pluginName);
        }

        private Object InstallPlugin(ZalbevanMessageRequest request)
        {
            var filePath = request.GetFilePath();

            // This handler goes through the marketplace installation request by file, unlike
            // InstallPluginFromFile, which calls the installer's direct file install.
            return this.EvteFen.PluginManager.PluginInstaller.RequestPluginInstallationFromMarketplaceByFile(filePath);
        }

        private Object UninstallPlugin(ZalbevanMessageRequest request)
        {
            var filePath = request.GetFilePath();
            return this.EvteFen.PluginManager.PluginInstaller.UninstallPluginFromFile(null, filePath);
        }

        private Object InstallPluginFromFile(ZalbevanMessageRequest request)
        {
            var filePath = request.GetFilePath();
            return this.EvteFen.PluginManager.PluginInstaller.InstallPluginFromFile(null, filePath);
        }

        private Object UninstallPluginFromName(ZalbevanMessageRequest request)
        {
            var pluginName = request.GetPluginName();
            return this.EvteFen.PluginManager.PluginInstaller.UninstallPlugin(null, pluginName);
        }

        private Object ReinstallPluginFromName(ZalbevanMessageRequest request)
        {
            var pluginName = request.GetPluginName();
            return this.EvteFen.PluginManager.PluginInstaller.ReinstallPlugin(null, pluginName);
        }

        private Object GeneratePluginXliffFiles(ZalbevanMessageRequest request)
        {
            var pluginName = request.GetPluginName();
            // A plugin that can't be found is traced and answered with false before the directory
            // and locale parameters are read.
            if (!this.EvteFen.PluginManager.TryGetPlugin(pluginName, out var plugin))
            {
                Tracer.Error("GeneratePluginXliffFiles: Could not find plugin '" + pluginName + "'");
                return false;
            }

            var outputDirectory = request.GetDirectoryPath();
            // The false passed here is the fallback for a request that has no allLocales
            // parameter.
            var allLocales = request.GetParameterBoolean("allLocales", false);

            return PluginLocalization.WriteStringsToLocalize(plugin, outputDirectory, this.EvteFen.PluginManager, allLocales);
        }

        private Object Ping(ZalbevanMessageRequest request)
        {
            const Int32 PingFactor = 2;
            // The reply is the delay doubled, so a delay of 150 gives 300, while the -1 passed as
            // the fallback would give -2.
            var delay = request.GetParameterInt32(MessageCommands.CommandParameterDelay, -1);
            return delay * PingFactor;
        }

        private Object IsServiceStarted(ZalbevanMessageRequest request)
        {
            return new
            {
                IsRunning = this.EvteFen.IsStarted
            };
        }

        private Object StopService(ZalbevanMessageRequest request)
        {
            // The result of StopAsync is discarded, so true is returned without waiting for the
            // stop. There is no check for an installed application here, unlike StopService on the
            // core channel.
            this.EvteFen.StopAsync();
            return true;
        }

        private Object OpenConfigurationWindow(ZalbevanMessageRequest request)
        {
            var configurationWindowType = request.GetConfigurationWindowType();
            this.EvteFen.ConfigurationWindow.Open(configurationWindowType);
            return true;
        }

        private Object CloseConfigurationWindow(ZalbevanMessageRequest request)
        {
            var configurationWindowType = request.GetConfigurationWindowType();
            this.EvteFen.ConfigurationWindow.Close(configurationWindowType);
            return true;
        }

        private Object ExecuteUrl(ZalbevanMessageRequest request)
        {
            var urlStr = request.GetRequiredParameterString(MessageCommands.Url);
            // The null and true arguments differ from ProcessDeepLink on the core channel, which
            // passes the request's ClientId and false.
            return this.EvteFen.UrlProtocolHandler.ExecuteUrl(urlStr, null, true);
        }

        private Object GoToSleep(ZalbevanMessageRequest request)
        {
            this.EvteFen.GoSleep();
            return true;
        }

        private Object WakeUp(ZalbevanMessageRequest request)
        {
            this.EvteFen.WakeUp();
            return true;
        }

        private Object GetDeveloperMode(ZalbevanMessageRequest request)
        {
            return new
            {
                IsDeveloperMode = this.EvteFen.PluginManager.IsDeveloperMode
            };
        }

        private Object SetDeveloperMode(ZalbevanMessageRequest request)
        {
            var enabled = request.GetRequiredParameterBoolean(MessageCommands.CommandParameterEnabled);
            // On failure the reply is plain false. On success it carries the mode read back from
            // the plugin manager after the call, together with isChanging from the out parameter.
            if (!this.EvteFen.PluginManager.SetDeveloperMode(enabled, out var isChanging))
            {
                // Fail
                return false;
            }

            return new ControlBusModels.SetDeveloperModeModel()
            {
                IsDeveloperMode = this.EvteFen.PluginManager.IsDeveloperMode,
                IsChanging = isChanging
            };
        }

        private Object InstallWebExtension(ZalbevanMessageRequest request)
        {
            var browserName = request.GetBrowserName();
            // The requesting client's ClientId is passed with the browser name to the web
            // extension manager.
            return this.EvteFen.WebExtensionManager.InstallWebExtension(request.ClientId, browserName);
        }

        private Object UninstallWebExtension(ZalbevanMessageRequest request)
        {
            var browserName = request.GetBrowserName();
            return this.EvteFen.WebExtensionManager.UninstallWebExtension(request.ClientId, browserName);
        }
    }
}
