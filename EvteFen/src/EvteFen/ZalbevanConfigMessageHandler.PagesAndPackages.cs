/*
 * Handles configuration requests from clients for encoder pages, wheel pages, workspaces, library
 * packages, the message center and plugins, and forwards events from the managers back to clients.
 * Each request handler reads its parameters from the ZalbevanMessageRequest, resolves the matching
 * profile layout or manager through EvteFen, and applies the change. For a modify, it returns null
 * when nothing changed; otherwise it returns a model rebuilt from the layout. The event handlers
 * only wrap the event arguments in a SendEvent call, targeting one client when the arguments carry
 * a ClientId. Library package installs run on a background task, while plugin installs are handed
 * to the plugin installer directly.
 */
namespace EvteFen
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;

    using EvteFen.Devices.Zalbevan1Devices;
    using EvteFen.Devices.Zalbevan7Devices;

    using Newtonsoft.Json;

    public partial class ZalbevanConfigMessageHandler : EvteFenMessageHandler
    {
        /// <summary>
        /// Encoder assignment for ProfileLayout10 layouts. The telemetry call runs whether or not
        /// the layout changed, and here it runs after the modification. When the layout reports a
        /// change, the page model is rebuilt from the layout so the client gets the updated state
        /// rather than an echo of its request.
        /// </summary>
        private Object ModifyEncoderPageControl10(ZalbevanMessageRequest request)
        {
            // parameters: profileId, workspaceName, modeName, encoderIndex, controlType, controlName
            var modeName = request.GetModeName();
            var workspaceName = request.GetWorkspaceName();
            var encoderIndex = request.GetControlIndex();
            var controlType = this.GetActionType(request);
            var controlObjectName = request.GetActionName();

            var profileLayout = this.GetProfileLayout10(request);

            var modified = profileLayout.ModifyEncoderPageControl(modeName, workspaceName, encoderIndex, controlType, controlObjectName);

            // A null workspace and a page index of -1 are sent here, whereas the
            // ModifyEncoderPageControl70 path sends the real workspace name and a looked-up page
            // index.
            ServiceTelemetrySender.ButtonMap(profileLayout.DeviceType, encoderIndex, controlType.ToString(), controlObjectName, null, - 1);

            if (!modified)
            {
                return null;
            }

            // Arguments go in the static overload's order (workspace, then mode), which differs
            // from the ProfileLayout20 overload where mode comes first.
            return GetEncoderPageModel(profileLayout, workspaceName, modeName);
        }

        /// <summary>
        /// ProfileLayout20 overload: its third argument is passed straight to GetEncoderPage as the
        /// page key. ModifyEncoderPageControl20 supplies the page name there, so an empty page name
        /// yields null even after a successful modification. A page the layout cannot find also
        /// yields null.
        /// </summary>
        private EncoderPageModel GetEncoderPageModel(ProfileLayout20 profileLayout, String modeName, String workspaceName)
        {
            if (workspaceName.IsNullOrEmpty())
            {
                return null;
            }

            var encoderPage = profileLayout.GetEncoderPage(modeName, workspaceName);
            if (encoderPage != null)
            {
                return new EncoderPageModel(encoderPage);
            }

            return null;
        }

        /// <summary>
        /// Static because it uses no handler state. Custom mode is derived from the mode name, and
        /// two workspace mappings are fetched for the same name, differing only in the boolean
        /// second argument (false, then true). The factory combines both mappings into one encoder
        /// page model.
        /// </summary>
        private static EncoderPageModel GetEncoderPageModel(ProfileLayout10 profileLayout, String workspaceName, String modeName)
        {
            var isCustomMode = ProfileLayout10.IsCustomMode(modeName);
            var encoderMappingsWorkspace1 = profileLayout.GetWorkspace(workspaceName, false, isCustomMode);
            var encoderMappingsWorkspace2 = profileLayout.GetWorkspace(workspaceName, true, isCustomMode);

            return PageModelFactory.CreateEncoderPageModel(workspaceName, encoderMappingsWorkspace1, encoderMappingsWorkspace2, isCustomMode);
        }

        /// <summary>
        /// Same flow as the ProfileLayout10 handler but keyed by page name instead of workspace
        /// name. Telemetry is sent before the modification here, so it is recorded even when
        /// ModifyEncoderPageControl returns false and the handler returns null.
        /// </summary>
        private Object ModifyEncoderPageControl20(ZalbevanMessageRequest request)
        {
            // parameters: profileId, pageName, modeName, encoderIndex, controlType, controlName
            var modeName = request.GetModeName();
            var pageName = request.GetPageName();
            var encoderIndex = request.GetControlIndex();
            var controlType = this.GetActionType(request);
            var controlObjectName = request.GetActionName();

            var profileLayout = this.GetProfileLayout20(request);

            ServiceTelemetrySender.ButtonMap(profileLayout.DeviceType, encoderIndex, controlType.ToString(), controlObjectName, null,- 1);

            var modified = profileLayout.ModifyEncoderPageControl(modeName, pageName, encoderIndex, controlType, controlObjectName);
            if (!modified)
            {
                return null;
            }

            return this.GetEncoderPageModel(profileLayout, modeName, pageName);
        }

        /// <summary>
        /// Encoder assignment for the extended layout, with the page type fixed to EncoderPages.
        /// Null comes back both when nothing changed and when the page cannot be read back
        /// afterwards, so clients cannot tell those two cases apart. On success, a generic
        /// PageModel is returned, not an EncoderPageModel.
        /// </summary>
        private Object ModifyEncoderPageControl70(ZalbevanMessageRequest request)
        {
            // parameters: profileId, workspaceName, modeName, encoderIndex, controlType, controlName
            var modeName = request.GetModeName();
            var workspaceName = request.GetWorkspaceName();
            var pageType = ProfileLayoutWorkspace7PageType.EncoderPages;
            var pageName = request.GetPageName();
            var encoderIndex = request.GetControlIndex();
            var controlType = this.GetActionType(request);
            var controlObjectName = request.GetActionName();

            var profileLayout = this.GetProfileLayout70(request);

            // The page index is resolved before the change and only feeds the telemetry call
            // below.
            var pageIndex = profileLayout.GetPageIndex(modeName, workspaceName, pageType, pageName);

            ServiceTelemetrySender.ButtonMap(profileLayout.DeviceType, encoderIndex, controlType.ToString(), controlObjectName, workspaceName, pageIndex);

            var modified = profileLayout.ModifyTouchPageControl(modeName, workspaceName, pageType, pageName, encoderIndex, controlType, controlObjectName);
            if (!modified)
            {
                return null;
            }

            if (!profileLayout.TryGetPage(modeName, workspaceName, pageType, pageName, out var page))
            {
                return null;
            }

            return new PageModel(page);
        }

        /// <summary>
        /// The wheel tool is created only to obtain its parameters, which seed the new page. A
        /// template the plugin manager cannot build raises an InvalidParameter error before the
        /// layout is touched. The returned model uses the page name the layout generates, not a
        /// name taken from the request.
        /// </summary>
        private Object CreateWheelPage(ZalbevanMessageRequest request)
        {
            var profileLayout = this.GetProfileLayout20(request);
            var modeName = request.GetModeName();
            var workspaceName = request.GetWorkspaceName();
            var templateName = request.GetTemplateName();
            var displayName = request.GetDisplayName();
            var pageIndex = request.GetPageIndex();

            var applicationProfile = this.GetApplicationProfile(request);
            // The application profile's native plugin name selects which plugin supplies the
            // template; the two null arguments are passed as shown.
            var wheelTool = this.EvteFen.PluginManager.CreateWheelTool(applicationProfile.NativePluginName, templateName, null, applicationProfile, null);
            if (wheelTool == null)
            {
                throw new ZalbevanException($"Cannot create wheel tool from template '{templateName}'.", ZalbevanErrorCodes.InvalidParameter);
            }

            var pageName = profileLayout.CreateWheelPage(modeName, workspaceName, templateName, displayName, pageIndex, wheelTool.GetParameters());

            return this.GetWheelPageModel(profileLayout, modeName, pageName);
        }

        /// <summary>
        /// Returns the layout's delete result as is, with no page model.
        /// </summary>
        private Object DeleteWheelPage(ZalbevanMessageRequest request)
        {
            var profileLayout = this.GetProfileLayout20(request);
            var modeName = request.GetModeName();
            var pageType = request.GetWorkspaceName();
            var pageName = request.GetPageName();

            return profileLayout.DeleteWheelPage(modeName, pageType, pageName);
        }

        /// <summary>
        /// Updates a wheel page's display name and description. It returns null when the layout
        /// reports no change, and otherwise the refreshed wheel page model.
        /// </summary>
        private Object ModifyWheelPage(ZalbevanMessageRequest request)
        {
            var profileLayout = this.GetProfileLayout20(request);
            var modeName = request.GetModeName();
            var pageName = request.GetPageName();
            var displayName = request.GetDisplayName();
            var description = request.GetDescription();

            var modified = profileLayout.ModifyWheelPage(modeName, pageName, displayName, description);
            if (!modified)
            {
                return null;
            }

            return this.GetWheelPageModel(profileLayout, modeName, pageName);
        }

        /// <summary>
        /// Updates one named parameter on a wheel page. As with the other modify handlers, a false
        /// result from the layout becomes null, and otherwise the page is read back into a model.
        /// </summary>
        private Object ModifyWheelPageParameter(ZalbevanMessageRequest request)
        {
            var profileLayout = this.GetProfileLayout20(request);
            var modeName = request.GetModeName();
            var pageName = request.GetPageName();
            var parameterName = request.GetParameterName();
            var parameterValue = request.GetParameterValue();

            var modified = profileLayout.ModifyWheelPageParameter(modeName, pageName, parameterName, parameterValue);
            if (!modified)
            {
                return null;
            }

            return this.GetWheelPageModel(profileLayout, modeName, pageName);
        }

        /// <summary>
        /// Templates are filtered by mode. The additional native plugin names are passed alongside
        /// the main one, so templates from those plugins can be listed too.
        /// </summary>
        private Object GetWheelPageTemplates(ZalbevanMessageRequest request)
        {
            var applicationProfile = this.GetApplicationProfile(request);
            var modeName = request.GetModeName();

            return this.EvteFen.PluginManager.GetWheelToolTemplates(applicationProfile.NativePluginName, modeName, applicationProfile.AdditionalNativePluginNames);
        }

        /// <summary>
        /// Null for an empty page name or a page the layout does not find; otherwise a model
        /// wrapping the layout page.
        /// </summary>
        private WheelPageModel GetWheelPageModel(ProfileLayout20 profileLayout, String modeName, String pageName)
        {
            if (pageName.IsNullOrEmpty())
            {
                return null;
            }

            var profileLayoutPage = profileLayout.GetWheelPage(modeName, pageName);
            if (profileLayoutPage != null)
            {
                return new WheelPageModel(profileLayoutPage);
            }

            return null;
        }

        /// <summary>
        /// The layout generates the workspace's name. The response is a whole ProfileLayoutModel
        /// pointed at that new workspace, so the client can refresh its full layout view in one
        /// reply.
        /// </summary>
        private Object CreateWorkspace(ZalbevanMessageRequest request)
        {
            var profileLayout = this.GetProfileLayout20(request);
            var modeName = request.GetModeName();
            var displayName = request.GetDisplayName();

            var workspacePageName = profileLayout.CreateWorkspace(modeName, displayName);

            return new ProfileLayoutModel(profileLayout, modeName, workspacePageName);
        }

        /// <summary>
        /// The layout's delete result is returned without building a model.
        /// </summary>
        private Object DeleteWorkspace(ZalbevanMessageRequest request)
        {
            var profileLayout = this.GetProfileLayout20(request);
            var modeName = request.GetModeName();
            var workspaceName = request.GetWorkspaceName();

            return profileLayout.DeleteWorkspace(modeName, workspaceName);
        }

        /// <summary>
        /// Passes display name and description through and returns the layout's own result rather
        /// than a rebuilt model.
        /// </summary>
        private Object ModifyWorkspace(ZalbevanMessageRequest request)
        {
            var profileLayout = this.GetProfileLayout20(request);
            var modeName = request.GetModeName();
            var workspaceName = request.GetWorkspaceName();
            var displayName = request.GetDisplayName();
            var description = request.GetDescription();

            return profileLayout.ModifyWorkspace(modeName, workspaceName, displayName, description);
        }

        /// <summary>
        /// Dispatches on device family because the two families use different layout classes and
        /// page-type enums. A false result from either reorder becomes null, and a success returns
        /// the workspace model read back after the change.
        /// </summary>
        private Object ChangeWorkspacePageOrder(ZalbevanMessageRequest request)
        {
            var deviceType = request.GetDeviceType();
            var modeName = request.GetModeName();
            var workspaceName = request.GetWorkspaceName();
            var pageType = this.GetPageType(request);
            var pageNames = request.GetDataAsStringArray();

            if (deviceType.IsZalbevanCtFamily())
            {
                var profileLayout = this.GetProfileLayout20(request);

                if (!profileLayout.ChangeWorkspacePageOrder(modeName, workspaceName, pageType, pageNames))
                {
                    return null;
                }

                return this.GetWorkspaceModel(profileLayout, modeName, workspaceName);
            }
            else if (deviceType.IsZalbevanExtendedFamily())
            {
                var profileLayout = this.GetProfileLayout70(request);

                // An enum-to-enum cast keeps the numeric value, so the page type from GetPageType
                // is read by its number in ProfileLayoutWorkspace7PageType.
                if (!profileLayout.ChangeWorkspacePageOrder(modeName, workspaceName, (ProfileLayoutWorkspace7PageType)pageType, pageNames))
                {
                    return null;
                }

                return this.GetWorkspaceModel(profileLayout, modeName, workspaceName);
            }

            // Any device type outside both families ends up here as a DeviceTypeIsNotSupported
            // error.
            throw this.GetDeviceNotSupportedException(deviceType);
        }

        /// <summary>
        /// Returns null for an empty workspace name or one the layout does not find.
        /// </summary>
        private WorkspaceModel GetWorkspaceModel(ProfileLayout20 profileLayout, String modeName, String workspaceName)
        {
            if (workspaceName.IsNullOrEmpty())
            {
                return null;
            }

            var profileLayoutPage = profileLayout.GetWorkspace(modeName, workspaceName);
            if (profileLayoutPage != null)
            {
                return new WorkspaceModel(modeName, profileLayoutPage);
            }

            return null;
        }

        /// <summary>
        /// Overload for the extended layout; a workspace that TryGetWorkspace cannot find yields
        /// null.
        /// </summary>
        private WorkspaceModel GetWorkspaceModel(ProfileLayout7 profileLayout, String modeName, String workspaceName)
        {
            if (!profileLayout.TryGetWorkspace(modeName, workspaceName, out var workspace))
            {
                return null;
            }

            return new WorkspaceModel(modeName, workspace);
        }

        /// <summary>
        /// Returns the layout's result directly; no model is rebuilt.
        /// </summary>
        private Object SetHomeWorkspace(ZalbevanMessageRequest request)
        {
            var profileLayout = this.GetProfileLayout20(request);
            var modeName = request.GetModeName();
            var workspaceName = request.GetWorkspaceName();

            return profileLayout.SetHomeWorkspace(modeName, workspaceName);
        }

        /// <summary>
        /// Builds the exception without throwing it, so callers write throw themselves.
        /// </summary>
        private Exception GetDeviceNotSupportedException(DeviceType deviceType)
        {
            return new ZalbevanException($"DeviceType {deviceType} is not supported.", ZalbevanErrorCodes.DeviceTypeIsNotSupported);
        }

        /// <summary>
        /// Uses the SendEvent overload without a client id, unlike the download and installation
        /// handlers below that pass e.ClientId.
        /// </summary>
        private void OnLibraryPackageListChanged(Object sender, LibraryPackageListChangedEventArgs e)
        {
            this.SendEvent(EZalbevanEventType.LibraryPackageListChanged, e);
        }

        private void OnLibraryPackageContentChanged(Object sender, LibraryPackageContentChangedEventArgs e)
        {
            this.SendEvent(EZalbevanEventType.LibraryPackageContentChanged, e);
        }

        private Object GetLibraryPackageList(ZalbevanMessageRequest request)
        {
            var libraryPackageType = request.GetLibraryPackageType();
            return this.EvteFen.LibraryPackageManager.GetLibraryPackageList(libraryPackageType);
        }

        private Object GetLibraryPackageContent(ZalbevanMessageRequest request)
        {
            var libraryPackageType = request.GetLibraryPackageType();
            var libraryPackageName = request.GetLibraryPackageName();
            return this.EvteFen.LibraryPackageManager.GetLibraryPackageContent(libraryPackageType, libraryPackageName);
        }

        /// <summary>
        /// Calls GetLibraryPackageContent once per listed package, so the result keeps the list's
        /// order and is empty when the list is empty.
        /// </summary>
        private Object GetAllLibraryPackagesContent(ZalbevanMessageRequest request)
        {
            var items = new List<LibraryPackageContent>();
            var libraryPackageType = request.GetLibraryPackageType();
            foreach (var libraryPackage in this.EvteFen.LibraryPackageManager.GetLibraryPackageList(libraryPackageType))
            {
                var content = this.EvteFen.LibraryPackageManager.GetLibraryPackageContent(libraryPackageType, libraryPackage.Name);
                items.Add(content);
            }
            return items;
        }

        /// <summary>
        /// Returns the manager's uninstall result directly.
        /// </summary>
        private Object DeleteLibraryPackage(ZalbevanMessageRequest request)
        {
            var libraryPackageType = request.GetLibraryPackageType();
            var libraryPackageName = request.GetLibraryPackageName();
            return this.EvteFen.LibraryPackageManager.UninstallLibraryPackage(libraryPackageType, libraryPackageName);
        }

        /// <summary>
        /// Sent only to the client named in the event arguments.
        /// </summary>
        private void OnInstallLibraryPackageFromMarketplaceRequest(Object sender, InstallLibraryPackageFromMarketplaceRequestEventArgs e)
        {
            this.SendEvent(e.ClientId, EZalbevanEventType.InstallLibraryPackageFromMarketplaceRequest, e);
        }

        /// <summary>
        /// The install runs on a background task, so the returned true only means the task was
        /// started. The Boolean the install itself returns is not passed back by this method. A
        /// missing download URL fails in GetRequiredParameterString before any task starts.
        /// </summary>
        private Object InstallLibraryPackageFromMarketplace(ZalbevanMessageRequest request)
        {
            var downloadUrl = request.GetRequiredParameterString(ConfigurationProperties.DownloadUrl);

#pragma warning disable IDE0039 // Use local function
            // The lambda captures the request and URL so the task can pass the client id on to the
            // manager after this method has returned.
            Func<Boolean> function = () => this.EvteFen.LibraryPackageManager.InstallLibraryPackageFromMarketplace(request.ClientId, downloadUrl);
#pragma warning restore IDE0039 // Use local function

            // LongRunning is a hint to the scheduler that the work may block for a long time.
            Helpers.StartNewTask(function, TaskCreationOptions.LongRunning);
            return true;
        }

        private void OnInstallProfileFromFileRequest(Object sender, InstallProfileFromFileRequestEventArgs e)
        {
            this.SendEvent(EZalbevanEventType.InstallProfileFromFileRequest, e);
        }

        /// <summary>
        /// Parses the named file through the library package manager and returns that result
        /// directly.
        /// </summary>
        private Object ParseLibraryPackageFile(ZalbevanMessageRequest request)
        {
            var fileName = request.GetFileName();
            return this.EvteFen.LibraryPackageManager.ParseLibraryPackageFile(fileName);
        }

        private void OnInstallLibraryPackageFromFileRequest(Object sender, InstallLibraryPackageFromFileRequestEventArgs e)
        {
            this.SendEvent(EZalbevanEventType.InstallLibraryPackageFromFileRequest, e);
        }

        /// <summary>
        /// Same background pattern as the marketplace install: true is returned as soon as the task
        /// is started, not when installation ends.
        /// </summary>
        private Object InstallLibraryPackageFromFile(ZalbevanMessageRequest request)
        {
            var fileName = request.GetFileName();

#pragma warning disable IDE0039 // Use local function
            Func<Boolean> function = () => this.EvteFen.LibraryPackageManager.InstallLibraryPackageFromFile(request.ClientId, fileName);
#pragma warning restore IDE0039 // Use local function

            Helpers.StartNewTask(function, TaskCreationOptions.LongRunning);
            return true;
        }

        /// <summary>
        /// The download and library package installation events below are each routed to the single
        /// client in e.ClientId.
        /// </summary>
        private void OnDownloadStarted(Object sender, HttpDownloaderStartedEventArgs e)
        {
            this.SendEvent(e.ClientId, EZalbevanEventType.DownloadStarted, e);
        }

        private void OnDownloadProgress(Object sender, HttpDownloaderProgressEventArgs e)
        {
            this.SendEvent(e.ClientId, EZalbevanEventType.DownloadProgress, e);
        }

        private void OnDownloadFinished(Object sender, HttpDownloaderFinishedEventArgs e)
        {
            this.SendEvent(e.ClientId, EZalbevanEventType.DownloadFinished, e);
        }

        private void OnLibraryPackageInstallationStarted(Object sender, LibraryPackageInstallationStartedEventArgs e)
        {
            this.SendEvent(e.ClientId, EZalbevanEventType.LibraryPackageInstallationStarted, e);
        }

        private void OnLibraryPackageInstallationFinished(Object sender, LibraryPackageInstallationFinishedEventArgs e)
        {
            this.SendEvent(e.ClientId, EZalbevanEventType.LibraryPackageInstallationFinished, e);
        }

        /// <summary>
        /// Starts the update check and returns true at once. Any updates found later reach clients
        /// through OnLibraryPackageUpdatesAvailable.
        /// </summary>
        private Object StartLibraryPackageUpdateCheck(ZalbevanMessageRequest request)
        {
            this.EvteFen.LibraryPackageManager.StartLibraryPackageUpdateCheck(true);
            return true;
        }

        private void OnLibraryPackageUpdatesAvailable(Object sender, LibraryPackageUpdatesAvailableEventArgs e)
        {
            this.SendEvent(EZalbevanEventType.LibraryPackageUpdatesAvailable, e);
        }

        /// <summary>
        /// The item is sent first, then the message center view is activated.
        /// </summary>
        private void OnMessageCenterItemAdded(Object sender, ZalbevanMessageCenterItemAddedEventArgs e)
        {
            this.SendEvent(EZalbevanEventType.MessageCenterItemAdded, e.Item);
            // Activating this view type is what OnConfigurationWindowActivated checks before
            // resending the item list.
            this.EvteFen.ConfigurationWindow.Activate(ConfigurationWindowType.MessageCenterView);
        }

        /// <summary>
        /// Returns the message center's current items as they are.
        /// </summary>
        private Object GetMessageCenterItems(ZalbevanMessageRequest request)
        {
            return this.EvteFen.MessageCenter.GetItems();
        }

        /// <summary>
        /// Clears the message center and returns true.
        /// </summary>
        private Object RemoveAllMessageCenterItems(ZalbevanMessageRequest request)
        {
            this.EvteFen.MessageCenter.Clear();
            return true;
        }

        /// <summary>
        /// A missing identifier fails in GetRequiredParameterString; otherwise the message center's
        /// removal result is returned.
        /// </summary>
        private Object RemoveMessageCenterItem(ZalbevanMessageRequest request)
        {
            var identifier = request.GetRequiredParameterString(ConfigurationProperties.Identifier);
            return this.EvteFen.MessageCenter.RemoveItem(identifier);
        }

        /// <summary>
        /// When the message center view is activated, every current item is sent again as a
        /// MessageCenterItemAdded event, so a client showing that view receives the full list.
        /// Other window types are ignored.
        /// </summary>
        private void OnConfigurationWindowActivated(Object sender, ConfigurationWindowEventArgs e)
        {
            if (e.ConfigurationWindowType == ConfigurationWindowType.MessageCenterView)
            {
                foreach (var item in this.EvteFen.MessageCenter.GetItems())
                {
                    this.SendEvent(EZalbevanEventType.MessageCenterItemAdded, item);
                }
            }
        }

        /// <summary>
        /// DeviceType.None is the fallback when the request has no device type. Each plugin is
        /// wrapped in a PluginInfoModel, and ToList builds the whole list before returning.
        /// </summary>
        private Object GetPlugins(ZalbevanMessageRequest request)
        {
            var deviceType = request.GetDeviceType(DeviceType.None);
            var plugins = this.EvteFen.PluginManager.GetPlugins(deviceType);

            return plugins.Select(plugin => new PluginInfoModel(plugin, this.EvteFen)).ToList();
        }

        /// <summary>
        /// Returns only the plugin's button pages that are visible for the requested mode.
        /// </summary>
        private Object GetDynamicButtonPages(ZalbevanMessageRequest request)
        {
            var plugin = this.GetPlugin(request);
            var modeName = request.GetModeName();
            return plugin.DynamicButtonPages.GetVisiblePages(modeName);
        }

        /// <summary>
        /// Same as the button page handler, but for the plugin's dynamic encoder pages.
        /// </summary>
        private Object GetDynamicEncoderPages(ZalbevanMessageRequest request)
        {
            var plugin = this.GetPlugin(request);
            var modeName = request.GetModeName();
            return plugin.DynamicEncoderPages.GetVisiblePages(modeName);
        }

        private void OnPluginAdjustmentValueChanged(Object sender, PluginAdjustmentValueChangedEventArgs e)
        {
            this.SendEvent(EZalbevanEventType.PluginAdjustmentValueChanged, e);
        }

        private void OnParsePluginPackageFileRequest(Object sender, ParsePluginPackageFileRequestEventArgs e)
        {
            this.SendEvent(EZalbevanEventType.ParsePluginPackageFileRequest, e);
        }

        private void OnInstallPluginFromMarketplaceRequest(Object sender, InstallPluginFromMarketplaceRequestEventArgs e)
        {
            this.SendEvent(e.ClientId, EZalbevanEventType.InstallPluginFromMarketplaceRequest, e);
        }

        /// <summary>
        /// Unlike library package installs, plugin installs are called directly and the installer's
        /// result is returned. Any progress reaches the client through the PluginInstallation
        /// events keyed by the client id.
        /// </summary>
        private Object InstallPluginFromMarketplace(ZalbevanMessageRequest request)
        {
            var downloadUrl = request.GetRequiredParameterString(ConfigurationProperties.DownloadUrl);
            return this.EvteFen.PluginManager.PluginInstaller.InstallPluginFromMarketplace(request.ClientId, downloadUrl);
        }

        /// <summary>
        /// The data array lists the packages to install, and the client id is passed so the
        /// installer can report back to the caller.
        /// </summary>
        private Object InstallPluginsFromMarketplace(ZalbevanMessageRequest request)
        {
            var packagesArray = request.GetDataAsStringArray();
            return this.EvteFen.PluginManager.PluginInstaller.InstallPluginsFromMarketplace(request.ClientId, packagesArray);
        }

        /// <summary>
        /// Cancellation is keyed only by the client id, with no package name.
        /// </summary>
        private Object CancelPluginInstallationFromMarketplace(ZalbevanMessageRequest request)
        {
            return this.EvteFen.PluginManager.PluginInstaller.CancelPluginInstallationFromMarketplace(request.ClientId);
        }

        /// <summary>
        /// Parses the plugin package file through the installer and returns the installer's result.
        /// </summary>
        private Object ParsePluginPackageFile(ZalbevanMessageRequest request)
        {
            var fileName = request.GetFileName();
            return this.EvteFen.PluginManager.PluginInstaller.ParsePluginPackageFile(request.ClientId, fileName);
        }

        private Object InstallPluginFromFile(ZalbevanMessageRequest request)
        {
            var fileName = request.GetFileName();
            // Passes the client id and file name to the installer and returns its result
            // unchanged.
            return this.EvteFen.PluginManager.PluginInstaller.InstallPluginFromFile(request.ClientId, fileName);
        }

        private Object UninstallPlugin(ZalbevanMessageRequest request)
        {
            var pluginName = request.GetPluginName();
            // Passes the client id and plugin name to the installer and returns its result
            // unchanged.
            return this.EvteFen.PluginManager.PluginInstaller.UninstallPlugin(request.ClientId, pluginName);
        }

        private void OnPluginInstallationStarted(Object sender, PluginInstallerInstallationStartedEventArgs e)
        {
            this.SendEvent(e.ClientId, EZalbevanEventType.PluginInstallationStarted, e);
        }

        private void OnPluginInstallationFinished(Object sender, PluginInstallerInstallationFinishedEventArgs e)
        {
            this.SendEvent(e.ClientId, EZalbevanEventType.PluginInstallationFinished, e);
        }

        /// <summary>
        /// The plugin is looked up again by name so the event can carry a full PluginInfoModel next
        /// to the name and application name, instead of forwarding the raw event arguments.
        /// </summary>
        private void OnPluginLoaded(Object sender, PluginLoadedEventArgs e)
        {
            var plugin = this.EvteFen.PluginManager.GetPlugin(e.PluginName);

            var data = new
            {
                PluginName = e.PluginName,
                PluginInfo = new PluginInfoModel(plugin, this.EvteFen),
                ApplicationName = e.ApplicationName
            };

            this.SendEvent(EZalbevanEventType.PluginLoaded, data);
        }

        /// <summary>
        /// Forwards the event arguments unchanged, in contrast to OnPluginLoaded.
        /// </summary>
        private void OnPluginUnloaded(Object sender, PluginUnloadedEventArgs e)
        {
            this.SendEvent(EZalbevanEventType.PluginUnloaded, e);
        }

        /// <summary>
        /// The device type is narrowed to a single value or None before the installer lookup.
        /// </summary>
        private Object GetPluginsForInstalledApplications(ZalbevanMessageRequest request)
        {
            var deviceType = request.GetSingleDeviceTypeOrNone();
            var plugins = this.EvteFen.PluginManager.PluginInstaller.GetPluginsForInstalledApplications(request.ClientId, deviceType);

            return plugins;
        }

        /// <summary>
        /// Combines the single device type with the package ids from the request data; the
        /// installer's result is returned unchanged.
        /// </summary>
        private Object GetPluginsForMarketplacePackages(ZalbevanMessageRequest request)
        {
            var deviceType = request.GetSingleDeviceTypeOrNone();
            var marketplacePackageIdArray = request.GetDataAsPackageIdArray();
            var nativePlugins = this.EvteFen.PluginManager.PluginInstaller.GetPluginsForMarketplacePackages(request.ClientId, deviceType, marketplacePackageIdArray);

            return nativePlugins;
        }
    }
}
