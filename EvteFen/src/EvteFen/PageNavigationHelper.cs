namespace EvteFen
{
    #region Using Directives

    using System;

    #endregion

    /// <summary>
    /// Keeps the previous/next arrow actions on touch pages in step with page order, for device
    /// types that reserve controls for them.
    /// </summary>
    public static class PageNavigationHelper
    {
        /// <summary>
        /// Built once. Stored press actions are compared to these strings case-insensitively.
        /// </summary>
        public static readonly String PrevPageActionName = ActionString.ToString(DefaultPlugins.NavigationPlugin.InternalFolderName, NavigationPlugin.PrevPageCommand.ActionName);
        public static readonly String NextPageActionName = ActionString.ToString(DefaultPlugins.NavigationPlugin.InternalFolderName, NavigationPlugin.NextPageCommand.ActionName);

        /// <summary>
        /// Attempts to determine the control indexes used for "previous" and "next" arrow controls for a given <see cref="DeviceType"/>
        /// (which controls are navigation arrows/'re reserved for those).
        /// </summary>
        /// <param name="deviceType"></param>
        /// <param name="prevPageControlIndex"></param>
        /// <param name="nextPageControlIndex"></param>
        /// <returns></returns>
        public static Boolean TryGetTouchPagesNavigationControlIndexes(this DeviceType deviceType, out int prevPageControlIndex, out int nextPageControlIndex)
        {
            // Only this device type reserves arrow controls. The values are indexes into a touch
            // page's Controls array, and the length checks below skip pages with fewer controls.
            if (deviceType == DeviceType.Zalbevan5)
            {
                prevPageControlIndex = 25;
                nextPageControlIndex = 19;
                return true;
            }

            // -1 marks no reserved control. Callers check the return value before using either
            // index.
            prevPageControlIndex = -1;
            nextPageControlIndex = -1;
            return false;
        }

        /// <summary>
        /// Determines if the device of a <see cref="ProfileLayout20"/> instance reserves
        /// controls on its touch pages for page navigation arrows (<see cref="NavigationPlugin.PrevPageCommand"/>
        /// and <see cref="NavigationPlugin.NextPageCommand"/>).
        /// </summary>
        /// <param name="profileLayout20"></param>
        /// <returns></returns>
        public static Boolean HasPageNavigationOnTouchPages(this ProfileLayout20 profileLayout20)
        {
            // Only the result matters here; the indexes are discarded.
            return profileLayout20.DeviceType.TryGetTouchPagesNavigationControlIndexes(out var prevPageControlIndex, out var nextPageControlIndex);
        }

        /// <summary>
        /// Determines if a navigation control (<see cref="NavigationPlugin.PrevPageCommand"/>
        /// or <see cref="NavigationPlugin.NextPageCommand"/> at the supplied <paramref name="controlIndex"/>)
        /// on a given page (by name <paramref name="pageName"/>) in a <paramref name="profileLayout20"/> should
        /// be read-only because it had been reserved by <see cref="AddPageNavigationToTouchPages(ProfileLayout20, ProfileLayoutMode20)"/>
        /// (it could have been overwritten by a user after the fact, but should not be user-configurable).
        /// </summary>
        /// <param name="profileLayout20"></param>
        /// <param name="modeName"></param>
        /// <param name="pageName"></param>
        /// <param name="controlIndex"></param>
        /// <returns></returns>
        public static Boolean IsTouchPageControlReadOnly(this ProfileLayout20 profileLayout20, String modeName, String pageName, int controlIndex)
        {
            if (!profileLayout20.DeviceType.TryGetTouchPagesNavigationControlIndexes(out var prevPageControlIndex, out var nextPageControlIndex)) return false;
            if (controlIndex != prevPageControlIndex && controlIndex != nextPageControlIndex) return false;

            var page = profileLayout20.GetTouchPage(modeName, pageName);
            if (page == null) return false;

            var pressAction = page.GetPressAction(controlIndex, false);
            if (pressAction.IsNullOrEmpty()) return false;

            // A reserved control counts as read-only only while it still holds its own arrow
            // action. Once it holds anything else, it is editable again.
            if (controlIndex == prevPageControlIndex && pressAction.EqualsNoCase(PrevPageActionName)) return true;
            if (controlIndex == nextPageControlIndex && pressAction.EqualsNoCase(NextPageActionName)) return true;

            return false;
        }

        /// <summary>
        /// Ensures that control indexes which should be reserved for page navigation
        /// buttons (<see cref="NavigationPlugin.PrevPageCommand"/> and <see cref="NavigationPlugin.NextPageCommand"/>)
        /// are set up appropriately on the given <see cref="ProfileLayout20"/>.
        /// </summary>
        /// <param name="profileLayout20"></param>
        /// <param name="layoutMode"></param>
        public static void AddPageNavigationToTouchPages(this ProfileLayout20 profileLayout20, ProfileLayoutMode20 layoutMode)
        {
            // The parameter is already a ProfileLayoutMode20, so this test only turns away null.
            if (layoutMode is not ProfileLayoutMode20 mode20)
            {
                return;
            }

            if (!profileLayout20.DeviceType.TryGetTouchPagesNavigationControlIndexes(out var prevPageControlIndex, out var nextPageControlIndex))
            {
                return;
            }

            foreach (var workspace in mode20.Workspaces)
            {
                // Every page but the first gets the "prev" action
                // and every page but the last one gets "next".
                var pageIdx = 0;
                // The loop bound is inclusive: 3 pages give 2, covering indexes 0 to 2. An empty
                // list gives -1, and the loop does not run.
                var lastPageIndex = workspace.TouchPageNames.Count - 1;
                for (; pageIdx <= lastPageIndex; pageIdx++)
                {
                    Boolean modified = false;
                    // A name with no matching page is skipped but still counts as a position, so
                    // the page after it also gets a prev arrow.
                    if (!TryGetTouchPage(pageIdx, out var currentPage, mode20, workspace))
                    {
                        continue;
                    }

                    // The first page has no previous page, so a "previous"
                    // action left there is cleared.
                    if (pageIdx == 0 && currentPage.Controls.Length > prevPageControlIndex && currentPage.Controls[prevPageControlIndex].PressAction.EqualsNoCase(PrevPageActionName))
                    {
                        // Was pointless, but certainly unwanted now
                        currentPage.Controls[prevPageControlIndex].PressAction = ActionString.NoAction;
                        modified = true;
                    }

                    if (pageIdx > 0 && currentPage.Controls.Length > prevPageControlIndex)
                    {
                        currentPage.Controls[prevPageControlIndex].PressAction = PrevPageActionName;
                        modified = true;
                    }

                    // A "next" action on the last page is cleared, as there
                    // is no page after it to navigate to.
                    if (pageIdx < lastPageIndex)
                    {
                        if (currentPage.Controls.Length > nextPageControlIndex)
                        {
                            // An action displaced by the "next" arrow is moved to the first
                            // control of the following page, if that control is free.
                            var pageNavigateAwayActionString = currentPage.Controls[nextPageControlIndex].PressAction;
                            // The old action moves only if it is a real action other than the next
                            // arrow, and only if the following page exists with a free first
                            // control. Otherwise the arrow overwrites it.
                            if (!Zalbevan.GenericActionNames.IsNoAction(pageNavigateAwayActionString)
                                && !pageNavigateAwayActionString.EqualsNoCase(NextPageActionName)
                                && TryGetTouchPage(pageIdx + 1, out var nextPage, mode20, workspace)
                                && Zalbevan.GenericActionNames.IsNoAction(nextPage.Controls[0].PressAction))
                            {
                                nextPage.Controls[0].PressAction = pageNavigateAwayActionString;
                                // Saved here because that page's own pass marks it modified only
                                // when it has a prev control. Without this, the moved action could
                                // go unsaved by this method.
                                profileLayout20.Save(ProfileLayout20ItemType.TouchPage, nextPage.Name);
                            }

                            currentPage.Controls[nextPageControlIndex].PressAction = PageNavigationHelper.NextPageActionName;
                            modified = true;
                        }
                    }
                    else if (currentPage.Controls.Length > nextPageControlIndex)
                    {
                        // The last page does not get the next arrow
                        if (currentPage.Controls[nextPageControlIndex].PressAction.EqualsNoCase(NextPageActionName))
                        {
                            // Most likely a leftover if the user is moving things around - just clear it
                            currentPage.Controls[nextPageControlIndex].PressAction = ActionString.NoAction;
                        }
                        // No modification => not calling currentPage.Save()
                    }

                    if (modified)
                    {
                        profileLayout20.Save(ProfileLayout20ItemType.TouchPage, currentPage.Name);
                    }
                }
            }
        }

        /// <summary>
        /// pageIndex must be within TouchPageNames. Callers pass pageIdx + 1 only when pageIdx is
        /// below the last index.
        /// </summary>
        private static Boolean TryGetTouchPage(int pageIndex, out ProfileLayoutButtonPage touchPage, ProfileLayoutMode20 mode, ProfileLayoutWorkspace20 workspace)
        {
            var pageName = workspace.TouchPageNames[pageIndex];
            touchPage = mode.GetTouchPage(pageName);
            return touchPage is not null;
        }
    }
}
