/*
 * Tracks which workspace is current and which touch, encoder and wheel page is current for one
 * profile, working on copies of the base state's layout and layout mode made with CreateDeepCopy.
 * The constructor runs UpdateLayout, which refreshes those copies and falls back to the home
 * workspace when the current name no longer resolves. Navigation methods move the page names
 * within the current workspace's name lists, always comparing names case-insensitively. Lookup
 * methods resolve those names against the copied layout mode. Screen coordinates are turned into
 * touch-button indexes or encoder controls using fixed 54-pixel cells. Because
 * GetWorkspace(String) reads _layoutMode20 without a null check, UpdateLayout or CopyFrom must
 * have filled it before anything navigates.
 */
namespace EvteFen.Devices.Zalbevan2Devices
{
    using System;
    using System.Collections.Generic;
    using EvteFen = global::Zalbevan.EvteFen;

    /// <summary>
    /// Keeps the current workspace and page names as plain strings, so a name can remain stored
    /// after its page or workspace disappears from the layout. The Update* methods exist to repair
    /// that case.
    /// </summary>
    public class ProfileState20 : ProfileState
    {
        /// <summary>
        /// Copy of the base Layout, or null when Layout is not a ProfileLayout20. Round and square
        /// pages are read only from this object, not from the layout mode.
        /// </summary>
        protected ProfileLayout20 _layout20;
        /// <summary>
        /// Copy of the base LayoutMode. Every workspace and touch, encoder or wheel page lookup
        /// goes through this object.
        /// </summary>
        protected ProfileLayoutMode20 _layoutMode20;

        /// <summary>
        /// Set only by SetWorkspace or CopyFrom, so it stays null until one of them succeeds.
        /// </summary>
        public string WorkspaceName { get; private set; }

        public string TouchPageName { get; private set; }

        public string EncoderPageName { get; private set; }

        public string WheelPageName { get; private set; }

        /// <summary>
        /// Upper bound for TryGetTouchButtonIndex; read once from the device type and never changed
        /// afterwards.
        /// </summary>
        private readonly Int32 _numberOfTouchButtons;

        public ProfileState20(EvteFen evteFen, SupportedApplication application, String modeName, ApplicationProfile profile, ProfileLayoutMode layoutMode)
            : base(evteFen, application, modeName, profile, layoutMode)
        {
            this._numberOfTouchButtons = SupportedDevices.GetNumberOfTouchButtons(application.DeviceType);
            // Runs last, so the base constructor has already set Layout and LayoutMode before they
            // are copied.
            this.UpdateLayout();
        }

        public void UpdateLayout()
        {
            // Either cached object becomes null when the base value is null or is not the 20
            // variant.
            this._layoutMode20 = (this.LayoutMode as ProfileLayoutMode20)?.CreateDeepCopy();
            this._layout20 = (this.Layout as ProfileLayout20)?.CreateDeepCopy();

            // Workspace
            if (String.IsNullOrEmpty(this.WorkspaceName) || this._layoutMode20?.GetWorkspace(this.WorkspaceName) == null)
            {
                // Reached when no workspace is set yet, or the stored name is missing from the new
                // layout mode. When the name still resolves, the workspace and all three page
                // names are kept unchanged.
                var ws = this._layoutMode20?.GetHomeWorkspace();
                if (ws is null)
                {
                    // Leaves the existing names as they are. Later calls to GetWorkspace() will
                    // then return null.
                    Tracer.Error("No Home workspace");
                }
                else
                {
                    this.SetWorkspace(ws);
                }
            }
        }

        /// <summary>
        /// Replaces the layout data and all four names with those of the other state. The names are
        /// not checked against the copied layout mode, and base-class state is left alone.
        /// </summary>
        public void CopyFrom(ProfileState20 profileState20)
        {
            this._layoutMode20 = profileState20._layoutMode20?.CreateDeepCopy();
            this._layout20 = profileState20._layout20?.CreateDeepCopy();

            // Workspace.
            this.WorkspaceName = profileState20.WorkspaceName;
            this.TouchPageName = profileState20.TouchPageName;
            this.EncoderPageName = profileState20.EncoderPageName;
            this.WheelPageName = profileState20.WheelPageName;
        }

        /// <summary>
        /// Refreshes only the round and square pages from the base Layout. The workspace, page
        /// names and the layout mode copy stay as they were. _layout20 must already be non-null.
        /// </summary>
        public void UpdateLeds()
        {
            var layout20 = this.Layout as ProfileLayout20;
            this._layout20.RoundPage = layout20?.RoundPage?.CreateDeepCopy();
            this._layout20.SquarePage = layout20?.SquarePage?.CreateDeepCopy();
        }

        // -----------------------------------------------------------------

        public ProfileLayoutMode20 GetLayoutMode() => this._layoutMode20;

        /// <summary>
        /// Round and square pages come from _layout20; the touch, encoder and wheel pages come from
        /// _layoutMode20.
        /// </summary>
        public ProfileLayoutButtonPage GetRoundPage() => this._layout20?.RoundPage;

        public ProfileLayoutButtonPage GetSquarePage() => this._layout20?.SquarePage;

        public ProfileLayoutButtonPage GetTouchPage() => this.GetTouchPage(this.TouchPageName);

        public ProfileLayoutEncoderPage GetEncoderPage() => this.GetEncoderPage(this.EncoderPageName);

        public ProfileLayoutWheelPage GetWheelPage() => this.GetWheelPage(this.WheelPageName);

        public ProfileLayoutWorkspace20 GetWorkspace() => this.GetWorkspace(this.WorkspaceName);

        /// <summary>
        /// These overloads return null when there is no layout mode. Otherwise the result is
        /// whatever the layout mode finds for the given name.
        /// </summary>
        public ProfileLayoutButtonPage GetTouchPage(String pageName) => this._layoutMode20?.GetTouchPage(pageName);

        public ProfileLayoutEncoderPage GetEncoderPage(String pageName) => this._layoutMode20?.GetEncoderPage(pageName);

        public ProfileLayoutWheelPage GetWheelPage(String pageName) => this._layoutMode20?.GetWheelPage(pageName);

        /// <summary>
        /// Looks up the current name without regard to case. For names [A, B, C] and a current name
        /// of "b", the result is pageIndex 1, totalPages 3 and true. An unlisted name gives
        /// pageIndex -1 and false, but totalPages is still the list size.
        /// </summary>
        public Boolean TryGetTouchPageIndexes(out Int32 pageIndex, out Int32 totalPages)
        {
            var ws = this.GetWorkspace();
            pageIndex = ws.TouchPageNames.IndexOfNoCase(this.TouchPageName);
            totalPages = ws.TouchPageNames.Count;
            return pageIndex >= 0;
        }

        public Boolean TryGetEncoderPageIndexes(out Int32 pageIndex, out Int32 totalPages)
        {
            var ws = this.GetWorkspace();
            pageIndex = ws.EncoderPageNames.IndexOfNoCase(this.EncoderPageName);
            totalPages = ws.EncoderPageNames.Count;
            return pageIndex >= 0;
        }

        /// <summary>
        /// Logs a warning on a miss and returns null; every "current workspace" lookup in this
        /// class goes through here.
        /// </summary>
        public ProfileLayoutWorkspace20 GetWorkspace(String workspaceName)
        {
            var ws = this._layoutMode20.GetWorkspace(workspaceName);
            if (ws == null)
            {
                Tracer.Warning($"No workspace '{workspaceName}' for app '{this.Application.Name}' and mode '{this._layoutMode20?.ModeName}'.");
            }

            return ws;
        }

        /// <summary>
        /// Returns every wheel page of the layout mode, not only those listed in the current
        /// workspace.
        /// </summary>
        public IEnumerable<ProfileLayoutWheelPage> GetWheelPages() => this._layoutMode20?.WheelPages;

        // -----------------------------------------------------------------

        public override void Start()
        {
        }

        /// <summary>
        /// Both lifecycle overrides are empty: this state holds only names and copied layout data.
        /// </summary>
        public override void Stop()
        {
        }

        // -----------------------------------------------------------------

        /// <summary>
        /// Returns the next (-1 to go to previous) touch page available for the current workspace.
        /// </summary>
        /// <param name="direction">-1 for previous, +1 for next.</param>
        /// <returns>True if the page changed</returns>
        public Boolean ChangeTouchPage(Int32 direction)
        {
            // Math.Sign turns any step size into a single step, and FixIndex wraps at either end.
            // With 3 pages, current index 2 and direction +5: 2+1=3, which is above max 2, so the
            // result is 0. With a single page, +1 wraps back to index 0, which equals the current
            // index, so the method returns false.
            var ws = this.GetWorkspace();
            var currIndex = ws.TouchPageNames.IndexOfNoCase(this.TouchPageName);
            // If the current name is not in the list, currIndex is -1. Then +1 gives page 0, while
            // -1 or 0 gives -2 or -1, which FixIndex maps to the last page.
            var nextIndex = this.FixIndex(currIndex + Math.Sign(direction), ws.TouchPageNames.Count - 1);
            if (nextIndex == currIndex)
            {
                return false;
            }

            this.TouchPageName = ws.TouchPageNames[nextIndex];
            return true;
        }

        /// <summary>
        /// Returns the next (-1 to go to previous) encoder page available for the current workspace.
        /// </summary>
        /// <param name="direction">-1 for previous, +1 for next.</param>
        /// <returns>True if the page changed</returns>
        public Boolean ChangeEncoderPage(Int32 direction)
        {
            // Same stepping and wrapping as ChangeTouchPage(Int32), applied to the encoder page
            // names.
            var ws = this.GetWorkspace();
            var currIndex = ws.EncoderPageNames.IndexOfNoCase(this.EncoderPageName);
            var nextIndex = this.FixIndex(currIndex + Math.Sign(direction), ws.EncoderPageNames.Count - 1);
            if (nextIndex == currIndex)
            {
                return false;
            }

            this.EncoderPageName = ws.EncoderPageNames[nextIndex];
            return true;
        }

        /// <summary>
        /// Returns the next (-1 to go to previous) wheel page available for the current workspace.
        /// </summary>
        /// <param name="direction">-1 for previous, +1 for next.</param>
        /// <returns>True if the page changed</returns>
        public Boolean ChangeWheelPage(Int32 direction)
        {
            // Same stepping and wrapping as ChangeTouchPage(Int32), applied to the wheel page
            // names.
            var ws = this.GetWorkspace();
            var currIndex = ws.WheelPageNames.IndexOfNoCase(this.WheelPageName);
            var nextIndex = this.FixIndex(currIndex + Math.Sign(direction), ws.WheelPageNames.Count - 1);
            if (nextIndex == currIndex)
            {
                return false;
            }

            this.WheelPageName = ws.WheelPageNames[nextIndex];
            return true;
        }

        public Boolean ChangeTouchPageToFirst() => this.ChangeTouchPageToFirstOrLast(true);

        public Boolean ChangeTouchPageToLast() => this.ChangeTouchPageToFirstOrLast(false);

        /// <summary>
        /// Jumps straight to index 0 or to the last index, whatever the current position. It
        /// returns false only when the page is already there. An unlisted current name (index -1)
        /// therefore always changes.
        /// </summary>
        private Boolean ChangeTouchPageToFirstOrLast(Boolean first)
        {
            var ws = this.GetWorkspace();
            var currIndex = ws.TouchPageNames.IndexOfNoCase(this.TouchPageName);
            var nextIndex = first ? 0 : ws.TouchPageNames.Count - 1;
            if (nextIndex == currIndex)
            {
                return false;
            }

            this.TouchPageName = ws.TouchPageNames[nextIndex];
            return true;
        }

        /// <summary>
        /// Wraps by going past an end, not by taking a modulo. With max 2: 3 becomes 0, -1 becomes
        /// 2, -2 becomes 2, and 1 stays 1. That is enough because callers move by at most one step.
        /// </summary>
        private Int32 FixIndex(Int32 index, Int32 max)
        {
            if (index > max)
            {
                return 0;   // go to the beginning
            }
            else
            {
                return index < 0
                    ? max    // go to the end
                    : index;
            }
        }

        /// <summary>
        /// Changes the touch page of the current workspace. The page name must exist in this working, otherwise the command is ignored and returns False.
        /// </summary>
        /// <param name="pageName">Page name to set.</param>
        /// <returns>True if the page changed</returns>
        public Boolean ChangeTouchPage(String pageName)
        {
            // Returns false in three cases: there is no current workspace, the name is not listed
            // for it, or it is already the current page. Only the unlisted case logs a warning.
            var ws = this.GetWorkspace();
            if (ws == null)
            {
                return false;
            }

            if (!ws.TouchPageNames.ContainsNoCase(pageName))
            {
                Tracer.Warning($"The touch page '{pageName}' does not exist in the workspace '{this.WorkspaceName}'.");
                return false;
            }

            if (pageName.EqualsNoCase(this.TouchPageName))
            {
                return false;
            }

            // Stores pageName as passed, so its casing may differ from the list entry. Later
            // comparisons ignore case, so it still matches.
            this.TouchPageName = pageName;
            return true;
        }

        /// <summary>
        /// Changes the encoder page of the current workspace. The page name must exist in this working, otherwise the command is ignored and returns False.
        /// </summary>
        /// <param name="pageName">Page name to set.</param>
        /// <returns>True if the page changed</returns>
        public Boolean ChangeEncoderPage(String pageName)
        {
            // Same checks and outcomes as ChangeTouchPage(String), applied to the encoder page
            // names.
            var ws = this.GetWorkspace();
            if (ws == null)
            {
                return false;
            }

            if (!ws.EncoderPageNames.ContainsNoCase(pageName))
            {
                Tracer.Warning($"The encoder page '{pageName}' does not exist in the workspace '{this.WorkspaceName}'.");
                return false;
            }

            if (pageName.EqualsNoCase(this.EncoderPageName))
            {
                return false;
            }

            this.EncoderPageName = pageName;
            return true;
        }

        /// <summary>
        /// Changes the wheel page of the current workspace. The page name must exist in this working, otherwise the command is ignored and returns False.
        /// </summary>
        /// <param name="pageName">Page name to set.</param>
        /// <returns>True if the page changed</returns>
        public Boolean ChangeWheelPage(String pageName)
        {
            // Same checks and outcomes as ChangeTouchPage(String), applied to the wheel page
            // names.
            var ws = this.GetWorkspace();
            if (ws == null)
            {
                return false;
            }

            if (!ws.WheelPageNames.ContainsNoCase(pageName))
            {
                Tracer.Warning($"The wheel page '{pageName}' does not exist in the workspace '{this.WorkspaceName}'.");
                return false;
            }

            if (pageName.EqualsNoCase(this.WheelPageName))
            {
                return false;
            }

            this.WheelPageName = pageName;
            return true;
        }

        /// <summary>
        /// The return value tells whether the workspace exists; wasChanged tells whether the names
        /// were actually reset. Asking for the current workspace (in any casing) returns true and
        /// keeps the current pages.
        /// </summary>
        public Boolean ChangeWorkspace(String workspaceName, out Boolean wasChanged)
        {
            wasChanged = false;
            var ws = this.GetWorkspace(workspaceName);
            if (ws is null)
            {
                return false;
            }

            if (workspaceName.EqualsNoCase(this.WorkspaceName))
            {
                return true; // it's not error. It's already already the current workspace
            }

            this.SetWorkspace(ws);
            wasChanged = true;
            return true;
        }

        /// <summary>
        /// Sets the a Workspace by name. If a touch page, encoder page or wheel page is null, empty or if it does not exist on the page, the first item in the page name collection is used.
        /// </summary>
        /// <param name="workspaceName">Name of the workspace to use</param>
        public Boolean SetWorkspace(String workspaceName)
        {
            // Unlike ChangeWorkspace, this resets the pages even when the workspace is already
            // current. Each page goes to the first entry of its list.
            var ws = this.GetWorkspace(workspaceName);
            if (ws is null)
            {
                return false;
            }

            this.SetWorkspace(ws);
            return true;
        }

        /// <summary>
        /// Stores the workspace's own Name, not the caller's casing. Each page-name list of ws
        /// needs at least one entry, since index 0 is read from all three.
        /// </summary>
        private void SetWorkspace(ProfileLayoutWorkspace20 ws)
        {
            this.WorkspaceName = ws.Name;
            this.TouchPageName = ws.TouchPageNames[0];
            this.EncoderPageName = ws.EncoderPageNames[0];
            this.WheelPageName = ws.WheelPageNames[0];
        }

        // Returns the pages (Touch Page, Encoder Page or Wheel Page) of the current workspace that were reset.
        internal DrawFlagSet ResetWorkspace()
        {
            // Returns the flags of the pages that were actually moved. If only the encoder and
            // wheel pages were away from their first entries, the result is EncoderPage |
            // WheelPage.
            var ws = this.GetWorkspace();
            if (ws is null)
            {
                return DrawFlagSet.Nothing;
            }

            // Touch
            var changedPage = DrawFlagSet.Nothing;
            // The comparison ignores case, so "main" against "Main" counts as already reset and
            // sets no flag.
            if (!this.TouchPageName.EqualsNoCase(ws.TouchPageNames[0]))
            {
                this.TouchPageName = ws.TouchPageNames[0];
                changedPage |= DrawFlagSet.TouchPage;
            }

            // Encoder
            if (!this.EncoderPageName.EqualsNoCase(ws.EncoderPageNames[0]))
            {
                this.EncoderPageName = ws.EncoderPageNames[0];
                changedPage |= DrawFlagSet.EncoderPage;
            }

            // Wheel
            if (!this.WheelPageName.EqualsNoCase(ws.WheelPageNames[0]))
            {
                this.WheelPageName = ws.WheelPageNames[0];
                changedPage |= DrawFlagSet.WheelPage;
            }

            return changedPage;
        }

        /// <summary>
        /// Acts only when pageName is the current touch page; otherwise it returns false. If the
        /// workspace no longer lists that page, the current page falls back to the first entry. It
        /// returns true even when nothing had to change.
        /// </summary>
        public Boolean UpdateTouchPage(String pageName)
        {
            if (!pageName.EqualsNoCase(this.TouchPageName))
            {
                return false;
            }

            var ws = this.GetWorkspace();
            if (ws != null && !ws.TouchPageNames.ContainsNoCase(pageName))
            {
                this.TouchPageName = ws.TouchPageNames[0];
            }
            return true;
        }

        /// <summary>
        /// Same rule as UpdateTouchPage, applied to the current encoder page.
        /// </summary>
        public Boolean UpdateEncoderPage(String pageName)
        {
            if (!pageName.EqualsNoCase(this.EncoderPageName))
            {
                return false;
            }

            var ws = this.GetWorkspace();
            if (ws != null && !ws.EncoderPageNames.ContainsNoCase(pageName))
            {
                this.EncoderPageName = ws.EncoderPageNames[0];
            }
            return true;
        }

        /// <summary>
        /// Same rule as UpdateTouchPage, applied to the current wheel page.
        /// </summary>
        public Boolean UpdateWheelPage(String pageName)
        {
            if (!pageName.EqualsNoCase(this.WheelPageName))
            {
                return false;
            }

            var ws = this.GetWorkspace();
            if (ws != null && !ws.WheelPageNames.ContainsNoCase(pageName))
            {
                this.WheelPageName = ws.WheelPageNames[0];
            }
            return true;
        }

        /// <summary>
        /// Acts only when workspaceName is the current workspace. If that workspace no longer
        /// resolves, the state moves to the first workspace of the layout mode. Otherwise, each
        /// page whose current name no longer resolves goes back to the first entry of its list.
        /// </summary>
        public Boolean UpdateWorkspace(String workspaceName)
        {
            if (!workspaceName.EqualsNoCase(this.WorkspaceName))
            {
                return false;
            }

            var ws = this.GetWorkspace();
            if (ws == null)
            {
                // Takes Workspaces[0], not the home workspace that UpdateLayout uses as its
                // fallback.
                ws = this._layoutMode20?.Workspaces[0];
                this.SetWorkspace(ws);
                return true;
            }

            // Checks whether the page still exists in the layout mode, not whether the workspace
            // still lists it; UpdateTouchPage checks the list instead.
            if (this.GetTouchPage() is null)
            {
                this.TouchPageName = ws.TouchPageNames[0];
            }

            if (this.GetEncoderPage() is null)
            {
                this.EncoderPageName = ws.EncoderPageNames[0];
            }

            if (this.GetWheelPage() is null)
            {
                this.WheelPageName = ws.WheelPageNames[0];
            }
            return true;
        }

        /// <summary>
        /// Uses a grid of 54-pixel cells. In the Zalbevan50 branch, 5 columns start at x 62: x=130,
        /// y=60 gives row 1, column 68/54=1, so index 6. Otherwise 4 columns cover x 72 to 264:
        /// x=200, y=10 gives column 128/54=2, so index 2.
        /// </summary>
        public Boolean TryGetTouchButtonIndex(Int32 x, Int32 y, out Int32 buttonIndex)
        {
            buttonIndex = -1;

            // LD5
            if (this.Profile.IsZalbevan50Device())
            {
                if (x >= 62 && x < 62 + (5 * 54))
                {
                    buttonIndex = ((y / 54) * 5) + ((x - 62) / 54);
                }
            }
            else
            {
                // LD2 Horizontal
                if (x >= 72 && x < 265)
                {
                    buttonIndex = ((y / 54) * 4) + ((x - 72) / 54);
                }
            }

            // y has no bounds check of its own, so a large y produces a high index. This check
            // against the device's button count rejects it.
            if (buttonIndex < 0 || buttonIndex >= this._numberOfTouchButtons)
            {
                buttonIndex = -1;
            }

            return buttonIndex >= 0;
        }

        /// <summary>
        /// Returns null unless both the index lookup and the lookup on the current touch page
        /// succeed.
        /// </summary>
        public ProfileLayoutButton GetTouchButton(Int32 x, Int32 y) => this.TryGetTouchButtonIndex(x, y, out var buttonIndex) && this.TryGetTouchButton(buttonIndex, out var button)
            ? button
            : null;

        public String GetTouchButtonActionName(Int32 x, Int32 y) => this.GetTouchButton(x, y)?.PressAction;

        public ActionString GetTouchButtonActionString(Int32 x, Int32 y) => ActionString.FromString(this.GetTouchButtonActionName(x, y));

        /// <summary>
        /// Encoders sit in the columns beside the touch area. For x below 72, rows start at 0. For
        /// x from 265 on, rows start at 3: x=300, y=60 gives 1+3=4. The Zalbevan50 branch and the
        /// touch area in between give null.
        /// </summary>
        public ProfileLayoutEncoder GetEncoderControl(Int32 x, Int32 y)
        {
            if (this.Profile.IsZalbevan50Device())
            {
                return null;
            }

            var row = y / 54;
            if (x >= 265)
            {
                row += 3;
            }
            else if (x >= 72)
            {
                return null;
            }

            // Returns null when the current encoder page name does not resolve in the layout mode.
            var page = this.GetEncoderPage();
            if (page is null)
            {
                return null;
            }

            return page.Controls.GetItem(row);
        }

        public String GetEncoderPressActionName(Int32 x, Int32 y) => this.GetEncoderControl(x, y)?.PressAction;

        public String GetEncoderRotateActionName(Int32 x, Int32 y) => this.GetEncoderControl(x, y)?.RotateAction;

        public ActionString GetEncoderPressActionString(Int32 x, Int32 y)
        {
            var actionName = this.GetEncoderPressActionName(x, y);
            // Always return null if it's NoAction.
            return ActionString.IsNoAction(actionName)
                ? null
                : new ActionString(actionName);
        }

        // -----------------------------------------------------------------

        public Boolean TryGetTouchButton(Int32 buttonIndex, out ProfileLayoutButton control)
        {
            // Returns false when the current touch page name does not resolve. Otherwise the
            // result depends entirely on the page's TryGetItem for that index.
            var page = this.GetTouchPage();
            if (page is null)
            {
                control = null;
                return false;
            }

            return page.Controls.TryGetItem(buttonIndex, out control);
        }

        /// <summary>
        /// The index refers to the current encoder page's Controls, the same collection
        /// GetEncoderControl reads by row.
        /// </summary>
        public Boolean TryGetEncoder(Int32 buttonIndex, out ProfileLayoutEncoder control)
        {
            var page = this.GetEncoderPage();
            if (page is null)
            {
                control = null;
                return false;
            }

            return page.Controls.TryGetItem(buttonIndex, out control);
        }
    }
}
