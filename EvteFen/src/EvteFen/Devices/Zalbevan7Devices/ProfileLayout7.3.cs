/*
 * Finds, creates, deletes, edits and reorders pages in a layout that stores pages in two places.
 * Folder pages sit in a flat list on the layout itself, while pages of other types live inside
 * workspaces, which belong to layout modes looked up by name. The mutating operations come in
 * pairs: one overload takes only a page type and name and throws for any type but Folder, and the
 * other first resolves the mode and workspace. Each successful change edits the in-memory tree,
 * then calls Save with an item kind (Folder, Workspace or Page) and a name. The action-visiting
 * overrides walk every mode and then every folder page, passing one shared counter through them.
 */
namespace EvteFen.Devices.Zalbevan7Devices;

using System;
using System.Collections.Generic;
using System.Linq;

public class ProfileLayout7 : ProfileLayout
{
    /// <summary>
    /// Holds the pages of type Folder, which belong to no mode or workspace; the setter replaces
    /// the whole list rather than copying it.
    /// </summary>
    public List<ProfileLayoutPage7> FolderPages
    {
        get => this.folderPages;
        set => this.folderPages = value;
    }
    /// <summary>
    /// Starts as an empty list, so folder lookups and Add calls work before any pages are loaded.
    /// </summary>
    private List<ProfileLayoutPage7> folderPages = [];

    public ProfileLayout7()
    {
    }

    /// <summary>
    /// Passes device type, modes and profile flags straight to the base layout; FolderPages starts
    /// empty here too.
    /// </summary>
    public ProfileLayout7(DeviceType deviceType, ApplicationMode[] modes, ApplicationProfileFlags profileFlags)
        : base(deviceType, modes, profileFlags)
    {
    }

    /// <summary>
    /// Delegates to the generic base lookup, typed as ProfileLayoutMode7, so callers get the mode
    /// subtype that exposes workspaces.
    /// </summary>
    public bool TryGetLayoutMode(String modeName, out ProfileLayoutMode7 layoutMode)
        => this.TryGetLayoutMode<ProfileLayoutMode7>(modeName, out layoutMode);

    /// <summary>
    /// Succeeds only when both the mode and a workspace of that name inside it are found. A missing
    /// mode logs the same workspace-not-found warning as a missing workspace.
    /// </summary>
    public Boolean TryGetWorkspace(String modeName, String workspaceName, out ProfileLayoutWorkspace7 workspace)
    {
        if (this.TryGetLayoutMode(modeName, out var layoutMode)
            && layoutMode.TryGetWorkspace(workspaceName, out workspace))
        {
            return true;
        }
        Tracer.Warning($"Workspace not found in layout mode {modeName}: {workspaceName}");
        workspace = null;
        return false;
    }

    public Boolean TryGetPage(String modeName, String workspaceName, ProfileLayoutWorkspace7PageType pageType, String pageName, out ProfileLayoutPage7 page)
    {
        // Folder pages are not stored in workspaces, so for this type the mode and workspace names
        // are ignored.
        if (pageType == ProfileLayoutWorkspace7PageType.Folder)
        {
            return this.TryGetPage(pageType, pageName, out page);
        }

        if (this.TryGetWorkspace(modeName, workspaceName, out var workspace)
            && workspace.TryGetPage(pageType, pageName, out page))
        {
            return true;
        }

        Tracer.Warning($"Page not found in layout mode {modeName}, workspace {workspaceName}: {pageName}");
        page = null;
        return false;
    }

    /// <summary>
    /// Logs nothing when the page is missing, unlike the overloads that resolve a mode and
    /// workspace first.
    /// </summary>
    public Boolean TryGetPage(ProfileLayoutWorkspace7PageType pageType, String pageName, out ProfileLayoutPage7 page)
    {
        if (pageType == ProfileLayoutWorkspace7PageType.Folder)
        {
            // Name matching ignores case, and the first match in list order wins.
            page = this.FolderPages.FirstOrDefault(a => a.Name.EqualsNoCase(pageName));
            return page != null;
        }

        // For other page types, every workspace of every mode is searched in order. The first hit
        // is returned, so a name used in two workspaces resolves to the earlier mode and
        // workspace.
        foreach (ProfileLayoutMode7 layoutMode in this.LayoutModes)
        {
            foreach (ProfileLayoutWorkspace7 workspace in layoutMode.Workspaces)
            {
                if (workspace.TryGetPage(pageType, pageName, out page))
                {
                    return true;
                }
            }
        }

        page = null;
        return false;
    }

    /// <summary>
    /// Unlike TryGetPage, Folder is not special-cased here: the index always comes from the named
    /// workspace.
    /// </summary>
    public Boolean TryGetPageIndex(String modeName, String workspaceName, ProfileLayoutWorkspace7PageType pageType, String pageName, out Int32 pageIndex)
    {
        if (this.TryGetWorkspace(modeName, workspaceName, out var workspace)
            && workspace.TryGetPageIndex(pageType, pageName, out pageIndex))
        {
            return true;
        }
        Tracer.Warning($"Page index not found in mode '{modeName}', workspace '{workspaceName}' for page '{pageName}'");
        // -1 marks "not found" for callers of both this method and GetPageIndex.
        pageIndex = -1;
        return false;
    }

    public Int32 GetPageIndex(String modeName, String workspaceName, ProfileLayoutWorkspace7PageType pageType, String pageName)
        => this.TryGetPageIndex(modeName, workspaceName, pageType, pageName, out var pageIndex) ? pageIndex : -1;

    /// <summary>
    /// controlId is matched by the page's own TryGetControl. Any failure on the way, whether mode,
    /// workspace, page or control, yields null and one combined warning.
    /// </summary>
    public Boolean TryGetControl(String modeName, String workspaceName, ProfileLayoutWorkspace7PageType pageType, String pageName, Int32 controlId, out ProfileLayoutControl7 control)
    {
        if (this.TryGetPage(modeName, workspaceName, pageType, pageName, out var page)
            && page.TryGetControl(controlId, out control))
        {
            return true;
        }
        Tracer.Warning($"In mode {modeName}, workspace {workspaceName}, page {pageName}: control with id {controlId} not found");
        control = null;
        return false;
    }

    /// <summary>
    /// Only Folder pages can be created without a workspace; every other type throws before
    /// anything changes.
    /// </summary>
    public ProfileLayoutPage7 CreatePage(ProfileLayoutWorkspace7PageType pageType, String displayName)
    {
        if (pageType != ProfileLayoutWorkspace7PageType.Folder)
        {
            throw ProfileLayoutPage7.GetPageTypeNotSupportedException(pageType);
        }

        var page = new ProfileLayoutPage7(displayName,
                                          this.DeviceType,
                                          pageType);

        this.FolderPages.Add(page);

        // Saves under the Name set on the new page object, which is what later lookups match, not
        // the displayName argument.
        this.Save(ProfileLayout70ItemTypes.Folder, page.Name);

        return page;
    }

    /// <summary>
    /// Returns null instead of throwing when the workspace cannot be resolved, and then nothing is
    /// added or saved.
    /// </summary>
    public ProfileLayoutPage7 CreatePage(String modeName, String workspaceName, ProfileLayoutWorkspace7PageType pageType, String displayName)
    {
        if (!this.TryGetWorkspace(modeName, workspaceName, out var workspace))
        {
            return null;
        }
        var page = new ProfileLayoutPage7(displayName,
                                          this.DeviceType,
                                          pageType);
        workspace.GetPages(pageType)
                 .Add(page);

        // The new page goes into the workspace's list for its type, so the whole workspace is
        // saved rather than the single page.
        this.Save(ProfileLayout70ItemTypes.Workspace, workspaceName);

        return page;
    }

    public Boolean DeletePage(ProfileLayoutWorkspace7PageType pageType, String pageName)
    {
        if (pageType != ProfileLayoutWorkspace7PageType.Folder)
        {
            throw ProfileLayoutPage7.GetPageTypeNotSupportedException(pageType);
        }

        // Removes every case-insensitive match. Save is called and true returned even when nothing
        // matched.
        this.FolderPages.RemoveAll(a => a.Name.EqualsNoCase(pageName));

        this.Save(ProfileLayout70ItemTypes.Folder, pageName);

        return true;
    }

    public Boolean DeletePage(String modeName, String workspaceName, ProfileLayoutWorkspace7PageType pageType, String pageName)
    {
        if (!this.TryGetWorkspace(modeName, workspaceName, out var workspace))
        {
            return false;
        }

        List<ProfileLayoutPage7> pages = workspace.GetPages(pageType);
        // Refuses to remove the only page of this type, so a workspace keeps at least one page of
        // each type it already has.
        if (pages.Count == 1)
        {
            Tracer.Warning("Failed to delete page");
            return false;
        }

        // When the name is not found, nothing is removed or saved, and the method returns false.
        int index = pages.FindIndex(a => a.Name.EqualsNoCase(pageName));
        if (index < 0)
        {
            Tracer.Warning("Failed to delete page");
            return false;
        }

        pages.RemoveAt(index);

        // Once the page is gone, actions of these two names that carry the deleted page's name as
        // their parameter are removed as well, before the single save below.
        this.RemoveActionWithParameter("PerformKeyboardShortcut", pageName);
        this.RemoveActionWithParameter("PerformKeyboardShortcutAndRelease", pageName);

        this.Save(ProfileLayout70ItemTypes.Workspace, workspaceName);

        return true;
    }

    public Boolean ModifyPage(ProfileLayoutWorkspace7PageType pageType, String pageName, String displayName, String description)
    {
        if (pageType != ProfileLayoutWorkspace7PageType.Folder)
        {
            throw ProfileLayoutPage7.GetPageTypeNotSupportedException(pageType);
        }

        // Uses the folder-only lookup, so the page must be in FolderPages.
        if (!this.TryGetPage(pageType, pageName, out var page))
        {
            Tracer.Error("Failed to modify page " + pageName + ", page not found");
            return false;
        }

        page.DisplayName = displayName;
        page.Description = description;

        this.Save(ProfileLayout70ItemTypes.Folder, pageName);

        return true;
    }

    public Boolean ModifyPage(String modeName, String workspaceName, ProfileLayoutWorkspace7PageType pageType, String pageName, String displayName, String description)
    {
        if (!this.TryGetPage(modeName, workspaceName, pageType, pageName, out var page))
        {
            Tracer.Error($"Failed to modify page in workspace '{workspaceName}', page '{pageName}' not found");
            return false;
        }

        page.DisplayName = displayName;
        page.Description = description;

        // The save kind follows the page type, because Folder pages are saved apart from workspace
        // pages.
        this.Save(pageType == ProfileLayoutWorkspace7PageType.Folder ? ProfileLayout70ItemTypes.Folder : ProfileLayout70ItemTypes.Page, pageName);

        return true;
    }

    public Boolean ChangeWorkspacePageOrder(String modeName, String workspaceName, ProfileLayoutWorkspace7PageType pageType, String[] pageNamesInNewOrder)
    {
        if (!this.TryGetWorkspace(modeName, workspaceName, out var workspace))
        {
            return false;
        }

        String[] currentPageNames = workspace.GetPageNames(pageType);
        // Both checks must pass before the order changes. For example, current names
        // ["Main","Tools"] with new order ["tools","main"] pass both, while ["Main"] fails the
        // count check.
        if (currentPageNames.Length != pageNamesInNewOrder.Length)
        {
            Tracer.Error("Failed to change workspace page order, number of pages differ in the current page array and the new page order array");
            return false;
        }

        if (!currentPageNames.SequenceEqualInAnyOrderNoCase(pageNamesInNewOrder))
        {
            Tracer.Error("Failed to change workspace page order, page names in the new page order array don't match the current page names");
            return false;
        }

        // SetPageOrder can still refuse, and then nothing is saved.
        if (!workspace.SetPageOrder(pageType, pageNamesInNewOrder))
        {
            return false;
        }

        this.Save(ProfileLayout70ItemTypes.Workspace, workspace.Name);

        return true;
    }

    public Boolean ModifyTouchPageControl(ProfileLayoutWorkspace7PageType pageType, String pageName, Int32 controlIndex, DeviceControlActionType actionType, String action)
    {
        if (pageType != ProfileLayoutWorkspace7PageType.Folder)
        {
            throw ProfileLayoutPage7.GetPageTypeNotSupportedException(pageType);
        }

        // Saves only if the page exists and SetActionName accepts the control index and action.
        if (this.TryGetPage(pageType, pageName, out var page)
            && page.SetActionName(controlIndex, actionType, action))
        {
            this.Save(ProfileLayout70ItemTypes.Folder, pageName);
            return true;
        }

        return false;
    }

    public Boolean ModifyTouchPageControl(String modeName, String workspaceName, ProfileLayoutWorkspace7PageType pageType, String pageName, Int32 controlIndex, DeviceControlActionType actionType, String action)
    {
        if (this.TryGetPage(modeName, workspaceName, pageType, pageName, out var page)
            && page.SetActionName(controlIndex, actionType, action))
        {
            // Saved with the Page kind and the page name, not as a workspace.
            this.Save(ProfileLayout70ItemTypes.Page, pageName);
            return true;
        }

        return false;
    }

    public override ProfileLayoutMode CreateLayoutMode(Zalbevan.DeviceType deviceType, String modeName)
    {
        // The concrete mode type comes from SupportedDevices for the device type. It is added to
        // this layout before being returned, so callers get a mode that is already registered.
        var mode = SupportedDevices.CreateProfileLayoutMode(deviceType, modeName);
        this.AddLayoutMode(mode);
        return mode;
    }

    /// <summary>
    /// count is passed by reference through every mode and then every folder page, so the result is
    /// the total number of replacements across the whole layout.
    /// </summary>
    protected override Int32 ReplaceAction(Func<String, Boolean> predicate, String newActionName)
    {
        Int32 count = 0;

        foreach (ProfileLayoutMode7 mode in this.LayoutModes)
        {
            mode.ReplaceAction(predicate, newActionName, ref count);
        }
        for (Int32 i = 0; i < this.FolderPages.Count; i++)
        {
            this.FolderPages[i]
                .ReplaceAction(predicate, newActionName, ref count);
        }

        return count;
    }

    /// <summary>
    /// Same traversal as ReplaceAction: modes first, then folder pages, with one shared counter
    /// that is returned as the total.
    /// </summary>
    protected override Int32 ForEachAction(ForEachActionFunc func)
    {
        Int32 count = 0;

        foreach (ProfileLayoutMode7 mode in this.LayoutModes)
        {
            mode.ForEachAction(func, ref count);
        }
        for (Int32 i = 0; i < this.FolderPages.Count; i++)
        {
            this.FolderPages[i]
                .ForEachAction(func, ref count);
        }

        return count;
    }
}
