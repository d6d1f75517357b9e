/*
 * Manages a device layout made of two layout-level button pages (round and square) plus, per mode,
 * lists of touch, encoder and wheel pages that are grouped into named workspaces. Create and Add
 * methods build a page, resolve the mode and workspace, store the page in the mode's list only if
 * no page of that name is there yet, record its name in the workspace, and then call Save.
 * Deleting a workspace deletes the pages it lists and removes actions that point at it. The
 * constructor and CreateLayoutMode give each ProfileLayoutMode20 without workspaces a default one.
 * The action-walking methods visit the square page, the round page and each mode's pages, rewrite
 * matching actions and return how many they changed.
 */
namespace EvteFen
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public partial class ProfileLayout20 : ProfileLayout
    {
        #region Properties and Constructors

        /// <summary>
        /// Control counts per page kind: touch and encoder pages are built with the first two, and
        /// the layout-level round and square pages with the last two.
        /// </summary>
        public const int NumberOfTouchButtons = 15;
        public const int NumberOfEncoders = 6;
        public const int NumberOfRoundButtons = 8;
        public const int NumberOfSquareButtons = 12;

        /// <summary>
        /// Belongs to the layout rather than to a mode; only the parameterized constructor assigns
        /// it, so after the parameterless constructor both RoundPage and SquarePage are null.
        /// </summary>
        public ProfileLayoutButtonPage RoundPage { get; set; }

        public ProfileLayoutButtonPage SquarePage { get; set; }

        /// <summary>
        /// Creates no pages and no workspaces; nothing here calls InitLayoutMode.
        /// </summary>
        public ProfileLayout20()
        {
        }

        /// <summary>
        /// After the base constructor has run, every mode in LayoutModes goes through
        /// InitLayoutMode, so each ProfileLayoutMode20 that has no workspace gets a default one
        /// before the constructor returns.
        /// </summary>
        public ProfileLayout20(DeviceType deviceType, ApplicationMode[] modes, ApplicationProfileFlags profileFlags)
            : base(deviceType, modes, profileFlags)
        {
            // Both layout-level pages start with an empty display name.
            this.RoundPage = new ProfileLayoutButtonPage(NumberOfRoundButtons, "");
            this.SquarePage = new ProfileLayoutButtonPage(NumberOfSquareButtons, "");

            foreach (var layoutMode in this.LayoutModes)
            {
                this.InitLayoutMode(layoutMode);
            }
        }

        #endregion

        #region Public Methods

        #region Touch Pages

        /// <summary>
        /// Retrieves the ProfileLayoutButtonPage with the specified pageName within the LayoutMode with the specified modeName. Returns null if no matching ButtonPage is found.
        /// </summary>
        /// <param name="modeName">Name of the Mode.</param>
        /// <param name="pageName">Name of the page.</param>
        /// <returns>The ProfileLayoutButtonPage object (if found), null otherwise.</returns>
        public ProfileLayoutButtonPage GetTouchPage(String modeName, String pageName)
        {
            // GetLayoutMode yields null when TryGetLayoutMode fails, and the null-conditional
            // check then also covers a mode whose TouchPages list is null.
            var layoutMode = this.GetLayoutMode(modeName);

            if (layoutMode?.TouchPages == null)
            {
                return null;
            }

            // Names are matched with EqualsNoCase and the first match wins, so "Main" and "MAIN"
            // resolve to the same page.
            return layoutMode.TouchPages.FirstOrDefault(a => a.Name.EqualsNoCase(pageName));
        }

        /// <summary>
        /// Returns the page's Name, which later calls use to address the page (not displayName), or
        /// null when the mode or workspace cannot be found.
        /// </summary>
        public String CreateTouchPage(String modeName, String workspaceName, String displayName)
        {
            var page = new ProfileLayoutButtonPage(NumberOfTouchButtons, displayName);
            if (!this.AppendTouchPage(modeName, workspaceName, page))
            {
                return null;
            }

            return page.Name;
        }

        /// <summary>
        /// hasPageButton chooses between a centered page button and no page button; the dynamic
        /// page arguments go to the page constructor unchanged.
        /// </summary>
        public String CreateTouchPage(String modeName, String workspaceName, String displayName, String dynamicPageName, String dynamicPagePluginName, Boolean hasPageButton)
        {
            var page = new ProfileLayoutButtonPage(
                NumberOfTouchButtons,
                displayName,
                dynamicPageName,
                dynamicPagePluginName,
                hasPageButton ? ProfileLayoutButtonPage.PageButtonPosition.Center : ProfileLayoutButtonPage.PageButtonPosition.NoButton);

            if (!this.AppendTouchPage(modeName, workspaceName, page))
            {
                return null;
            }

            return page.Name;
        }

        /// <summary>
        /// Order of steps: resolve the mode, resolve the workspace, store the page in the mode if
        /// it is new, list it in the workspace, save, and then rebuild page navigation for the
        /// whole mode. A false result means nothing was changed.
        /// </summary>
        public Boolean AppendTouchPage(String modeName, String workspaceName, ProfileLayoutButtonPage page)
        {
            if (!this.TryGetLayoutMode(modeName, out var layoutMode))
            {
                return false;
            }

            var workspace = this.GetWorkspace(modeName, workspaceName);
            if (workspace == null)
            {
                return false;
            }

            // If the mode already holds a page with this name, that existing object is kept and
            // the passed-in page object is not stored, so several workspaces can list the same
            // page.
            if (this.GetTouchPage(modeName, page.Name) == null)
            {
                layoutMode.TouchPages.Add(page);
            }

            // Runs even when the page already existed, so the workspace refers to the page already
            // held by the mode.
            workspace.AddTouchPage(page.Name);

            this.Save(ProfileLayout20ItemType.TouchPage, workspaceName);

            // Navigation is rebuilt for the whole mode, not just this workspace, because adding a
            // page changes the set of pages the navigation buttons point to.
            PageNavigationHelper.AddPageNavigationToTouchPages(this, layoutMode);

            return true;
        }

        /// <summary>
        /// page.Modify reports whether anything changed; SaveIf receives that flag and this method
        /// returns its result.
        /// </summary>
        public Boolean ModifyTouchPage(String modeName, String pageName, String displayName, String description)
        {
            var page = this.GetTouchPage(modeName, pageName);

            if (page == null)
            {
                Tracer.Error("ProfileLayout: Trying to modify a Touch Page that doesn't exist in the ProfileLayout.");
                return false;
            }

            var modified = page.Modify(displayName, description);

            return this.SaveIf(modified, ProfileLayout20ItemType.TouchPage, pageName);
        }

        /// <summary>
        /// controlIndex goes straight to SetAction; no range check against NumberOfTouchButtons is
        /// done here.
        /// </summary>
        public Boolean ModifyTouchPageControl(String modeName, String pageName, Int32 controlIndex, DeviceControlActionType actionType, String action)
        {
            var page = this.GetTouchPage(modeName, pageName);

            if (page == null)
            {
                Tracer.Error("ProfileLayout: Trying to modify a Touch Page Control that doesn't exist in the ProfileLayout.");
                return false;
            }

            var modified = page.SetAction(controlIndex, actionType, action);

            return this.SaveIf(modified, ProfileLayout20ItemType.TouchPage, pageName);
        }

        #endregion

        #region Encoder Pages
        /// <summary>
        /// Retrieves the ProfileLayoutEncoderPage with the specified pageName within the LayoutMode with the specified modeName. Returns null if no matching EncoderPage is found.
        /// </summary>
        /// <param name="modeName">Name of the Mode.</param>
        /// <param name="pageName">Name of the page.</param>
        /// <returns>The ProfileLayoutEncoderPage object (if found), null otherwise.</returns>
        public ProfileLayoutEncoderPage GetEncoderPage(String modeName, String pageName)
        {
            var layoutMode = this.GetLayoutMode(modeName);

            if (layoutMode?.EncoderPages == null)
            {
                return null;
            }

            return layoutMode.EncoderPages.FirstOrDefault(a => a.Name.EqualsNoCase(pageName));
        }

        /// <summary>
        /// pageIndex is passed through to AddEncoderPage, where it only matters if the page is new
        /// to the mode.
        /// </summary>
        public String CreateEncoderPage(String modeName, String workspaceName, String displayName, Int32 pageIndex)
        {
            var page = new ProfileLayoutEncoderPage(NumberOfEncoders, displayName);
            if (!this.AddEncoderPage(modeName, workspaceName, page, pageIndex))
            {
                return null;
            }

            return page.Name;
        }

        public String CreateEncoderPage(String modeName, String workspaceName, String displayName, Int32 pageIndex, String dynamicPageName, String dynamicPagePluginName)
        {
            var page = new ProfileLayoutEncoderPage(NumberOfEncoders, displayName, dynamicPageName, dynamicPagePluginName);

            if (!this.AddEncoderPage(modeName, workspaceName, page, pageIndex))
            {
                return null;
            }

            return page.Name;
        }

        /// <summary>
        /// Follows the same steps as AppendTouchPage, except that the position in the mode's list
        /// comes from pageIndex through InsertOrAdd and no page navigation is rebuilt. A page that
        /// already exists keeps its current position.
        /// </summary>
        public Boolean AddEncoderPage(String modeName, String workspaceName, ProfileLayoutEncoderPage page, Int32 pageIndex = -1)
        {
            // Find the Mode and Workspace:
            if (!this.TryGetLayoutMode(modeName, out var layoutMode))
            {
                return false;
            }

            var workspace = this.GetWorkspace(modeName, workspaceName);
            if (workspace == null)
            {
                return false;
            }

            if (this.GetEncoderPage(modeName, page.Name) == null)
            {
                layoutMode.EncoderPages.InsertOrAdd(pageIndex, page);
            }

            // The workspace records only the name; the page object itself stays owned by the
            // mode's EncoderPages list.
            workspace.AddEncoderPage(page.Name);

            this.Save(ProfileLayout20ItemType.TouchPage, workspaceName);

            return true;
        }

        public Boolean ModifyEncoderPage(String modeName, String pageName, String displayName, String description)
        {
            var page = this.GetEncoderPage(modeName, pageName);

            if (page == null)
            {
                Tracer.Error("ProfileLayout: Trying to modify an Encoder page that doesn't exist in the ProfileLayout.");
                return false;
            }

            var modified = page.Modify(displayName, description);

            return this.SaveIf(modified, ProfileLayout20ItemType.EncoderPage, pageName);
        }

        public Boolean ModifyEncoderPageControl(String modeName, String pageName, Int32 controlIndex, DeviceControlActionType actionType, String action)
        {
            var page = this.GetEncoderPage(modeName, pageName);

            if (page == null)
            {
                Tracer.Error("ProfileLayout: Trying to modify an Encoder Page Control that doesn't exist in the ProfileLayout.");
                return false;
            }

            var modified = page.SetAction(controlIndex, actionType, action);

            // Saves under page.Name, the stored name, which can differ in case from the pageName
            // argument because the lookup ignores case.
            return this.SaveIf(modified, ProfileLayout20ItemType.EncoderPage, page.Name);
        }

        #endregion

        #region Wheel Pages

        /// <summary>
        /// Retrieves the ProfileLayoutWheelPage with the specified pageName within the LayoutMode with the specified modeName. Returns null if no matching ProfileLayoutWheelPage is found.
        /// </summary>
        /// <param name="modeName">Name of the Mode.</param>
        /// <param name="pageName">Name of the page.</param>
        /// <returns>The ProfileLayoutWheelPage object (if found), null otherwise.</returns>
        public ProfileLayoutWheelPage GetWheelPage(String modeName, String pageName)
        {
            var layoutMode = this.GetLayoutMode(modeName);
            // Returns null when the mode is not found; the first case-insensitive name match wins.
            return layoutMode?.WheelPages.FirstOrDefault(a => a.Name.EqualsNoCase(pageName));
        }

        /// <summary>
        /// templateName and parameters go unchanged into the ProfileLayoutWheelPage constructor;
        /// the returned Name is null if the mode or workspace lookup fails.
        /// </summary>
        public String CreateWheelPage(String modeName, String workspaceName, String templateName, String displayName, Int32 pageIndex, IReadOnlyDictionary<String, String> parameters)
        {
            var page = new ProfileLayoutWheelPage(templateName, parameters, displayName);
            if (!this.AddWheelPage(modeName, workspaceName, page, pageIndex))
            {
                return null;
            }

            return page.Name;
        }

        /// <summary>
        /// Same steps as AddEncoderPage, applied to the mode's WheelPages list.
        /// </summary>
        public Boolean AddWheelPage(String modeName, String workspaceName, ProfileLayoutWheelPage page, Int32 pageIndex = -1)
        {
            // Find the Mode and Workspace:
            if (!this.TryGetLayoutMode(modeName, out var layoutMode))
            {
                return false;
            }

            var workspace = this.GetWorkspace(modeName, workspaceName);
            if (workspace == null)
            {
                return false;
            }

            if (this.GetWheelPage(modeName, page.Name) == null)
            {
                layoutMode.WheelPages.InsertOrAdd(pageIndex, page);
            }

            workspace.AddWheelPage(page.Name);
            this.Save(ProfileLayout20ItemType.TouchPage, workspaceName);
            return true;
        }

        public Boolean ModifyWheelPage(String modeName, String pageName, String displayName, String description)
        {
            var page = this.GetWheelPage(modeName, pageName);
            if (page == null)
            {
                Tracer.Error("ProfileLayout: Trying to modify an Wheel page that doesn't exist in the ProfileLayout.");
                return false;
            }

            var modified = page.Modify(displayName, description);
            return this.SaveIf(modified, ProfileLayout20ItemType.WheelPage, pageName);
        }

        /// <summary>
        /// Unlike the other Modify methods, this one saves whenever the page exists and returns
        /// true without checking whether the value actually changed.
        /// </summary>
        public Boolean ModifyWheelPageParameter(String modeName, String pageName, String parameterName, String parameterValue)
        {
            var page = this.GetWheelPage(modeName, pageName);
            if (page == null)
            {
                Tracer.Error("ProfileLayout: Trying to modify an Wheel Page Parameter that doesn't exist in the ProfileLayout.");
                return false;
            }

            page.SetParameter(parameterName, parameterValue);

            this.Save(ProfileLayout20ItemType.WheelPage, page.Name);

            return true;
        }

        #endregion

        #region Workspaces

        /// <summary>
        /// Returns the ProfileLayoutWorkspace20 object with the specified name (or workspaceId) within the layout mode with the specified name.
        /// </summary>
        /// <param name="modeName">Mode name.</param>
        /// <param name="workspaceName">Workspace name.</param>
        /// <returns>ProfileLayoutWorkspace20 object with the specified name or workspaceId, or null if no such workspace was found.</returns>
        public ProfileLayoutWorkspace20 GetWorkspace(String modeName, String workspaceName)
        {
            // Returns null when the mode is not found; in that case the trace below is not
            // written.
            if (!this.TryGetLayoutMode(modeName, out var layoutMode))
            {
                return null;
            }

            // Matches the workspace Name case-insensitively; DisplayName is not consulted.
            var workspace = layoutMode.Workspaces.FirstOrDefault(a => a.Name.EqualsNoCase(workspaceName));

            if (workspace == null)
            {
                // Only logs the miss; the caller still receives null and must handle it.
                Tracer.Error("ProfileLayout: Failed to find matching workspace in the layout. Trying to find a workspace with the name '" + workspaceName + "'.");
            }

            return workspace;
        }

        public String CreateWorkspace(String modeName, String displayName)
        {
            if (!this.TryGetLayoutMode(modeName, out var layoutMode))
            {
                return null;
            }

            return this.CreateWorkspace(layoutMode, displayName);
        }

        /// <summary>
        /// Does the real work for both the public overload and InitLayoutMode. A sub mode, meaning
        /// one with a ParentModeName, can only get its first workspace: the check fails only when
        /// it already has one.
        /// </summary>
        private String CreateWorkspace(ProfileLayoutMode20 layoutMode, String displayName)
        {
            if (layoutMode == null)
            {
                Tracer.Warning("ProfileLayout: Attempting to create a workspace for a null mode.");
                return null;
            }

            if (!String.IsNullOrEmpty(layoutMode.ParentModeName) && layoutMode.Workspaces.Count > 0)
            {
                Tracer.Warning("ProfileLayout: Cannot add a Workspace to a mode with a parent mode (sub mode).");
                return null;
            }

            // Each new workspace gets three new pages shown as "Main". They go into the mode's
            // lists so the mode owns them, and the workspace holds only references to them.
            var touchPage = new ProfileLayoutButtonPage(NumberOfTouchButtons, "Main");

            var encoderPage = new ProfileLayoutEncoderPage(NumberOfEncoders, "Main");
            // A wheel page built from the "SelectedWheelTool" template with no parameters.
            var wheelPage = new ProfileLayoutWheelPage("SelectedWheelTool", null, "Main");

            layoutMode.TouchPages.Add(touchPage);
            layoutMode.EncoderPages.Add(encoderPage);
            layoutMode.WheelPages.Add(wheelPage);

            var workspace = new ProfileLayoutWorkspace20(
                new ProfileLayoutItem[] { touchPage },
                new ProfileLayoutItem[] { encoderPage },
                new ProfileLayoutItem[] { wheelPage })
            {
                // A null displayName, as passed by InitLayoutMode, falls back to "My Workspace".
                DisplayName = displayName ?? "My Workspace",
            };

            layoutMode.Workspaces.Add(workspace);
            // The first workspace of a mode, or the first one after the home workspace was
            // cleared, becomes the home workspace.
            if (layoutMode.HomeWorkspaceName.IsNullOrEmpty())
            {
                layoutMode.HomeWorkspaceName = workspace.Name;
            }

            this.Save(ProfileLayout20ItemType.Workspace, null);
            return workspace.Name;
        }

        /// <summary>
        /// Adds the workspace as given: no duplicate-name check, no sub-mode rule and no pages are
        /// added to the mode's lists here. It returns the same object, or null if the mode is
        /// unknown.
        /// </summary>
        public ProfileLayoutWorkspace20 AddWorkspace(String modeName, ProfileLayoutWorkspace20 workspace)
        {
            if (!this.TryGetLayoutMode(modeName, out var layoutMode))
            {
                return null;
            }

            layoutMode.Workspaces.Add(workspace);
            this.Save(ProfileLayout20ItemType.Workspace, null);

            return workspace;
        }

        public Boolean DeleteWorkspace(String modeName, String workspaceName)
        {
            if (!this.TryGetLayoutMode(modeName, out var layoutMode))
            {
                return false;
            }

            // A mode must keep at least one workspace, so deleting the only one is refused before
            // any lookup.
            if (layoutMode.Workspaces.Count <= 1)
            {
                Tracer.Error("ProfileLayout: Trying to remove the last workspace. A mode must have at least one workspace.");
                return false;
            }

            var workspace = this.GetWorkspace(modeName, workspaceName);
            if (workspace == null)
            {
                return false;
            }

            // The home name is cleared rather than moved to another workspace; the next
            // CreateWorkspace fills it in, or SetHomeWorkspace can set it.
            if (layoutMode.HomeWorkspaceName.EqualsNoCase(workspaceName))
            {
                layoutMode.HomeWorkspaceName = null;
            }

            // Remove all pages owned by the workspace to be deleted:
            var touchPageNames = workspace.TouchPageNames.ToArray();
            // The names are copied to an array before the workspace's own list is cleared, so the
            // delete loop does not depend on that list. Each page is then deleted by name with a
            // null workspace name.
            workspace.TouchPageNames.Clear();
            foreach (var touchPageName in touchPageNames)
            {
                this.DeleteTouchPage(modeName, null, touchPageName);
            }

            var encoderPageNames = workspace.EncoderPageNames.ToArray();
            workspace.EncoderPageNames.Clear();
            foreach (var encoderPageName in encoderPageNames)
            {
                this.DeleteEncoderPage(modeName, null, encoderPageName);
            }

            var wheelPageNames = workspace.WheelPageNames.ToArray();
            workspace.WheelPageNames.Clear();
            foreach (var wheelPageName in wheelPageNames)
            {
                this.DeleteWheelPage(modeName, null, wheelPageName);
            }

            // Removes every workspace whose name matches case-insensitively, not only the object
            // found above.
            layoutMode.Workspaces.RemoveAll(ws => ws.Name.EqualsNoCase(workspaceName));

            // Clears each action whose parameter names the deleted workspace, so no control keeps
            // a target that no longer exists. The last one matches a JSON parameter such as
            // {"workspaceName":"W1"} built from the anonymous object.
            this.RemoveActionWithParameter(Constants.Actions.ActivateTouchPage, workspaceName);
            this.RemoveActionWithParameter(Constants.Actions.ActivateEncoderPage, workspaceName);
            this.RemoveActionWithParameter(Constants.Actions.TAB_ACTION_PREFIX + "." + BuiltIn.PagesPlugin.FullPluginName + "." + PluginDynamicAction.ChangeWorkspaceCommand, workspaceName);
            this.RemoveActionWithParameter(Constants.Actions.RedirectToTouchPageOfModule + "." + Constants.SystemModule.PluginName + "." + Constants.SystemModule.FullAdjustmentName, JsonUtil.SerializeToJsonString(new { workspaceName }));
            this.Save(ProfileLayout20ItemType.Workspace, null);

            return true;
        }

        public Boolean ModifyWorkspace(String modeName, String workspaceName, String displayName, String description)
        {
            var workspace = this.GetWorkspace(modeName, workspaceName);

            if (workspace == null)
            {
                return false;
            }

            var modified = workspace.Modify(displayName, description);

            return this.SaveIf(modified, ProfileLayout20ItemType.Workspace, workspaceName);
        }

        /// <summary>
        /// Only accepts a permutation of the current names. For example, current ["A","B"] and new
        /// ["b","a"] both sort to the same sequence when case is ignored, so the call is accepted.
        /// ["A","C"] is rejected, and so is a list of a different length.
        /// </summary>
        public Boolean ChangeWorkspacePageOrder(String modeName, String workspaceName, ProfileLayoutWorkspace20PageType pageType, String[] pageNamesInNewOrder)
        {
            var workspace = this.GetWorkspace(modeName, workspaceName);
            if (workspace == null)
            {
                return false;
            }

            var pageNames = workspace.GetPageNames(pageType);

            if (pageNames.Count != pageNamesInNewOrder.Length)
            {
                Tracer.Error("ProfileLayout: Trying to reorder a Workspace but the number of pages supplied in the new order doesn't match.");
                return false;
            }

            // Have to copy over and order the arrays on the name. We know that the name doesn't change in this operation so their 'matching index' will be correct when doing this.
            if (!pageNames.OrderBy(a => a).SequenceEqual(pageNamesInNewOrder.OrderBy(x => x), StringComparer.OrdinalIgnoreCase))
            {
                Tracer.Error("ProfileLayout: Trying to reorder a Workspace but the pages supplied in the new order doesn't match the names of the pages currently within the workspace.");
                return false;
            }

            // The names are stored exactly as supplied, including their case, in the new order.
            workspace.SetPageNames(pageType, pageNamesInNewOrder.ToList());

            // The page navigation buttons on the touch pages must also be reordered & updated:
            if (this.TryGetLayoutMode(modeName, out var layoutMode))
            {
                // Navigation buttons on the touch pages follow the page order, so they are rebuilt
                // after every reorder.
                PageNavigationHelper.AddPageNavigationToTouchPages(this, layoutMode);
            }

            this.Save(ProfileLayout20ItemType.Workspace, workspace.Name);

            return true;
        }

        /// <summary>
        /// Uses the mode's own GetWorkspace, so a miss is not traced here. The workspaceName
        /// argument is stored as given, not the matched workspace's Name.
        /// </summary>
        public Boolean SetHomeWorkspace(String modeName, String workspaceName)
        {
            var layoutMode = this.GetLayoutMode(modeName);
            if (layoutMode == null)
            {
                return false;
            }

            var workspace = layoutMode.GetWorkspace(workspaceName);
            if (workspace == null)
            {
                return false;
            }

            layoutMode.HomeWorkspaceName = workspaceName;

            this.Save(ProfileLayout20ItemType.Workspace, null);

            return true;
        }

        #endregion

        /// <summary>
        /// The mode is registered before InitLayoutMode, so the default workspace created there
        /// belongs to a mode that is already in the layout.
        /// </summary>
        public override ProfileLayoutMode CreateLayoutMode(DeviceType deviceType, String modeName)
        {
            var layoutMode = SupportedDevices.CreateProfileLayoutMode(deviceType, modeName);
            this.AddLayoutMode(layoutMode);
            this.InitLayoutMode(layoutMode);
            return layoutMode;
        }

        /// <summary>
        /// Modes that are not ProfileLayoutMode20 are left untouched.
        /// </summary>
        private void InitLayoutMode(ProfileLayoutMode layoutMode)
        {
            if (layoutMode is ProfileLayoutMode20 layoutMode20)
            {
                // Ensure some views exists on the mode:
                if (layoutMode20.Workspaces.Count == 0)
                {
                    // CreateWorkspace already sets the home name on an empty mode; this assignment
                    // stores the same name again, or null if creation was refused.
                    layoutMode20.HomeWorkspaceName = this.CreateWorkspace(layoutMode20, null);
                }
            }
        }

        #endregion

        #region Internal methods

        /// <summary>
        /// Visits the square page, then the round page, then each mode. The typed foreach casts
        /// every mode to ProfileLayoutMode20, so a mode of another type raises an
        /// InvalidCastException. The result is the total number of replaced action properties.
        /// </summary>
        protected override Int32 ReplaceAction(Func<String, Boolean> predicate, String newActionName)
        {
            var replaced = 0;

            replaced += this.ReplaceActionFromPage(this.SquarePage, predicate, newActionName);
            replaced += this.ReplaceActionFromPage(this.RoundPage, predicate, newActionName);

            foreach (ProfileLayoutMode20 layoutMode in this.LayoutModes)
            {
                replaced += this.ReplaceActionFromLayoutMode(layoutMode, predicate, newActionName);
            }

            return replaced;
        }

        /// <summary>
        /// Covers the touch and encoder pages of the mode; wheel pages are not visited here.
        /// </summary>
        private Int32 ReplaceActionFromLayoutMode(ProfileLayoutMode20 layoutMode, Func<String, Boolean> predicate, String newActionName)
        {
            var replaced = 0;

            foreach (var page in layoutMode.TouchPages)
            {
                replaced += this.ReplaceActionFromPage(page, predicate, newActionName);
            }

            foreach (var page in layoutMode.EncoderPages)
            {
                replaced += this.ReplaceActionFromPage(page, predicate, newActionName);
            }

            return replaced;
        }

        /// <summary>
        /// Every action property of every control is checked. Null actions are skipped, so
        /// predicate only sees non-null strings. Each replaced property counts once, so one control
        /// with two matching properties adds 2.
        /// </summary>
        private Int32 ReplaceActionFromPage<T>(ProfileLayoutPage<T> page, Func<String, Boolean> predicate, String newActionName)
         where T : ProfileLayoutControl
        {
            var controls = page.Controls;
            var replaced = 0;

            for (var index = 0; index < controls.Length; index++)
            {
                var control = controls[index];

                control.ForEachAction((type, propertyInfo) =>
                {
                    var action = control.GetAction(propertyInfo);
                    if (action == null)
                    {
                        return;
                    }

                    if (!predicate(action))
                    {
                        return;
                    }

                    control.SetAction(propertyInfo, newActionName);
                    replaced++;
                });
            }

            return replaced;
        }

        /// <summary>
        /// func decides per action whether to rewrite it and supplies the replacement through its
        /// out parameter; the total count of rewrites is returned.
        /// </summary>
        protected override Int32 ForEachAction(ForEachActionFunc func)
        {
            var count = 0;

            count += this.ForEachActionInPage(this.SquarePage, func);
            count += this.ForEachActionInPage(this.RoundPage, func);

            foreach (ProfileLayoutMode20 layoutMode in this.LayoutModes)
            {
                count += this.ForEachActionInLayoutMode(layoutMode, func);
            }

            return count;
        }

        /// <summary>
        /// Unlike ReplaceActionFromLayoutMode, this also visits wheel pages. Overload resolution
        /// prefers the non-generic ProfileLayoutWheelPage overload for them.
        /// </summary>
        private Int32 ForEachActionInLayoutMode(ProfileLayoutMode20 layoutMode, ForEachActionFunc func)
        {
            var count = 0;

            foreach (var page in layoutMode.TouchPages)
            {
                count += this.ForEachActionInPage(page, func);
            }

            foreach (var page in layoutMode.EncoderPages)
            {
                count += this.ForEachActionInPage(page, func);
            }

            foreach (var page in layoutMode.WheelPages)
            {
                count += this.ForEachActionInPage(page, func);
            }

            return count;
        }

        /// <summary>
        /// Skips both null and empty actions, and counts one for each property that func rewrites.
        /// </summary>
        private Int32 ForEachActionInPage<T>(ProfileLayoutPage<T> page, ForEachActionFunc func) where T : ProfileLayoutControl
        {
            var count = 0;
            var controls = page.Controls;
            for (var index = 0; index < controls.Length; index++)
            {
                var control = controls[index];

                control.ForEachAction((type, propertyInfo) =>
                {
                    var action = control.GetAction(propertyInfo);
                    if (String.IsNullOrEmpty(action))
                    {
                        return;
                    }

                    if (func(action, out var newAction))
                    {
                        control.SetAction(propertyInfo, newAction);
                        count++;
                    }
                });
            }

            return count;
        }

        /// <summary>
        /// Only wheel pages using a generic wheel tool carry actions. The adjustment name is
        /// checked first, then the action list is rebuilt in its original order and written back
        /// only if something changed. For example, with ["a","b"] where only "b" becomes "c", the
        /// page gets ["a","c"] and the count is 1, or 2 if the adjustment name was also renamed.
        /// </summary>
        private Int32 ForEachActionInPage(ProfileLayoutWheelPage wheelPage, ForEachActionFunc func)
        {
            var count = 0;
            var isWheelToolGeneric = wheelPage.IsWheelToolGeneric();
            if (!isWheelToolGeneric)
            {
                return count;
            }

            if (wheelPage.TryGetAdjustmentName(out var adjustmentName))
            {
                if (!String.IsNullOrEmpty(adjustmentName)  &&  func.Invoke(adjustmentName, out var newAdjustmentName))
                {
                    wheelPage.SetAdjustmentName(newAdjustmentName);
                    count++;
                }
            }

            if (!wheelPage.TryGetActionNames(out var actionStrings) || actionStrings.Length == 0)
            {
                return count;
            }

            var updated = false;
            var newActionStrings = new List<String>();
            foreach (var actionString in actionStrings)
            {
                if (func.Invoke(actionString, out var newActionString))
                {
                    newActionStrings.Add(newActionString);
                    updated = true;
                    count++;
                }
                else
                {
                    newActionStrings.Add(actionString);
                }
            }

            if (updated)
            {
                wheelPage.SetActionNames(newActionStrings);
            }

            return count;
        }
      
        /// <summary>
        /// The non-short-circuiting |= makes sure every page and mode is cleaned even after an
        /// earlier one reported a change; the result is true if any of them changed.
        /// </summary>
        public override Boolean CleanupPluginActions(Func<String, String, Boolean> shouldActionBeUnassigned)
        {
            // Layout-level pages belong to no mode, so a null modeName is passed to the predicate.
            var modified = CleanupPage(shouldActionBeUnassigned, this.RoundPage, null);
            modified |= CleanupPage(shouldActionBeUnassigned, this.SquarePage, null);

            foreach (var layoutMode in this.LayoutModes)
            {
                modified |= layoutMode.CleanupPluginActions(shouldActionBeUnassigned);
            }

            return modified;
        }

        /// <summary>
        /// Public and static, so it is usable without a ProfileLayout20 instance. The predicate is
        /// called for every action property, including null or empty ones, but only non-empty
        /// actions are cleared, logged and counted as a modification.
        /// </summary>
        public static Boolean CleanupPage<T>(Func<String, String, Boolean> shouldActionBeUnassigned, ProfileLayoutPage<T> page, String modeName)
            where T: ProfileLayoutControl
        {
            var modified = false;
            var controls = page.Controls;

            for (var index = 0; index < controls.Length; index++)
            {
                var control = controls[index];

                control.ForEachAction((type, propertyInfo) =>
                {
                    var action = control.GetAction(propertyInfo);

                    if (!shouldActionBeUnassigned(action, modeName))
                    {
                        return;
                    }

                    if (String.IsNullOrEmpty(action))
                    {
                        return;
                    }

                    Tracer.Warning($"Plugin action '{action}' has been unassigned due to the plugin no longer declaring the action in the plugin manifest.");

                    control.SetAction(propertyInfo, null);
                    modified = true;
                });
            }

            return modified;
        }

        /// <summary>
        /// Narrows the generic base lookup to ProfileLayoutMode20, so a mode of another type yields
        /// false with a null out value.
        /// </summary>
        public Boolean TryGetLayoutMode(String modeName, out ProfileLayoutMode20 layoutMode)
        {
            return this.TryGetLayoutMode<ProfileLayoutMode20>(modeName, out layoutMode);
        }

        /// <summary>
        /// Gives null instead of a false result when the mode cannot be resolved as
        /// ProfileLayoutMode20.
        /// </summary>
        public ProfileLayoutMode20 GetLayoutMode(String modeName)
        {
            return !this.TryGetLayoutMode(modeName, out var layoutMode) ? null : layoutMode;
        }

        #endregion
    }
}
