/*
 * One device mode of a ProfileLayout7, made up of named workspaces. Each workspace holds typed
 * pages of controls. Lookups match workspace names without regard to case, and the first match
 * wins. Page queries, action rewrites and preview building all descend from the mode into its
 * workspaces. The preview is taken from the home workspace, or from the first workspace if no
 * workspace has the home name.
 */
namespace EvteFen.Devices.Zalbevan7Devices;

using System;
using System.Collections.Generic;
using System.Linq;
using EvteFen = global::Zalbevan.EvteFen;

 public class ProfileLayoutMode7 : ProfileLayoutMode
 {
     public List<ProfileLayoutWorkspace7> Workspaces { get; set; } = new List<ProfileLayoutWorkspace7>();

     public String HomeWorkspaceName { get; set; }

     public ProfileLayoutMode7()
     {
     }

     public ProfileLayoutMode7(DeviceType deviceType, String modeName)
         : base(deviceType, modeName)
     {
         // A new mode always starts with one workspace named Home, which also becomes the home
         // workspace.
         this.Workspaces.Add(new ProfileLayoutWorkspace7("Home", deviceType));
         this.HomeWorkspaceName = this.Workspaces[0].Name;
     }

     /// <summary>
     /// Combines the pages of the given type from all workspaces, in workspace order.
     /// </summary>
     public IEnumerable<ProfileLayoutPage7> GetPages(ProfileLayoutWorkspace7PageType pageType) => this.Workspaces.SelectMany((ProfileLayoutWorkspace7 a) => a.GetPages(pageType));

     public IEnumerable<ProfileLayoutPage7> GetPages(String workspaceName, ProfileLayoutWorkspace7PageType pageType)
     {
         if (!this.TryGetWorkspace(workspaceName, out var workspace))
         {
             // An unknown workspace gives an empty sequence rather than an error.
             return Enumerable.Empty<ProfileLayoutPage7>();
         }
         return workspace.GetPages(pageType);
     }

     public Boolean TryGetWorkspace(String workspaceName, out ProfileLayoutWorkspace7 workspace)
     {
         workspace = this.Workspaces.FirstOrDefault((ProfileLayoutWorkspace7 a) => a.Name.EqualsNoCase(workspaceName));
         return workspace != null;
     }

     public Boolean TryGetPage(String workspaceName, ProfileLayoutWorkspace7PageType pageType, String pageName, out ProfileLayoutPage7 page)
     {
         if (this.TryGetWorkspace(workspaceName, out var workspace) && workspace.TryGetPage(pageType, pageName, out page))
         {
             return true;
         }

         // A warning is logged whether the workspace or the page inside it was missing.
         Tracer.Warning($"Mode '{this.ModeName}', workspace '{workspaceName}': Could not find {pageType} page '{pageName}'");
         page = null;
         return false;
     }

     /// <summary>
     /// Passes the same count reference to each workspace, so count ends up as the total number of
     /// slots replaced in the mode.
     /// </summary>
     public void ReplaceAction(Func<String, Boolean> predicate, String newActionName, ref Int32 count)
     {
         for (var i = 0; i < this.Workspaces.Count; i++)
         {
             this.Workspaces[i].ReplaceAction(predicate, newActionName, ref count);
         }
     }

     public void ForEachAction(ProfileLayout.ForEachActionFunc func, ref Int32 count)
     {
         for (var i = 0; i < this.Workspaces.Count; i++)
         {
             this.Workspaces[i].ForEachAction(func, ref count);
         }
     }

     public override ApplicationProfilePreview GetProfilePreview(EvteFen evteFen, ApplicationProfile applicationProfile)
     {
         // An empty Workspaces list gives null here, so no preview is built.
         var workspace = this.Workspaces.FirstOrDefault(a => a.Name.EqualsNoCase(this.HomeWorkspaceName)) ?? this.Workspaces.FirstOrDefault();
         if (workspace == null)
         {
             Tracer.Warning("Failed to find workspace to create preview");
             return null;
         }

         var profilePreview = new ApplicationProfilePreview();
         // Only the first press page and the first rotate page of the workspace are previewed.
         AddControlPreviews(profilePreview.ButtonPages, workspace.PressPages.FirstOrDefault(), pressPage: true);
         AddControlPreviews(profilePreview.EncoderPages, workspace.RotatePages.FirstOrDefault(), pressPage: false);
         return profilePreview;

         void AddControlPreviews(List<ApplicationProfileControlPreview> controlPreviews, ProfileLayoutPage7 controlPages, Boolean pressPage)
         {
             // A workspace without a page of that kind leaves that preview list empty.
             if (controlPages == null)
             {
                 return;
             }
             foreach (var controlLayout in controlPages.Controls)
             {
                 // Press pages are previewed from each control's press action, and encoder pages
                 // from its rotate action.
                 var actionName = pressPage ? controlLayout.PressAction : controlLayout.RotateAction;
                 ApplicationProfileControlPreview controlPreview = ApplicationProfilePreview.CreateControlPreview(evteFen, applicationProfile, controlLayout.ControlId, actionName);
                 controlPreviews.Add(controlPreview);
             }
         }
     }
 }
