/*
 * Keeps previous-page and next-page actions on touch pages in step with the order of each
 * workspace's touch pages. The device type decides which control slots carry navigation, and only
 * one device type has such slots; for every other type each method here returns early or returns
 * false. AddPageNavigationToTouchPages walks each workspace's pages in order, writes or clears the
 * navigation actions in those slots, and saves each changed page through the layout.
 * IsTouchPageControlReadOnly reports whether a control currently holds the navigation action this
 * code places in its slot.
 */
namespace EvteFen
{
    using System;
    using Zalbevan;

    public static class PageNavigationHelper
    {
        /// <summary>
        /// Both action names are built once, when the type initializes, and page actions are
        /// compared to them ignoring case.
        /// </summary>
        public static readonly String PrevPageActionName = ActionString.ToString(PluginActionIds.GetActionId(PluginActionIds.GenericPlugin, PluginActionIds.GenericCommand.PrevWorkspacePage), null);

        public static readonly String NextPageActionName = ActionString.ToString(PluginActionIds.GetActionId(PluginActionIds.GenericPlugin, PluginActionIds.GenericCommand.NextWorkspacePage), null);

        /// <summary>
        /// Only Zalbevan20 has navigation slots; both indexes are 0 there, so one control holds
        /// either prev or next depending on the page's position.
        /// </summary>
        public static Boolean TryGetTouchPagesNavigationControlIndexes(this DeviceType deviceType, out Int32 prevPageControlIndex, out Int32 nextPageControlIndex)
        {
            if (deviceType == DeviceType.Zalbevan20)
            {
                prevPageControlIndex = 0;
                nextPageControlIndex = 0;
                return true;
            }
            else
            {
                // -1 marks that there is no slot, so callers must check the return value before
                // using either index.
                prevPageControlIndex = -1;
                nextPageControlIndex = -1;
                return false;
            }
        }

        public static Boolean HasPageNavigationOnTouchPages(this ProfileLayout20 profileLayout20)
        {
            // The indexes are discarded: the answer depends only on whether the device type has
            // navigation slots.
            return profileLayout20.DeviceType.TryGetTouchPagesNavigationControlIndexes(out _, out _);
        }

        public static Boolean IsTouchPageControlReadOnly(this ProfileLayout20 profileLayout20, String modeName, String pageName, Int32 controlIndex)
        {
            if (!profileLayout20.DeviceType.TryGetTouchPagesNavigationControlIndexes(out var prevPageControlIndex, out var nextPageControlIndex))
            {
                return false;
            }

            // Only a control sitting in a navigation slot can be read-only.
            if (controlIndex != prevPageControlIndex && controlIndex != nextPageControlIndex)
            {
                return false;
            }

            var page = profileLayout20.GetTouchPage(modeName, pageName);
            if (page == null)
            {
                return false;
            }

            // Passing applyFallback: false asks for the page's own press action, without fallback.
            var pressAction = page.GetPressAction(controlIndex, applyFallback: false);
            if (pressAction.IsNullOrEmpty())
            {
                return false;
            }

            // The action has to match the slot it sits in, but with both indexes 0 on the one
            // supported device, either action makes control 0 read-only.
            if (controlIndex == prevPageControlIndex && pressAction.EqualsNoCase(PrevPageActionName))
            {
                return true;
            }

            if (controlIndex == nextPageControlIndex && pressAction.EqualsNoCase(NextPageActionName))
            {
                return true;
            }

            return false;
        }

        public static void AddPageNavigationToTouchPages(this ProfileLayout20 profileLayout20, ProfileLayoutMode20 layoutMode)
        {
            // A null mode leaves everything unchanged.
            if (layoutMode == null)
            {
                return;
            }

            if (!profileLayout20.DeviceType.TryGetTouchPagesNavigationControlIndexes(out var prevPageControlIndex, out var nextPageControlIndex))
            {
                return;
            }

            // Pages are handled per workspace, so a page's position, and with it its first or last
            // status, comes from that workspace's name list.
            foreach (var workspace in layoutMode.Workspaces)
            {
                // A workspace with one page gives 0, so that page gets neither prev nor next.
                var lastPageIndex = workspace.TouchPageNames.Count - 1;

                for (var pageIndex = 0; pageIndex <= lastPageIndex; pageIndex++)
                {
                    if (!getTouchPage(pageIndex, out var page))
                    {
                        continue;
                    }

                    var needSave = false;

                    // The first page has no previous page, so a previous-page action in its slot
                    // is removed rather than set.
                    if (pageIndex == 0)
                    {
                        if (page.Controls.Length > prevPageControlIndex
                            // Existing action may be assigned by user: don't override!
                            && page.Controls[prevPageControlIndex].PressAction.EqualsNoCase(PrevPageActionName))
                        {
                            // Remove a misplaced prev page action.
                            page.Controls[prevPageControlIndex].PressAction = ActionString.NoAction;
                            needSave = true;
                        }
                    }
                    else if (page.Controls.Length > prevPageControlIndex
                        // Existing action may be assigned by user: don't override!
                        && (page.Controls[prevPageControlIndex].PressAction.IsNoAction()
                            || page.Controls[prevPageControlIndex].PressAction.EqualsNoCase(PrevPageActionName)
                            || page.Controls[prevPageControlIndex].PressAction.EqualsNoCase(NextPageActionName)))
                    {
                        // This is reached only when the slot is empty or already holds a
                        // navigation action, so any other action the user assigned stays in place.
                        page.Controls[prevPageControlIndex].PressAction = PrevPageActionName;
                        needSave = true;
                    }

                    // Every page except the last gets a next action, and this bound also keeps
                    // pageIndex + 1 a valid position for getTouchPage below.
                    if (pageIndex < lastPageIndex && page.Controls.Length > nextPageControlIndex)
                    {
                        var originalNextPageAction = page.Controls[nextPageControlIndex].PressAction;

                        // A real action other than next is moved to control 0 of the following
                        // page only if that page exists and its control 0 is empty. Either way,
                        // the slot afterwards gets the next action.
                        if (!originalNextPageAction.IsNoAction()
                            && !originalNextPageAction.EqualsNoCase(NextPageActionName)
                            && getTouchPage(pageIndex + 1, out var nextPage)
                            // Existing action may be assigned by user: don't override!
                            && nextPage.Controls[0].PressAction.IsNoAction())
                        {
                            // Move the original action to the next page.
                            nextPage.Controls[0].PressAction = originalNextPageAction;
                            // The following page is saved here because the save at the end of the
                            // loop covers only the current page.
                            profileLayout20.Save(ProfileLayout20ItemType.TouchPage, nextPage.Name);
                        }

                        page.Controls[nextPageControlIndex].PressAction = NextPageActionName;
                        needSave = true;
                    }

                    // On the last page there is nowhere to go, so a next action found in the slot
                    // is cleared.
                    if (lastPageIndex == pageIndex
                        && page.Controls.Length > nextPageControlIndex
                        && page.Controls[nextPageControlIndex].PressAction.EqualsNoCase(NextPageActionName))
                    {
                        // Remove navigation to next page on the last page
                        page.Controls[nextPageControlIndex].PressAction = ActionString.NoAction;
                    }

                    if (needSave)
                    {
                        // Save current profile page
                        profileLayout20.Save(ProfileLayout20ItemType.TouchPage, page.Name);
                    }

                    // Maps a position in the workspace's name list to a touch page of the mode,
                    // matching the name ignoring case. It returns false when no page has that
                    // name, and the caller then skips the position.
                    Boolean getTouchPage(Int32 pageIndex, out ProfileLayoutButtonPage page)
                    {
                        var pageName = workspace.TouchPageNames[pageIndex];
                        page = layoutMode.GetTouchPage(pageName);
                        return page != null;
                    }
                }
            }
        }
    }
}
