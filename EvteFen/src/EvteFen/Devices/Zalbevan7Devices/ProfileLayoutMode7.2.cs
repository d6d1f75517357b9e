/*
 * A layout mode that owns a list of workspaces and the name of the home workspace. The device-type
 * constructor starts it with a single home workspace. Page lookups, ReplaceAction and
 * ForEachAction are forwarded to the workspaces, and the counting methods pass one shared ref
 * counter through every workspace. GetProfilePreview picks the home workspace, or the first one if
 * the home name matches none, and builds control previews from that workspace's first press page
 * and first rotate page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace EvteFen.Devices.Zalbevan7Devices;

public class ProfileLayoutMode7 : ProfileLayoutMode
{
    public List<ProfileLayoutWorkspace7> Workspaces { get; set; } = new List<ProfileLayoutWorkspace7>();
    public String                        HomeWorkspaceName { get; set; }
    
    /// <summary>
    /// This constructor leaves Workspaces empty and HomeWorkspaceName null.
    /// </summary>
    public ProfileLayoutMode7()
    {
    }

    public ProfileLayoutMode7(DeviceType deviceType, String modeName) : base(deviceType, modeName)
    {
        this.Workspaces.Add(new ProfileLayoutWorkspace7(CommonStrings.HomeWorkspaceName, deviceType));

        // The home name is read back from the workspace just created, so it matches that
        // workspace's Name exactly.
        this.HomeWorkspaceName = this.Workspaces[0].Name;
    }
    
    public IEnumerable<ProfileLayoutPage7> GetPages(ProfileLayoutWorkspace7PageType pageType)
    {
        return this.Workspaces.SelectMany(a => a.GetPages(pageType));
    }

    public IEnumerable<ProfileLayoutPage7> GetPages(String workspaceName, ProfileLayoutWorkspace7PageType pageType)
    {
        // An unknown workspace yields an empty sequence rather than null.
        return this.TryGetWorkspace(workspaceName, out var workspace) ? workspace.GetPages(pageType) : Enumerable.Empty<ProfileLayoutPage7>();
    }

    public Boolean TryGetWorkspace(String workspaceName, out ProfileLayoutWorkspace7 workspace)
    {
        // Names are matched case-insensitively, and the first match wins when names repeat.
        workspace = this.Workspaces.FirstOrDefault(a => a.Name.EqualsNoCase(workspaceName));

        return workspace != null;
    }

    public Boolean TryGetPage(String workspaceName, ProfileLayoutWorkspace7PageType pageType, String pageName, out ProfileLayoutPage7 page)
    {
        if (this.TryGetWorkspace(workspaceName, out var workspace) && workspace.TryGetPage(pageType, pageName, out page))
        {
            return true;
        }
        
        // The same warning is logged whether the workspace or the page is missing.
        Tracer.Warning($"Profile {this.ModeName} in workspace {workspaceName} does not contain a page of type {pageType} named {pageName}.");
        page = null;
        
        return false;
    }
    
    public void ReplaceAction(Func<String, Boolean> predicate, String newActionName, ref Int32 count)
    {
        for (var page = 0; page < this.Workspaces.Count; page++)
        {
            this.Workspaces[page].ReplaceAction(predicate, newActionName, ref count);
        }
    }
    
    public void ForEachAction(ProfileLayout.ForEachActionFunc func, ref Int32 count)
    {
        for (var page = 0; page < this.Workspaces.Count; page++)
        {
            this.Workspaces[page].ForEachAction(func, ref count);
        }
    }
    
    public override ApplicationProfilePreview GetProfilePreview(EvteFen evteFen, ApplicationProfile applicationProfile)
    {
        // The result is null only when Workspaces is empty.
        var workspace = this.Workspaces.FirstOrDefault(a => a.Name.EqualsNoCase(this.HomeWorkspaceName))
                     ?? this.Workspaces.FirstOrDefault();

        if (workspace == null)
        {
            Tracer.Warning("Workspace is null");

            return null;
        }

        var preview = new ApplicationProfilePreview();

        void AddButtons(List<ApplicationProfileControlPreview> buttons, ProfileLayoutPage7 page, Boolean isPressed)
        {
            // A missing page adds nothing, so a workspace without press or rotate pages leaves
            // that preview list empty.
            if (page == null)
            {
                return;
            }

            foreach (var controlId in page.Controls)
            {
                // Button previews use each control's press action, and encoder previews use its
                // rotate action.
                var actionName = isPressed ? controlId.PressAction : controlId.RotateAction;
                var buttonPreview = ApplicationProfilePreview.CreateControlPreview(evteFen, applicationProfile, controlId.ControlId, actionName);

                buttons.Add(buttonPreview);
            }
        }

        AddButtons(preview.ButtonPages, workspace.PressPages.FirstOrDefault(), true);
        AddButtons(preview.EncoderPages, workspace.RotatePages.FirstOrDefault(), false);

        return preview;
    }
}
