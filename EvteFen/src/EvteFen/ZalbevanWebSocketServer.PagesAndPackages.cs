/*
 * Handles the web socket requests that create, change, reorder and delete encoder pages, wheel
 * pages and workspaces in a profile layout, as well as the requests and events for library
 * packages and the message center. Several page handlers read names from the request, pick a
 * layout by device family (Original, Ct or Extended) and hand the change to that layout; a family
 * a handler does not cover gets a DeviceNotSupported exception. After a successful change, many
 * handlers read the page or workspace back from the layout and wrap it in a model, so the reply
 * shows stored state, while a failed change replies null. Package installs start a long-running
 * task and reply at once, and the download and installation handlers near the end forward their
 * event args to the ClientId those args carry.
 */
namespace EvteFen
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.CompilerServices;
    using System.Threading.Tasks;

    using Zalbevan;
    using EvteFen.Devices;
    using EvteFen.Devices.Zalbevan1Devices;
    using EvteFen.Devices.Zalbevan7Devices;


    public partial class ZalbevanWebSocketServer
    {
        /// <summary>
        /// Builds an Original-family page model from the mode's two workspaces, fetched with the
        /// second GetWorkspace argument false and then true. Whether the mode is custom is worked
        /// out once from the mode name and passed to both lookups and to the factory, so all three
        /// agree.
        /// </summary>
        private static TouchPageModel GetTouchPageModel(ProfileLayout10 profileLayout, String modeName, String pageName)
        {
            var isCustomMode = ProfileLayout10.IsCustomMode(modeName);

            var workspace = profileLayout.GetWorkspace(modeName, false, isCustomMode);
            var secondaryWorkspace = profileLayout.GetWorkspace(modeName, true, isCustomMode);

            return PageModelFactory.CreateButtonPageModel(modeName, workspace, secondaryWorkspace, isCustomMode);
        }


        /// <summary>
        /// Ct-family lookup of a touch page by mode and page name. A null or empty name returns
        /// null without touching the layout, and a page the layout cannot find also yields null
        /// rather than an exception. The layout's DeviceType goes into the model alongside the
        /// page.
        /// </summary>
        private TouchPageModel GetTouchPageModel(ProfileLayout20 profileLayout, String modeName, String pageName)
        {
            if (pageName.IsNullOrEmpty())
            {
                return null;
            }

            var touchPage = profileLayout.GetTouchPage(modeName, pageName);
            if (touchPage != null)
            {
                return new TouchPageModel(touchPage, profileLayout.DeviceType);
            }
            return null;
        }

        /// <summary>
        /// Adds an encoder page and replies with the model of the page as stored. For a Ct device,
        /// the layout places the page at the requested index and returns the name it gave the page;
        /// that name, not the display name, is used to read it back, and a null or empty name gives
        /// a null reply. For an Extended device, the page comes straight from CreatePage and the
        /// page index is not read. Original-family devices reach the throw.
        /// </summary>
        [WebSocketServerMethod]
        private Object CreateEncoderPage(WebSocketRequest request)
        {
            var deviceType = request.GetDeviceType();

            var modeName = request.GetModeName();
            var workspaceName = request.GetWorkspaceName();
            var displayName = request.GetDisplayName();

            if (deviceType.IsZalbevanCtFamily())
            {
                var profileLayout = this.GetProfileLayout20(request);

                var pageIndex = request.GetPageIndex();
                var pageName = profileLayout.CreateEncoderPage(modeName, workspaceName, displayName, pageIndex);

                return this.GetEncoderPageModel(profileLayout, modeName, pageName);
            }
            else if (deviceType.IsZalbevanExtendedFamily())
            {
                var profileLayout = this.GetProfileLayout70(request);

                // CreatePage hands back the page itself, or null when nothing was created, so no
                // second lookup is needed before wrapping it.
                var page = profileLayout.CreatePage(modeName, workspaceName, ProfileLayoutWorkspace7PageType.Encoder, displayName);
                if (page != null)
                {
                    return new EncoderPageModel(page);
                }
                return null;
            }
            else
            {
                throw GetDeviceNotSupportedException(deviceType);
            }
        }

        /// <summary>
        /// Always works on the layout from GetProfileLayout20, whatever the device type. The
        /// dynamic page name and plugin name go to the same CreateEncoderPage call as a plain page.
        /// On a non-empty resulting name, the reply is the layout's encoder page object itself, not
        /// an EncoderPageModel built from it.
        /// </summary>
        [WebSocketServerMethod]
        private Object CreateDynamicEncoderPage(WebSocketRequest request)
        {
            var profileLayout = this.GetProfileLayout20(request);

            var modeName = request.GetModeName();
            var workspaceName = request.GetWorkspaceName();
            var displayName = request.GetDisplayName();
            var pageIndex = request.GetPageIndex();

            var dynamicPageName = request.GetDynamicPageName();
            var pluginName = request.GetDynamicPagePluginName();
            var pageName = profileLayout.CreateEncoderPage(modeName, workspaceName, displayName, pageIndex, dynamicPageName, pluginName);

            if (!pageName.IsNullOrEmpty())
            {
                return profileLayout.GetEncoderPage(modeName, pageName);
            }
            return null;
        }


        /// <summary>
        /// Removes an encoder page and replies with whatever the layout's delete call returns. Ct
        /// layouts delete by mode, workspace and page name. Extended layouts use the generic
        /// DeletePage with Encoder passed as the page type.
        /// </summary>
        [WebSocketServerMethod]
        private Object DeleteEncoderPage(WebSocketRequest request)
        {
            var deviceType = request.GetDeviceType();

            var modeName = request.GetModeName();
            var workspaceName = request.GetWorkspaceName();
            var pageName = request.GetPageName();

            if (deviceType.IsZalbevanCtFamily())
            {
                var profileLayout = this.GetProfileLayout20(request);
                return profileLayout.DeleteEncoderPage(modeName, workspaceName, pageName);
            }
            else if (deviceType.IsZalbevanExtendedFamily())
            {
                var profileLayout = GetProfileLayout70(request);
                return profileLayout.DeletePage(modeName, workspaceName, ProfileLayoutWorkspace7PageType.Encoder, pageName);
            }
            else
            {
                throw GetDeviceNotSupportedException(deviceType);
            }
        }


        /// <summary>
        /// Renames an encoder page and sets its description; the request's display name is the new
        /// name. On Ct layouts, a successful change is followed by reading the page back under the
        /// request's original pageName, not newPageName, and a false result gives null. Extended
        /// layouts return ModifyPage's result directly, with no model built.
        /// </summary>
        [WebSocketServerMethod]
        private Object ModifyEncoderPage(WebSocketRequest request)
        {
            var deviceType = request.GetDeviceType();

            var modeName = request.GetModeName();
            var workspaceName = request.GetWorkspaceName();
            var pageName = request.GetPageName();
            var newPageName = request.GetDisplayName();
            var description = request.GetDescription();

            if (deviceType.IsZalbevanCtFamily())
            {
                var profileLayout = this.GetProfileLayout20(request);
                if (profileLayout.ModifyEncoderPage(modeName, pageName, newPageName, description))
                {
                    return this.GetEncoderPageModel(profileLayout, modeName, pageName);
                }
                return null;
            }
            else if (deviceType.IsZalbevanExtendedFamily())
            {
                var profileLayout = this.GetProfileLayout70(request);

                return profileLayout.ModifyPage(modeName, workspaceName, ProfileLayoutWorkspace7PageType.Encoder, pageName, newPageName, description);
            }
            else
            {
                throw GetDeviceNotSupportedException(deviceType);
            }
        }


        /// <summary>
        /// Routes by device family to one of three variants. Unlike the create, delete and modify
        /// handlers above, Original-family devices are accepted here, through
        /// ModifyEncoderPageControl10.
        /// </summary>
        [WebSocketServerMethod]
        private Object ModifyEncoderPageControl(WebSocketRequest request)
        {
            var deviceType = request.GetDeviceType();

            if (deviceType.IsZalbevanOriginalFamily())
            {
                return this.ModifyEncoderPageControl10(request);
            }
            else if (deviceType.IsZalbevanCtFamily())
            {
                return this.ModifyEncoderPageControl20(request);
            }
            else if (deviceType.IsZalbevanExtendedFamily())
            {
                return this.ModifyEncoderPageControl70(request);
            }
            else
            {
                throw GetDeviceNotSupportedException(deviceType);
            }
        }

        /// <summary>
        /// Original-family variant: assigns an action (type plus name) to the control at
        /// controlIndex in the given mode and workspace. The ButtonMap telemetry call runs after
        /// the change whether or not it took effect. On success, the whole encoder page model is
        /// rebuilt from the mode's workspaces, with the workspace name passed in the page-name slot
        /// of GetEncoderPageModel.
        /// </summary>
        [WebSocketServerMethod]
        private Object ModifyEncoderPageControl10(WebSocketRequest request)
        {
            var profileLayout = this.GetProfileLayout10(request);

            var modeName = request.GetModeName();
            var workspaceName = request.GetWorkspaceName();
            var controlIndex = request.GetControlIndex();
            var actionType = request.GetActionType();
            var actionName = request.GetActionName();

            var modified = profileLayout.ModifyEncoderPageControl(modeName, workspaceName, controlIndex, actionType, actionName);
            ServiceTelemetrySender.ButtonMap(profileLayout.DeviceType, controlIndex, actionType.ToString(), actionName);
            if (modified)
            {
                return GetEncoderPageModel(profileLayout, modeName, workspaceName);
            }
            return null;
        }

        /// <summary>
        /// Ct-family read-back used after encoder page edits. It returns null for a null or empty
        /// name, null when the layout has no such page, and otherwise a fresh EncoderPageModel
        /// around the stored page.
        /// </summary>
        private EncoderPageModel GetEncoderPageModel(ProfileLayout20 profileLayout, String modeName, String pageName)
        {
            if (pageName.IsNullOrEmpty())
            {
                return null;
            }

            var encoderPage = profileLayout.GetEncoderPage(modeName, pageName);
            if (encoderPage != null)
            {
                return new EncoderPageModel(encoderPage);
            }
            return null;
        }

        /// <summary>
        /// Original-family counterpart: the model always covers the mode's primary and secondary
        /// workspaces together, built by PageModelFactory, with the custom-mode flag derived from
        /// the mode name.
        /// </summary>
        private static EncoderPageModel GetEncoderPageModel(ProfileLayout10 profileLayout, String modeName, String pageName)
        {
            var isCustomMode = ProfileLayout10.IsCustomMode(modeName);

            var workspace = profileLayout.GetWorkspace(modeName, false, isCustomMode);
            var secondaryWorkspace = profileLayout.GetWorkspace(modeName, true, isCustomMode);

            return PageModelFactory.CreateEncoderPageModel(modeName, workspace, secondaryWorkspace, isCustomMode);
        }

        /// <summary>
        /// Ct-family variant: telemetry is sent before the change is attempted, so the mapping is
        /// reported even when ModifyEncoderPageControl returns false. The reply is the re-read
        /// encoder page, or null when the change fails or the page name is empty.
        /// </summary>
        [WebSocketServerMethod]
        private Object ModifyEncoderPageControl20(WebSocketRequest request)
        {
            var profileLayout = this.GetProfileLayout20(request);

            var modeName = request.GetModeName();
            var pageName = request.GetPageName();
            var controlIndex = request.GetControlIndex();
            var actionType = request.GetActionType();
            var actionName = request.GetActionName();

            ServiceTelemetrySender.ButtonMap(profileLayout.DeviceType, controlIndex, actionType.ToString(), actionName);
            if (profileLayout.ModifyEncoderPageControl(modeName, pageName, controlIndex, actionType, actionName))
            {
                return this.GetEncoderPageModel(profileLayout, modeName, pageName);
            }
            return null;
        }

        /// <summary>
        /// Extended-family variant. The page's index among the workspace's encoder pages is looked
        /// up first so telemetry can carry the workspace name and index, and telemetry is sent
        /// before the change is tried. The control change goes through ModifyTouchPageControl with
        /// the Encoder page type, and the reply wraps the re-fetched page in a TouchPageModel. A
        /// null reply means either the change failed or TryGetPage could not find the page
        /// afterwards.
        /// </summary>
        [WebSocketServerMethod]
        private Object ModifyEncoderPageControl70(WebSocketRequest request)
        {
            var profileLayout = this.GetProfileLayout70(request);

            var modeName = request.GetModeName();
            var pageName = request.GetPageName();
            var workspaceName = request.GetWorkspaceName();
            var controlIndex = request.GetControlIndex();
            var actionType = request.GetActionType();
            var actionName = request.GetActionName();

            var workspacePageType = ProfileLayoutWorkspace7PageType.Encoder;
            var pageIndex = profileLayout.GetPageIndex(modeName, workspaceName, workspacePageType, pageName);
            ServiceTelemetrySender.ButtonMap(profileLayout.DeviceType, controlIndex, actionType.ToString(), actionName, workspaceName, pageIndex);

            if (profileLayout.ModifyTouchPageControl(modeName, workspaceName, workspacePageType, pageName, controlIndex, actionType, actionName))
            {
                if (profileLayout.TryGetPage(modeName, workspaceName, workspacePageType, pageName, out var page))
                {
                    return new TouchPageModel(page);
                }
            }
            return null;
        }

        /// <summary>
        /// Creates a wheel page from a template. The profile's native plugin is first asked for a
        /// wheel tool of that template; a null tool makes the request fail with InvalidContent
        /// before the layout is touched. The tool's parameters seed the new page, placed at the
        /// requested page index, and the reply is read back under the name the layout returns.
        /// </summary>
        [WebSocketServerMethod]
        private Object CreateWheelPage(WebSocketRequest request)
        {
            var applicationProfile = this.GetApplicationProfile(request);
            var profileLayout = this.GetProfileLayout20(request);

            var modeName = request.GetModeName();
            var workspaceName = request.GetWorkspaceName();
            var templateName = request.GetTemplateName();
            var displayName = request.GetDisplayName();
            var pageIndex = request.GetPageIndex();

            var tool = this.evteFen.PluginManager.CreateWheelTool(applicationProfile.NativePluginName, templateName, null, applicationProfile, null);
            if (tool == null)
            {
                throw new ZalbevanException($"Invalid template name '{templateName}'", ZalbevanErrorCodes.InvalidContent);
            }

            var wheelPageName = profileLayout.CreateWheelPage(modeName, workspaceName, templateName, displayName, pageIndex, tool.GetParameters());
            return this.GetWheelPageModel(profileLayout, modeName, wheelPageName);
        }

        /// <summary>
        /// Replies with the layout's own delete result; no model is built.
        /// </summary>
        [WebSocketServerMethod]
        private Object DeleteWheelPage(WebSocketRequest request)
        {
            var profileLayout = this.GetProfileLayout20(request);

            var modeName = request.GetModeName();
            var workspaceName = request.GetWorkspaceName();
            var pageName = request.GetPageName();
            return profileLayout.DeleteWheelPage(modeName, workspaceName, pageName);
        }

        /// <summary>
        /// The request's display name becomes the new page name. On success, the page is read back
        /// under the old pageName; otherwise the reply is null.
        /// </summary>
        [WebSocketServerMethod]
        private Object ModifyWheelPage(WebSocketRequest request)
        {
            var profileLayout = this.GetProfileLayout20(request);

            var modeName = request.GetModeName();
            var pageName = request.GetPageName();
            var newPageName = request.GetDisplayName();
            var description = request.GetDescription();

            if (profileLayout.ModifyWheelPage(modeName, pageName, newPageName, description))
            {
                return this.GetWheelPageModel(profileLayout, modeName, pageName);
            }
            return null;
        }
        /// <summary>
        /// Sets one named parameter on a wheel page. The reply is the re-read page model, or null
        /// when the layout reports no change.
        /// </summary>
        [WebSocketServerMethod]
        private Object ModifyWheelPageParameter(WebSocketRequest request)
        {
            var profileLayout = this.GetProfileLayout20(request);

            var modeName = request.GetModeName();
            var pageName = request.GetPageName();
            var parameterName = request.GetParameterName();
            var parameterValue = request.GetParameterValue();

            if (profileLayout.ModifyWheelPageParameter(modeName, pageName, parameterName, parameterValue))
            {
                return this.GetWheelPageModel(profileLayout, modeName, pageName);
            }
            return null;
        }

        /// <summary>
        /// Templates are requested from the profile's native plugin together with its additional
        /// native plugin names, with the mode name passed along to the plugin manager.
        /// </summary>
        [WebSocketServerMethod]
        private Object GetWheelPageTemplates(WebSocketRequest request)
        {
            var applicationProfile = this.GetApplicationProfile(request);
            var modeName = request.GetModeName();

            return this.evteFen.PluginManager.GetWheelToolTemplates(applicationProfile.NativePluginName, modeName, applicationProfile.AdditionalNativePluginNames);
        }

        /// <summary>
        /// Returns null for an empty name or an unknown page; otherwise a WheelPageModel around the
        /// stored wheel page.
        /// </summary>
        private WheelPageModel GetWheelPageModel(ProfileLayout20 profileLayout, String modeName, String pageName)
        {
            if (pageName.IsNullOrEmpty())
            {
                return null;
            }

            var encoderPage = profileLayout.GetWheelPage(modeName, pageName);
            if (encoderPage != null)
            {
                return new WheelPageModel(encoderPage);
            }
            return null;
        }

        /// <summary>
        /// The name returned by CreateWorkspace, not the requested display name, is what identifies
        /// the workspace in the reply model.
        /// </summary>
        [WebSocketServerMethod]
        private Object CreateWorkspace(WebSocketRequest request)
        {
            var profileLayout = this.GetProfileLayout20(request);

            var modeName = request.GetModeName();
            var displayName = request.GetDisplayName();

            var workspaceName = profileLayout.CreateWorkspace(modeName, displayName);
            return new CreatedWorkspaceModel(profileLayout, modeName, workspaceName);
        }

        [WebSocketServerMethod]
        private Object DeleteWorkspace(WebSocketRequest request)
        {
            var profileLayout = this.GetProfileLayout20(request);

            var modeName = request.GetModeName();
            var workspaceName = request.GetWorkspaceName();

            return profileLayout.DeleteWorkspace(modeName, workspaceName);
        }

        /// <summary>
        /// The request's display name becomes the new workspace name; the layout's result is
        /// returned as is.
        /// </summary>
        [WebSocketServerMethod]
        private Object ModifyWorkspace(WebSocketRequest request)
        {
            var profileLayout = this.GetProfileLayout20(request);

            var modeName = request.GetModeName();
            var workspaceName = request.GetWorkspaceName();
            var newWorkspaceName = request.GetDisplayName();
            var description = request.GetDescription();

            return profileLayout.ModifyWorkspace(modeName, workspaceName, newWorkspaceName, description);
        }

        /// <summary>
        /// Reorders the pages of one type in a workspace, with the new order taken from the request
        /// data as a string array. For Extended layouts, the request's page type is cast to
        /// ProfileLayoutWorkspace7PageType, so its numeric value must mean the same thing in that
        /// enum. On success, the reply is the re-read workspace model; a false result gives null.
        /// </summary>
        [WebSocketServerMethod]
        private Object ChangeWorkspacePageOrder(WebSocketRequest request)
        {
            var deviceType = request.GetDeviceType();

            var modeName = request.GetModeName();
            var workspaceName = request.GetWorkspaceName();
            var pageType = request.GetPageType();
            var newPageOrder = request.GetDataAsStringArray();

            if (deviceType.IsZalbevanCtFamily())
            {
                var profileLayout = this.GetProfileLayout20(request);
                if (profileLayout.ChangeWorkspacePageOrder(modeName, workspaceName, pageType, newPageOrder))
                {
                    return GetWorkspaceModel(profileLayout, modeName, workspaceName);
                }
                return null;
            }
            else if (deviceType.IsZalbevanExtendedFamily())
            {
                var profileLayout = this.GetProfileLayout70(request);

                if (profileLayout.ChangeWorkspacePageOrder(modeName, workspaceName, (ProfileLayoutWorkspace7PageType)pageType, newPageOrder))
                {
                    return GetWorkspaceModel(profileLayout, modeName, workspaceName);
                }
                return null;
            }
            else
            {
                throw GetDeviceNotSupportedException(deviceType);
            }
        }

        /// <summary>
        /// Ct read-back: returns null for an empty workspace name or a workspace the layout cannot
        /// find.
        /// </summary>
        private WorkspaceModel GetWorkspaceModel(ProfileLayout20 profileLayout, String modeName, String workspaceName)
        {
            if (workspaceName.IsNullOrEmpty())
            {
                return null;
            }

            var workspace = profileLayout.GetWorkspace(modeName, workspaceName);
            if (workspace != null)
            {
                return new WorkspaceModel(modeName, workspace);
            }
            return null;
        }

        /// <summary>
        /// Overload used for Extended layouts, where TryGetWorkspace alone decides. There is no
        /// separate empty-name check, so such names are left to the layout.
        /// </summary>
        private WorkspaceModel GetWorkspaceModel(ProfileLayout7 profileLayout, String modeName, String workspaceName)
        {
            if (!profileLayout.TryGetWorkspace(modeName, workspaceName, out var workspace))
            {
                return null;
            }
            return new WorkspaceModel(modeName, workspace);
        }

        [WebSocketServerMethod]
        private Object SetHomeWorkspace(WebSocketRequest request)
        {
            var profileLayout = this.GetProfileLayout20(request);

            var modeName = request.GetModeName();
            var workspaceName = request.GetWorkspaceName();

            return profileLayout.SetHomeWorkspace(modeName, workspaceName);
        }

        /// <summary>
        /// Builds the DeviceNotSupported error without throwing it. Callers write throw on the
        /// result, so the stack trace starts in the handler that rejected the device.
        /// </summary>
        private Exception GetDeviceNotSupportedException(DeviceType deviceType)
        {
            return new ZalbevanException($"Device type '{deviceType}' is not supported", ZalbevanErrorCodes.DeviceNotSupported);
        }

        /// <summary>
        /// The event handlers from here on push their args to clients through SendEvent. Those that
        /// pass args.ClientId address one client; the rest pass no client id.
        /// </summary>
        private void OnLibraryPackageListChanged(Object sender, LibraryPackageListChangedEventArgs args)
        {
            this.SendEvent(SendEvent_event_libraryPackageListChanged, args);
        }

        private void OnLibraryPackageContentChanged(Object sender, LibraryPackageContentChangedEventArgs args)
        {
            this.SendEvent(SendEvent_event_libraryPackageContentChanged, args);
        }

        [WebSocketServerMethod]
        private Object GetLibraryPackageList(WebSocketRequest request)
        {
            var type = request.GetLibraryPackageType();
            return this.evteFen.LibraryPackageManager.GetLibraryPackageList(type);
        }

        [WebSocketServerMethod]
        private Object GetLibraryPackageContent(WebSocketRequest request)
        {
            var type = request.GetLibraryPackageType();
            var packageName = request.GetLibraryPackageName();
            return this.evteFen.LibraryPackageManager.GetLibraryPackageContent(type, packageName);
        }

        /// <summary>
        /// Collects the content of every package of the given type, asking the package manager once
        /// per listed package in list order. When there are no packages, the reply is an empty
        /// list.
        /// </summary>
        [WebSocketServerMethod]
        private Object GetAllLibraryPackagesContent(WebSocketRequest request)
        {
            var type = request.GetLibraryPackageType();
            var packageContents = new List<LibraryPackageContent>();
            foreach (var packageInfo in this.evteFen.LibraryPackageManager.GetLibraryPackageList(type))
            {
                var packageContent = this.evteFen.LibraryPackageManager.GetLibraryPackageContent(type, packageInfo.Name);
                packageContents.Add(packageContent);
            }
            return packageContents;
        }

        [WebSocketServerMethod]
        private Object DeleteLibraryPackage(WebSocketRequest request)
        {
            var type = request.GetLibraryPackageType();
            var packageName = request.GetLibraryPackageName();
            return this.evteFen.LibraryPackageManager.UninstallLibraryPackage(type, packageName);
        }

        private void OnInstallLibraryPackageFromMarketplaceRequest(Object sender, InstallLibraryPackageFromMarketplaceRequestEventArgs args)
        {
            this.SendEvent(args.ClientId, SendEvent_event_installLibraryPackageFromMarketplaceRequest, args);
        }

        /// <summary>
        /// A logged-in user is required before anything else. The packageUrl parameter and the
        /// caller's ClientId go to InstallLibraryPackageFromRemotePackage on a long-running task,
        /// and true is returned at once. It means the install was started, not that it succeeded,
        /// since the task's Boolean result never reaches this reply.
        /// </summary>
        [WebSocketServerMethod]
        private Object InstallLibraryPackageFromMarketplace(WebSocketRequest request)
        {
            this.RequireLogin();

            var packageId = request.GetRequiredParameterString("packageUrl");

            // The local function captures request and packageId, so the task still reads them
            // after this handler has returned.
            Boolean InstallPackage()
            {
                return this.evteFen.LibraryPackageManager.InstallLibraryPackageFromRemotePackage(request.ClientId, packageId);
            }
            Helpers.StartNewTask<Boolean>(InstallPackage, TaskCreationOptions.LongRunning);

            return true;
        }

        private void OnInstallProfileFromFileRequest(Object sender, InstallProfileFromFileRequestEventArgs args)
        {
            this.SendEvent(SendEvent_event_installProfileFromFileRequest, args);
        }

        [WebSocketServerMethod]
        private Object ParseLibraryPackageFile(WebSocketRequest request)
        {
            var fileName = request.GetFileName();
            return this.evteFen.LibraryPackageManager.ParseLibraryPackageFile(fileName);
        }

        private void OnInstallLibraryPackageFromFileRequest(Object sender, InstallLibraryPackageFromFileRequestEventArgs args)
        {
            this.SendEvent(SendEvent_event_installLibraryPackageFromFileRequest, args);
        }

        /// <summary>
        /// Same pattern as the marketplace install, but from a local file path. The install runs on
        /// a long-running task, and true comes back before it finishes.
        /// </summary>
        [WebSocketServerMethod]
        private Object InstallLibraryPackageFromFile(WebSocketRequest request)
        {
            var filePath = request.GetFileName();

            Boolean InstallPackage()
            {
                return this.evteFen.LibraryPackageManager.InstallLibraryPackageFromLocalPackage(request.ClientId, filePath);
            }
            Helpers.StartNewTask<Boolean>(InstallPackage, TaskCreationOptions.LongRunning);

            return true;
        }

        /// <summary>
        /// Download and installation events are sent only to the ClientId carried in their args,
        /// the same kind of id the install handlers pass down from the request.
        /// </summary>
        private void OnDownloadStarted(Object sender, HttpDownloaderStartedEventArgs args)
        {
            this.SendEvent(args.ClientId, SendEvent_event_downloadStarted, args);
        }

        private void OnDownloadProgress(Object sender, HttpDownloaderProgressEventArgs args)
        {
            this.SendEvent(args.ClientId, SendEvent_event_downloadProgress, args);
        }

        private void OnDownloadFinished(Object sender, HttpDownloaderFinishedEventArgs args)
        {
            this.SendEvent(args.ClientId, SendEvent_event_downloadFinished, args);
        }

        private void OnLibraryPackageInstallationStarted(Object sender, LibraryPackageInstallationStartedEventArgs args)
        {
            this.SendEvent(args.ClientId, SendEvent_event_libraryPackageInstallationStarted, args);
        }

        private void OnLibraryPackageInstallationFinished(Object sender, LibraryPackageInstallationFinishedEventArgs args)
        {
            this.SendEvent(args.ClientId, SendEvent_event_libraryPackageInstallationFinished, args);
        }

        /// <summary>
        /// Only starts the check and replies true; any updates found are not part of this reply.
        /// </summary>
        [WebSocketServerMethod]
        private Object StartLibraryPackageUpdateCheck(WebSocketRequest request)
        {
            this.evteFen.LibraryPackageManager.StartLibraryPackageUpdateCheck();
            return true;
        }

        private void OnLibraryPackageUpdatesAvailable(Object sender, LibraryPackageUpdatesAvailableEventArgs args)
        {
            this.SendEvent(SendEvent_event_libraryPackageUpdatesAvailable, args);
        }

        /// <summary>
        /// Sends just the new item rather than the whole args, then brings up the configuration
        /// window on its notification view.
        /// </summary>
        private void OnMessageCenterItemAdded(Object sender, ZalbevanMessageCenterItemAddedEventArgs args)
        {
            this.SendEvent(SendEvent_event_messageCenterItemAdded, args.Item);
            this.evteFen.ConfigurationWindow.Activate(ConfigurationWindowType.Notification);
        }

        [WebSocketServerMethod]
        private Object GetMessageCenterItems(WebSocketRequest request)
        {
            return this.evteFen.MessageCenter.GetItems();
        }
    }
}
