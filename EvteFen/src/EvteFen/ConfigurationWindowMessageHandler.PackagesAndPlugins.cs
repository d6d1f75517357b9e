/*
 * Handles configuration-window requests and events for workspace page order, the home workspace,
 * library packages, the message center, plugins, plugin colors and the plugin action editor. Each
 * request handler reads its parameters from a ZalbevanMessageRequest, calls the matching EvteFen
 * service (LibraryPackageManager, PluginManager, MessageCenter or ProfileManager) and returns that
 * call's result as the reply. Event handlers pass service events on to the window, either to every
 * client through SendEvent or to one client through SendClientEvent using the event's ClientId.
 * Action-editor requests go through requestQueue.ProcessRequest, and currentActionName is cleared
 * when the window stops.
 */
namespace EvteFen;

using System;
using System.Collections.Generic;
using System.Linq;

using Newtonsoft.Json;

using EvteFen.Devices.Zalbevan7Devices;

public partial class ConfigurationWindowMessageHandler : EvteFenMessageHandler
{
    /// <summary>
    /// Picks a profile layout by device family and reorders the pages of one workspace. On success
    /// it returns the updated workspace model. If the layout reports false, it returns null. A
    /// device type in neither family gets the not-supported exception.
    /// </summary>
    private object ChangeWorkspacePageOrder(ZalbevanMessageRequest request)
    {
        var deviceType = request.GetDeviceType();
        var model = request.GetModeName();
        var workspaceName = request.GetWorkspaceName();
        var pageType = request.GetPageType();
        var pages = request.GetDataAsStringArray();

        // The Ct family is tested first, so a device type that reports both families takes this
        // branch.
        if (deviceType.IsZalbevanCtFamily())
        {
            var profileLayout = this.GetProfileLayout20(request);

            return profileLayout.ChangeWorkspacePageOrder(model, workspaceName, pageType, pages)
                 ? this.GetWorkspaceModel(profileLayout, model, workspaceName)
                 : null;
        }

        if (deviceType.IsZalbevanExtendedFamily())
        {
            var profileLayout = this.GetProfileLayout70(request);

            // The extended-family layout takes ProfileLayoutWorkspace7PageType, so the page type
            // read from the request is cast to that enum; the cast keeps its numeric value.
            return profileLayout.ChangeWorkspacePageOrder(model, workspaceName, (ProfileLayoutWorkspace7PageType)pageType, pages)
                 ? this.GetWorkspaceModel(profileLayout, model, workspaceName)
                 : null;
        }

        // GetDeviceNotSupportedException only builds the exception, so it must be thrown here.
        throw this.GetDeviceNotSupportedException(deviceType);
    }

    /// <summary>
    /// Returns null for a null or empty workspace name without querying the layout. It also returns
    /// null when the layout finds no workspace of that name for the model.
    /// </summary>
    private WorkspaceModel GetWorkspaceModel(ProfileLayout20 profileLayout, String model, String workspaceName)
    {
        if (String.IsNullOrEmpty(workspaceName))
        {
            return null;
        }

        var workspace = profileLayout.GetWorkspace(model, workspaceName);
        return workspace != null ? new WorkspaceModel(model, workspace) : null;
    }

    /// <summary>
    /// Unlike the ProfileLayout20 overload, this one has no empty-name check. It relies on
    /// TryGetWorkspace, returning null when that reports false.
    /// </summary>
    private WorkspaceModel GetWorkspaceModel(ProfileLayout7 profileLayout, String model, String workspaceName)
        => profileLayout.TryGetWorkspace(model, workspaceName, out var workspace) ? new WorkspaceModel(model, workspace) : null;

    /// <summary>
    /// Always reads the layout through GetProfileLayout20, with no device-family branching as in
    /// ChangeWorkspacePageOrder. It returns whatever the layout's SetHomeWorkspace returns.
    /// </summary>
    private object SetHomeWorkspace(ZalbevanMessageRequest request)
    {
        var profileLayout = this.GetProfileLayout20(request);
        var model = request.GetModeName();
        var workspaceName = request.GetWorkspaceName();

        return profileLayout.SetHomeWorkspace(model, workspaceName);
    }

    /// <summary>
    /// Uses the UnexpectedError code for any unsupported device type. The caller decides whether to
    /// throw the result.
    /// </summary>
    private Exception GetDeviceNotSupportedException(DeviceType deviceType)
        => new ZalbevanException($@"Device type '{deviceType}' is not supported", ZalbevanErrorCodes.UnexpectedError);

    /// <summary>
    /// Package list and content changes are broadcast to every client, not only to the one that
    /// caused them.
    /// </summary>
    private void OnLibraryPackageListChanged(Object sender, LibraryPackageListChangedEventArgs e)
        => SendEvent("library-package-list-changed", e);
    
    private void OnLibraryPackageContentChanged(Object sender, LibraryPackageContentChangedEventArgs e)
        => SendEvent("library-package-content-changed", e);

    private object GetLibraryPackageList(ZalbevanMessageRequest request)
    {
        var libraryPackageType = request.GetLibraryPackageType();
        return this.EvteFen.LibraryPackageManager.GetLibraryPackageList(libraryPackageType);
    }

    private object GetLibraryPackageContent(ZalbevanMessageRequest request)
    {
        var libraryPackageType = request.GetLibraryPackageType();
        var libraryPackageName = request.GetLibraryPackageName();

        return this.EvteFen.LibraryPackageManager.GetLibraryPackageContent(libraryPackageType, libraryPackageName);
    }

    /// <summary>
    /// Calls GetLibraryPackageContent once per listed package, in list order, and collects the
    /// results. An empty package list gives an empty list. The list and each package's content are
    /// read in separate calls.
    /// </summary>
    private object GetAllLibraryPackagesContent(ZalbevanMessageRequest request)
    {
        var libraryPackageType = request.GetLibraryPackageType();
        var pkgInfos = this.EvteFen.LibraryPackageManager.GetLibraryPackageList(libraryPackageType);
        var list = new System.Collections.Generic.List<LibraryPackageContent>();
        foreach (var pkgInfo in pkgInfos)
        {
            var content = this.EvteFen.LibraryPackageManager.GetLibraryPackageContent(libraryPackageType, pkgInfo.Name);
            list.Add(content);
        }
        return list;
    }

    /// <summary>
    /// Replies with the result of UninstallLibraryPackage, unchanged.
    /// </summary>
    private object DeleteLibraryPackage(ZalbevanMessageRequest request)
    {
        var libraryPackageType = request.GetLibraryPackageType();
        var libraryPackageName = request.GetLibraryPackageName();
        return this.EvteFen.LibraryPackageManager.UninstallLibraryPackage(libraryPackageType, libraryPackageName);
    }
    
    /// <summary>
    /// The request event goes only to the client whose id the event carries.
    /// </summary>
    private void OnInstallLibraryPackageFromMarketplaceRequest(Object sender, InstallLibraryPackageFromMarketplaceRequestEventArgs e)
        => SendClientEvent(e.ClientId, "install-library-package-from-marketplace-request", e);

    /// <summary>
    /// RequireLogin runs before anything else, ahead of reading packageId. The reply is true as
    /// soon as the install is handed to Helpers.StartNewTask, so it does not report the install
    /// outcome. The download and installation events below are routed by e.ClientId to a single
    /// client.
    /// </summary>
    private object InstallLibraryPackageFromMarketplace(ZalbevanMessageRequest request)
    {
        this.RequireLogin();

        var packageId = request.GetRequiredParameterString("packageId");

        // The lambda captures request and packageId, so it uses the values read in this call.
        Helpers.StartNewTask(() => this.EvteFen.LibraryPackageManager.InstallLibraryPackageFromMarketplace(request.ClientId, packageId));
        return true;
    }
    
    private void OnInstallProfileFromFileRequest(Object sender, InstallProfileFromFileRequestEventArgs e)
        => SendEvent("install-profile-from-file-request", e);

    private object ParseLibraryPackageFile(ZalbevanMessageRequest request)
    {
        var fileName = request.GetFileName();
        return this.EvteFen.LibraryPackageManager.ParseLibraryPackageFile(fileName);
    }

    private void OnInstallLibraryPackageFromFileRequest(Object sender, InstallLibraryPackageFromFileRequestEventArgs e)
        => SendEvent("install-library-package-from-file-request", e);

    /// <summary>
    /// Same hand-off pattern as the marketplace install, but without a RequireLogin call. The reply
    /// is true whatever the later install does.
    /// </summary>
    private object InstallLibraryPackageFromFile(ZalbevanMessageRequest request)
    {
        var fileName = request.GetFileName();
        Helpers.StartNewTask(() => this.EvteFen.LibraryPackageManager.InstallLibraryPackageFromFile(request.ClientId, fileName));
        return true;
    }    
    
    /// <summary>
    /// Download events are routed to one client by e.ClientId, not broadcast.
    /// </summary>
    private void OnDownloadStarted(Object sender, HttpDownloaderStartedEventArgs e)
        => SendClientEvent(e.ClientId, "download-started", e);

    private void OnDownloadProgress(Object sender, HttpDownloaderProgressEventArgs e)
        => SendClientEvent(e.ClientId, "download-progress", e);

    private void OnDownloadFinished(Object sender, HttpDownloaderFinishedEventArgs e)
        => SendClientEvent(e.ClientId, "download-finished", e);
    
    private void OnLibraryPackageInstallationStarted(Object sender, LibraryPackageInstallationStartedEventArgs e)
        => SendClientEvent(e.ClientId, "library-package-installation-started", e);

    private void OnLibraryPackageInstallationFinished(Object sender, LibraryPackageInstallationFinishedEventArgs e)
        => SendClientEvent(e.ClientId, "library-package-installation-finished", e);

    /// <summary>
    /// Passes true to StartLibraryPackageUpdateCheck and replies true regardless of what the check
    /// finds. OnLibraryPackageUpdatesAvailable broadcasts the updates event.
    /// </summary>
    private object StartLibraryPackageUpdateCheck(ZalbevanMessageRequest request)
    {
        this.EvteFen.LibraryPackageManager.StartLibraryPackageUpdateCheck(true);
        return true;
    }

    private void OnLibraryPackageUpdatesAvailable(Object sender, LibraryPackageUpdatesAvailableEventArgs e)
        => SendEvent("library-package-updates-available", e);

    /// <summary>
    /// Pushes the new item only if the message-center window is active. Otherwise it activates that
    /// window and does not send the item here. When OnConfigurationWindowActivated runs for the
    /// message center, it sends every item from MessageCenter.GetItems.
    /// </summary>
    private void OnMessageCenterItemAdded(Object sender, ZalbevanMessageCenterItemAddedEventArgs e)
    {
        if (this.EvteFen.ConfigurationWindow.IsActive(ConfigurationWindowType.MessageCenter))
        {
            SendEvent("message-center-item-added", e.Item);
        }
        else
        {
            this.EvteFen.ConfigurationWindow.Activate(ConfigurationWindowType.MessageCenter);
        }
    }

    private object GetMessageCenterItems(ZalbevanMessageRequest request)
        => this.EvteFen.MessageCenter.GetItems();

    /// <summary>
    /// Replies true after Clear, with no count or check of what was removed.
    /// </summary>
    private object RemoveAllMessageCenterItems(ZalbevanMessageRequest request)
    {
        this.EvteFen.MessageCenter.Clear();
        return true;
    }

    /// <summary>
    /// The id parameter is required. The reply is RemoveItem's result.
    /// </summary>
    private object RemoveMessageCenterItem(ZalbevanMessageRequest request)
    {
        var itemId = request.GetRequiredParameterString("id");
        return this.EvteFen.MessageCenter.RemoveItem(itemId);
    }

    /// <summary>
    /// Replays every current item as a separate message-center-item-added event, the same name used
    /// for single additions. Other window types send nothing.
    /// </summary>
    private void OnConfigurationWindowActivated(Object sender, ConfigurationWindowEventArgs e)
    {
        if (e.ConfigurationWindowType == ConfigurationWindowType.MessageCenter)
        {
            foreach (var item in this.EvteFen.MessageCenter.GetItems())
            {
                SendEvent("message-center-item-added", item);
            }
        }
    }

    /// <summary>
    /// Gathers all categories of installed plugin packages, drops null or empty ones, and adds
    /// MarketplacePackageInfo.DefaultCategories. It then removes case-insensitive duplicates and
    /// sorts case-insensitively. For example, plugin categories Audio, an empty string and audio,
    /// plus default Video, give two entries: one spelling of audio, then Video. Only plugin
    /// categories are filtered for emptiness, not the defaults.
    /// </summary>
    private object GetPluginCategories(ZalbevanMessageRequest request)
        => this.EvteFen.LibraryPackageManager.GetPackageInfos(LibraryPackageType.ZalbevanPlugin)
            .SelectMany(x => x.Categories)
            .Where(x => !String.IsNullOrEmpty(x))
            .Concat(MarketplacePackageInfo.DefaultCategories)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
            .Select(x => new IdNamePair(x))
            .ToList();

    /// <summary>
    /// Wraps the plugin found by GetPlugin(request) in a PluginInfoModel.
    /// </summary>
    private object GetPluginInfo(ZalbevanMessageRequest request) => new PluginInfoModel(this.GetPlugin(request), this.EvteFen);

    /// <summary>
    /// DeviceType.None is the fallback when the request names no device type. The result is
    /// whatever PluginManager.GetPlugins returns for it, each wrapped as a PluginInfoModel.
    /// </summary>
    private object GetPlugins(ZalbevanMessageRequest request)
    {
        var deviceType = request.GetDeviceType(DeviceType.None);

        return this.EvteFen.PluginManager.GetPlugins(deviceType)
            .Select(plugin => new PluginInfoModel(plugin, this.EvteFen))
            .ToList();
    }

    /// <summary>
    /// Broadcasts the requested ids before changing anything. It then tries each id in order,
    /// sorting it into the allowed or failed list by AllowUnsafePlugin's result, and broadcasts
    /// both lists in one status event. The reply is always true, so callers read the outcome from
    /// the status event. An empty id array still sends both events, the second with two empty
    /// lists.
    /// </summary>
    private object AllowUnsafePlugins(ZalbevanMessageRequest request)
    {
        var packageIds = request.GetDataAsStringArray();

        this.SendEvent("unsafe-plugins-allow-requested", new { PackageIds = packageIds });

        var allowedPackageIds = new List<String>();
        var failedPackageIds = new List<String>();

        foreach (var packageId in packageIds)
        {
            if (this.EvteFen.PluginManager.AllowUnsafePlugin(packageId))
            {
                allowedPackageIds.Add(packageId);
            }
            else
            {
                failedPackageIds.Add(packageId);
            }
        }

        this.SendEvent("unsafe-plugins-status-changed", new { AllowedPackageIds = allowedPackageIds, FailedPackageIds = failedPackageIds });
        return true;
    }

    /// <summary>
    /// Ignores whatever DisallowUnsafePlugin returns and sends no event. The reply is true for any
    /// input, including an empty array.
    /// </summary>
    private object DisallowUnsafePlugins(ZalbevanMessageRequest request)
    {
        var packageIds = request.GetDataAsStringArray();
        foreach (var packageId in packageIds)
        {
            this.EvteFen.PluginManager.DisallowUnsafePlugin(packageId);
        }

        return true;
    }

    /// <summary>
    /// Returns the plugin's dynamic button pages that GetVisiblePages reports for the requested
    /// model.
    /// </summary>
    private object GetDynamicButtonPages(ZalbevanMessageRequest request)
    {
        var plugin = this.GetPlugin(request);
        var model = request.GetModeName();
        return plugin.DynamicButtonPages.GetVisiblePages(model);
    }

    /// <summary>
    /// Same as GetDynamicButtonPages, but for the plugin's encoder pages.
    /// </summary>
    private object GetDynamicEncoderPages(ZalbevanMessageRequest request)
    {
        var plugin = this.GetPlugin(request);
        var model = request.GetModeName();
        return plugin.DynamicEncoderPages.GetVisiblePages(model);
    }

    /// <summary>
    /// Adjustment value changes are broadcast to all clients.
    /// </summary>
    private void OnPluginAdjustmentValueChanged(Object sender, PluginAdjustmentValueChangedEventArgs e)
        => SendEvent("plugin-adjustment-value-changed", e);
    
    private void OnParsePluginPackageFileRequest(Object sender, ParsePluginPackageFileRequestEventArgs e)
        => SendEvent("parse-plugin-package-file-request", e);

    private void OnInstallPluginFromMarketplaceRequest(Object sender, InstallPluginFromMarketplaceRequestEventArgs e)
        => SendClientEvent(e.ClientId, "install-plugin-from-marketplace-request", e);

    /// <summary>
    /// Unlike the library-package install, this calls the plugin installer directly. It replies
    /// with that call's result instead of a fixed true.
    /// </summary>
    private object InstallPluginFromMarketplace(ZalbevanMessageRequest request)
    {
        this.RequireLogin();

        var packageId = request.GetRequiredParameterString("packageId");
        return this.EvteFen.PluginManager.PluginInstaller.InstallPluginFromMarketplace(request.ClientId, packageId);
    }

    /// <summary>
    /// Login is checked once for the whole id array, which goes to the installer as given.
    /// </summary>
    private object InstallPluginsFromMarketplace(ZalbevanMessageRequest request)
    {
        this.RequireLogin();

        var packageIds = request.GetDataAsStringArray();
        return this.EvteFen.PluginManager.PluginInstaller.InstallPluginsFromMarketplace(request.ClientId, packageIds);
    }

    /// <summary>
    /// Cancels by client id alone, so it targets the marketplace install started for this client.
    /// </summary>
    private object CancelPluginInstallationFromMarketplace(ZalbevanMessageRequest request)
    {
        this.RequireLogin();

        return this.EvteFen.PluginManager.PluginInstaller.CancelPluginInstallationFromMarketplace(request.ClientId);
    }

    /// <summary>
    /// File parsing and installing pass request.ClientId and need no login, unlike the marketplace
    /// paths.
    /// </summary>
    private object ParsePluginPackageFile(ZalbevanMessageRequest request)
    {
        var fileName = request.GetFileName();
        return this.EvteFen.PluginManager.PluginInstaller.ParsePluginPackageFile(request.ClientId, fileName);
    }

    private object InstallPluginFromFile(ZalbevanMessageRequest request)
    {
        var fileName = request.GetFileName();
        return this.EvteFen.PluginManager.PluginInstaller.InstallPluginFromFile(request.ClientId, fileName);
    }

    /// <summary>
    /// Uninstalls by plugin name and passes the client id so installer events can be routed to that
    /// client.
    /// </summary>
    private object UninstallPlugin(ZalbevanMessageRequest request)
    {
        var pluginName = request.GetPluginName();
        return this.EvteFen.PluginManager.PluginInstaller.UninstallPlugin(request.ClientId, pluginName);
    }

    /// <summary>
    /// Installer lifecycle events reach only the client whose id they carry.
    /// </summary>
    private void OnPluginInstallationStarted(Object sender, PluginInstallerInstallationStartedEventArgs e) => SendClientEvent(e.ClientId, "plugin-installation-started", e);
    private void OnPluginInstallationProgress(Object sender, PluginInstallerInstallationProgressEventArgs e) => SendClientEvent(e.ClientId, "plugin-installation-progress", e);
    private void OnPluginInstallationFinished(Object sender, PluginInstallerInstallationFinishedEventArgs e) => SendClientEvent(e.ClientId, "plugin-installation-finished", e);

    /// <summary>
    /// Builds the plugin-loaded payload. If the event names an application, each extended-family
    /// device type is checked for that application and a pairing of device type and application
    /// model is added for each match. Device types without it are skipped. AppOrderInfos stays null
    /// when no application name is given. It is an empty list when a name is given but no device
    /// type has the application.
    /// </summary>
    private void OnPluginLoaded(Object sender, PluginLoadedEventArgs e)
    {
        var plugin = this.EvteFen.PluginManager.GetPlugin(e.PluginName);

        List<Object> appOrderInfos = null;
        if (!String.IsNullOrEmpty(e.ApplicationName))
        {
            appOrderInfos = new List<Object>();

            foreach (var deviceType in SupportedDevices.ExtendedFamilyDeviceTypes)
            {
                var app = this.EvteFen.ProfileManager.GetApplication(deviceType, e.ApplicationName);
                if (app == null)
                {
                    continue;
                }

                appOrderInfos.Add(new
                {
                    DeviceType = deviceType,
                    AvailableOrderInfo = new ApplicationInfoModel(app, this.EvteFen)
                });
            }
        }

        // PackageId in the payload is filled from e.PluginName. The plugin is fetched again
        // through PluginManager.GetPlugin by that name.
        var data = new
        {
            PackageId = e.PluginName,
            PluginInfo = new PluginInfoModel(plugin, this.EvteFen),
            ApplicationName = e.ApplicationName,
            AppOrderInfos = appOrderInfos
        };

        this.SendEvent("plugin-loaded", data);
    }

    private void OnPluginUnloaded(Object sender, PluginUnloadedEventArgs e)
        => SendEvent("plugin-unloaded", e);
    
    /// <summary>
    /// GetSingleDeviceTypeOrNone supplies the device type, or None, for the installer lookup.
    /// </summary>
    private object GetPluginsForInstalledApplications(ZalbevanMessageRequest request)
    {
        var deviceType = request.GetSingleDeviceTypeOrNone();
        return this.EvteFen.PluginManager.PluginInstaller.GetPluginsForInstalledApplications(request.ClientId, deviceType);
    }

    private object GetPluginsForMarketplacePackages(ZalbevanMessageRequest request)
    {
        var deviceType = request.GetSingleDeviceTypeOrNone();
        var packageIds = request.GetDataAsPackageIdArray();
        return this.EvteFen.PluginManager.PluginInstaller.GetPluginsForMarketplacePackages(request.ClientId, deviceType, packageIds);
    }

    /// <summary>
    /// A non-empty pluginName parameter takes precedence, and the package-id data is then not read.
    /// Otherwise the package-id array is used. The cast to IEnumerable&lt;String&gt; selects the
    /// Start overload that takes a sequence.
    /// </summary>
    private object StartPluginApplicationsCheck(ZalbevanMessageRequest request)
    {
        var pluginName = request.GetParameterString("pluginName", default(String));
        if (!String.IsNullOrEmpty(pluginName))
        {
            return this.EvteFen.PluginManager.PluginInstaller.ApplicationsToClose.Start(request.ClientId, pluginName);
        }

        var packageIds = request.GetDataAsPackageIdArray();
        return this.EvteFen.PluginManager.PluginInstaller.ApplicationsToClose.Start(request.ClientId, (IEnumerable<String>)packageIds);
    }

    /// <summary>
    /// Cancels the applications check for this client only and always replies true.
    /// </summary>
    private object CancelPluginApplicationsCheck(ZalbevanMessageRequest request)
    {
        this.EvteFen.PluginManager.PluginInstaller.ApplicationsToClose.Cancel(request.ClientId);
        return true;
    }

    private void OnPluginApplicationsToCloseListChanged(Object sender, PluginApplicationsToCloseEventArgs e)
        => this.SendClientEvent(e.ClientId, "plugin-applications-to-close-list-changed", e);

    private object GetPluginColors(ZalbevanMessageRequest request)
    {
        var pluginName = request.GetPluginName();
        return this.EvteFen.PluginManager.GetPluginColors(pluginName);
    }

    /// <summary>
    /// All three colors are required UInt32 parameters. If SetPluginColors succeeds, it starts a
    /// redraw and replies with the colors read back from PluginManager. If SetPluginColors returns
    /// false, there is no redraw and the reply is null.
    /// </summary>
    private object SetPluginColors(ZalbevanMessageRequest request)
    {
        var pluginName = request.GetPluginName();
        var panelFatigueColor = request.GetRequiredParameterUInt32("panelFatigueColor");
        var panelHeadlineColor = request.GetRequiredParameterUInt32("panelHeadlineColor");
        var displayAccentColor = request.GetRequiredParameterUInt32("displayAccentColor");

        if (this.EvteFen.PluginManager.SetPluginColors(pluginName, panelFatigueColor, panelHeadlineColor, displayAccentColor))
        {
            this.RedrawPluginColors(pluginName);
            return this.EvteFen.PluginManager.GetPluginColors(pluginName);
        }

        return null;
    }

    /// <summary>
    /// Same success and failure handling as SetPluginColors, but restores the plugin's colors
    /// through ResetPluginColors.
    /// </summary>
    private object ResetPluginColors(ZalbevanMessageRequest request)
    {
        var pluginName = request.GetPluginName();

        if (this.EvteFen.PluginManager.ResetPluginColors(pluginName))
        {
            this.RedrawPluginColors(pluginName);
            return this.EvteFen.PluginManager.GetPluginColors(pluginName);
        }

        return null;
    }

    /// <summary>
    /// Runs the redraw through Helpers.StartNewTask. Both events are sent inside that task, one
    /// right after the other, and only after RedrawPlugin has returned.
    /// </summary>
    private void RedrawPluginColors(String pluginName)
    {
        Helpers.StartNewTask(() =>
        {
            this.EvteFen.PluginManager.RedrawPlugin(pluginName);
            SendEvent("plugin-colors-redraw-started");
            SendEvent("plugin-colors-redraw-finished");
        });
    }

    /// <summary>
    /// Starting and finishing the action editor both go through requestQueue.ProcessRequest, with
    /// BeginActionEditor and EndActionEditor as the work.
    /// </summary>
    private object ReportProfileActionEditorStarted(ZalbevanMessageRequest request)
        => this.requestQueue.ProcessRequest(request, this.BeginActionEditor);

    private object ReportProfileActionEditorFinished(ZalbevanMessageRequest request)
        => this.requestQueue.ProcessRequest(request, this.EndActionEditor);

    /// <summary>
    /// Clears currentActionName when the window stops, so no action name from the stopped window
    /// remains set.
    /// </summary>
    private void OnConfigurationWindowStopped(Object sender, EventArgs e)
        => this.currentActionName = null;

    /// <summary>
    /// Parameters are read from r, the request ProcessRequest hands back, inside the queued lambda.
    /// The control states and the name of the changed control go to the plugin's value-changed
    /// handler.
    /// </summary>
    private object ReportProfileActionControlValueChanged(ZalbevanMessageRequest request)
        => this.requestQueue.ProcessRequest(request, r =>
        {
            var actionName = r.GetActionName();
            var controlStates = r.GetDataAsActionEditorControlStates();
            var changedControlName = r.GetControlName();
            return this.EvteFen.PluginManager.InvokeActionEditorControlValueChangedEvent(actionName, controlStates, changedControlName);
        });

    /// <summary>
    /// Asks the plugin for the items of one listbox control, given the action's current control
    /// states.
    /// </summary>
    private object GetProfileActionListboxItems(ZalbevanMessageRequest request)
        => this.requestQueue.ProcessRequest(request, r =>
        {
            var actionName = r.GetActionName();
            var controlStates = r.GetDataAsActionEditorControlStates();
            var controlName = r.GetControlName();
            return this.EvteFen.PluginManager.InvokeActionEditorListboxItemsRequestedEvent(actionName, controlStates, controlName);
        });

    /// <summary>
    /// Returns the plugin's view of all control states for the action, built from the states the
    /// window sends.
    /// </summary>
    private object GetProfileActionControlsState(ZalbevanMessageRequest request)
        => this.requestQueue.ProcessRequest(request, r =>
        {
            var actionName = r.GetActionName();
            var controlStates = r.GetDataAsActionEditorControlStates();
            return this.EvteFen.PluginManager.InvokeActionEditorControlsStateRequestedEvent(actionName, controlStates);
        });

    /// <summary>
    /// Looks up one property of one control for a given control value, through the same request
    /// queue as the other action-editor calls.
    /// </summary>
    private object GetProfileActionControlPropertyValue(ZalbevanMessageRequest request)
        => this.requestQueue.ProcessRequest(request, r =>
        {
            var actionName = r.GetActionName();
            var controlName = r.GetControlName();
            var controlValue = r.GetControlValue();
            var propertyName = r.GetPropertyName();
            return this.EvteFen.PluginManager.GetActionEditorControlPropertyValue(actionName, controlName, controlValue, propertyName);
        });
}
