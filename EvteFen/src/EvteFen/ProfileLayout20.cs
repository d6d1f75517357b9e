using System;
using System.Collections.Generic;
using System.Linq;

namespace EvteFen
{
    public class ProfileLayout20 : ProfileLayout
    {
        /// <summary>
        /// Public compile-time constants for control counts; other assemblies that read them embed
        /// the value at their own compile time.
        /// </summary>
        public const Int32 NumberOfTouchButtons = 15;

        public const Int32 NumberOfEncoders = 6;

        public const Int32 NumberOfRoundButtons = 8;

        public const Int32 NumberOfSquareButtons = 12;

        /// <summary>
        /// Profile-wide round button page. It lives outside any layout mode. ReplaceAction,
        /// ForEachAction and CleanupPluginActions visit it before the per-mode pages. Only the
        /// parameterised constructor creates it; otherwise it stays null until the setter assigns
        /// it.
        /// </summary>
        private ProfileLayoutButtonPage roundPage;

        /// <summary>
        /// Profile-wide square button page. It is handled exactly like roundPage, is visited right
        /// after it, and has the same lifetime.
        /// </summary>
        private ProfileLayoutButtonPage squarePage;

        public ProfileLayoutButtonPage RoundPage
        {
            get { return this.roundPage; }
            set { this.roundPage = value; }
        }

        public ProfileLayoutButtonPage SquarePage
        {
            get { return this.squarePage; }
            set { this.squarePage = value; }
        }

        public ProfileLayout20()
        {
        }

        /// <summary>
        /// The base constructor runs first, so LayoutModes is already populated when the loop runs.
        /// Every mode of type ProfileLayoutMode20 that has no workspace gets a default one here.
        /// That step calls Save, so constructing a layout can already trigger saves.
        /// </summary>
        public ProfileLayout20(DeviceType deviceType, ApplicationMode[] modes, ApplicationProfileFlags profileFlags)
            : base(deviceType, modes, profileFlags)
        {
            this.RoundPage = new ProfileLayoutButtonPage(ProfileLayout20ItemType.Round);
            this.SquarePage = new ProfileLayoutButtonPage(ProfileLayout20ItemType.Square);

            foreach (var mode in this.LayoutModes)
            {
                this.InitLayoutMode(mode);
            }
        }

        #region TouchPage operations ---------------

        /// <summary>
        /// Page names match case-insensitively. The result is null when the mode is unknown, when
        /// it has no touch page list, or when no page matches.
        /// </summary>
        public ProfileLayoutButtonPage GetTouchPage(String modeName, String pageName)
        {
            var m = this.GetLayoutMode(modeName);
            return m?.TouchPages?.FirstOrDefault(x => x.Name.EqualsNoCase(pageName));
        }

        /// <summary>
        /// The page's name comes from the new page object, not from displayName. That name is
        /// returned so callers can address the page later. The result is null if the mode or
        /// workspace cannot be found.
        /// </summary>
        public String CreateTouchPage(String modeName, String workspaceName, String displayName)
        {
            var page = new ProfileLayoutButtonPage(ProfileLayout20ItemType.Touch, displayName);
            return this.AppendTouchPage(modeName, workspaceName, page) ? page.Name : null;
        }

        public String CreateTouchPage(
            String modeName,
            String workspaceName,
            String displayName,
            String dynamicPageName,
            String dynamicPagePluginName,
            Boolean hasPageButton)
        {
            // When hasPageButton is set, the Touch control subtype is passed as an Int32.
            // Otherwise -1 is passed.
            var page = new ProfileLayoutButtonPage(ProfileLayout20ItemType.Touch, displayName, dynamicPageName,
                dynamicPagePluginName, hasPageButton ? (Int32)ProfileLayout20ControlSubType.Touch : -1);
            return this.AppendTouchPage(modeName, workspaceName, page) ? page.Name : null;
        }

        /// <summary>
        /// Links a touch page into a workspace and returns false if the mode or workspace is
        /// missing. If the mode already holds a page with the same name (ignoring case), that page
        /// is reused. In that case only the workspace gains a reference to the name, and the passed
        /// object is not stored. Page navigation for the whole mode is rebuilt only after the
        /// workspace list changes, so the new page is included. The workspace is saved last.
        /// </summary>
        public Boolean AppendTouchPage(String modeName, String workspaceName, ProfileLayoutButtonPage page)
        {
            if (!this.TryGetLayoutMode(modeName, out var m))
            {
                return false;
            }

            var ws = this.GetWorkspace(modeName, workspaceName);
            if (ws == null)
            {
                return false;
            }

            // Page name
            if (this.GetTouchPage(modeName, page.Name) == null)
            {
                m.TouchPages.Add(page);
            }
            ws.AddTouchPage(page.Name);

            // Update PageNavigation
            PageNavigationHelper.AddPageNavigationToTouchPages(this, m);

            this.Save(ProfileLayout20ItemType.Workspace, workspaceName);

            return true;
        }

        public Boolean ModifyTouchPage(String modeName, String pageName, String displayName, String description)
        {
            var page = this.GetTouchPage(modeName, pageName);
            if (page == null)
            {
                Tracer.Error($"Page not found: {pageName}");
                return false;
            }

            // Modify reports whether anything changed. SaveIf writes only on a change and supplies
            // the return value.
            var modified = page.Modify(displayName, description);
            return this.SaveIf(modified, ProfileLayout20ItemType.Touch, pageName);
        }

        public Boolean ModifyTouchPageControl(String modeName, String pageName, Int32 controlIndex, DeviceControlActionType actionType, String action)
        {
            var page = this.GetTouchPage(modeName, pageName);
            if (page == null)
            {
                Tracer.Error($"Page not found: {pageName}");
                return false;
            }

            // controlIndex is passed straight to the page, and any range handling happens there.
            // Nothing is saved when SetAction reports no change.
            var modified = page.SetAction(controlIndex, actionType, action);
            return this.SaveIf(modified, ProfileLayout20ItemType.Touch, pageName);
        }

        #endregion

        #region EncoderPage operations --------------

        public ProfileLayoutEncoderPage GetEncoderPage(String modeName, String pageName)
        {
            var m = this.GetLayoutMode(modeName);
            return m?.EncoderPages?.FirstOrDefault(x => x.Name.EqualsNoCase(pageName));
        }

        public String CreateEncoderPage(String modeName, String workspaceName, String displayName, Int32 pageIndex)
        {
            var page = new ProfileLayoutEncoderPage(ProfileLayout20ItemType.Encoder, displayName);
            return this.AddEncoderPage(modeName, workspaceName, page, pageIndex) ? page.Name : null;
        }

        public String CreateEncoderPage(String modeName, String workspaceName, String displayName, Int32 pageIndex, String dynamicPageName, String dynamicPagePluginName)
        {
            var page = new ProfileLayoutEncoderPage(ProfileLayout20ItemType.Encoder, displayName, dynamicPageName, dynamicPagePluginName);
            return this.AddEncoderPage(modeName, workspaceName, page, pageIndex) ? page.Name : null;
        }

        /// <summary>
        /// Works like AppendTouchPage, but a new page is placed with InsertOrAdd at pageIndex,
        /// where the default -1 is passed as is. No page navigation is rebuilt here. If a page of
        /// that name already exists, only the workspace link is added.
        /// </summary>
        public Boolean AddEncoderPage(String modeName, String workspaceName, ProfileLayoutEncoderPage page, Int32 pageIndex = -1)
        {
            if (!this.TryGetLayoutMode(modeName, out var m))
            {
                return false;
            }

            var ws = this.GetWorkspace(modeName, workspaceName);
            if (ws == null)
            {
                return false;
            }

            // Page name
            if (this.GetEncoderPage(modeName, page.Name) == null)
            {
                m.EncoderPages.InsertOrAdd(pageIndex, page);
            }

            ws.AddEncoderPage(page.Name);
            this.Save(ProfileLayout20ItemType.Workspace, workspaceName);

            return true;
        }

        public Boolean ModifyEncoderPage(String modeName, String pageName, String displayName, String description)
        {
            var page = this.GetEncoderPage(modeName, pageName);
            if (page == null)
            {
                Tracer.Error($"Page not found: {pageName}");
                return false;
            }

            var modified = page.Modify(displayName, description);
            return this.SaveIf(modified, ProfileLayout20ItemType.Encoder, pageName);
        }

        public Boolean ModifyEncoderPageControl(String modeName, String pageName, Int32 controlIndex, DeviceControlActionType actionType, String action)
        {
            var page = this.GetEncoderPage(modeName, pageName);
            if (page == null)
            {
                Tracer.Error($"Page not found: {pageName}");
                return false;
            }

            var modified = page.SetAction(controlIndex, actionType, action);
            // Saves under the stored page's name rather than under the name the caller passed in.
            // The two can differ in letter case.
            return this.SaveIf(modified, ProfileLayout20ItemType.Encoder, page.Name);
        }

        #endregion

        #region WheelPage operations ----------------

        public ProfileLayoutWheelPage GetWheelPage(String modeName, String pageName)
        {
            // Unlike the touch and encoder lookups, WheelPages is accessed without a null check.
            // Only a missing mode yields null before the search.
            return this.GetLayoutMode(modeName)?.WheelPages.FirstOrDefault(x => x.Name.EqualsNoCase(pageName));
        }

        /// <summary>
        /// parameters and templateName go to the wheel page constructor unchanged. The returned
        /// name is the generated page name, or null on failure.
        /// </summary>
        public String CreateWheelPage(String modeName, String workspaceName, String templateName, String displayName, Int32 pageIndex, IReadOnlyDictionary<String, String> parameters)
        {
            var page = new ProfileLayoutWheelPage(templateName, parameters, displayName);
            return this.AddWheelPage(modeName, workspaceName, page, pageIndex) ? page.Name : null;
        }

        /// <summary>
        /// Follows the same pattern as AddEncoderPage. The page is inserted at pageIndex only when
        /// no page with the same name (ignoring case) exists, then the workspace is linked and
        /// saved.
        /// </summary>
        public Boolean AddWheelPage(String modeName, String workspaceName, ProfileLayoutWheelPage page, Int32 pageIndex = -1)
        {
            if (!this.TryGetLayoutMode(modeName, out var m))
            {
                return false;
            }

            var ws = this.GetWorkspace(modeName, workspaceName);
            if (ws == null)
            {
                return false;
            }

            // Page name
            if (this.GetWheelPage(modeName, page.Name) == null)
            {
                m.WheelPages.InsertOrAdd(pageIndex, page);
            }

            ws.AddWheelPage(page.Name);
            this.Save(ProfileLayout20ItemType.Workspace, workspaceName);
            return true;
        }

        public Boolean ModifyWheelPage(String modeName, String pageName, String displayName, String description)
        {
            var page = this.GetWheelPage(modeName, pageName);
            if (page == null)
            {
                Tracer.Error($"Page not found: {pageName}");
                return false;
            }

            var modified = page.Modify(displayName, description);
            return this.SaveIf(modified, ProfileLayout20ItemType.Wheel, pageName);
        }

        public Boolean ModifyWheelPageParameter(String modeName, String pageName, String parameterName, String parameterValue)
        {
            var page = this.GetWheelPage(modeName, pageName);

            if (page == null)
            {
                Tracer.Error($"Page not found: {pageName}");
                return false;
            }

            // There is no change detection here, unlike ModifyWheelPage. The page is saved every
            // time it is found, and the method returns true.
            page.SetParameter(parameterName, parameterValue);
            this.Save(ProfileLayout20ItemType.Wheel, page.Name);

            return true;
        }

        #endregion

        #region Workspace operations ----------------

        /// <summary>
        /// Looks up a workspace by name, ignoring case. An error is traced only when the mode
        /// exists but the workspace does not. A missing mode just returns null.
        /// </summary>
        public ProfileLayoutWorkspace20 GetWorkspace(String modeName, String workspaceName)
        {
            if (!this.TryGetLayoutMode(modeName, out var mode))
            {
                return null;
            }

            var ws = mode.Workspaces.FirstOrDefault(x => x.Name.EqualsNoCase(workspaceName));
            if (ws == null)
            {
                Tracer.Error($"Workspace {workspaceName} not found.");
            }
            return ws;
        }

        public String CreateWorkspace(String modeName, String displayName)
        {
            if (!this.TryGetLayoutMode(modeName, out var mode))
            {
                return null;
            }

            return this.CreateWorkspace(mode, displayName);
        }

        /// <summary>
        /// Builds a workspace with one touch page, one encoder page and one wheel page, each shown
        /// as "HOME". The wheel page uses template "Home" with no parameters. A mode with a
        /// ParentModeName may receive a workspace only while it has none. That lets InitLayoutMode
        /// seed child modes, while later requests for them are refused.
        /// </summary>
        private String CreateWorkspace(ProfileLayoutMode20 mode, String displayName)
        {
            if (mode == null)
            {
                Tracer.Warning("CreateWorkspace, layout mode = null");
                return null;
            }

            if (!String.IsNullOrEmpty(mode.ParentModeName) && mode.Workspaces.Count > 0)
            {
                Tracer.Warning("CreateWorkspace, cannot create workspaces to child modes");
                return null;
            }

            // Create all items
            var touchPage = new ProfileLayoutButtonPage(ProfileLayout20ItemType.Touch, "HOME");
            var encoderPage = new ProfileLayoutEncoderPage(ProfileLayout20ItemType.Encoder, "HOME");
            var wheelPage = new ProfileLayoutWheelPage("Home", null, "HOME");

            var ws = new ProfileLayoutWorkspace20(new[] { touchPage }, new[] { encoderPage }, new[] { wheelPage });
            // A null displayName falls back to "HOME". An empty string is kept as is.
            ws.DisplayName = displayName ?? "HOME";

            // Store them all
            mode.WheelPages.Add(wheelPage);
            mode.TouchPages.Add(touchPage);
            mode.EncoderPages.Add(encoderPage);
            mode.Workspaces.Add(ws);

            // The first workspace of a mode becomes its home workspace. Later workspaces leave an
            // existing home name untouched.
            if (mode.HomeWorkspaceName.IsNullOrEmpty())
            {
                mode.HomeWorkspaceName = ws.Name;
            }

            this.Save(ProfileLayout20ItemType.Mode, null);

            return ws.Name;
        }

        /// <summary>
        /// The workspace is appended as given. Its name and page references are not checked against
        /// the mode. The same object is returned, or null if the mode is unknown.
        /// </summary>
        public ProfileLayoutWorkspace20 AddWorkspace(String modeName, ProfileLayoutWorkspace20 workspace)
        {
            if (!this.TryGetLayoutMode(modeName, out var mode))
            {
                return null;
            }

            mode.Workspaces.Add(workspace);
            this.Save(ProfileLayout20ItemType.Mode, null);

            return workspace;
        }

        /// <summary>
        /// Deletes a workspace and its pages, then removes the workspace commands that name it. The
        /// count check comes before the lookup, so a mode with one workspace refuses any name. If
        /// the home workspace is deleted, HomeWorkspaceName is cleared and not reassigned here.
        /// </summary>
        public Boolean DeleteWorkspace(String modeName, String workspaceName)
        {
            if (!this.TryGetLayoutMode(modeName, out var m))
            {
                return false;
            }

            if (m.Workspaces.Count <= 1)
            {
                Tracer.Error("DeleteWorkspace cannot delete the last workspace");
                return false;
            }

            var ws = this.GetWorkspace(modeName, workspaceName);
            if (ws == null)
            {
                return false;
            }

            if (m.HomeWorkspaceName.EqualsNoCase(workspaceName))
            {
                m.HomeWorkspaceName = null;
            }

            // Each name list is copied and cleared before its delete loop. The loop therefore
            // walks a snapshot, not the live list. Null is passed as the workspace name to each
            // delete call.
            var touchPageNames = ws.TouchPageNames.ToArray();
            ws.TouchPageNames.Clear();

            foreach (var touchPage in touchPageNames)
            {
                this.DeleteTouchPage(modeName, null, touchPage);
            }

            var encoderPageNames = ws.EncoderPageNames.ToArray();
            ws.EncoderPageNames.Clear();

            foreach (var encoderPage in encoderPageNames)
            {
                this.DeleteEncoderPage(modeName, null, encoderPage);
            }

            var wheelPageNames = ws.WheelPageNames.ToArray();
            ws.WheelPageNames.Clear();

            foreach (var wheelPage in wheelPageNames)
            {
                DeleteWheelPage(modeName, null, wheelPage);
            }

            // RemoveAll with a case-insensitive match drops every workspace carrying that name,
            // not just the first.
            m.Workspaces.RemoveAll(x => x.Name.EqualsNoCase(workspaceName));

            // Actions from these four commands whose parameter is this workspace name are removed
            // from the profile. This keeps controls from pointing at a deleted workspace.
            this.RemoveActionWithParameter("WorkspaceEditCommand", workspaceName);
            this.RemoveActionWithParameter("ToggleWorkspaceCommand", workspaceName);
            this.RemoveActionWithParameter("SwitchToWorkspaceCommand", workspaceName);
            this.RemoveActionWithParameter("SetDefaultWorkspaceCommand", workspaceName);

            this.Save(ProfileLayout20ItemType.Mode, null);

            return true;
        }

        public Boolean ModifyWorkspace(String modeName, String workspaceName, String displayName, String description)
        {
            var ws = this.GetWorkspace(modeName, workspaceName);
            if (ws == null)
            {
                return false;
            }

            var modified = ws.Modify(displayName, description);
            return this.SaveIf(modified, ProfileLayout20ItemType.Workspace, workspaceName);
        }

        public Boolean ChangeWorkspacePageOrder(String modeName, String workspaceName, ProfileLayoutWorkspace20PageType pageType, String[] pageNamesInNewOrder)
        {
            var ws = this.GetWorkspace(modeName, workspaceName);
            if (ws == null)
            {
                return false;
            }

            // The new order must be a permutation of the current names. Counts are compared first,
            // then both sides are sorted and compared ignoring case. Example: current [A, B, C]
            // with new [c, a, b] passes. New [A, A, B] fails, because the sorted sequences differ
            // at the second entry.
            var oldOrder = ws.GetPageNames(pageType);
            if (oldOrder.Count != pageNamesInNewOrder.Length)
            {
                Tracer.Error("ChangeWorkspacePageOrder the number of pages passed differs from the number of pages in the workspace.");
                return false;
            }

            // Check that all items exist
            if (!oldOrder.OrderBy(x => x).SequenceEqual(pageNamesInNewOrder.OrderBy(x => x), StringComparer.OrdinalIgnoreCase))
            {
                Tracer.Error("ChangeWorkspacePageOrder, new page order is not valid.");
                return false;
            }

            // Rearrange
            ws.SetPageNames(pageType, pageNamesInNewOrder.ToList());

            // Update PageNavigation
            if (this.TryGetLayoutMode(modeName, out var m))
            {
                PageNavigationHelper.AddPageNavigationToTouchPages(this, m);
            }

            this.Save(ProfileLayout20ItemType.Workspace, ws.Name);
            return true;
        }

        public Boolean SetHomeWorkspace(String modeName, String workspaceName)
        {
            var m = this.GetLayoutMode(modeName);
            if (m == null)
            {
                return false;
            }

            // Uses the mode's own GetWorkspace. The stored home name is the caller's string, not
            // ws.Name, so its casing follows the caller.
            var ws = m.GetWorkspace(workspaceName);
            if (ws == null)
            {
                return false;
            }

            m.HomeWorkspaceName = workspaceName;
            this.Save(ProfileLayout20ItemType.Mode, null);
            return true;
        }
        #endregion

        /// <summary>
        /// The device-specific mode is created by SupportedDevices and added to the profile. It is
        /// then initialised so that it owns at least one workspace before it is returned.
        /// </summary>
        public override ProfileLayoutMode CreateLayoutMode(DeviceType deviceType, String modeName)
        {
            var mode = SupportedDevices.CreateProfileLayoutMode(deviceType, modeName);
            this.AddLayoutMode(mode);
            this.InitLayoutMode(mode);

            return mode;
        }

        /// <summary>
        /// Modes that are not ProfileLayoutMode20 are left alone. For an empty mode,
        /// HomeWorkspaceName is set from CreateWorkspace's result. That result is null if creation
        /// was refused.
        /// </summary>
        private void InitLayoutMode(ProfileLayoutMode mode)
        {
            if (mode is not ProfileLayoutMode20 mode20)
            {
                return;
            }

            // Mode must have at least one workspace
            if (mode20.Workspaces.Count == 0)
            {
                mode20.HomeWorkspaceName = this.CreateWorkspace(mode20, null);
            }
        }

        /// <summary>
        /// Delegates to the base generic lookup with ProfileLayoutMode20 as the requested type.
        /// GetLayoutMode wraps this and turns a failed lookup into null.
        /// </summary>
        public Boolean TryGetLayoutMode(String modeName, out ProfileLayoutMode20 layoutMode)
        {
            return this.TryGetLayoutMode<ProfileLayoutMode20>(modeName, out layoutMode);
        }

        public ProfileLayoutMode20 GetLayoutMode(String modeName)
        {
            var result = this.TryGetLayoutMode(modeName, out var mode) ? mode : null;
            return result;
        }

        /// <summary>
        /// Counts every action slot rewritten to newActionName. The round and square pages are
        /// visited first, then each mode's touch and encoder pages. Wheel pages are not visited
        /// here. The foreach casts each mode explicitly, so a mode of any other type throws
        /// InvalidCastException.
        /// </summary>
        protected override Int32 ReplaceAction(Func<String, Boolean> predicate, String newActionName)
        {
            var count = 0;
            count += this.ReplaceActionFromPage(this.RoundPage, predicate, newActionName);
            count += this.ReplaceActionFromPage(this.SquarePage, predicate, newActionName);

            foreach (ProfileLayoutMode20 mode in this.LayoutModes)
            {
                count += this.ReplaceActionFromLayoutMode(mode, predicate, newActionName);
            }

            return count;
        }

        private Int32 ReplaceActionFromLayoutMode(ProfileLayoutMode20 mode, Func<String, Boolean> predicate, String newActionName)
        {
            var count = 0;
            foreach (var page in mode.TouchPages)
            {
                count += this.ReplaceActionFromPage(page, predicate, newActionName);
            }

            foreach (var page in mode.EncoderPages)
            {
                count += this.ReplaceActionFromPage(page, predicate, newActionName);
            }

            return count;
        }

        /// <summary>
        /// The lambda captures count by reference, so increments made inside ForEachAction are
        /// visible when the method returns. Null actions are skipped. Empty strings still reach the
        /// predicate. Example: three controls with one matching action each give 3.
        /// </summary>
        private Int32 ReplaceActionFromPage<T>(ProfileLayoutPage<T> page, Func<String, Boolean> predicate, String newActionName) where T : ProfileLayoutControl
        {
            var count = 0;

            var controls = page.Controls;
            for (var i = 0; i < controls.Length; i++)
            {
                var ctrl = controls[i];
                ctrl.ForEachAction((_, prop) =>
                {
                    var act = ctrl.GetAction(prop);
                    if (act != null && predicate(act))
                    {
                        ctrl.SetAction(prop, newActionName);
                        count += 1;
                    }
                });
            }

            return count;
        }

        /// <summary>
        /// Applies func to every action slot, including wheel pages in each mode. It returns how
        /// many slots func chose to rewrite. The explicit foreach cast has the same rule as in
        /// ReplaceAction.
        /// </summary>
        protected override Int32 ForEachAction(ProfileLayout.ForEachActionFunc func)
        {
            var count = 0;

            count += this.ForEachActionInPage(this.RoundPage, func);
            count += this.ForEachActionInPage(this.SquarePage, func);

            foreach (ProfileLayoutMode20 mode in this.LayoutModes)
            {
                count += this.ForEachActionInLayoutMode(mode, func);
            }

            return count;
        }

        private Int32 ForEachActionInLayoutMode(ProfileLayoutMode20 mode, ProfileLayout.ForEachActionFunc func)
        {
            var count = 0;

            foreach (var page in mode.TouchPages)
            {
                count += this.ForEachActionInPage(page, func);
            }

            foreach (var page in mode.EncoderPages)
            {
                count += this.ForEachActionInPage(page, func);
            }

            // Overload resolution picks the ProfileLayoutWheelPage overload for wheel pages,
            // because its parameter type matches exactly.
            foreach (var page in mode.WheelPages)
            {
                count += this.ForEachActionInPage(page, func);
            }

            return count;
        }

        private Int32 ForEachActionInPage<T>(ProfileLayoutPage<T> page, ProfileLayout.ForEachActionFunc func) where T : ProfileLayoutControl
        {
            var count = 0;

            var controls = page.Controls;
            for (var i = 0; i < controls.Length; i++)
            {
                var ctrl = controls[i];
                ctrl.ForEachAction((_, prop) =>
                {
                    var act = ctrl.GetAction(prop);

                    // Null or empty actions never reach func. When func returns true, its out
                    // value replaces the action, even if that value is null.
                    if (!String.IsNullOrEmpty(act) && func(act, out var newAction))
                    {
                        ctrl.SetAction(prop, newAction);
                        count += 1;
                    }
                });
            }

            return count;
        }

        /// <summary>
        /// Only pages that are the generic wheel tool are examined, and others yield 0. The
        /// adjustment name and each action name count separately. Example: renaming the adjustment
        /// plus two of three actions returns 3.
        /// </summary>
        private Int32 ForEachActionInPage(ProfileLayoutWheelPage page, ProfileLayout.ForEachActionFunc func)
        {
            var count = 0;

            if (page.IsWheelToolGeneric())
            {
                if (page.TryGetAdjustmentName(out var adjName))
                {
                    if (!String.IsNullOrEmpty(adjName) && func(adjName, out var newName))
                    {
                        page.SetAdjustmentName(newName);
                        count++;
                    }
                }

                if (page.TryGetActionNames(out var actionNames) == false || actionNames.Length == 0)
                {
                    return count;
                }

                var modified = false;
                var newActionNames = new List<String>();

                // Unlike the control pages, action names reach func without an empty-string check.
                // Order is kept by copying unchanged names into the new list.
                foreach (var item in actionNames)
                {
                    if (func(item, out var newAction))
                    {
                        newActionNames.Add(newAction);
                        count++;

                        modified = true;
                    }
                    else
                    {
                        newActionNames.Add(item);
                    }
                }

                // The action names are written back only when at least one name changed.
                if (modified)
                {
                    page.SetActionNames(newActionNames);
                }
            }

            return count;
        }

        public override Boolean CleanupPluginActions(Func<String, String, Boolean> shouldActionBeUnassigned)
        {
            // The non-short-circuit | ensures both pages are cleaned even when the first reports a
            // change. The profile-wide pages pass a null mode name to the predicate. The result is
            // true if any page or mode unassigned an action.
            var count = CleanupPage(shouldActionBeUnassigned, this.RoundPage, null) | CleanupPage(shouldActionBeUnassigned, this.SquarePage, null);
            foreach (var mode in this.LayoutModes)
            {
                count |= mode.CleanupPluginActions(shouldActionBeUnassigned);
            }

            return count;
        }

        /// <summary>
        /// Unassigns every non-empty action that the predicate rejects for modeName, and traces a
        /// warning for each. The cast to String selects the string overload of SetAction for the
        /// null. The Boolean is set once any action is cleared and is never reset.
        /// </summary>
        public static Boolean CleanupPage<T>(Func<String, String, Boolean> shouldActionBeUnassigned, ProfileLayoutPage<T> page, String modeName) where T : ProfileLayoutControl
        {
            var count = false;

            var controls = page.Controls;
            for (var i = 0; i < controls.Length; i++)
            {
                var ctrl = controls[i];
                ctrl.ForEachAction((_, prop) =>
                {
                    var act = ctrl.GetAction(prop);

                    if (!String.IsNullOrEmpty(act) && shouldActionBeUnassigned(act, modeName))
                    {
                        ctrl.SetAction(prop, (String)null);
                        Tracer.Warning($"Action {act} could not be found (from profilelayout)");
                        count = true;
                    }
                });
            }

            return count;
        }
    }
}
