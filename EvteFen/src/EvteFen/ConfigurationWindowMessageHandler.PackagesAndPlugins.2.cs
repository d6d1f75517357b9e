/*
 * Handles configuration-window requests for workspace page order, library packages, the message
 * center, plugins and the action editor, and relays the matching runtime events back to the
 * window. Each request method reads its inputs from the ZalbevanMessageRequest, passes them to a
 * manager on this.EvteFen or to a profile layout, and returns that result as the reply object.
 * Event handlers either use SendEvent, which takes no client id, or SendClientEvent, which targets
 * the ClientId carried by the event args. Long jobs run through Helpers.StartNewTask and reply
 * true at once, while action editor calls go through requestQueue.ProcessRequest.
 */
namespace EvteFen
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;
    using System.Text;

    using EvteFen.Devices.Zalbevan7Devices;

    public partial class ConfigurationWindowMessageHandler : EvteFenMessageHandler
    {
        /// <summary>
        /// Picks the layout by device family and reorders the pages of one page type inside a named
        /// workspace. If the layout reports success, the reply is a fresh WorkspaceModel built from
        /// the updated layout. If the layout reports failure, the reply is null, and any other
        /// device type throws.
        /// </summary>
        private object ChangeWorkspacePageOrder(ZalbevanMessageRequest request)
        {
            var deviceType = ZalbevanMessageRequestExtensions.GetDeviceType(request);
            var modeName = ZalbevanMessageRequestExtensions.GetModeName(request);
            var workspaceName = ZalbevanMessageRequestExtensions.GetWorkspaceName(request);
            var pageType = ZalbevanMessageRequestExtensions.GetPageType(request);
            // The page names come from the request's data payload as a string array, not from a
            // named parameter, and are passed on in the order received.
            var pageNames = ((ZalbevanMessageBase)request).GetDataAsStringArray();
            // The CT family is tested first, so a device type accepted by both family checks would
            // take this branch.
            if (deviceType.IsZalbevanCtFamily())
            {
                var layout = this.GetProfileLayout20(request);
                return layout.ChangeWorkspacePageOrder(modeName, workspaceName, pageType, pageNames) ? this.GetWorkspaceModel(layout, modeName, workspaceName) : null;
            }

            if (deviceType.IsZalbevanExtendedFamily())
            {
                var layout = this.GetProfileLayout70(request);
                // The extended layout takes its own page type, so the request's page type is
                // converted with an explicit cast before the call.
                return layout.ChangeWorkspacePageOrder(modeName, workspaceName, (ProfileLayoutWorkspace7PageType)pageType, pageNames) ? this.GetWorkspaceModel(layout, modeName, workspaceName) : null;
            }

            // The helper only builds the exception; throwing it here ends every path, so the
            // compiler needs no extra return.
            throw this.GetDeviceNotSupportedException(deviceType);
        }

        /// <summary>
        /// A null or empty workspace name returns null before any lookup is made. A name the layout
        /// cannot find also gives null, so callers get either a model or null and never an
        /// exception.
        /// </summary>
        private WorkspaceModel GetWorkspaceModel(ProfileLayout20 layout, string modeName, string workspaceName)
        {
            if (workspaceName.IsNullOrEmpty())
            {
                return null;
            }

            var workspace = layout.GetWorkspace(modeName, workspaceName);
            return workspace != null ? new WorkspaceModel(modeName, workspace) : null;
        }

        /// <summary>
        /// Relies on TryGetWorkspace alone; unlike the other overload, there is no separate
        /// empty-name check, so that case is left to the layout.
        /// </summary>
        private WorkspaceModel GetWorkspaceModel(ProfileLayout7 layout, string modeName, string workspaceName)
        {
            if (!layout.TryGetWorkspace(modeName, workspaceName, out var workspace))
            {
                return null;
            }

            return new WorkspaceModel(modeName, workspace);
        }

        /// <summary>
        /// Works only on the ProfileLayout20 layout and does no device-family dispatch; the
        /// layout's result is returned unchanged.
        /// </summary>
        private object SetHomeWorkspace(ZalbevanMessageRequest request)
        {
            var layout = this.GetProfileLayout20(request);
            var modeName = ZalbevanMessageRequestExtensions.GetModeName(request);
            var workspaceName = ZalbevanMessageRequestExtensions.GetWorkspaceName(request);
            return layout.SetHomeWorkspace(modeName, workspaceName);
        }

        /// <summary>
        /// Builds a message that names the rejected device type and the two accepted families, and
        /// attaches DeviceTypeNotSupported as the error code. It returns the exception rather than
        /// throwing it, so the caller controls where the throw happens.
        /// </summary>
        private Exception GetDeviceNotSupportedException(DeviceType deviceType)
        {
            var stringBuilder = new StringBuilder();
            stringBuilder.Append("deviceType (");
            stringBuilder.Append(deviceType);
            stringBuilder.Append(") must be ");
            stringBuilder.Append("Zalbevan.DeviceType.ZalbevanCtFamily");
            stringBuilder.Append(" or ");
            stringBuilder.Append("Zalbevan.DeviceType.ZalbevanExtendedFamily");
            stringBuilder.Append(".");

            return new ZalbevanException(stringBuilder.ToString(), ZalbevanErrorCodes.DeviceTypeNotSupported);
        }

        /// <summary>
        /// Passes the whole event args on under a fixed event name; the name string is what goes
        /// out with the message, so renaming it changes the event that is sent.
        /// </summary>
        private void OnLibraryPackageListChanged(object sender, LibraryPackageListChangedEventArgs eventArgs)
        {
            this.SendEvent("LibraryPackageListChanged", eventArgs);
        }

        private void OnLibraryPackageContentChanged(object sender, LibraryPackageContentChangedEventArgs eventArgs)
        {
            this.SendEvent("LibraryPackageContentChanged", eventArgs);
        }

        /// <summary>
        /// The package type is read from the request, and the manager's list for that type is
        /// returned as is.
        /// </summary>
        private object GetLibraryPackageList(ZalbevanMessageRequest request)
        {
            var packageType = ZalbevanMessageRequestExtensions.GetLibraryPackageType(request);
            return this.EvteFen.LibraryPackageManager.GetLibraryPackageList(packageType);
        }

        /// <summary>
        /// The local named modeName holds the library package name read from the request; it
        /// selects which package's content is returned.
        /// </summary>
        private object GetLibraryPackageContent(ZalbevanMessageRequest request)
        {
            var packageType = ZalbevanMessageRequestExtensions.GetLibraryPackageType(request);
            var modeName = ZalbevanMessageRequestExtensions.GetLibraryPackageName(request);
            return this.EvteFen.LibraryPackageManager.GetLibraryPackageContent(packageType, modeName);
        }

        /// <summary>
        /// Lists the packages of the requested type, then makes one content lookup per listed
        /// package and keeps list order. An empty list gives an empty result, and each lookup
        /// result is added without filtering.
        /// </summary>
        private object GetAllLibraryPackagesContent(ZalbevanMessageRequest request)
        {
            var packageType = ZalbevanMessageRequestExtensions.GetLibraryPackageType(request);
            var items = new List<LibraryPackageContent>();
            foreach (var package in this.EvteFen.LibraryPackageManager.GetLibraryPackageList(packageType))
            {
                var content = this.EvteFen.LibraryPackageManager.GetLibraryPackageContent(packageType, package.Name);
                items.Add(content);
            }
            return items;
        }

        /// <summary>
        /// Delete is carried out as an uninstall by type and name, and the manager's result becomes
        /// the reply.
        /// </summary>
        private object DeleteLibraryPackage(ZalbevanMessageRequest request)
        {
            var packageType = ZalbevanMessageRequestExtensions.GetLibraryPackageType(request);
            var packageName = ZalbevanMessageRequestExtensions.GetLibraryPackageName(request);
            return this.EvteFen.LibraryPackageManager.UninstallLibraryPackage(packageType, packageName);
        }

        /// <summary>
        /// Sent with SendClientEvent, so only the client whose id is in the event args gets it.
        /// </summary>
        private void OnInstallLibraryPackageFromMarketplaceRequest(object sender, InstallLibraryPackageFromMarketplaceRequestEventArgs eventArgs)
        {
            this.SendClientEvent(eventArgs.ClientId, "InstallLibraryPackageFromMarketplaceRequest", eventArgs);
        }

        /// <summary>
        /// The login check runs before the package id is read or any task is started. The install
        /// then runs on a separate task with a context object that holds this handler, the request
        /// and the package id. The reply is true as soon as the task is started, so it does not
        /// report the outcome of the install.
        /// </summary>
        private object InstallLibraryPackageFromMarketplace(ZalbevanMessageRequest request)
        {
            this.RequireLogin();
            // The package id is a required parameter, so a request without it fails here, before
            // any task exists.
            var packageId = ((ZalbevanMessageBase)request).GetRequiredParameterString("packageId");
            var context = new LibraryPackageMarketplaceInstallContext { handler = this, request = request, packageId = packageId };
            Helpers.StartNewTask<bool>(context.RunMarketplaceInstall);
            return true;
        }

        private void OnInstallProfileFromFileRequest(object sender, InstallProfileFromFileRequestEventArgs eventArgs)
        {
            this.SendEvent("InstallProfileFromFileRequest", eventArgs);
        }

        /// <summary>
        /// The file path is passed to the manager as received, and its parse result is the reply.
        /// </summary>
        private object ParseLibraryPackageFile(ZalbevanMessageRequest request)
        {
            var unvalidatedFilePath = ZalbevanMessageRequestExtensions.GetFileName(request);
            return this.EvteFen.LibraryPackageManager.ParseLibraryPackageFile(unvalidatedFilePath);
        }

        private void OnInstallLibraryPackageFromFileRequest(object sender, InstallLibraryPackageFromFileRequestEventArgs eventArgs)
        {
            this.SendEvent("InstallLibraryPackageFromFileRequest", eventArgs);
        }

        /// <summary>
        /// Follows the same start-and-return pattern as the marketplace install, with a file path
        /// in the context instead of a package id, but with no login check.
        /// </summary>
        private object InstallLibraryPackageFromFile(ZalbevanMessageRequest request)
        {
            var unvalidatedFilePath = ZalbevanMessageRequestExtensions.GetFileName(request);
            var context = new FileInstallContext { handler = this, request = request, filePath = unvalidatedFilePath };
            Helpers.StartNewTask<bool>(context.RunFileInstall);
            return true;
        }

        /// <summary>
        /// Download events carry a client id and are sent only to that client; started, progress
        /// and finished follow the same pattern.
        /// </summary>
        private void OnDownloadStarted(object sender, HttpDownloaderStartedEventArgs eventArgs)
        {
            this.SendClientEvent(eventArgs.ClientId, "DownloadStarted", eventArgs);
        }

        private void OnDownloadProgress(object sender, HttpDownloaderProgressEventArgs eventArgs)
        {
            this.SendClientEvent(eventArgs.ClientId, "DownloadProgress", eventArgs);
        }

        private void OnDownloadFinished(object sender, HttpDownloaderFinishedEventArgs eventArgs)
        {
            this.SendClientEvent(eventArgs.ClientId, "DownloadFinished", eventArgs);
        }

        /// <summary>
        /// Installation start and finish events are also sent only to the client named in the event
        /// args.
        /// </summary>
        private void OnLibraryPackageInstallationStarted(object sender, LibraryPackageInstallationStartedEventArgs eventArgs)
        {
            this.SendClientEvent(eventArgs.ClientId, "LibraryPackageInstallationStarted", eventArgs);
        }

        private void OnLibraryPackageInstallationFinished(object sender, LibraryPackageInstallationFinishedEventArgs eventArgs)
        {
            this.SendClientEvent(eventArgs.ClientId, "LibraryPackageInstallationFinished", eventArgs);
        }

        /// <summary>
        /// Starts the check and replies true without waiting for it; the reply does not say whether
        /// updates exist.
        /// </summary>
        private object StartLibraryPackageUpdateCheck(ZalbevanMessageRequest request)
        {
            this.EvteFen.LibraryPackageManager.StartLibraryPackageUpdateCheck();
            return true;
        }

        /// <summary>
        /// Sent to the window without a client id, unlike the per-client download and install
        /// events.
        /// </summary>
        private void OnLibraryPackageUpdatesAvailable(object sender, LibraryPackageUpdatesAvailableEventArgs eventArgs)
        {
            this.SendEvent("LibraryPackageUpdatesAvailable", eventArgs);
        }

        /// <summary>
        /// Only the new item is sent, not the full event args, and the window is then brought to
        /// its message center page. Each added item therefore activates that page.
        /// </summary>
        private void OnMessageCenterItemAdded(object sender, ZalbevanMessageCenterItemAddedEventArgs eventArgs)
        {
            this.SendEvent("MessageCenterItemAdded", eventArgs.Item);
            this.EvteFen.ConfigurationWindow.Activate(ConfigurationWindowType.MessageCenter);
        }

        private object GetMessageCenterItems(ZalbevanMessageRequest request)
        {
            return this.EvteFen.MessageCenter.GetItems();
        }

        /// <summary>
        /// Clears every item and always replies true.
        /// </summary>
        private object RemoveAllMessageCenterItems(ZalbevanMessageRequest request)
        {
            this.EvteFen.MessageCenter.Clear();
            return true;
        }

        /// <summary>
        /// The item id is required, and the reply is whatever RemoveItem returns for it.
        /// </summary>
        private object RemoveMessageCenterItem(ZalbevanMessageRequest request)
        {
            var id = ((ZalbevanMessageBase)request).GetRequiredParameterString("id");
            return this.EvteFen.MessageCenter.RemoveItem(id);
        }

        /// <summary>
        /// Merges plugin package keywords with the default categories into one list with
        /// case-insensitive duplicates removed and case-insensitive sort order. Package infos with
        /// null KeyWords add nothing. Example: keywords midi, MIDI and Zeta with a default of Alpha
        /// concatenate to midi, MIDI, Zeta, Alpha. Distinct keeps the first casing, giving midi,
        /// Zeta, Alpha, and sorting gives Alpha, midi, Zeta. Each category becomes a KeyedName
        /// whose key and name are the same string.
        /// </summary>
        private object GetPluginCategories(ZalbevanMessageRequest request)
        {
            return this.EvteFen.LibraryPackageManager
                .GetPackageInfos(LibraryPackageType.Plugin)
                .SelectMany(info => info.KeyWords ?? Enumerable.Empty<string>())
                .Where(keyWord => !MarketplacePackageInfo.DefaultCategories.Contains(keyWord))
                .Concat(MarketplacePackageInfo.DefaultCategories)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(category => category, StringComparer.OrdinalIgnoreCase)
                .Select(category => new KeyedName(category, category))
                .ToList();
        }

        /// <summary>
        /// Wraps the plugin resolved from the request in a PluginInfoModel built with this.EvteFen.
        /// </summary>
        private object GetPluginInfo(ZalbevanMessageRequest request)
        {
            var plugin = this.GetPlugin(request);
            return new PluginInfoModel(plugin, this.EvteFen);
        }

        private object GetPlugins(ZalbevanMessageRequest request)
        {
            // Very important !!!!!
            // Do not change this to IEnumerable !!!!!!!

            var deviceType = ZalbevanMessageRequestExtensions.GetDeviceType(request, DeviceType.None);
            // ToList yields a concrete List so AddRange can append to it. Enabled plugins come
            // first and disabled ones follow, both filtered by the same device type, which is
            // DeviceType.None when the request gives none.
            var result = this.EvteFen.PluginManager.GetPlugins(deviceType).Select(plugin => new PluginInfoModel(plugin, this.EvteFen)).ToList();

            result.AddRange(this.EvteFen.PluginManager.GetDisabledPlugins(deviceType).Select(plugin => new PluginInfoModel(plugin, this.EvteFen)));

            return result;
        }

        /// <summary>
        /// The reply is the plugin manager's result for enabling the named plugin.
        /// </summary>
        private object EnablePlugin(ZalbevanMessageRequest request)
        {
            var pluginName = ZalbevanMessageRequestExtensions.GetPluginName(request);
            return this.EvteFen.PluginManager.EnablePlugin(pluginName);
        }

        /// <summary>
        /// Returns only the dynamic button pages that the plugin reports as visible for the
        /// requested mode.
        /// </summary>
        private object GetDynamicButtonPages(ZalbevanMessageRequest request)
        {
            var plugin = this.GetPlugin(request);
            var modeName = ZalbevanMessageRequestExtensions.GetModeName(request);
            return plugin.DynamicButtonPages.GetVisiblePages(modeName);
        }

        /// <summary>
        /// Same as the button pages above, but reads the plugin's dynamic encoder pages.
        /// </summary>
        private object GetDynamicEncoderPages(ZalbevanMessageRequest request)
        {
            var plugin = this.GetPlugin(request);
            var modeName = ZalbevanMessageRequestExtensions.GetModeName(request);
            return plugin.DynamicEncoderPages.GetVisiblePages(modeName);
        }

        /// <summary>
        /// Plugin adjustment changes and package-file parse requests are sent without a client id.
        /// </summary>
        private void OnPluginAdjustmentValueChanged(object sender, PluginAdjustmentValueChangedEventArgs eventArgs)
        {
            this.SendEvent("PluginAdjustmentValueChanged", eventArgs);
        }

        private void OnParsePluginPackageFileRequest(object sender, ParsePluginPackageFileRequestEventArgs eventArgs)
        {
            this.SendEvent("ParsePluginPackageFileRequest", eventArgs);
        }

        /// <summary>
        /// Sent only to the client whose id is in the event args.
        /// </summary>
        private void OnInstallPluginFromMarketplaceRequest(object sender, InstallPluginFromMarketplaceRequestEventArgs eventArgs)
        {
            this.SendClientEvent(eventArgs.ClientId, "InstallPluginFromMarketplaceRequest", eventArgs);
        }

        /// <summary>
        /// Checks login, then passes the request's client id and the required package id to the
        /// plugin installer. The installer's return value is the reply, so this method starts no
        /// task of its own.
        /// </summary>
        private object InstallPluginFromMarketplace(ZalbevanMessageRequest request)
        {
            this.RequireLogin();
            var packageId = ((ZalbevanMessageBase)request).GetRequiredParameterString("packageId");
            return this.EvteFen.PluginManager.PluginInstaller.InstallPluginFromMarketplace(((ZalbevanMessageBase)request).ClientId, packageId);
        }

        /// <summary>
        /// The package ids come from the data payload rather than a named parameter, so one request
        /// can cover several plugins.
        /// </summary>
        private object InstallPluginsFromMarketplace(ZalbevanMessageRequest request)
        {
            this.RequireLogin();
            var packageIds = ((ZalbevanMessageBase)request).GetDataAsStringArray();
            return this.EvteFen.PluginManager.PluginInstaller.InstallPluginsFromMarketplace(((ZalbevanMessageBase)request).ClientId, packageIds);
        }

        /// <summary>
        /// The cancel is identified only by the request's client id; no package id is read.
        /// </summary>
        private object CancelPluginInstallationFromMarketplace(ZalbevanMessageRequest request)
        {
            this.RequireLogin();
            return this.EvteFen.PluginManager.PluginInstaller.CancelPluginInstallationFromMarketplace(((ZalbevanMessageBase)request).ClientId);
        }

        /// <summary>
        /// Parse, install from file and uninstall all pass the request's client id along with the
        /// file path or plugin name.
        /// </summary>
        private object ParsePluginPackageFile(ZalbevanMessageRequest request)
        {
            var unvalidatedFilePath = ZalbevanMessageRequestExtensions.GetFileName(request);
            return this.EvteFen.PluginManager.PluginInstaller.ParsePluginPackageFile(((ZalbevanMessageBase)request).ClientId, unvalidatedFilePath);
        }

        private object InstallPluginFromFile(ZalbevanMessageRequest request)
        {
            var unvalidatedFilePath = ZalbevanMessageRequestExtensions.GetFileName(request);
            return this.EvteFen.PluginManager.PluginInstaller.InstallPluginFromFile(((ZalbevanMessageBase)request).ClientId, unvalidatedFilePath);
        }

        private object UninstallPlugin(ZalbevanMessageRequest request)
        {
            var pluginName = ZalbevanMessageRequestExtensions.GetPluginName(request);
            return this.EvteFen.PluginManager.PluginInstaller.UninstallPlugin(((ZalbevanMessageBase)request).ClientId, pluginName);
        }

        /// <summary>
        /// Plugin installer start, progress and finish events are each sent only to the client
        /// named in their args.
        /// </summary>
        private void OnPluginInstallationStarted(object sender, PluginInstallerInstallationStartedEventArgs eventArgs)
        {
            this.SendClientEvent(eventArgs.ClientId, "PluginInstallationStarted", eventArgs);
        }

        private void OnPluginInstallationProgress(object sender, PluginInstallerInstallationProgressEventArgs eventArgs)
        {
            this.SendClientEvent(eventArgs.ClientId, "PluginInstallationProgress", eventArgs);
        }

        private void OnPluginInstallationFinished(object sender, PluginInstallerInstallationFinishedEventArgs eventArgs)
        {
            this.SendClientEvent(eventArgs.ClientId, "PluginInstallationFinished", eventArgs);
        }

        /// <summary>
        /// Looks up the loaded plugin by name and sends a record that pairs the name with a fresh
        /// PluginInfoModel, rather than sending the raw event args.
        /// </summary>
        private void OnPluginLoaded(object sender, PluginLoadedEventArgs eventArgs)
        {
            var plugin = this.EvteFen.PluginManager.GetPlugin(eventArgs.PluginName);
            this.SendEvent("PluginLoaded", new PluginRecord<string, PluginInfoModel>(eventArgs.PluginName, new PluginInfoModel(plugin, this.EvteFen)));
        }

        private void OnPluginUnloaded(object sender, PluginUnloadedEventArgs eventArgs)
        {
            this.SendEvent("PluginUnloaded", eventArgs);
        }

        /// <summary>
        /// Uses GetSingleDeviceTypeOrNone, so a request without a single device type is passed on
        /// as none.
        /// </summary>
        private object GetPluginsForInstalledApplications(ZalbevanMessageRequest request)
        {
            var deviceType = ZalbevanMessageRequestExtensions.GetSingleDeviceTypeOrNone(request);
            return this.EvteFen.PluginManager.PluginInstaller.GetPluginsForInstalledApplications(((ZalbevanMessageBase)request).ClientId, deviceType);
        }

        /// <summary>
        /// Combines that device type with package ids from the data payload, scoped to the
        /// requesting client.
        /// </summary>
        private object GetPluginsForMarketplacePackages(ZalbevanMessageRequest request)
        {
            var deviceType = ZalbevanMessageRequestExtensions.GetSingleDeviceTypeOrNone(request);
            var packageIds = ZalbevanMessageRequestExtensions.GetDataAsPackageIdArray(request);
            return this.EvteFen.PluginManager.PluginInstaller.GetPluginsForMarketplacePackages(((ZalbevanMessageBase)request).ClientId, deviceType, packageIds);
        }

        /// <summary>
        /// A non-empty pluginName parameter starts the check for that plugin. A missing or empty
        /// name falls back to package ids from the data payload. Each branch calls a different
        /// Start overload with the request's client id.
        /// </summary>
        private object StartPluginApplicationsCheck(ZalbevanMessageRequest request)
        {
            var pluginName = ((ZalbevanMessageBase)request).GetParameterString("pluginName");
            if (!string.IsNullOrEmpty(pluginName))
            {
                return this.EvteFen.PluginManager.PluginInstaller.ApplicationsToClose.Start(((ZalbevanMessageBase)request).ClientId, pluginName);
            }
            else
            {
                var packageIds = ZalbevanMessageRequestExtensions.GetDataAsPackageIdArray(request);
                return this.EvteFen.PluginManager.PluginInstaller.ApplicationsToClose.Start(((ZalbevanMessageBase)request).ClientId, packageIds);
            }            
        }

        /// <summary>
        /// Cancels by client id and always replies true.
        /// </summary>
        private object CancelPluginApplicationsCheck(ZalbevanMessageRequest request)
        {
            this.EvteFen.PluginManager.PluginInstaller.ApplicationsToClose.Cancel(((ZalbevanMessageBase)request).ClientId);
            return true;
        }

        private void OnPluginApplicationsToCloseListChanged(object sender, PluginApplicationsToCloseEventArgs eventArgs)
        {
            this.SendClientEvent(eventArgs.ClientId, "PluginApplicationsToCloseListChanged", eventArgs);
        }

        private object GetPluginColors(ZalbevanMessageRequest request)
        {
            var pluginName = ZalbevanMessageRequestExtensions.GetPluginName(request);
            return this.EvteFen.PluginManager.GetPluginColors(pluginName);
        }

        /// <summary>
        /// All three colors are required unsigned parameters. On success, an image redraw is
        /// started and the colors are read back from the manager as the reply. On failure, the
        /// reply is null and nothing is redrawn.
        /// </summary>
        private object SetPluginColors(ZalbevanMessageRequest request)
        {
            var pluginName = ZalbevanMessageRequestExtensions.GetPluginName(request);
            var color1 = ((ZalbevanMessageBase)request).GetRequiredParameterUInt32("color1");
            var color2 = ((ZalbevanMessageBase)request).GetRequiredParameterUInt32("color2");
            var color3 = ((ZalbevanMessageBase)request).GetRequiredParameterUInt32("color3");

            var success = this.EvteFen.PluginManager.SetPluginColors(pluginName, color1, color2, color3);
            if (success)
            {
                this.RedrawPluginColors(pluginName);
            }
            return success ? this.EvteFen.PluginManager.GetPluginColors(pluginName) : null;
        }

        /// <summary>
        /// Resets colors using the same pattern as SetPluginColors: redraw and re-read on success,
        /// null on failure.
        /// </summary>
        private object ResetPluginColors(ZalbevanMessageRequest request)
        {
            var pluginName = ZalbevanMessageRequestExtensions.GetPluginName(request);
            var success = this.EvteFen.PluginManager.ResetPluginColors(pluginName);
            if (success)
            {
                this.RedrawPluginColors(pluginName);
            }
            return success ? this.EvteFen.PluginManager.GetPluginColors(pluginName) : null;
        }

        /// <summary>
        /// The plugin name goes into the context field called actionName. The image refresh runs on
        /// a separate task, so this returns before it finishes.
        /// </summary>
        private void RedrawPluginColors(string pluginName)
        {
            var context = new PluginColorsRedrawContext { handler = this, actionName = pluginName };
            Helpers.StartNewTask(context.RefreshProfileImages);
        }

        /// <summary>
        /// Routed through requestQueue rather than handled inline, like the other action editor
        /// requests; whatever ProcessRequest returns becomes the reply.
        /// </summary>
        private object ReportProfileActionEditorStarted(ZalbevanMessageRequest request)
        {
            return this.requestQueue.ProcessRequest(request, this.HandleActionEditorStarted);
        }

        private object ReportProfileActionEditorFinished(ZalbevanMessageRequest request)
        {
            return this.requestQueue.ProcessRequest(request, this.HandleActionEditorFinished);
        }

        /// <summary>
        /// Clears the stored window id when the configuration window stops.
        /// </summary>
        private void OnConfigurationWindowStopped(object sender, EventArgs eventArgs)
        {
            this.configurationWindowId = null;
        }

        /// <summary>
        /// The inputs are read inside the lambda from r, the request the queue passes in, so they
        /// are read only when the queue runs the handler.
        /// </summary>
        private object ReportProfileActionControlValueChanged(ZalbevanMessageRequest request)
        {
            return this.requestQueue.ProcessRequest(
                request,
                (ZalbevanMessageRequest r) =>
                {
                    var actionName = ZalbevanMessageRequestExtensions.GetActionName(r);
                    // Control states come from the data payload; the action and control names come
                    // from named parameters.
                    var controlStates = ZalbevanMessageRequestExtensions.GetDataAsActionEditorControlStates(r);
                    var controlName = ZalbevanMessageRequestExtensions.GetControlName(r);
                    return this.EvteFen.PluginManager.InvokeActionEditorControlValueChangedEvent(actionName, controlStates, controlName);
                });
        }

        /// <summary>
        /// Uses the same inputs as the value-changed request but asks the plugin manager for
        /// listbox items instead.
        /// </summary>
        private object GetProfileActionListboxItems(ZalbevanMessageRequest request)
        {
            return this.requestQueue.ProcessRequest(
                request,
                (ZalbevanMessageRequest r) =>
                {
                    var actionName = ZalbevanMessageRequestExtensions.GetActionName(r);
                    var controlStates = ZalbevanMessageRequestExtensions.GetDataAsActionEditorControlStates(r);
                    var controlName = ZalbevanMessageRequestExtensions.GetControlName(r);
                    return this.EvteFen.PluginManager.InvokeActionEditorListboxItemsRequestedEvent(actionName, controlStates, controlName);
                });
        }

        /// <summary>
        /// Needs no control name, because the action name and the control states from the payload
        /// are enough to request the state of all controls.
        /// </summary>
        private object GetProfileActionControlsState(ZalbevanMessageRequest request)
        {
            return this.requestQueue.ProcessRequest(
                request,
                (ZalbevanMessageRequest r) =>
                {
                    var actionName = ZalbevanMessageRequestExtensions.GetActionName(r);
                    var controlStates = ZalbevanMessageRequestExtensions.GetDataAsActionEditorControlStates(r);
                    return this.EvteFen.PluginManager.InvokeActionEditorControlsStateRequestedEvent(actionName, controlStates);
                });
        }

        /// <summary>
        /// Identifies a property by action, control, control value and property name, and returns
        /// the value the plugin manager reports.
        /// </summary>
        private object GetProfileActionControlPropertyValue(ZalbevanMessageRequest request)
        {
            return this.requestQueue.ProcessRequest(
                request,
                (ZalbevanMessageRequest r) =>
                {
                    var actionName = ZalbevanMessageRequestExtensions.GetActionName(r);
                    var controlName = ZalbevanMessageRequestExtensions.GetControlName(r);
                    var controlValue = ZalbevanMessageRequestExtensions.GetControlValue(r);
                    var propertyName = ZalbevanMessageRequestExtensions.GetPropertyName(r);
                    return this.EvteFen.PluginManager.GetActionEditorControlPropertyValue(actionName, controlName, controlValue, propertyName);
                });
        }

        /// <summary>
        /// Reads the same four inputs as the getter plus the new property value, and returns the
        /// plugin manager's result.
        /// </summary>
        private object SetProfileActionControlPropertyValue(ZalbevanMessageRequest request)
        {
            return this.requestQueue.ProcessRequest(
                request,
                (ZalbevanMessageRequest r) =>
                {
                    var actionName = ZalbevanMessageRequestExtensions.GetActionName(r);
                    var controlName = ZalbevanMessageRequestExtensions.GetControlName(r);
                    var controlValue = ZalbevanMessageRequestExtensions.GetControlValue(r);
                    var propertyName = ZalbevanMessageRequestExtensions.GetPropertyName(r);
                    var propertyValue = ZalbevanMessageRequestExtensions.GetPropertyValue(r);
                    return this.EvteFen.PluginManager.SetActionEditorControlPropertyValue(actionName, controlName, controlValue, propertyName, propertyValue);
                });
        }

        /// <summary>
        /// Wraps the bitmap font names in a FontSet as the reply.
        /// </summary>
        private object GetFontNames(ZalbevanMessageRequest request)
        {
            return new FontSet<IEnumerable<string>>(Zalbevan.BitmapFonts.GetFontNames());
        }

        /// <summary>
        /// Action editor listbox, invalidation, value and property events are sent without a client
        /// id.
        /// </summary>
        private void OnActionEditorListboxItemsChanged(object sender, PluginActionEditorListboxItemsChangedEventArgs eventArgs)
        {
            this.SendEvent("ActionEditorListboxItemsChanged", eventArgs);
        }

        private void OnActionEditorControlsInvalidated(object sender, PluginActionEditorControlsInvalidatedEventArgs eventArgs)
        {
            this.SendEvent("ActionEditorControlsInvalidated", eventArgs);
        }

        private void OnActionEditorControlValueChanged(object sender, PluginActionEditorControlValueChangedEventArgs eventArgs)
        {
            this.SendEvent("ActionEditorControlValueChanged", eventArgs);
        }

        private void OnActionEditorControlPropertyValueChanged(object sender, PluginActionEditorControlPropertyValueChangedEventArgs eventArgs)
        {
            this.SendEvent("ActionEditorControlPropertyValueChanged", eventArgs);
        }

        /// <summary>
        /// Resolves the application profile and super group name from the request; the
        /// ActionListBuilder object itself is the reply.
        /// </summary>
        private object GetProfileActions(ZalbevanMessageRequest request)
        {
            var profile = this.GetApplicationProfile(request);
            var superGroupName = ZalbevanMessageRequestExtensions.GetSuperGroupName(request);
            return new ActionListBuilder(this.EvteFen, profile, superGroupName);
        }
    }
}
