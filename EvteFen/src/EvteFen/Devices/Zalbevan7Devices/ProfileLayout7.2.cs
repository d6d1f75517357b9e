/*
 * Models a device profile layout as workspaces that hold lists of pages, with each page holding an
 * ordered list of controls. After AddControl, SetControl, RemoveControl or SwapControls, each
 * control's ControlId equals its list index. ProfileLayoutWorkspace7 keeps separate press and
 * rotate page lists, picked through GetPages by page type. The ProfileLayoutPage7 constructor
 * sizes a new page's control list from the device's button or encoder count. Page lookups compare
 * names case-insensitively. Action replacement and enumeration go from workspace to page to
 * control, passing one count by reference.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace EvteFen.Devices.Zalbevan7Devices
{
    public class ProfileLayoutPage7 : ProfileLayoutItem
    {
        /// <summary>
        /// The list index doubles as the control ID. Because the setter is public, a list assigned
        /// from outside is not renumbered until the next mutating call on this page.
        /// </summary>
        public List<ProfileLayoutControl7> Controls { get; set; } = new List<ProfileLayoutControl7>();

        public ProfileLayoutPage7()
        {
            // Used e.g. by Newtonsoft.Json.JsonConvert.
        }

        /// <summary>
        /// Fills Controls with one control per touch button or encoder. A touch strip page starts
        /// with no controls and is accepted only when IsZalbevan72 holds, so other devices throw
        /// NotSupportedException. An unknown page type also throws NotSupportedException.
        /// </summary>
        public ProfileLayoutPage7(string displayName, DeviceType deviceType, ProfileLayoutWorkspace7PageType pageType)
        {
            this.DisplayName = displayName;

            Int32 itemCount;

            switch (pageType)
            {
                case ProfileLayoutWorkspace7PageType.PressPages:
                    itemCount = SupportedDevices.GetNumberOfTouchButtons(deviceType);
                    break;

                case ProfileLayoutWorkspace7PageType.RotatePages:
                    itemCount = SupportedDevices.GetNumberOfEncoders(deviceType);
                    break;

                case ProfileLayoutWorkspace7PageType.TouchStripPages:
                    // Only the Zalbevan7Max (aka Zalbevan 7.2) supports a touch strip page.
                    if (deviceType.IsZalbevan72())
                    {
                        itemCount = 0;
                        break;
                    }

                    throw new NotSupportedException($"Zalbevan device {deviceType} is not supported");

                default:
                    throw GetPageTypeNotSupportedException(pageType);
            }

            // For example, a device reporting 8 touch buttons gets controls constructed with
            // indexes 0 through 7.
            for (var i = 0; i < itemCount; i++)
            {
                this.Controls.Add(new ProfileLayoutControl7(i));
            }
        }

        // Returns false if controlId is not valid.
        public Boolean TryGetControl(Int32 controlId, out ProfileLayoutControl7 control)
        {
            // IsControlIdValid writes a trace warning when it fails, so a lookup with a bad ID is
            // logged here as well.
            if (this.IsControlIdValid(controlId))
            {
                control = this.Controls[controlId];
                return true;
            }

            control = null;
            return false;
        }

        // Returns the index of the added item.
        // The control.ControlId property will be overwritten.
        public Int32 AddControl(Boolean addAsFirstItem, ProfileLayoutControl7 control)
        {
            // Inserting at the front shifts every existing control up by one. With 3 controls, the
            // new one takes index 0 and the former 0..2 become 1..3 once renumbered.
            var index = addAsFirstItem ? 0 : this.Controls.Count;

            this.Controls.Insert(index, control);

            this.RenumerateControlIds();

            return index;
        }

        // Returns false if controlId not valid.
        // The control.ControlId property will be overwritten.
        public Boolean SetControl(Int32 controlId, ProfileLayoutControl7 control)
        {
            if (!this.IsControlIdValid(controlId))
            {
                return false;
            }

            // The previous control in this slot is dropped from the list.
            this.Controls[controlId] = control;

            // Not necessary. Done to set the ControlId property of the new item.
            this.RenumerateControlIds();

            return true;
        }

        // Returns false if controlId not valid.
        public Boolean RemoveControl(Int32 controlId)
        {
            if (!this.IsControlIdValid(controlId))
            {
                return false;
            }

            // Later controls shift down. Removing ID 1 from 4 controls leaves IDs 0..2, and the
            // old ID 2 becomes 1.
            this.Controls.RemoveAt(controlId);

            this.RenumerateControlIds();

            return true;
        }

        // Returns false if controlId1 or controlId2 are not valid.
        public Boolean SwapControls(Int32 controlId1, Int32 controlId2)
        {
            // Don't trace warnings here. Swapping a control with itself makes sense for e.g. resetting
            // the control to the default settings.
            if (!this.IsControlIdValid(controlId1) || !this.IsControlIdValid(controlId2))
            {
                return false;
            }

            // After the swap, renumbering gives each moved control the ID of its new position.
            // With equal IDs the list is unchanged.
            var temp = this.Controls[controlId1];
            this.Controls[controlId1] = this.Controls[controlId2];
            this.Controls[controlId2] = temp;

            this.RenumerateControlIds();

            return true;
        }

        private Boolean IsControlIdValid(Int32 controlId)
        {
            // The valid range is 0 to Count-1, so an empty page rejects every ID.
            if ((controlId >= 0) && (controlId < this.Controls.Count))
            {
                return true;
            }

            Tracer.Warning($"Workspace page '{this.Name}': Control ID {controlId} is not valid "
                + $"(0 <= ID < {this.Controls.Count}).");

            return false;
        }

        /// <summary>
        /// Rewrites the ID of every control, not only the moved ones, so the cost grows with the
        /// number of controls.
        /// </summary>
        private void RenumerateControlIds()
        {
            for (var i = 0; i < this.Controls.Count; i++)
            {
                this.Controls[i].ControlId = i;
            }
        }

        /// <summary>
        /// Stops at the first control whose action of the given type matches case-insensitively. A
        /// page with no controls returns false.
        /// </summary>
        public Boolean HasAction(DeviceControlActionType actionType, String actionName)
        {
            foreach (var control in this.Controls)
            {
                if (control.GetActionName(actionType).EqualsNoCase(actionName))
                {
                    return true;
                }
            }

            return false;
        }

        // Returns false if controlId is not valid.
        public Boolean TryGetActionName(Int32 controlId, DeviceControlActionType actionType, out String actionName)
        {
            if (this.TryGetControl(controlId, out var control))
            {
                actionName = control.GetActionName(actionType);
                return true;
            }
            else
            {
                actionName = null;
                return false;
            }
        }

        // Returns false if controlId is not valid.
        public Boolean SetActionName(Int32 controlId, DeviceControlActionType actionType, String actionName)
        {
            // The action type is checked before the control ID, so an unsupported type throws
            // ArgumentException even when controlId is out of range.
            switch (actionType)
            {
                case DeviceControlActionType.Press:
                    if (this.TryGetControl(controlId, out var control))
                    {
                        control.PressAction = actionName;
                        return true;
                    }
                    break;

                case DeviceControlActionType.Rotate:
                    if (this.TryGetControl(controlId, out control))
                    {
                        control.RotateAction = actionName;
                        return true;
                    }
                    break;

                default:
                    throw new ArgumentException($"SetActionName does not support action type {actionType}");
            }

            // Reached only when TryGetControl rejected the ID for a Press or Rotate action.
            return false;
        }

        // Returns false, if controlId is not valid.
        // This differs from SwapControls(), e.g. any controlId, including 0, must be valid.
        public Boolean SetPressActionName(Int32 controlId, String actionName, DeviceType deviceType)
        {
            if (!this.TryGetControl(controlId, out var control))
            {
                return false;
            }

            // An empty name is stored as null, so both empty forms leave the press action unset in
            // the same way.
            if (String.IsNullOrEmpty(actionName))
            {
                actionName = null;
            }

            control.PressAction = actionName;

            // On this device the same control's rotate action follows from the press action. It is
            // the name produced by TryGetAdjustmentAsCommandActionName when that succeeds, and
            // otherwise null, which clears any rotate action set before.
            if (deviceType.IsZalbevan72())
            {
                control.RotateAction = ServiceStrings.TryGetAdjustmentAsCommandActionName(actionName, out var n)
                    ? n
                    : null;
            }

            return true;
        }

        /// <summary>
        /// count is passed on unchanged from control to control and never reset here, so the caller
        /// gets a running total across the page.
        /// </summary>
        public void ReplaceAction(Func<String, Boolean> predicate, String newActionName, ref Int32 count)
        {
            foreach (var control in this.Controls)
            {
                control.ReplaceAction(predicate, newActionName, ref count);
            }
        }

        public void ForEachAction(ProfileLayout.ForEachActionFunc func, ref Int32 count)
        {
            foreach (var control in this.Controls)
            {
                control.ForEachAction(func, ref count);
            }
        }

        public static Exception GetPageTypeNotSupportedException(ProfileLayoutWorkspace7PageType pageType)
        {
            return new NotSupportedException($"Page type {pageType} is not supported");
        }
    }

    public class ProfileLayoutWorkspace7 : ProfileLayoutWorkspace
    {
        /// <summary>
        /// Only press and rotate lists exist; there is no list for touch strip pages.
        /// </summary>
        public List<ProfileLayoutPage7> PressPages { get; set; } = new List<ProfileLayoutPage7>();
        public List<ProfileLayoutPage7> RotatePages { get; set; } = new List<ProfileLayoutPage7>();

        public ProfileLayoutWorkspace7()
        {
            // Used e.g. by Newtonsoft.Json.JsonConvert.
        }

        /// <summary>
        /// Adds at most one default page to each list, named "Button" and "Encoder". A device with
        /// neither buttons nor encoders gets two empty lists.
        /// </summary>
        public ProfileLayoutWorkspace7(String displayName, DeviceType deviceType)
        {
            this.DisplayName = displayName;

            if (SupportedDevices.HasTouchButtons(deviceType))
            {
                this.PressPages.Add(new ProfileLayoutPage7("Button", deviceType, ProfileLayoutWorkspace7PageType.PressPages));
            }

            if (SupportedDevices.HasEncoders(deviceType))
            {
                this.RotatePages.Add(new ProfileLayoutPage7("Encoder", deviceType, ProfileLayoutWorkspace7PageType.RotatePages));
            }
        }

        public Int32 GetPageCount(ProfileLayoutWorkspace7PageType pageType)
        {
            // The null-conditional returns 0 when a list was set to null, for example through
            // SetPages. An invalid page type still throws from GetPages.
            return this.GetPages(pageType)?.Count ?? 0;
        }

        /// <summary>
        /// Returns the workspace's own list, so callers that add or remove pages change the
        /// workspace directly. TouchStripPages falls to the default case and throws
        /// ArgumentException.
        /// </summary>
        public List<ProfileLayoutPage7> GetPages(ProfileLayoutWorkspace7PageType pageType)
        {
            switch (pageType)
            {
                case ProfileLayoutWorkspace7PageType.PressPages:
                    return this.PressPages;

                case ProfileLayoutWorkspace7PageType.RotatePages:
                    return this.RotatePages;

                default:
                    throw GetInvalidPageTypeException(pageType);
            };
        }

        public void SetPages(ProfileLayoutWorkspace7PageType pageType, List<ProfileLayoutPage7> pages)
        {
            switch (pageType)
            {
                case ProfileLayoutWorkspace7PageType.PressPages:
                    // Replaces the list reference as a whole; the old list object is no longer
                    // held here.
                    this.PressPages = pages;
                    break;

                case ProfileLayoutWorkspace7PageType.RotatePages:
                    this.RotatePages = pages;
                    break;

                default:
                    throw GetInvalidPageTypeException(pageType);
            };
        }

        public Boolean TryGetPage(ProfileLayoutWorkspace7PageType pageType, String pageName, out ProfileLayoutPage7 page)
        {
            // Takes the first case-insensitive name match, and page is null when none is found.
            page = this.GetPages(pageType).FirstOrDefault(item => item.Name.EqualsNoCase(pageName));

            return page != null;
        }

        public Boolean TryGetPageIndex(ProfileLayoutWorkspace7PageType pageType, String pageName, out Int32 pageIndex)
        {
            pageIndex = this.GetPages(pageType).IndexOf(item => item.Name.EqualsNoCase(pageName));

            // A negative index means no page matched.
            return pageIndex >= 0;
        }

        public String[] GetPageNames(ProfileLayoutWorkspace7PageType pageType) => this.GetPages(pageType).Select(item => item.Name).ToArray();

        public Boolean PageExists(ProfileLayoutWorkspace7PageType pageType, String pageName)
            => this.GetPages(pageType).Any(item => item.Name.EqualsNoCase(pageName));

        // Returns false if unable to set the page order.
        // If some page names are missing in pageNames, then the order is unchanged.
        public Boolean SetPageOrder(ProfileLayoutWorkspace7PageType pageType, IEnumerable<String> pageNames)
        {
            var newOrder = new List<ProfileLayoutPage7>();

            foreach (var pageName in pageNames)
            {
                // Excluding pages already placed lets repeated names map onto distinct pages in
                // turn. With two pages named "A", listing "A" twice picks the first and then the
                // second, and a third "A" fails.
                var page = this.GetPages(pageType).FirstOrDefault(item => item.Name.EqualsNoCase(pageName)
                    && !newOrder.Any(added => ReferenceEquals(added, item)));
                if (page == null)
                {
                    Tracer.Warning($"Workspace page '{this.Name}': Cannot set page order. "
                        + $"Page '{pageName}' does not exist.");
                    return false;
                }

                newOrder.Add(page);
            }

            // Since no page can be picked twice, an equal count means each page appears exactly
            // once. With 3 pages, a list naming only 2 of them fails here.
            if (newOrder.Count != this.GetPages(pageType).Count)
            {
                Tracer.Warning($"Workspace pages '{this.Name}': Cannot set page order. "
                    + $"New order does not include all pages.");
                return false;
            }

            // The new list replaces the old one only after every check passed, so a failed call
            // leaves the original order intact.
            this.SetPages(pageType, newOrder);

            return true;
        }

        // Returns the new page object.
        public ProfileLayoutPage7 CreatePage(ProfileLayoutWorkspace7PageType pageType, DeviceType deviceType, String displayName, String description)
        {
            // The page is built before it is added, so a constructor exception leaves the list
            // unchanged. The description is set afterwards on the same object.
            var page = new ProfileLayoutPage7(displayName, deviceType, pageType);

            this.GetPages(pageType).Add(page);
            page.Description = description;

            return page;
        }

        // If any other page has the same name then both pages get deleted.
        public void DeletePage(ProfileLayoutWorkspace7PageType pageType, String pageName)
        {
            // Removes every case-insensitive match; a name that matches nothing changes nothing.
            this.GetPages(pageType).RemoveAll(item => item.Name.EqualsNoCase(pageName));
        }

        public void ReplaceAction(Func<String, Boolean> predicate, String newActionName, ref Int32 count)
        {
            // Press pages are visited before rotate pages, and count keeps accumulating across
            // both lists.
            for (var i = 0; i < this.PressPages.Count; i++)
            {
                this.PressPages[i].ReplaceAction(predicate, newActionName, ref count);
            }

            for (var j = 0; j < this.RotatePages.Count; j++)
            {
                this.RotatePages[j].ReplaceAction(predicate, newActionName, ref count);
            }
        }

        public void ForEachAction(ProfileLayout.ForEachActionFunc func, ref Int32 count)
        {
            // Same order as ReplaceAction: all press pages first, then all rotate pages, with
            // count carried through.
            for (var i = 0; i < this.PressPages.Count; i++)
            {
                this.PressPages[i].ForEachAction(func, ref count);
            }

            for (var j = 0; j < this.RotatePages.Count; j++)
            {
                this.RotatePages[j].ForEachAction(func, ref count);
            }
        }

        /// <summary>
        /// Workspace lookups report a bad page type as ArgumentException, while page construction
        /// uses NotSupportedException.
        /// </summary>
        public static Exception GetInvalidPageTypeException(ProfileLayoutWorkspace7PageType pageType)
        {
            return new ArgumentException($"Invalid page type {pageType}", nameof(pageType));
        }
    }
}
