/*
 * Maps client requests for plugin installation onto the plugin manager's installer and relays the
 * installer's events back. Request handlers take package ids, a plugin name or a file path from
 * the request and pass them along with the request's client id. Installation started and finished
 * events, and changes to the list of applications to close, go only to the client whose id is on
 * the event arguments. Parse-file and marketplace-install requests raised by the installer are
 * sent with SendEvent, which takes no client id.
 */
namespace EvteFen
{
    using System;

    using Newtonsoft.Json;

    public partial class PluginManagementMessageHandler : EvteFenMessageHandler
    {
        private Object GetPluginsForMarketplacePackages(ZalbevanMessageRequest request)
        {
            var packageNameArray = request.GetDataAsPackageIdArray();
            // DeviceType.None is passed as the device type for both plugin lookups, here and in
            // GetPluginsForInstalledApplications.
            return this.EvteFen.PluginManager.PluginInstaller.GetPluginsForMarketplacePackages(request.ClientId, DeviceType.None, packageNameArray);
        }

        private Object GetPluginsForInstalledApplications(ZalbevanMessageRequest request)
        {
            return this.EvteFen.PluginManager.PluginInstaller.GetPluginsForInstalledApplications(request.ClientId, DeviceType.None);
        }

        private Object InstallPluginFromMarketplace(ZalbevanMessageRequest request)
        {
            // The package id is a required parameter, read through GetRequiredParameterString.
            var packageId = request.GetRequiredParameterString(ServiceStrings.PackageId);
            return this.EvteFen.PluginManager.PluginInstaller.InstallPluginFromMarketplace(request.ClientId, packageId);
        }

        private void OnInstallPluginFromMarketplaceRequest(Object sender, InstallPluginFromMarketplaceRequestEventArgs e)
        {
            this.SendEvent(ServiceStrings.InstallPluginFromMarketplaceRequest, e);
        }

        private Object InstallPluginsFromMarketplace(ZalbevanMessageRequest request)
        {
            var packageNameArray = request.GetDataAsPackageIdArray();
            return this.EvteFen.PluginManager.PluginInstaller.InstallPluginsFromMarketplace(request.ClientId, packageNameArray);
        }

        private Object CancelPluginInstallationFromMarketplace(ZalbevanMessageRequest request)
        {
            return this.EvteFen.PluginManager.PluginInstaller.CancelPluginInstallationFromMarketplace(request.ClientId);
        }

        private void OnParsePluginPackageFileRequest(Object sender, ParsePluginPackageFileRequestEventArgs e)
        {
            // Only the file path is sent to clients, under the name dataFilePath.
            var dataToSend = new { dataFilePath = e.FilePath };
            this.SendEvent(ServiceStrings.ParsePluginPackageFileRequest, dataToSend);
        }

        private Object ParsePluginPackageFile(ZalbevanMessageRequest request)
        {
            var filePath = request.GetExistingFilePath();
            // A null result from the installer becomes a ZalbevanException with
            // PluginPackageManagementRequestNotCompleted, so the client always gets either a
            // parsed result or an error.
            return this.EvteFen.PluginManager.PluginInstaller.ParsePluginPackageFile(request.ClientId, filePath) ?? throw new ZalbevanException(ServiceStrings.FailedToParsePluginPackageFile, ZalbevanErrorCodes.PluginPackageManagementRequestNotCompleted);
        }

        private void OnPluginInstallationStarted(Object sender, PluginInstallerInstallationStartedEventArgs e)
        {
            var dataToSend = new { pluginName = e.PluginName, packageName = e.PackageName, operation = e.Operation };
            // The event goes only to the client that started the installation, identified by
            // e.ClientId.
            this.SendClientEvent(e.ClientId, ServiceStrings.PluginInstallationStartedEvent, dataToSend);
        }

        private void OnPluginInstallationFinished(Object sender, PluginInstallerInstallationFinishedEventArgs e)
        {
            // The finished event adds the plugin version and the error code and message to the
            // fields of the started event.
            var dataToSend = new { pluginName = e.PluginName, packageName = e.PackageName, operation = e.Operation, version = e.PluginVersion, errorCode = e.ErrorCode, errorMessage = e.ErrorMessage };
            this.SendClientEvent(e.ClientId, ServiceStrings.PluginInstallationFinishedEvent, dataToSend);
        }

        private Object UninstallPlugin(ZalbevanMessageRequest request)
        {
            var pluginName = request.GetPluginName();
            return this.EvteFen.PluginManager.PluginInstaller.UninstallPlugin(request.ClientId, pluginName);
        }

        private Object StartPluginApplicationsCheck(ZalbevanMessageRequest request)
        {
            // A non-empty PackageName parameter takes precedence. Only when it is missing or empty
            // is the request data read as an array of package ids.
            var packageName = request.GetParameterString(ServiceStrings.PackageName, null);

            if (!String.IsNullOrEmpty(packageName))
            {
                return this.EvteFen.PluginManager.PluginInstaller.ApplicationsToClose.Start(request.ClientId, packageName);
            }

            var packageNameArray = request.GetDataAsPackageIdArray();
            return this.EvteFen.PluginManager.PluginInstaller.ApplicationsToClose.Start(request.ClientId, packageNameArray);
        }

        private Object CancelPluginApplicationsCheck(ZalbevanMessageRequest request)
        {
            this.EvteFen.PluginManager.PluginInstaller.ApplicationsToClose.Cancel(request.ClientId);
            // Always reports true; Cancel returns no result that is passed on.
            return true;
        }

        private void OnPluginApplicationsToCloseListChanged(Object sender, PluginApplicationsToCloseEventArgs e)
        {
            this.SendClientEvent(e.ClientId, ServiceStrings.PluginApplicationListChangedEvent, e);
        }
    }
}
