/*
 * Keeps a workspace's pages in two lists, one for press-action pages and one for rotate-action
 * pages. Every page-type lookup goes through GetPages, so any other page type throws
 * ArgumentException. Name lookups compare names case-insensitively. SetPageOrder rebuilds a list
 * from names through TryGetPage and swaps it in with SetPages only when the result is a full
 * reordering. ReplaceAction and ForEachAction visit all press pages and then all rotate pages,
 * carrying one running count through every page.
 */
namespace EvteFen.Devices.Zalbevan7Devices
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public class ProfileLayoutWorkspace7 : ProfileLayoutWorkspace
    {
        public List<ProfileLayoutPage7> PressPages { get; set; } = new List<ProfileLayoutPage7>();

        public List<ProfileLayoutPage7> RotatePages { get; set; } = new List<ProfileLayoutPage7>();

        /// <summary>
        /// Needed for deserialization.
        /// </summary>
        public ProfileLayoutWorkspace7()
        {
        }

        /// <summary>
        /// Each list gets one page with display name "Default" only when the device has the
        /// matching hardware; otherwise that list stays empty.
        /// </summary>
        public ProfileLayoutWorkspace7(String displayName, DeviceType deviceType)
        {
            this.DisplayName = displayName;

            if (SupportedDevices.HasTouchButtons(deviceType))
            {
                PressPages.Add(new ProfileLayoutPage7("Default", deviceType, ProfileLayoutWorkspace7PageType.PressActions));
            }
            if (SupportedDevices.HasEncoders(deviceType))
            {
                RotatePages.Add(new ProfileLayoutPage7("Default", deviceType, ProfileLayoutWorkspace7PageType.RotateActions));
            }
        }

        public Int32 GetPageCount(ProfileLayoutWorkspace7PageType pageType)
        {
            // The null-conditional covers a list set to null through SetPages or deserialization;
            // an unsupported page type still throws from GetPages.
            return GetPages(pageType)?.Count ?? 0;
        }

        public List<ProfileLayoutPage7> GetPages(ProfileLayoutWorkspace7PageType pageType)
            => pageType switch
            {
                ProfileLayoutWorkspace7PageType.PressActions => this.PressPages,
                ProfileLayoutWorkspace7PageType.RotateActions => this.RotatePages,
                _ => throw GetInvalidPageTypeException(pageType)
            };

        public void SetPages(ProfileLayoutWorkspace7PageType pageType, List<ProfileLayoutPage7> pages)
        {
            switch (pageType)
            {
            case ProfileLayoutWorkspace7PageType.PressActions:
                this.PressPages = pages;
                break;
            case ProfileLayoutWorkspace7PageType.RotateActions:
                this.RotatePages = pages;
                break;
            default:
                throw GetInvalidPageTypeException(pageType);
            }
        }

        public Boolean TryGetPage(ProfileLayoutWorkspace7PageType pageType, String pageName, out ProfileLayoutPage7 page)
        {
            // When two pages share a name, FirstOrDefault returns the earlier one, which is what
            // makes duplicates detectable in SetPageOrder.
            page = this.GetPages(pageType).FirstOrDefault(p => p.Name.EqualsNoCase(pageName));
            return page != null;
        }

        public Boolean TryGetPageIndex(ProfileLayoutWorkspace7PageType pageType, String pageName, out Int32 pageIndex)
        {
            pageIndex = this.GetPages(pageType).FindIndex(p => p.Name.EqualsNoCase(pageName));
            return pageIndex >= 0;
        }

        public String[] GetPageNames(ProfileLayoutWorkspace7PageType pageType)
        {
            return this.GetPages(pageType).Select(p => p.Name).ToArray();
        }

        public Boolean PageExists(ProfileLayoutWorkspace7PageType pageType, String pageName)
        {
            return this.GetPages(pageType).Any(p => p.Name.EqualsNoCase(pageName));
        }

        public Boolean SetPageOrder(ProfileLayoutWorkspace7PageType pageType, IEnumerable<String> pageNames)
        {
            // The new order is built in a separate list, so an early return leaves the stored
            // order untouched.
            var pages = new List<ProfileLayoutPage7>();
            // With pages A, B, C and input C, A, B, the list becomes C, A, B and passes both
            // checks; input A, B leaves out C and fails the count check.
            foreach (var name in pageNames)
            {
                if (this.TryGetPage(pageType, name, out var page))
                {
                    pages.Add(page);
                }
                else
                {
                    Tracer.Warning("Profile layout: Unable to set page order as page '" + name + "' was not found.");
                    return false;
                }
            }
            // A repeated name matches the same page twice and pushes another page out, so a page
            // appears twice in the new list whether the repeat comes from the input or from two pages
            // sharing a name. For example, with pages A and B and input A, A, the new list holds A twice.
            if (pages.Count != this.GetPages(pageType).Count || pages.Distinct().Count() != pages.Count)
            {
                Tracer.Warning("Profile layout: Unable to set page order as there are multiple pages with the same name.");
                return false;
            }
            // SetPages replaces the list object itself, so any reference held to the old list no
            // longer sees later changes.
            this.SetPages(pageType, pages);
            return true;
        }

        public ProfileLayoutPage7 CreatePage(ProfileLayoutWorkspace7PageType pageType, DeviceType deviceType, String displayName, String description)
        {
            // The page constructor runs first, so an unsupported device or page type throws there.
            // A FaceActions page is built but then rejected by GetPages, so nothing is added.
            var page = new ProfileLayoutPage7(displayName, deviceType, pageType)
            {
                Description = description
            };
            this.GetPages(pageType).Add(page);
            return page;
        }

        public void DeletePage(ProfileLayoutWorkspace7PageType pageType, String pageName)
        {
            // Removes every page whose name matches, including duplicates; an unknown name changes
            // nothing and raises no warning.
            this.GetPages(pageType).RemoveAll(p => p.Name.EqualsNoCase(pageName));
        }

        public void ReplaceAction(Func<String, Boolean> predicate, String newActionName, ref Int32 count)
        {
            // The count is passed by ref through each page and control, so it accumulates across
            // both lists rather than restarting per page.
            for (var pageId = 0; pageId < this.PressPages.Count; pageId++)
            {
                this.PressPages[pageId].ReplaceAction(predicate, newActionName, ref count);
            }
            for (var pageId = 0; pageId < this.RotatePages.Count; pageId++)
            {
                this.RotatePages[pageId].ReplaceAction(predicate, newActionName, ref count);
            }
        }

        public void ForEachAction(ProfileLayout.ForEachActionFunc func, ref Int32 count)
        {
            for (var pageId = 0; pageId < this.PressPages.Count; pageId++)
            {
                this.PressPages[pageId].ForEachAction(func, ref count);
            }
            for (var pageId = 0; pageId < this.RotatePages.Count; pageId++)
            {
                this.RotatePages[pageId].ForEachAction(func, ref count);
            }
        }

        public static Exception GetInvalidPageTypeException(ProfileLayoutWorkspace7PageType pageType)
        {
            return new ArgumentException($"Page type not supported: {pageType}", nameof(pageType));
        }
    }
}
