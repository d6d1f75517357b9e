/*
 * Tracks which workspace and which press and rotate pages are current within a layout mode, on top
 * of the shared profile state. SetLayoutMode runs from the constructor and again when the
 * application profile is replaced. It repairs the layout by adding a default workspace, padding
 * page controls and adding a Home page of each kind, then picks the first workspace and valid page
 * names, so later lookups can rely on pages existing for each control kind the device has. Reads
 * go through GetPageName, which falls back to the first page when the stored name is gone, and
 * every page change ends in SetPageName, which accepts only existing pages or null.
 */
using System.Collections.Generic;

namespace EvteFen.Devices.Zalbevan7Devices
{
    public class ProfileState7 : ProfileState
    {
        private string   _workspaceName;
        private string   _pressPageName;
        private string   _rotatePageName;
        private string   _folderPageName;
        /// <summary>
        /// The first workspace of _layoutMode7, cached by SetLayoutMode; index lookups and
        /// existence checks use it rather than resolving WorkspaceName each time.
        /// </summary>
        private ProfileLayoutWorkspace7 _workspace;

        public string WorkspaceName    { get => _workspaceName;   private set => _workspaceName = value; }
        public string PressPageName    { get => _pressPageName;   private set => _pressPageName = value; }
        public string RotatePageName   { get => _rotatePageName;  private set => _rotatePageName = value; }
        public string FolderPageName   { get => _folderPageName;  private set => _folderPageName = value; }

        /// <summary>
        /// Null when the layout mode given to SetLayoutMode is not a ProfileLayoutMode7; the
        /// workspace and page-name fields then stay cleared.
        /// </summary>
        protected ProfileLayoutMode7 _layoutMode7;

        public                      ProfileState7(EvteFen evteFen, SupportedApplication application, string modeName, ApplicationProfile profile, ProfileLayoutMode layoutMode)
            : base(evteFen, application, modeName, profile, layoutMode)
        {
            // Passing null page names makes SetLayoutMode start on the first press and rotate
            // page.
            SetLayoutMode(layoutMode, null, null);
        }

        public                                          bool TryGetWorkspace(out ProfileLayoutWorkspace7 workspace)
        {
            return _layoutMode7.TryGetWorkspace(WorkspaceName, out workspace);
        }

        public                                          bool TryGetPage(ProfileLayoutWorkspace7PageType pageType, string pageName, out ProfileLayoutPage7 page)
        {
            return _layoutMode7.TryGetPage(WorkspaceName, pageType, pageName, out page);
        }

        /// <summary>
        /// Heals a stale name: if the stored page no longer exists in the workspace, it moves to
        /// index 0 and reads again. The recursion ends after one step because SetPageName only
        /// stores names that exist. Null results when there is no first page to move to. Only Press
        /// and Rotate are accepted; any other type throws.
        /// </summary>
        public                                          string GetPageName (ProfileLayoutWorkspace7PageType pageType)
        {
            var pageName = "";
            switch (pageType)
            {
                case ProfileLayoutWorkspace7PageType.Press:
                    pageName = this.PressPageName;
                    break;
                case ProfileLayoutWorkspace7PageType.Rotate:
                    pageName = this.RotatePageName;
                    break;
                default: throw ProfileLayoutWorkspace7.GetInvalidPageTypeException(pageType);
            }
            if (_workspace?.PageExists(pageType, pageName) == true)
            {
                return pageName;
            }
            return this.ChangePageToFirst(pageType) ? GetPageName(pageType) : null;
        }

        public                                          bool SetPageName (ProfileLayoutWorkspace7PageType pageType, string pageName)
        {
            // Null skips the existence check, so for Press and Rotate a null name is accepted and
            // clears the selection; an unknown name leaves the state unchanged and returns false.
            if (pageName != null && !_workspace.PageExists(pageType, pageName)) { return false; }

            switch (pageType)
            {
                case ProfileLayoutWorkspace7PageType.Press:
                    this.PressPageName = pageName;
                    break;
                case ProfileLayoutWorkspace7PageType.Rotate:
                    this.RotatePageName = pageName;
                    break;
                default: throw ProfileLayoutWorkspace7.GetInvalidPageTypeException(pageType);
            }

            return true;
        }

        //   ┌────── Get page

        public                                          bool TryGetPageName (ProfileLayoutWorkspace7PageType pageType, int pageIndex, out string pageName)
        {
            // Maps a position to a page name; a position with no page gives a null name and false,
            // which is how SetPage(int) rejects moves out of range.
            var pages = _workspace.GetPages(pageType);
            pageName = pages.TryGetValue(pageIndex, out var page) ? page.Name : null;
            return pageName != null;
        }

        public                                          bool TryGetPage (ProfileLayoutWorkspace7PageType pageType, out ProfileLayoutPage7 page)
        {
            return TryGetPage(pageType, GetPageName(pageType), out page);
        }

        public                                          int GetPageIndex (ProfileLayoutWorkspace7PageType pageType)
        {
            // Gives -1 when the current page cannot be located in the workspace.
            return _workspace.TryGetPageIndex(pageType, GetPageName(pageType), out var index) ? index : -1;
        }

        public                                          bool IsFirstPage (ProfileLayoutWorkspace7PageType pageType)
        {
            var pageIndex = this.GetPageIndex(pageType);

            // With zero pages of this kind there is no first page, so the answer is false.
            if (_workspace.GetPageCount(pageType) > 0)
            {
                return pageIndex == 0;
            }

            return false;
        }

        public                                          bool IsLastPage (ProfileLayoutWorkspace7PageType pageType)
        {
            var pageIndex = this.GetPageIndex(pageType);
            var numberOfPages = _workspace.GetPageCount(pageType);

            // Example: with 3 pages and the current one at index 2, 2 == 3 - 1 gives true; a page
            // that cannot be located (-1) or an empty list gives false.
            if (pageIndex >= 0 && numberOfPages > 0)
            {
                return pageIndex == numberOfPages - 1;
            }

            return false;
        }

        public                                          bool TryGetActionName (ProfileLayoutWorkspace7PageType pageType, int controlId, DeviceControlActionType actionType, out string actionName)
        {
            actionName = null;
            ProfileLayoutPage7 page;
            // Fails when there is no current page or it has no entry for this control and action
            // type; an entry holding an empty name also counts as missing at the return below.
            if (!TryGetPage(pageType, out page) || !page.TryGetActionName(controlId, actionType, out actionName))
            {
                return false;
            }

            return !string.IsNullOrEmpty(actionName);
        }

        //   └────── Get page

        //   ┌──────  Change page

        public                                          bool ChangePage(ProfileLayoutWorkspace7PageType pageType, int direction)
        {
            // Only the sign matters, so any positive value moves exactly one page forward and any
            // negative one moves one back; zero is rejected with no change.
            direction = System.Math.Sign(direction);
            if (direction == 0) { return false; }

            // Example: the current page at index 1 with direction -4 becomes sign -1 and target 0.
            // Moving past either end gives an index with no page, so SetPage returns false and the
            // current page stays.
            var pageIndex = _workspace.GetPages(pageType).FindIndex(page => page.Name.EqualsNoCase(this.GetPageName(pageType)))
                          + direction; // Specify next page relative to the current page

            return SetPage(pageType, pageIndex);
        }

        public                                          bool ChangePageToFirst (ProfileLayoutWorkspace7PageType pageType)
        {
            return SetPage(pageType, 0);
        }

        public                                          bool ChangePageToLast (ProfileLayoutWorkspace7PageType pageType)
        {
            // An empty page list gives -1, which SetPage rejects.
            var pageIndex = _workspace.GetPages(pageType).Count - 1;

            return SetPage(pageType, pageIndex);
        }

        //   └──────  Change page
        //   ┌──────  Set page

        private                                         bool SetPage (ProfileLayoutWorkspace7PageType pageType, int pageIndex)
        {
            // Index-based moves pass through here and then through SetPageName, so its existence
            // check applies to them too.
            if (TryGetPageName(pageType, pageIndex, out var pageName))
            {
                return SetPage(pageType, pageName);
            }

            return false;
        }

        public                                          bool SetPage (ProfileLayoutWorkspace7PageType pageType, string newPageName)
        {
            return SetPageName(pageType, newPageName);
        }

        //   └──────  Set page

        public IEnumerable<ProfileLayoutControl7>       GetActionControls (ProfileLayoutWorkspace7PageType pageType, string actionName)
        {
            // As an iterator, this body runs only when the result is enumerated, so the current
            // page is resolved then and not at the call. No current page yields an empty sequence.
            if (!TryGetPage(pageType, out var page)) { yield break; }
            foreach (var control in page.Controls)
            {
                // Controls whose press action only starts with actionName and goes on further are
                // returned too.
                if (control.PressAction.StartsWithNoCase(actionName))
                {
                    yield return control;
                }
            }
        }

        protected override void                         OnReplaceApplicationProfile()
        {
            // Rebuilds against the current layout mode but passes the old page names, so the same
            // pages stay current when they still exist and the first page is used otherwise.
            SetLayoutMode(this.LayoutMode, this.PressPageName, this.RotatePageName);
        }

        //   ┌────── Layout Mode

        private void                                    SetLayoutMode (ProfileLayoutMode layoutMode, string pressPageName, string rotatePageName)
        {
            // Everything is cleared first so that a layout mode of another kind leaves no stale
            // workspace or page names behind.
            _workspace = null;
            this.WorkspaceName  = null;
            this.PressPageName  = null;
            this.RotatePageName = null;
            this.FolderPageName = null;

            _layoutMode7 = layoutMode as ProfileLayoutMode7;

            if (_layoutMode7 == null) { return; }

            // These counts decide which page kinds are maintained: with no touch buttons, press
            // pages are not repaired and the press page name is null; encoders govern rotate pages
            // the same way.
            var deviceType = this.Profile.DeviceType;
            var numberOfTouchButtons = SupportedDevices.GetNumberOfTouchButtons(deviceType);
            var numberOfEncoders     = SupportedDevices.GetNumberOfEncoders(deviceType);

            // Guarantees that Workspaces[0] exists below.
            if (_layoutMode7.Workspaces.Count == 0)
            {
                _layoutMode7.Workspaces.Add(new ProfileLayoutWorkspace7("Default", deviceType));
            }

            foreach (var workspace in _layoutMode7.Workspaces)
            {
                if (numberOfTouchButtons > 0)
                {
                    // ┌──────  Workspace press pages
                    if (workspace.PressPages == null)
                    {
                        workspace.PressPages = new List<ProfileLayoutPage7>();
                    }

                    foreach (var pressPage in workspace.PressPages)
                    {
                        // Pads and never trims: a page with 2 controls on a device with 4 touch
                        // buttons gains controls built with 2 and 3, the count at the moment each
                        // is added.
                        while (pressPage.Controls.Count < numberOfTouchButtons)
                        {
                            pressPage.Controls.Add(new ProfileLayoutControl7(pressPage.Controls.Count));
                        }
                    }

                    // An empty list gets a Home page, so PressPages[0] is valid when the name is
                    // chosen below.
                    if (workspace.PressPages.Count == 0)
                    {
                        workspace.PressPages.Add(new ProfileLayoutPage7("Home", deviceType, ProfileLayoutWorkspace7PageType.Press));
                    }
                    // └──────  Workspace press pages
                }

                if (numberOfEncoders > 0)
                {
                    // ┌──────  Workspace rotate pages
                    if (workspace.RotatePages == null)
                    {
                        workspace.RotatePages = new List<ProfileLayoutPage7>();
                    }

                    foreach (var rotatePage in workspace.RotatePages)
                    {
                        while (rotatePage.Controls.Count < numberOfEncoders)
                        {
                            rotatePage.Controls.Add(new ProfileLayoutControl7(rotatePage.Controls.Count));
                        }
                    }

                    if (workspace.RotatePages.Count == 0)
                    {
                        workspace.RotatePages.Add(new ProfileLayoutPage7("Home", deviceType, ProfileLayoutWorkspace7PageType.Rotate));
                    }
                    // └──────  Workspace rotate pages
                }
            }

            // Only the first workspace is made current here.
            _workspace = _layoutMode7.Workspaces[0];

            this.WorkspaceName = _workspace.Name;

            // Keeps the requested press page only when it is non-empty and exists in this
            // workspace; otherwise the first page is used, and the name is null when the device
            // has no touch buttons.
            this.PressPageName = (numberOfTouchButtons == 0) ? null
                               : (string.IsNullOrEmpty(pressPageName) || !_workspace.PageExists(ProfileLayoutWorkspace7PageType.Press, pressPageName))
                               ? _workspace.PressPages[0].Name
                               : pressPageName;

            // Same rule for rotate pages, driven by the encoder count.
            this.RotatePageName = numberOfEncoders == 0 ? null
                                : (string.IsNullOrEmpty(rotatePageName) || !_workspace.PageExists(ProfileLayoutWorkspace7PageType.Rotate, rotatePageName))
                                ? _workspace.RotatePages[0].Name
                                : rotatePageName;
        }

        //   └────── Layout Mode
    }
}
