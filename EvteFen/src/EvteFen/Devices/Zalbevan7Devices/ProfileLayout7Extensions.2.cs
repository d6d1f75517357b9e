/*
 * Extension methods that tie profile actions to folder pages in a ProfileLayout7, where a folder
 * page is looked up by the Folder page type plus a folder name. The folder name is the action's
 * FolderName parameter when one is stored, and otherwise the ActionParameter part of the action
 * name as parsed by ActionString. CreateFolderPage builds a profile action from the generic
 * open-folder plugin action, then creates or reuses the matching folder page and points the
 * control's press action at that profile action. DeleteFolderPage undoes this by deleting the
 * action and the page and clearing both of the control's actions.
 */
using System;
using System.Linq;
using System.Xml.Serialization;

namespace EvteFen.Devices.Zalbevan7Devices;

public static class ProfileLayout7Extensions
{
    /// <summary>
    /// Succeeds only when the layout is a ProfileLayout7 with the named mode and that mode has the
    /// named workspace; the first failed check stops the chain.
    /// </summary>
    public static bool TryGetWorkspace7(this ApplicationProfile applicationProfile, String modeName, String workspaceName, out ProfileLayoutWorkspace7 workspace)
    {
        // The out value must be assigned here because the short-circuit can return before any call
        // sets it.
        workspace = null;

        return applicationProfile.Layout is ProfileLayout7 layout
               && layout.TryGetLayoutMode(modeName, out var mode)
               && mode.TryGetWorkspace(workspaceName, out workspace);
    }

    /// <summary>
    /// For actions made by CreateFolderPage both paths give the same name, since that method stores
    /// the parsed ActionParameter as FolderName.
    /// </summary>
    public static String GetFolderName(this ApplicationProfileAction profileAction)
    {
        return profileAction.ActionParameters.TryGetString(CommonParameters.FolderName, out var folderName)
               ? folderName
               : new ActionString(profileAction.Name).ActionParameter;
    }
    
    public static Boolean HasFolderPage(this ProfileLayout7 layout, String folderName)
    {
        return layout.TryGetFolderPage(folderName, out _);
    }

    public static Boolean TryGetFolderPage(this ProfileLayout7 layout, String folderName, out ProfileLayoutPage7 folderPage)
    {
        return layout.TryGetPage(ProfileLayoutWorkspace7PageType.Folder, folderName, out folderPage);
    }

    /// <summary>
    /// Resolves the control's press action to a profile action, then tries the page named by its
    /// TiedFolder parameter. If that parameter is absent or names no page, it falls back to the
    /// ActionParameter of the action's own name.
    /// </summary>
    public static Boolean TryGetFolderPage(this ApplicationProfile profile, ProfileLayout7 layout, ProfileLayoutControl7 control, out ProfileLayoutPage7 folderPage)
    {
        if (!profile.TryGetProfileAction(control.PressAction, out var chlid))
        {
            folderPage = null;

            return false;
        }
        
        return chlid.ActionParameters.TryGetString(CommonParameters.TiedFolder, out var tiedFolder) && layout.TryGetPage(ProfileLayoutWorkspace7PageType.Folder, tiedFolder, out folderPage)
               || layout.TryGetPage(ProfileLayoutWorkspace7PageType.Folder, new ActionString(chlid.Name).ActionParameter, out folderPage);
    }

    /// <summary>
    /// Throws ZalbevanException when the open-folder plugin action is not registered, or when
    /// creation does not yield exactly one action.
    /// </summary>
    public static ApplicationProfileAction CreateFolderPage(this ApplicationProfile profile, EvteFen evteFen,  ProfileLayout7 layout, ProfileLayoutControl7 control, String displayName, String description)
    {
        var pluginName = ActionString.ToString(CommonStrings.GenericPluginName, CommonStrings.OpenFolder);

        if (!evteFen.PluginManager.TryGetPluginAction(pluginName, out var pluginAction))
        {
            throw new ZalbevanException(ServiceStrings.PluginActionNotFound, ZalbevanErrorCodes.ServiceError);
        }

        var appEditActionParameters = new ActionEditorActionParameters();
        
        var profileActions = profile.CreateProfileAction(pluginAction, pluginName, displayName, description, pluginAction.GroupName, pluginAction.SuperGroupName, appEditActionParameters)?.ToArray();

        // A null result gives a null Length, which is not equal to 1, so a null result also
        // throws.
        if (profileActions?.Length != 1)
        {
            throw new ZalbevanException(ServiceStrings.ActionCreateFailure);
        }

        var profileAction = profileActions[0];

        CreateFolderPage(profile, layout, control, profileAction);

        return profileAction;
    }

    public static ProfileLayoutPage7 CreateFolderPage(this ApplicationProfile profile,  ProfileLayout7 layout, ProfileLayoutControl7 control, ApplicationProfileAction profileAction)
    {
        var actionString = new ActionString(profileAction.Name);
        var folderName = actionString.ActionParameter;

        // Storing the name lets GetFolderName and DeleteFolderPage find the page without parsing
        // the action name again.
        profileAction.ActionParameters.Parameters[CommonParameters.FolderName] = folderName;

        // An existing page with this name is reused unchanged. Only a new page gets the name, the
        // description and a copy of the control's former actions.
        if (!layout.TryGetPage(ProfileLayoutWorkspace7PageType.Folder, folderName, out var page))
        {
            page = layout.CreatePage(ProfileLayoutWorkspace7PageType.Folder, profileAction.DisplayName);

            page.Name = folderName;
            page.Description = profileAction.Description;
            
            // The former press action is carried onto the new page only when there is one and it
            // is not itself an open-folder profile action. The copy keeps the ControlId and both
            // actions.
            if (!String.IsNullOrEmpty(control.PressAction) && !TryGetOpenFolderProfileAction(profile, control.PressAction, out _))
            {
                var createControl = new ProfileLayoutControl7(control);

                page.AddControl(true, createControl);
            }
        }

        // This must come after the check above, which reads the old PressAction.
        control.PressAction = profileAction.Name;
        control.RotateAction = null;

        return page;
    }

    public static void DeleteFolderPage(this ApplicationProfile profile, ProfileLayout7 layout, ProfileLayoutControl7 control)
    {
        var pressAction = control.PressAction;

        // The folder name has to be worked out before DeleteProfileAction removes the action whose
        // FolderName parameter it reads. If the action is already gone, the name is parsed from
        // the press action string.
        var folderName = profile.TryGetProfileAction(pressAction, out var profileAction) && profileAction.ActionParameters.TryGetString(CommonParameters.FolderName, out var name)
                   ? name
                   : new ActionString(pressAction).ActionParameter;

        profile.DeleteProfileAction(pressAction);

        layout.DeletePage(ProfileLayoutWorkspace7PageType.Folder, folderName);

        control.PressAction = null;
        control.RotateAction = null;
    }
    
    /// <summary>
    /// The action name is compared case-insensitively, so "OpenFolder" also matches.
    /// </summary>
    public static Boolean IsOpenFolderAction(this ActionString actionString)
    {
        return actionString.IsGenericPlugin() && actionString.ActionName.EqualsNoCase("openfolder");
    }
    
    public static Boolean TryGetOpenFolderProfileActionFolderPage(this ProfileLayout7 layout, String actionName, out ProfileLayoutPage7 page)
    {
        page = null;
        
        // Null or empty names return false before any parsing.
        if (String.IsNullOrEmpty(actionName))
        {
            return false;
        }
        
        var actionString = new ActionString(actionName);

        return actionString.IsProfileAction() && layout.TryGetPage(ProfileLayoutWorkspace7PageType.Folder, actionString.ActionParameter, out page);
    }
    
    public static Boolean TryGetOpenFolderProfileAction(this ApplicationProfile profile, String actionName, out ApplicationProfileAction profileAction)
    {
        profileAction = null;
        // If the profile action is found but its template is not an open-folder action, the result
        // is false while profileAction still holds the found action.
        return !String.IsNullOrEmpty(actionName)
               && new ActionString(actionName).IsProfileAction()
               && profile.TryGetProfileAction(actionName, out profileAction) 
               && new ActionString(profileAction.TemplateActionName).IsOpenFolderAction();
    }
}
