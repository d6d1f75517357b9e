/*
 * Keeps a device profile's page tree, with folder pages held directly on the layout and all other
 * page types held in workspaces inside layout modes. Lookups resolve a mode by name, then a
 * workspace inside it, then a page or control, and each level logs a warning and returns false
 * when it finds nothing. Each change to a page calls Save with either the folder page's name or
 * the workspace's name, so the caller's edit and the matching save happen in one call.
 * ReplaceAction and ForEachAction walk every mode and then every folder page, adding to one shared
 * counter.
 */
namespace EvteFen.Devices.Zalbevan7Devices
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.CompilerServices;

    public class ProfileLayout7 : ProfileLayout
    {
        /// <summary>
        /// Folder pages live here rather than in any workspace, so every folder-type branch below
        /// reads and writes this list. The setter replaces the whole list.
        /// </summary>
        public List<ProfileLayoutPage7> FolderPages
        {
            get
            {
                return this.folderPages;
            }
            set
            {
                this.folderPages = value;
            }
        }

        /// <summary>
        /// Starts as an empty list, so folder lookups and adds work on a new layout before anything
        /// is assigned.
        /// </summary>
        private List<ProfileLayoutPage7> folderPages = new List<ProfileLayoutPage7>();

        public ProfileLayout7()
            : base()
        {
        }

        public ProfileLayout7(DeviceType deviceType, ApplicationMode[] modes, ApplicationProfileFlags profileFlags)
            : base(deviceType, modes, profileFlags)
        {
        }

        /// <summary>
        /// Narrows the base class's generic lookup to ProfileLayoutMode7, so callers get the typed
        /// mode without casting.
        /// </summary>
        public Boolean TryGetLayoutMode(String modeName, out ProfileLayoutMode7 layoutMode)
        {
            return base.TryGetLayoutMode<ProfileLayoutMode7>(modeName, out layoutMode);
        }

        public Boolean TryGetWorkspace(
            String modeName, String workspaceName, out ProfileLayoutWorkspace7 workspace)
        {
            // Short-circuit order matters: the workspace lookup only runs once the mode is found.
            // Both failures end in the same warning and a null result.
            if (!this.TryGetLayoutMode(modeName, out ProfileLayoutMode7 layoutMode) ||
                !layoutMode.TryGetWorkspace(workspaceName, out workspace))
            {
                Tracer.Warning($"Workspace {workspaceName} not found in mode {modeName}");

                workspace = null;
                return false;
            }

            return true;
        }

        public Boolean TryGetPage(String modeName, String workspaceName, ProfileLayoutWorkspace7PageType pageType, String pageName, out ProfileLayoutPage7 page)
        {
            // Folder pages belong to the layout itself, so modeName and workspaceName are ignored
            // for this type.
            if (pageType == ProfileLayoutWorkspace7PageType.Folder)
            {
                return this.TryGetPage(pageType, pageName, out page);
            }

            if (!this.TryGetWorkspace(modeName, workspaceName, out ProfileLayoutWorkspace7 workspace) ||
                !workspace.TryGetPage(pageType, pageName, out page))
            {
                Tracer.Warning($"Page {pageName} of type {pageType} not found in {modeName}.{workspaceName}");

                page = null;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Without mode or workspace names, a folder page is looked up in FolderPages. Any other
        /// type is searched across all workspaces of all modes, and the first match wins.
        /// </summary>
        public Boolean TryGetPage(ProfileLayoutWorkspace7PageType pageType, String pageName, out ProfileLayoutPage7 page)
        {
            if (pageType == ProfileLayoutWorkspace7PageType.Folder)
            {
                // Names are compared with EqualsNoCase. FirstOrDefault returns null when nothing
                // matches, and that null becomes the false result.
                page = this.FolderPages.FirstOrDefault(a => a.Name.EqualsNoCase(pageName));
                return (page != null);
            }

            foreach (var mode in this.LayoutModes)
            {
                // The cast assumes every mode in LayoutModes is a ProfileLayoutMode7. Any other
                // mode type throws InvalidCastException here.
                var layoutMode = (ProfileLayoutMode7)mode;
                foreach (var workspace in layoutMode.Workspaces)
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
        /// Failure leaves pageIndex at -1, so callers can test either the return value or the
        /// index.
        /// </summary>
        public Boolean TryGetPageIndex(String modeName, String workspaceName, ProfileLayoutWorkspace7PageType pageType, String pageName, out Int32 pageIndex)
        {
            if (!this.TryGetWorkspace(modeName, workspaceName, out ProfileLayoutWorkspace7 workspace) ||
                !workspace.TryGetPageIndex(pageType, pageName, out pageIndex))
            {
                Tracer.Warning($"Page {pageName} of type {pageType} not found in {modeName}.{workspaceName}");

                pageIndex = -1;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Turns the Try form into a sentinel value. For example, an unknown page name gives -1,
        /// and the first page in its list gives 0.
        /// </summary>
        public Int32 GetPageIndex(String modeName, String workspaceName, ProfileLayoutWorkspace7PageType pageType, String pageName)
        {
            if (!this.TryGetPageIndex(modeName, workspaceName, pageType, pageName, out Int32 pageIndex))
            {
                return -1;
            }

            return pageIndex;
        }

        /// <summary>
        /// Resolves the page through the five-argument TryGetPage, so folder pages are found here
        /// too, and then looks the control up by id on that page.
        /// </summary>
        public Boolean TryGetControl(String modeName, String workspaceName, ProfileLayoutWorkspace7PageType pageType, String pageName, Int32 controlId, out ProfileLayoutControl7 control)
        {
            if (!this.TryGetPage(modeName, workspaceName, pageType, pageName, out ProfileLayoutPage7 page)
                || !page.TryGetControl(controlId, out control))
            {
                Tracer.Warning($"Control {controlId} not found in page {pageName} post of type {pageType} in {modeName}.{workspaceName}");

                control = null;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Only folder pages can be made without a workspace. Any other type throws the page's
        /// not-supported exception before anything is created or saved.
        /// </summary>
        public ProfileLayoutPage7 CreatePage(ProfileLayoutWorkspace7PageType pageType, String displayName)
        {
            if (pageType == ProfileLayoutWorkspace7PageType.Folder)
            {
                var page = new ProfileLayoutPage7(displayName, base.DeviceType, pageType);
                FolderPages.Add(page);
                // Saves under page.Name, the name the new page object reports, and not under the
                // displayName that was passed in.
                this.Save(ProfileLayout70ItemTypes.FolderPage, page.Name);
                return page;
            }

            throw ProfileLayoutPage7.GetPageTypeNotSupportedException(pageType);
        }

        /// <summary>
        /// Returns null instead of throwing when the mode or workspace is missing. The new page
        /// goes into the list returned by workspace.GetPages for its type, and then the whole
        /// workspace is saved.
        /// </summary>
        public ProfileLayoutPage7 CreatePage(String modeName, String workspaceName, ProfileLayoutWorkspace7PageType pageType, String displayName)
        {
            if (!this.TryGetWorkspace(modeName, workspaceName, out ProfileLayoutWorkspace7 workspace))
            {
                return null;
            }

            var page = new ProfileLayoutPage7(displayName, base.DeviceType, pageType);

            workspace.GetPages(pageType).Add(page);
            this.Save(ProfileLayout70ItemTypes.Workspace, workspaceName);

            return page;
        }

        /// <summary>
        /// Returns true whether or not a folder page with that name existed, because RemoveAll
        /// simply removes zero items when none match.
        /// </summary>
        public Boolean DeletePage(ProfileLayoutWorkspace7PageType pageType, String pageName)
        {
            if (pageType == ProfileLayoutWorkspace7PageType.Folder)
            {
                // Save is called with the page name before the page is removed from FolderPages.
                this.Save(ProfileLayout70ItemTypes.FolderPage, pageName);
                FolderPages.RemoveAll(a => a.Name.EqualsNoCase(pageName));
                return true;
            }

            throw ProfileLayoutPage7.GetPageTypeNotSupportedException(pageType);
        }

        public Boolean DeletePage(String modeName, String workspaceName, ProfileLayoutWorkspace7PageType pageType, String pageName)
        {
            if (!this.TryGetWorkspace(modeName, workspaceName, out ProfileLayoutWorkspace7 workspace))
            {
                return false;
            }

            var pages = workspace.GetPages(pageType);

            // The check runs before the name is looked up, so with exactly one page the call fails
            // with this warning even when the name is unknown. An empty list goes on to FindIndex
            // and fails there.
            if (pages.Count == 1)
            {
                Tracer.Warning($"Deleting page {pageName} would result in no pages left.");
                return false;
            }

            // An unknown name removes, clears and saves nothing, and the call returns false.
            var pageIndex = pages.FindIndex(a => a.Name.EqualsNoCase(pageName));
            if (pageIndex < 0)
            {
                Tracer.Warning($"Page {pageName} in workspace {modeName}.{workspaceName} not found");
                return false;
            }

            // With pages A, B and C, deleting "b" finds index 1, removes B and leaves A and C.
            pages.RemoveAt(pageIndex);

            // After the removal, RemoveActionWithParameter is called for these two action names
            // with the deleted page's name, and only then is the workspace saved.
            this.RemoveActionWithParameter("VisibleWorkspacePageSetPage", pageName);
            this.RemoveActionWithParameter("VisibleWorkspacePageSetLockedPage", pageName);
            this.Save(ProfileLayout70ItemTypes.Workspace, workspaceName);

            return true;
        }

        /// <summary>
        /// The folder-only overload checks the type first and throws for non-folder types, so a
        /// missing folder page is the only case that returns false.
        /// </summary>
        public Boolean ModifyPage(ProfileLayoutWorkspace7PageType pageType, String pageName, String displayName, String description)
        {
            if (pageType != ProfileLayoutWorkspace7PageType.Folder)
            {
                throw ProfileLayoutPage7.GetPageTypeNotSupportedException(pageType);
            }

            if (!this.TryGetPage(pageType, pageName, out ProfileLayoutPage7 page))
            {
                Tracer.Error($"Folder page {pageName} not found");
                return false;
            }

            // The page is changed in place. No copy is made, so the object held in FolderPages is
            // the one that gets saved.
            page.DisplayName = displayName;
            page.Description = description;

            this.Save(ProfileLayout70ItemTypes.FolderPage, pageName);

            return true;
        }

        /// <summary>
        /// Finds the page through the five-argument TryGetPage, which handles folder pages itself.
        /// Even so, this overload always saves by workspaceName.
        /// </summary>
        public Boolean ModifyPage(String modeName, String workspaceName, ProfileLayoutWorkspace7PageType pageType, String pageName, String displayName, String description)
        {
            if (!this.TryGetPage(modeName, workspaceName, pageType, pageName, out ProfileLayoutPage7 page))
            {
                Tracer.Error($"Page {pageName} in workspace {modeName}.{workspaceName} not found");
                return false;
            }

            page.DisplayName = displayName;
            page.Description = description;

            this.Save(ProfileLayout70ItemTypes.Workspace, workspaceName);

            return true;
        }

        public Boolean ChangeWorkspacePageOrder(String modeName, String workspaceName, ProfileLayoutWorkspace7PageType pageType, String[] pageNamesInNewOrder)
        {
            if (!this.TryGetWorkspace(modeName, workspaceName, out ProfileLayoutWorkspace7 workspace))
            {
                return false;
            }

            // The new order must be a permutation of the current names. For example, current A, B,
            // C accepts C, A, B, but rejects A, B because the lengths differ, and rejects A, B, D
            // because the contents differ.
            var currentPageNames = workspace.GetPageNames(pageType);
            if ((currentPageNames.Length != pageNamesInNewOrder.Length) ||
                !ArrayExtensions.SequenceEqualInAnyOrderNoCase(currentPageNames, pageNamesInNewOrder))
            {
                Tracer.Error("ChangeWorkspacePagesOrder - the new page list contains different pages from the current one");
                return false;
            }

            // Nothing is saved if the workspace refuses the order.
            if (!workspace.SetPageOrder(pageType, pageNamesInNewOrder))
            {
                return false;
            }

            // Saves under workspace.Name as stored on the workspace, not under the workspaceName
            // argument.
            this.Save(ProfileLayout70ItemTypes.Workspace, workspace.Name);

            return true;
        }

        public Boolean ModifyTouchPageControl(ProfileLayoutWorkspace7PageType pageType, String pageName, Int32 controlIndex, DeviceControlActionType actionType, String action)
        {
            if ((pageType == ProfileLayoutWorkspace7PageType.Folder) && this.TryGetPage(pageType, pageName, out ProfileLayoutPage7 page))
            {
                // The save below runs only when SetActionName reports success.
                if (!page.SetActionName(controlIndex, actionType, action))
                {
                    return false;
                }

                this.Save(ProfileLayout70ItemTypes.FolderPage, pageName);
                return true;
            }

            throw ProfileLayoutPage7.GetPageTypeNotSupportedException(pageType);
        }

        /// <summary>
        /// Returns false without logging when the page or control update fails, although TryGetPage
        /// logs its own warnings first.
        /// </summary>
        public Boolean ModifyTouchPageControl(String modeName, String workspaceName, ProfileLayoutWorkspace7PageType pageType, String pageName, Int32 controlIndex, DeviceControlActionType actionType, String action)
        {
            if (!this.TryGetPage(modeName, workspaceName, pageType, pageName, out ProfileLayoutPage7 page))
            {
                return false;
            }

            if (!page.SetActionName(controlIndex, actionType, action))
            {
                return false;
            }

            this.Save(ProfileLayout70ItemTypes.Workspace, workspaceName);

            return true;
        }

        public override ProfileLayoutMode CreateLayoutMode(DeviceType deviceType, String modeName)
        {
            // The mode comes from SupportedDevices using the deviceType argument, not this
            // layout's own DeviceType. AddLayoutMode then registers it with the layout.
            var layoutMode = SupportedDevices.CreateProfileLayoutMode(deviceType, modeName);
            this.AddLayoutMode(layoutMode);

            return layoutMode;
        }

        /// <summary>
        /// One counter is passed by reference through every mode and then every folder page, so the
        /// return value is the total number of replacements across the whole layout.
        /// </summary>
        protected override Int32 ReplaceAction(Func<String, Boolean> predicate, String newActionName)
        {
            var count = 0;

            foreach (var mode in this.LayoutModes)
            {
                var layoutMode = (ProfileLayoutMode7)mode;
                layoutMode.ReplaceAction(predicate, newActionName, ref count);
            }

            for (var i = 0; i < this.FolderPages.Count; i++)
            {
                this.FolderPages[i].ReplaceAction(predicate, newActionName, ref count);
            }

            return count;
        }

        /// <summary>
        /// Visits modes first and then folder pages, in list order, using the same shared counter
        /// as ReplaceAction.
        /// </summary>
        protected override Int32 ForEachAction(ForEachActionFunc func)
        {
            var count = 0;

            foreach (var mode in this.LayoutModes)
            {
                var layoutMode = (ProfileLayoutMode7)mode;
                layoutMode.ForEachAction(func, ref count);
            }

            for (var i = 0; i < this.FolderPages.Count; i++)
            {
                this.FolderPages[i].ForEachAction(func, ref count);
            }

            return count;
        }
    }
}
