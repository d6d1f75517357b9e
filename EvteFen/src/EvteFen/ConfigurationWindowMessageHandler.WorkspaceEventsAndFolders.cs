/*
 * Handles configuration-window requests that change or reset the workspace state, create and edit
 * folder pages on touch layouts, and forwards device and follow-mode events to the client. Every
 * folder handler follows the same path: it resolves the profile, its ProfileLayout7, the touch
 * page and the chosen control through GetFolderPageRequestParameters1 or 2. It then changes the
 * page and calls SaveTouchPage7AndReturnModel, which saves the touch page and builds the response.
 * Any lookup failure or invalid index is reported by throwing a ZalbevanException with
 * BadArguments, and nothing is saved in that case.
 */
namespace EvteFen;

using System;

using EvteFen.Devices.Zalbevan1Devices;
using EvteFen.Devices.Zalbevan7Devices;

public partial class ConfigurationWindowMessageHandler : EvteFenMessageHandler
{
    //
    //CONFIGURATION WINDOW
    //

    // CHANGE WORKSPACE
    private Object ChangeWorkspace(ZalbevanMessageRequest request)
    {
        // These stay empty strings unless the device supports mirror mode; only then are they read
        // from the request.
        var modeName = "";
        var workspaceName = "";
        var workspacePageName = "";
        var workspacePageControlIndex = "";
        var workspacePageControlActionName = "";
        var profile = this.GetApplicationProfile(request);
        var deviceType = profile.DeviceType;
        var applicationName = profile.ApplicationName;
        var profileName = profile.Name;

        // The window state is recorded before the mirror-mode check, so it is updated even for
        // devices that return early below.
        this.EvteFen.ConfigurationWindow.SetState(deviceType, applicationName, profileName);

        // Returning here skips the required-parameter reads, so a request for a device without
        // mirror mode succeeds even when the mode, workspace, page or control fields are missing.
        if (!this.EvteFen.StateManager.Synchronizer.SupportsMirrorMode(deviceType))
        {
            return true;
        }

        modeName = request.GetModeName();
        workspaceName = request.GetWorkspaceName();
        workspacePageName = request.GetRequiredParameterString(ChangeWorkspaceRequest.PageNamePropertyName);
        // The control index is kept as a string and passed to the synchronizer and the client
        // event unchanged.
        workspacePageControlIndex = request.GetRequiredParameterString(ChangeWorkspaceRequest.PageControlIndexPropertyName);
        workspacePageControlActionName = request.GetRequiredParameterString(ChangeWorkspaceRequest.PageControlActionNamePropertyName);

        // Anonymous payload for WorkspaceChangedEvent; its property names are what the client
        // sees. It is built on every mirror-mode request but sent only when isBusy is set.
        var m = new
        {
            DeviceType = deviceType,
            AppName = applicationName,
            ProfileName = profileName,
            ModeName = modeName,
            WorkspaceName = workspaceName,
            WorkspacePageName = workspacePageName,
            WorkspacePageCtrlIndex = workspacePageControlIndex,
            WorkspacePageCtrlActionName= workspacePageControlActionName
        };
        this.EvteFen.StateManager.Synchronizer.Synchronize(deviceType, applicationName, profileName, modeName, workspaceName, workspacePageName, workspacePageControlIndex, workspacePageControlActionName);

        // When isBusy is false, the synchronizer is still updated but the client gets no
        // WorkspaceChangedEvent.
        if (this.isBusy)
        {
            this.SendClientEvent(this.clientEventTarget, "WorkspaceChangedEvent", m);
        }

        return true;
    }

    // RESET WORKSPACE

    private Object ResetWorkspace(ZalbevanMessageRequest request)
    {
        ConfigurationWindowType windowType;
        // If the window type cannot be parsed, nothing is reset and the request still reports
        // success.
        if (request.TryParseConfigurationWindowType(out windowType))
        {
            this.EvteFen.ConfigurationWindow.ResetState(windowType);
        }

        return true;
    }


    //
    // DEVICE STATE
    //

    private void OnDeviceStateChanged(Object sender, DeviceStateChangedEventArgs eventArguments)
    {
        // Only extended-family devices whose state is a DeviceState7 produce an event; any other
        // device or state type is ignored.
        if (eventArguments.DeviceState.DeviceInfo.Type.IsZalbevanExtendedFamily() &&
            eventArguments.DeviceState is DeviceState7 deviceState7)
        {
            this.SendEvent("DeviceStateChangedEvent", new DeviceState70Model(deviceState7));
        }
    }

    /// <summary>
    /// The event arguments object itself is sent as the payload.
    /// </summary>
    private void OnDeviceSyncRequest(Object sender, DeviceStateSyncRequestEventArgs eventArguments)
    {
        this.SendEvent("DeviceSyncRequestEvent", eventArguments);
    }

    private void OnDeviceStateAdded(Object sender, DeviceStateChangedEventArgs eventArguments)
    {
        // Only the device id is sent, not the whole device state.
        this.SendEvent("DeviceConnectedEvent", eventArguments.DeviceState.DeviceInfo.DeviceId);
    }

    private void OnDeviceStateRemoved(Object sender, DeviceStateRemovedEventArgs eventArguments)
    {
        // The wizard's entry for the device is removed before the client is told about the
        // disconnect.
        this.RemoveWizardDevice(eventArguments.DeviceId);
        this.SendEvent("DeviceDisconnectedEvent", eventArguments.DeviceId);
    }

    private void OnFollowActiveApplicationModeChanged(Object sender, FollowActiveApplicationModeChangedEventArgs args)
    {
        this.SendEvent("FollowActiveApplicationModeChangedEvent", args);
    }

    //
    // FOLDERS
    //

    private Object CreateFolder(ZalbevanMessageRequest request)
    {
        ApplicationProfile profile;
        ProfileLayout7 layout;
        ProfileLayoutPage7 layoutPage;
        ProfileLayoutControl7 layoutPageControl;
        // Throws unless the device type, layout, touch page and control named in the request all
        // exist.
        this.GetFolderPageRequestParameters1(request, out profile, out layout, out layoutPage, out layoutPageControl);

        var name = request.GetDisplayName();
        var description = request.GetDescription();
        ProfileLayoutPage7 layoutFolderPage;
        // A control can hold only one folder page. If it already has one, the method throws
        // instead of replacing it.
        if (!profile.TryGetFolderPage(layout, layoutPageControl, out layoutFolderPage))
        {
            var action = profile.CreateFolderPage(this.EvteFen, layout, layoutPageControl, name, description);
            // Passing both the control and the new action makes SaveTouchPage7AndReturnModel raise
            // FolderCreatedEvent. The response carries the control's id and the action model.
            return this.SaveTouchPage7AndReturnModel(profile, layout, layoutPage, layoutPageControl, action);
        }

        throw new ZalbevanException("Folder control already has a folder.", ZalbevanErrorCodes.BadArguments);
    }

    private Object DeleteFolder(ZalbevanMessageRequest request)
    {
        ApplicationProfile profile;
        ProfileLayout7 layout;
        ProfileLayoutPage7 layoutPage;
        ProfileLayoutControl7 layoutPageControl;
        this.GetFolderPageRequestParameters1(request, out profile, out layout, out layoutPage, out layoutPageControl);

        profile.DeleteFolderPage(layout, layoutPageControl);

        // With null control and action, the response has ControlIndex -1 and FolderUpdate null,
        // and no FolderCreatedEvent is sent.
        return this.SaveTouchPage7AndReturnModel(profile, layout, layoutPage, null, null);
    }

    private Object AddFolderControl(ZalbevanMessageRequest request)
    {
        ApplicationProfile profile;
        ProfileLayout7 layout;
        ProfileLayoutPage7 layoutPage;
        ProfileLayoutPage7 layoutFolderPage;
        this.GetFolderPageRequestParameters2(request, out profile, out layout, out layoutPage, out layoutFolderPage);

        var control = new ProfileLayoutControl7();
        // Defaults to false when the request omits the flag. The flag is passed straight to
        // AddControl.
        var copyPreviousActionForAllControls = request.GetParameterBoolean(CreateFolderControlRequest.CopyPreviousControlActionPropertyName, false);

        var actionName = request.GetActionName();
        // AddControl returns the new control's index, which is then used to set its press action.
        // The boolean result of SetPressActionName is not checked here, unlike in
        // ModifyFolderControl.
        var controlIndex = layoutFolderPage.AddControl(copyPreviousActionForAllControls, control);

        layoutFolderPage.SetPressActionName(controlIndex, actionName, layout.DeviceType);

        return this.SaveTouchPage7AndReturnModel(profile, layout, layoutPage, null, null);
    }

    private Object RemoveFolderControl(ZalbevanMessageRequest request)
    {
        ApplicationProfile profile;
        ProfileLayout7 layout;
        ProfileLayoutPage7 layoutPage;
        ProfileLayoutPage7 layoutFolderPage;
        this.GetFolderPageRequestParameters2(request, out profile, out layout, out layoutPage, out layoutFolderPage);

        var controlId = request.GetRequiredParameterInt32(RemoveFolderControlRequest.IndexPropertyName);
        // A false result means the index was not accepted. The method throws, and the layout is
        // not saved.
        if (layoutFolderPage.RemoveControl(controlId))
        {
            return this.SaveTouchPage7AndReturnModel(profile, layout, layoutPage, null, null);
        }

        throw new ZalbevanException("Control index is out of range.", ZalbevanErrorCodes.BadArguments);
    }

    private Object ModifyFolderControl(ZalbevanMessageRequest request)
    {
        ApplicationProfile profile;
        ProfileLayout7 layout;
        ProfileLayoutPage7 layoutPage;
        ProfileLayoutPage7 layoutFolderPage;
        this.GetFolderPageRequestParameters2(request, out profile, out layout, out layoutPage, out layoutFolderPage);

        var controlIndex = request.GetRequiredParameterInt32(ModifyFolderControlRequest.IndexPropertyName);
        var actionName = request.GetActionName();
        // Setting the press action doubles as the index check: false means the index is out of
        // range, and nothing is saved.
        if (layoutFolderPage.SetPressActionName(controlIndex, actionName, layout.DeviceType))
        {
            return this.SaveTouchPage7AndReturnModel(profile, layout, layoutPage, null, null);
        }

        throw new ZalbevanException("Control index is out of range.", ZalbevanErrorCodes.BadArguments);
    }

    private Object SwapFolderControls(ZalbevanMessageRequest request)
    {
        ApplicationProfile profile;
        ProfileLayout7 layout;
        ProfileLayoutPage7 layoutPage;
        ProfileLayoutPage7 layoutFolderPage;
        this.GetFolderPageRequestParameters2(request, out profile, out layout, out layoutPage, out layoutFolderPage);

        var controlIndex1 = request.GetRequiredParameterInt32(SwapFolderControlsRequest.Index1PropertyName);
        var controlIndex2 = request.GetRequiredParameterInt32(SwapFolderControlsRequest.Index2PropertyName);
        // Both indexes are checked together; the error message does not say which one failed.
        if (layoutFolderPage.SwapControls(controlIndex1, controlIndex2))
        {
            return this.SaveTouchPage7AndReturnModel(profile, layout, layoutPage, null, null);
        }

        throw new ZalbevanException("One or both control indexes are out of range.", ZalbevanErrorCodes.BadArguments);
    }

    /// <summary>
    /// Resolves the chain in a fixed order: profile, device type, layout type, touch page, then
    /// control. The first missing link throws, so the out values later in the chain are never used
    /// on failure.
    /// </summary>
    private void GetFolderPageRequestParameters1(ZalbevanMessageRequest request, out ApplicationProfile profile, out ProfileLayout7 layout, out ProfileLayoutPage7 layoutPage, out ProfileLayoutControl7 layoutPageControl)
    {
        profile = this.GetApplicationProfile(request);
        if (!profile.DeviceType.IsZalbevan72())
        {
            throw new ZalbevanException($"Files are only supported on Zalbevan Live and Live S devices and this device is a '{profile.DeviceType}'.", ZalbevanErrorCodes.BadArguments);
        }

        // The as-cast yields null for any other layout type, which is reported below.
        layout = profile.Layout as ProfileLayout7;
        if (layout == null)
        {
            throw new ZalbevanException($"Profile doesn't have a 'Live' or 'Live S' layout on Zalbevan Live and Live S device '{profile.DeviceType}' application '{profile.ApplicationName}' profile '{profile.Name}'.", ZalbevanErrorCodes.BadArguments);
        }

        var modeName = request.GetModeName();
        var workspaceName = request.GetWorkspaceName();
        var pageName = request.GetPageName();
        // The page is looked up by mode, workspace and page name, limited to the Touch page type.
        if (!layout.TryGetPage(modeName, workspaceName, ProfileLayoutWorkspace7PageType.Touch, pageName, out layoutPage))
        {
            throw new ZalbevanException($"Profile layout doesn't have the touch page on device '{profile.DeviceType}' application '{profile.ApplicationName}' profile '{profile.Name}' mode '{modeName}' workspace '{workspaceName}' page '{pageName}'.", ZalbevanErrorCodes.BadArguments);
        }

        var controlIndex = request.GetControlIndex();
        if (!layoutPage.TryGetControl(controlIndex, out layoutPageControl))
        {
            throw new ZalbevanException($"Profile layout touch page doesn't have the control on device '{profile.DeviceType}' application '{profile.ApplicationName}' profile '{profile.Name}' mode '{modeName}' workspace '{workspaceName}' page '{pageName}' control '{controlIndex}'.", ZalbevanErrorCodes.BadArguments);
        }
    }

    /// <summary>
    /// Adds one more requirement to GetFolderPageRequestParameters1: the selected control must
    /// already have a folder page. Add, remove, modify and swap all need this.
    /// </summary>
    private void GetFolderPageRequestParameters2(ZalbevanMessageRequest request, out ApplicationProfile profile, out ProfileLayout7 layout, out ProfileLayoutPage7 layoutPage, out ProfileLayoutPage7 layoutFolderPage)
    {
        ProfileLayoutControl7 layoutPageControl;
        this.GetFolderPageRequestParameters1(request, out profile, out layout, out layoutPage, out layoutPageControl);
        if (!profile.TryGetFolderPage(layout, layoutPageControl, out layoutFolderPage))
        {
            throw new ZalbevanException("Selected control doesn't implement a folder.", ZalbevanErrorCodes.BadArguments);
        }
    }

    private Object SaveTouchPage7AndReturnModel(ApplicationProfile profile, ProfileLayout7 layout, ProfileLayoutPage7 layoutPage, ProfileLayoutControl7 layoutPageControl, ApplicationProfileAction action)
    {
        // The Touch items are saved under the containing touch page's name, not the folder page's
        // name, for every folder operation.
        layout.Save(ProfileLayout70ItemTypes.Touch, layoutPage.Name);

        Object model = this.CreateFolderResponseObject(profile, layout, layoutPage, layoutPageControl, action);

        // Both arguments are non-null only when called from CreateFolder. For example,
        // DeleteFolder passes null for both, so no event is raised.
        if (layoutPageControl != null && action != null)
        {
            this.SendFolderCreatedEvent(model);
        }

        return model;
    }

    private Object CreateFolderResponseObject(ApplicationProfile profile, ProfileLayout7 layout, ProfileLayoutPage7 touchPageLayout, ProfileLayoutControl7 foldersPageControlLayout, ApplicationProfileAction foldersPageLayout)
    {
        // foldersPageLayout holds the created action. ControlIndex falls back to -1 and
        // FolderUpdate to null when these arguments are absent. The model describes the touch page
        // holding the folder control.
        return new
        {
            Device = profile.DeviceType,
            Control = new FolderModel(touchPageLayout, profile, layout),
            ControlIndex = foldersPageControlLayout?.ControlId ?? -1,
            FolderUpdate = foldersPageLayout == null ? null : new ProfileActionModel(foldersPageLayout)
        };
    }

    private void SendFolderCreatedEvent(Object message)
    {
        this.SendEvent("FolderCreatedEvent", message);
    }

    //
    //PRIVATE METHODS
    //

    private SupportedApplication GetApplication(ZalbevanMessageRequest request)
    {
        var deviceType = request.GetDeviceType();
        var applicationName = request.GetApplicationName();
        // Throws unless the profile manager knows this application for the device type.
        return this.GetApplication(deviceType, applicationName);
    }

    private SupportedApplication GetApplication(DeviceType deviceType, String applicationName)
    {
        var application = this.EvteFen.ProfileManager.GetApplication(deviceType, applicationName);
        if (application == null)
        {
            throw new ZalbevanException($"Device '{deviceType}' doesn't have an application with name '{applicationName}'", ZalbevanErrorCodes.BadArguments);
        }

        return application;
    }

    private ApplicationProfile GetApplicationProfile(ZalbevanMessageRequest request)
    {
        var deviceType = request.GetDeviceType();
        var applicationName = request.GetApplicationName();
        var profileName = request.GetProfileName();
        return this.GetApplicationProfile(deviceType, applicationName, profileName);
    }

    private String GetApplicationProfileName(DeviceType deviceType, String applicationName)
    {
        // A null default profile name is turned into a BadArguments error rather than returned.
        var profileName = this.EvteFen.ProfileManager.GetDefaultApplicationProfileName(deviceType, applicationName);
        if (profileName == null)
        {
            throw new ZalbevanException($"Device '{deviceType}' application '{applicationName}' doesn't have a default profile name", ZalbevanErrorCodes.BadArguments);
        }

        return profileName;
    }

    private ApplicationProfile GetApplicationProfile(DeviceType deviceType, String applicationName, String profileName)
    {
        ApplicationProfile profile;
        // Every request that names a profile is resolved through this lookup. A missing profile
        // throws instead of returning null.
        if (!this.EvteFen.ProfileManager.TryGetApplicationProfile(deviceType, applicationName, profileName, out profile))
        {
            throw new ZalbevanException($"Device '{deviceType}' application '{applicationName}' doesn't have an application profile '{profileName}'", ZalbevanErrorCodes.BadArguments);
        }

        return profile;
    }

    private ProfileLayout10 GetProfileLayout10(ZalbevanMessageRequest request)
    {
        var profile = this.GetApplicationProfile(request);
        // The as-cast yields null when the profile's layout is not a ProfileLayout10, which is
        // then reported as a missing version 1.0 layout.
        var layout = profile.Layout as ProfileLayout10;
        if (layout == null)
        {
            throw new ZalbevanException($"Device '{profile.DeviceType}' application '{profile.ApplicationName}' profile '{profile.Name}' doesn't have layout version 1.0.", ZalbevanErrorCodes.BadArguments);
        }

        return layout;
    }
}
