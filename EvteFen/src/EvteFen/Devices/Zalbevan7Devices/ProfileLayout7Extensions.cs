/*
 * Extension methods that link a folder profile action to the folder page it opens in a
 * ProfileLayout7. A folder action records its page name under the FolderName parameter. Where that
 * parameter is missing, the name is taken from the parameter part of the action name.
 * CreateFolderPage stores the name, finds or creates the page, and points the control's press
 * action at the folder action. DeleteFolderPage resolves the same name to remove both the action
 * and the page.
 */
namespace EvteFen.Devices.Zalbevan7Devices;

using System;
using System.Linq;
using EvteFen = global::Zalbevan.EvteFen;

 public static class ProfileLayout7Extensions
 {
     private const String FolderNameProperty = "FolderName";

     public static Boolean TryGetWorkspace7(this ApplicationProfile applicationProfile, String modeName, String workspaceName, out ProfileLayoutWorkspace7 workspace)
     {
         // The out value must be set before the chain runs, because the chain can stop at the type
         // test or at the mode lookup.
         workspace = null;
         return applicationProfile.Layout is ProfileLayout7 layout7 && layout7.TryGetLayoutMode(modeName, out var mode7) && mode7.TryGetWorkspace(workspaceName, out workspace);
     }

     /// <summary>
     /// The folder name comes from the FolderName parameter if it is present, otherwise from the
     /// parameter part of the action name.
     /// </summary>
     public static String GetFolderName(this ApplicationProfileAction profileAction) => profileAction.ActionParameters.TryGetString(FolderNameProperty, out var folderName) ? folderName : new ActionString(profileAction.Name).ActionParameter;

     public static Boolean HasFolderPage(this ProfileLayout7 layout, String folderName) => layout.TryGetFolderPage(folderName, out _);

     public static Boolean TryGetFolderPage(this ProfileLayout7 layout, String folderName, out ProfileLayoutPage7 folderPage) => layout.TryGetPage(ProfileLayoutWorkspace7PageType.Folder, folderName, out folderPage);

     public static Boolean TryGetFolderPage(this ApplicationProfile profile, ProfileLayout7 layout, ProfileLayoutControl7 control, out ProfileLayoutPage7 folderPage)
     {
         if (!profile.TryGetProfileAction(control.PressAction, out var profileAction))
         {
             folderPage = null;
             return false;
         }

         // Because && binds tighter than ||, a FolderName that names no existing page still falls
         // back to a lookup by the name derived from the action name.
         return profileAction.ActionParameters.TryGetString(ProfileLayout7Extensions.FolderNameProperty, out var folderName) && layout.TryGetPage(ProfileLayoutWorkspace7PageType.Folder, folderName, out folderPage) || layout.TryGetPage(ProfileLayoutWorkspace7PageType.Folder, new ActionString(profileAction.Name).ActionParameter, out folderPage);
     }

     public static ApplicationProfileAction CreateFolderPage(this ApplicationProfile profile, EvteFen evteFen, ProfileLayout7 layout, ProfileLayoutControl7 control, String displayName, String description)
     {
         // Builds the name of the generic plugin's Folder action, which is the only action this
         // method creates.
         var actionName = ActionString.ToString(CommonStrings.GenericPluginName, AccessExtensions.FolderName, null);
         if (!evteFen.PluginManager.TryGetPluginAction(actionName, out var action))
#pragma warning disable CS0618 // Type or member is obsolete
         {
             throw new ZalbevanException("The Folder action plugin or action could not be found", ZalbevanErrorCodes.NoActionFound, null);
         }

         ActionEditorActionParameters parameters = new ActionEditorActionParameters();
         var profileActions = profile.CreateProfileAction(action, actionName, displayName, description, action.GroupName, action.SuperGroupName, parameters)?.ToArray();
         // A null result also takes this branch, since null != 1; exactly one created action is
         // required.
         if (profileActions?.Length != 1)
         {
             throw new ZalbevanException("Failed to create folder profile action", (ZalbevanErrorCodes)(-1), null);
         }

         var profileAction = profileActions[0];
         ProfileLayout7Extensions.CreateFolderPage(profile, layout, control, profileAction);
         return profileAction;
     }

     public static ProfileLayoutPage7 CreateFolderPage(this ApplicationProfile profile, ProfileLayout7 layout, ProfileLayoutControl7 control, ApplicationProfileAction profileAction)
     {
         var folderName = new ActionString(profileAction.Name).ActionParameter;

         // Recording the name here lets GetFolderName, TryGetFolderPage and DeleteFolderPage find
         // the page without parsing the action name again.
         profileAction.ActionParameters.Parameters[ProfileLayout7Extensions.FolderNameProperty] = folderName;

         // An existing page with this name is reused, so a second call for the same action does
         // not create a duplicate page.
         if (!layout.TryGetPage(ProfileLayoutWorkspace7PageType.Folder, folderName, out var folderPage))
         {
             folderPage = layout.CreatePage(ProfileLayoutWorkspace7PageType.Folder, profileAction.DisplayName);

             folderPage.Name = folderName;
             folderPage.Description = profileAction.Description;

             // The old assignment is copied to the new page only if the control had a press action
             // that does not already open a folder.
             if (!String.IsNullOrEmpty(control.PressAction) && !profile.TryGetOpenFolderProfileAction(control.PressAction, out _))
             {
                 // The control's current action is kept on the new folder page
                 ProfileLayoutControl7 controlCopy = new ProfileLayoutControl7(control);
                 folderPage.AddControl(true, controlCopy);
             }
         }

         // The control now opens the folder, and any rotate action is dropped.
         control.PressAction = profileAction.Name;
         control.RotateAction = null;

         return folderPage;
     }

     public static void DeleteFolderPage(this ApplicationProfile profile, ProfileLayout7 layout, ProfileLayoutControl7 control)
     {
         var profileAction = control.PressAction;
         // The page name is resolved before the action is deleted, because it is read from that
         // action's parameters, with the same fallback as GetFolderName.
         var pageName = profile.TryGetProfileAction(profileAction, out var folderAction) && folderAction.ActionParameters.TryGetString(ProfileLayout7Extensions.FolderNameProperty, out var folderName) ? folderName : new ActionString(profileAction).ActionParameter;

         profile.DeleteProfileAction(profileAction);

         layout.DeletePage(ProfileLayoutWorkspace7PageType.Folder, pageName);

         control.PressAction = null;
         control.RotateAction = null;
     }

     /// <summary>
     /// The name test ignores case.
     /// </summary>
     public static Boolean IsOpenFolderAction(this ActionString actionString) => actionString.IsGenericPlugin() && actionString.ActionName.EqualsNoCase(AccessExtensions.OpenFolder);

     public static Boolean TryGetOpenFolderProfileActionFolderPage(this ProfileLayout7 layout, String actionName, out ProfileLayoutPage7 page)
     {
         page = null;
         if (String.IsNullOrEmpty(actionName))
         {
             return false;
         }

         // Only the profile-action form is accepted, and its parameter part is used as the folder
         // page name.
         if (new ActionString(actionName).IsProfileAction())
         {
             return layout.TryGetPage(ProfileLayoutWorkspace7PageType.Folder, new ActionString(actionName).ActionParameter, out page);
         }

         return false;
     }

     public static Boolean TryGetOpenFolderProfileAction(this ApplicationProfile profile, String actionName, out ApplicationProfileAction profileAction)
     {
         profileAction = null;
         if (String.IsNullOrEmpty(actionName) || !new ActionString(actionName).IsProfileAction())
         {
             return false;
         }

         if (!profile.TryGetProfileAction(actionName, out profileAction))
         {
             return false;
         }

         // The action counts as an open-folder action only if the template it was created from is
         // the generic plugin's OpenFolder action.
         return new ActionString(profileAction.TemplateActionName).IsOpenFolderAction();
     }
 }
