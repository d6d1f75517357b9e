/*
 * Keeps the current workspace and the current press and rotate page names for a device profile
 * whose layout mode is a ProfileLayoutMode7. SetLayoutMode runs from the constructor and again
 * when the application profile is replaced. It first fills in any missing workspace, page list,
 * page or controls, then picks the first workspace and valid page names. Page lookups, navigation
 * and action queries all go through GetPageName, which falls back to the first page when the
 * stored name no longer exists. Page changes resolve an index to a name and store it through
 * SetPageName.
 */
#nullable enable

using System;
using System.Collections.Generic;

namespace EvteFen.Devices.Zalbevan7Devices
{
    using EvteFen = global::Zalbevan.EvteFen;

    public class ProfileState7 : ProfileState
    {
        /// <summary>
        /// Null when the layout mode passed in is not a ProfileLayoutMode7; SetLayoutMode then
        /// leaves every name null.
        /// </summary>
        protected ProfileLayoutMode7 _layoutMode7;

        /// <summary>
        /// Always the first workspace of _layoutMode7, chosen in SetLayoutMode; WorkspaceName
        /// mirrors its name.
        /// </summary>
        private ProfileLayoutWorkspace7? _workspace;

        public String WorkspaceName { get; private set; }

        public String PressPageName { get; private set; }

        public String RotatePageName { get; private set; }

        public String FolderPageName { get; private set; }

        public ProfileState7(EvteFen evteFen, SupportedApplication application, String modeName, ApplicationProfile profile, ProfileLayoutMode layoutMode) : base(evteFen, application, modeName, profile, layoutMode)
        {
            this.SetLayoutMode(layoutMode);
        }

        public Boolean TryGetWorkspace(out ProfileLayoutWorkspace7? workspace) => this._layoutMode7.TryGetWorkspace(this.WorkspaceName, out workspace);

        public Boolean TryGetPage(ProfileLayoutWorkspace7PageType pageType, String pageName, out ProfileLayoutPage7? page) => this._layoutMode7.TryGetPage(this.WorkspaceName, pageType, pageName, out page);

        /// <summary>
        /// Returns the stored name only while it still exists in the workspace. Otherwise it moves
        /// to the first page and calls itself again, which now finds that page. If there is no
        /// first page, or the type has no pages, it returns null. Any page type other than Press or
        /// Rotate throws.
        /// </summary>
        public String? GetPageName(ProfileLayoutWorkspace7PageType pageType)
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
                default:
                    throw ProfileLayoutWorkspace7.GetInvalidPageTypeException(pageType);
            }
            if (!(this._workspace?.PageExists(pageType, pageName) ?? false))
            {
                return this.ChangePageToFirst(pageType) ? this.GetPageName(pageType) : null;
            }
            return pageName;
        }

        public Boolean SetPageName(ProfileLayoutWorkspace7PageType pageType, String pageName)
        {
            // A null name skips the existence check and clears the stored name.
            if (pageName != null && !this._workspace.PageExists(pageType, pageName))
            {
                return false;
            }
            switch (pageType)
            {
                case ProfileLayoutWorkspace7PageType.Press:
                    this.PressPageName = pageName;
                    break;
                case ProfileLayoutWorkspace7PageType.Rotate:
                    this.RotatePageName = pageName;
                    break;
                default:
                    throw ProfileLayoutWorkspace7.GetInvalidPageTypeException(pageType);
            }
            return true;
        }

        public Boolean TryGetPageName(ProfileLayoutWorkspace7PageType pageType, Int32 pageIndex, out String pageName)
        {
            var pages = this._workspace.GetPages(pageType);
            // pageName is null when the index has no page, so the return value and the out value
            // agree.
            pageName = pages.TryGetValue(pageIndex, out var actionPage) ? actionPage.Name : null;
            return pageName != null;
        }

        public Boolean TryGetPage(ProfileLayoutWorkspace7PageType pageType, out ProfileLayoutPage7? page) => this.TryGetPage(pageType, this.GetPageName(pageType), out page);

        /// <summary>
        /// Gives -1 when the current page cannot be located in the workspace.
        /// </summary>
        public Int32 GetPageIndex(ProfileLayoutWorkspace7PageType pageType) => this._workspace.TryGetPageIndex(pageType, this.GetPageName(pageType), out var pageIndex) ? pageIndex : -1;

        public Boolean IsFirstPage(ProfileLayoutWorkspace7PageType pageType)
        {
            var pageIndex = this.GetPageIndex(pageType);
            // With no pages, both GetPageIndex and the count fail, so this returns false instead
            // of comparing -1.
            return this._workspace.GetPageCount(pageType) > 0 ? pageIndex == 0 : false;
        }

        public Boolean IsLastPage(ProfileLayoutWorkspace7PageType pageType)
        {
            var pageCount = 0;
            var pageIndex = this.GetPageIndex(pageType);
            // A page that cannot be located (-1) is never reported as the last page.
            if (pageIndex >= 0)
            {
                pageCount = this._workspace.GetPageCount(pageType);
                if (pageCount > 0)
                {
                    return pageIndex == pageCount - 1;
                }
            }
            return false;
        }

        public Boolean TryGetActionName(ProfileLayoutWorkspace7PageType pageType, Int32 controlId, DeviceControlActionType actionType, out String actionName)
        {
            actionName = null;
            if (this.TryGetPage(pageType, out var pressPage))
            {
                // A found but empty action name counts as missing.
                return pressPage.TryGetActionName(controlId, actionType, out actionName) && !String.IsNullOrEmpty(actionName);
            }
            return false;
        }

        public Boolean ChangePage(ProfileLayoutWorkspace7PageType pageType, Int32 direction)
        {
            // Zero means no move, so the call returns false without changing the page.
            if (direction != 0)
            {
                // The step is clamped to one page: with pages A, B, C, current B and direction 5,
                // the sign is 1, so the index is 1 + 1 = 2 and the page becomes C. If the current
                // name is not found, FindIndex gives -1, and -1 + 1 lands on the first page.
                direction = Math.Sign(direction);
                var pageIndex = this._workspace.GetPages(pageType).FindIndex((ProfileLayoutPage7 p) => p.Name.EqualsNoCase(this.GetPageName(pageType))) + direction;
                return this.SetPage(pageType, pageIndex);
            }
            return false;
        }

        public Boolean ChangePageToFirst(ProfileLayoutWorkspace7PageType pageType) => this.SetPage(pageType, 0);

        public Boolean ChangePageToLast(ProfileLayoutWorkspace7PageType pageType)
        {
            var pageIndex = this._workspace.GetPages(pageType).Count - 1;
            return this.SetPage(pageType, pageIndex);
        }

        private Boolean SetPage(ProfileLayoutWorkspace7PageType pageType, Int32 pageIndex)
        {
            var pageName = default(String);
            var found = this.TryGetPageName(pageType, pageIndex, out pageName);
            if (found)
            {
                // Returns false when no page sits at the index, for example one past the last
                // page, so the current page is kept.
                return this.SetPage(pageType, pageName);
            }
            return false;
        }

        public Boolean SetPage(ProfileLayoutWorkspace7PageType pageType, String newPageName) => this.SetPageName(pageType, newPageName);

        /// <summary>
        /// This is an iterator, so the page is looked up only when the result is enumerated, not
        /// when the method is called.
        /// </summary>
        public IEnumerable<ProfileLayoutControl7> GetActionControls(ProfileLayoutWorkspace7PageType pageType, String actionName)
        {
            if (this.TryGetPage(pageType, out var page))
            {
                foreach (var control in page.Controls)
                {
                    if (control.PressAction.StartsWithNoCase(actionName))
                    {
                        yield return control;
                    }
                }
            }
        }

        /// <summary>
        /// Passes the current page names so they survive the replacement when the new layout still
        /// has pages with those names.
        /// </summary>
        protected override void OnReplaceApplicationProfile() => this.SetLayoutMode(this.LayoutMode, this.PressPageName, this.RotatePageName);

        private void SetLayoutMode(ProfileLayoutMode? layoutMode, String? pressPageName = null, String? rotatePageName = null)
        {
            // Everything is cleared first, so a layout that is not a ProfileLayoutMode7 leaves no
            // stale workspace or page names.
            this._workspace = null;
            this.WorkspaceName = null;
            this.PressPageName = null;
            this.RotatePageName = null;
            this.FolderPageName = null;
            this._layoutMode7 = layoutMode as ProfileLayoutMode7;
            if (this._layoutMode7 != null)
            {
                var deviceType = this.Profile.DeviceType;
                var numberOfTouchButtons = SupportedDevices.GetNumberOfTouchButtons(deviceType);
                var numberOfEncoders = SupportedDevices.GetNumberOfEncoders(deviceType);
                if (this._layoutMode7.Workspaces.Count == 0)
                {
                    this._layoutMode7.Workspaces.Add(new ProfileLayoutWorkspace7("Default", deviceType));
                }
                foreach (var workspace in this._layoutMode7.Workspaces)
                {
                    if (numberOfTouchButtons > 0)
                    {
                        if (workspace.PressPages == null)
                        {
                            workspace.PressPages = new List<ProfileLayoutPage7>();
                        }
                        foreach (var page in workspace.PressPages)
                        {
                            // Pads short pages up to the device's button count. Each new control
                            // takes the current count as its index, so a page with 2 of 4 controls
                            // gains controls 2 and 3.
                            while (page.Controls.Count < numberOfTouchButtons)
                            {
                                page.Controls.Add(new ProfileLayoutControl7(page.Controls.Count));
                            }
                        }
                        // Runs after padding, so the added page is created by its own constructor
                        // rather than padded here.
                        if (workspace.PressPages.Count == 0)
                        {
                            workspace.PressPages.Add(new ProfileLayoutPage7("Press", deviceType, ProfileLayoutWorkspace7PageType.Press));
                        }
                    }
                    if (numberOfEncoders > 0)
                    {
                        if (workspace.RotatePages == null)
                        {
                            workspace.RotatePages = new List<ProfileLayoutPage7>();
                        }
                        foreach (var page in workspace.RotatePages)
                        {
                            while (page.Controls.Count < numberOfEncoders)
                            {
                                page.Controls.Add(new ProfileLayoutControl7(page.Controls.Count));
                            }
                        }
                        if (workspace.RotatePages.Count == 0)
                        {
                            workspace.RotatePages.Add(new ProfileLayoutPage7("Press", deviceType, ProfileLayoutWorkspace7PageType.Rotate));
                        }
                    }
                }
                this._workspace = this._layoutMode7.Workspaces[0];
                this.WorkspaceName = this._workspace.Name;
                // A press name is kept only if it is given and still exists; otherwise the first
                // press page is used. Devices with no touch buttons get null.
                this.PressPageName = (numberOfTouchButtons == 0) ? null : (String.IsNullOrEmpty(pressPageName) || !this._workspace.PageExists(ProfileLayoutWorkspace7PageType.Press, pressPageName) ? this._workspace.PressPages[0].Name : pressPageName);
                this.RotatePageName = ((numberOfEncoders > 0) ? ((String.IsNullOrEmpty(rotatePageName) || !this._workspace.PageExists(ProfileLayoutWorkspace7PageType.Rotate, rotatePageName)) ? this._workspace.RotatePages[0].Name : rotatePageName) : null);
            }
        }
    }
}
