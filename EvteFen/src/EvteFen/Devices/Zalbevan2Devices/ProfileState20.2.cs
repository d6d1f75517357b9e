/*
 * Keeps the live navigation state for one application profile. It holds the layout mode and layout
 * taken from the base state, the selected workspace, and the selected touch, encoder and wheel
 * page names. The constructor calls UpdateLayout, which picks the home workspace when no valid
 * workspace is selected. The Change methods move the selection in response to user navigation, and
 * the Update methods repair it after layout edits. The remaining methods resolve the current pages
 * and turn touch coordinates into buttons and encoders.
 */
namespace EvteFen.Devices.Zalbevan2Devices
{
    using System;
    using System.Collections.Generic;

    public class ProfileState20 : ProfileState
    {
        protected ProfileLayout20        _layout20;
        protected ProfileLayoutMode20    _layoutMode20;
        /// <summary>
        /// The initializer value is replaced in the constructor by the touch-button count that
        /// SupportedDevices gives for the application's device type; TryGetTouchButtonIndex uses
        /// this field as the exclusive upper bound for button indexes.
        /// </summary>
        private readonly Int32           TOUCH_BUTTON_COUNT = 0xb3;

        public String WorkspaceName
        {
            get;
            private set;
        }

        public String TouchPageName
        {
            get;
            private set;
        }

        public String EncoderPageName
        {
            get;
            private set;
        }

        public String WheelPageName
        {
            get;
            private set;
        }

        public ProfileState20(EvteFen evteFen, SupportedApplication application, String modeName, ApplicationProfile profile, ProfileLayoutMode layoutMode)
            : base(evteFen, application, modeName, profile, layoutMode)
        {
            this.TOUCH_BUTTON_COUNT = SupportedDevices.GetNumberOfTouchButtons(application.DeviceType);
            this.UpdateLayout();
        }

        /// <summary>
        /// Refreshes both private layout fields from the base LayoutMode and Layout; if a cast
        /// fails, that field becomes null. If the selected workspace name is empty or missing from
        /// the new mode, the home workspace is selected, which also resets all three page names to
        /// its first pages. If there is no home workspace, an error is logged and the old names are
        /// kept.
        /// </summary>
        public void UpdateLayout()
        {
            this._layoutMode20 = (this.LayoutMode as ProfileLayoutMode20)?.CreateDeepCopy();
            this._layout20 = (this.Layout as ProfileLayout20)?.CreateDeepCopy();

            if (String.IsNullOrEmpty(this.WorkspaceName) || this._layoutMode20?.GetWorkspace(this.WorkspaceName) == null)
            {
                var homeWorkspace = this._layoutMode20?.GetHomeWorkspace();
                if (homeWorkspace == null)
                {
                    Tracer.Error("No home workspace found. This should never happen.");
                }
                else
                {
                    this.SetWorkspace(homeWorkspace);
                }
            }
        }

        /// <summary>
        /// Copies layout fields and all four selection names from another state; TOUCH_BUTTON_COUNT
        /// is readonly and is not copied.
        /// </summary>
        public void CopyFrom(ProfileState20 profileState20)
        {
            this._layoutMode20 = profileState20._layoutMode20?.CreateDeepCopy();
            this._layout20 = profileState20._layout20?.CreateDeepCopy();
            this.WorkspaceName = profileState20.WorkspaceName;
            this.EncoderPageName = profileState20.EncoderPageName;
            this.TouchPageName = profileState20.TouchPageName;
            this.WheelPageName = profileState20.WheelPageName;
        }

        /// <summary>
        /// Refreshes only the round and square button pages from the current Layout and leaves the
        /// rest of _layout20 as it is; _layout20 must already be non-null.
        /// </summary>
        public void UpdateLeds()
        {
            var layout20 = this.Layout as ProfileLayout20;
            this._layout20.RoundPage = layout20?.RoundPage?.CreateDeepCopy();
            this._layout20.SquarePage = layout20?.SquarePage?.CreateDeepCopy();
        }

        public ProfileLayoutMode20 GetLayoutMode()
            => this._layoutMode20;

        public ProfileLayoutButtonPage GetRoundPage()
            => this._layout20?.RoundPage;

        public ProfileLayoutButtonPage GetSquarePage()
            => this._layout20?.SquarePage;

        public ProfileLayoutButtonPage GetTouchPage()
            => this.GetTouchPage(this.TouchPageName);

        public ProfileLayoutEncoderPage GetEncoderPage()
            => this.GetEncoderPage(this.EncoderPageName);


        public ProfileLayoutWheelPage GetWheelPage()
            => this.GetWheelPage(this.WheelPageName);

        public ProfileLayoutWorkspace20 GetWorkspace()
            => this.GetWorkspace(this.WorkspaceName);

        /// <summary>
        /// These name lookups return null when no layout mode is held, as well as when the mode has
        /// no page of that name.
        /// </summary>
        public ProfileLayoutButtonPage GetTouchPage(String pageName)
            => this._layoutMode20?.GetTouchPage(pageName);

        public ProfileLayoutEncoderPage GetEncoderPage(String pageName)
            => this._layoutMode20?.GetEncoderPage(pageName);

        public ProfileLayoutWheelPage GetWheelPage(String pageName)
            => this._layoutMode20?.GetWheelPage(pageName);

        /// <summary>
        /// Returns false with pageIndex -1 when the current touch page name is not in the workspace
        /// list; totalPages is still set. A current workspace must exist, because it is
        /// dereferenced without a check.
        /// </summary>
        public Boolean TryGetTouchPageIndexes(out Int32 pageIndex, out Int32 totalPages)
        {
            var workspace = this.GetWorkspace();
            pageIndex = workspace.TouchPageNames.IndexOfNoCase(this.TouchPageName);
            totalPages = workspace.TouchPageNames.Count;

            return pageIndex >= 0;
        }

        public Boolean TryGetEncoderPageIndexes(out Int32 pageIndex, out Int32 totalPages)
        {
            var workspace = this.GetWorkspace();
            totalPages = workspace.EncoderPageNames.Count;
            pageIndex = workspace.EncoderPageNames.IndexOfNoCase(this.EncoderPageName);

            return pageIndex >= 0;
        }

        /// <summary>
        /// Unlike the other lookups, this one dereferences _layoutMode20 directly. A missing
        /// workspace only logs a warning and returns null, and the callers handle that null.
        /// </summary>
        public ProfileLayoutWorkspace20 GetWorkspace(String workspaceName)
        {
            var workspace = this._layoutMode20.GetWorkspace(workspaceName);
            if (workspace == null)
            {
                Tracer.Warning($"Workspace '{workspaceName}' not found in service {this.Application.Name} for {this._layoutMode20?.ModeName} mode.");
            }

            return workspace;
        }

        public IEnumerable<ProfileLayoutWheelPage> GetWheelPages()
            => this._layoutMode20?.WheelPages;

        /// <summary>
        /// Start and Stop have no work to do for this state.
        /// </summary>
        public override void Start()
        {
        }

        public override void Stop()
        {
        }

        /// <summary>
        /// Math.Sign limits every step to one page, so the size of direction has no effect. The
        /// step wraps through FixIndex. Example with three pages: current index 2 and direction +5
        /// gives 3, which wraps to 0, and the method returns true. With a single page, 0+1 wraps
        /// back to 0 and the method returns false.
        /// </summary>
        public Boolean ChangeTouchPage(Int32 direction)
        {
            var workspace = this.GetWorkspace();
            var pageIndex = workspace.TouchPageNames.IndexOfNoCase(this.TouchPageName);
            // If the current name is not found, pageIndex is -1. A step of -1 or 0 then lands on
            // the last page, and +1 lands on the first.
            var pageIndex2 = FixIndex(pageIndex + Math.Sign(direction), workspace.TouchPageNames.Count - 1);
            this.TouchPageName = workspace.TouchPageNames[pageIndex2];

            return (pageIndex2 != pageIndex);
        }

        public Boolean ChangeEncoderPage(Int32 direction)
        {
            var workspace = this.GetWorkspace();
            var pageIndex = workspace.EncoderPageNames.IndexOfNoCase(this.EncoderPageName);
            var pageIndex2 = FixIndex(pageIndex + Math.Sign(direction), workspace.EncoderPageNames.Count - 1);
            this.EncoderPageName = workspace.EncoderPageNames[pageIndex2];

            return (pageIndex2 != pageIndex);
        }

        public Boolean ChangeWheelPage(Int32 direction)
        {
            var workspace = this.GetWorkspace();
            var pageIndex = workspace.WheelPageNames.IndexOfNoCase(this.WheelPageName);
            var pageIndex2 = FixIndex(pageIndex + Math.Sign(direction), workspace.WheelPageNames.Count - 1);
            this.WheelPageName = workspace.WheelPageNames[pageIndex2];

            return (pageIndex2 != pageIndex);
        }

        public Boolean ChangeTouchPageToFirst()
            => this.ChangeTouchPageToFirstOrLast(true);

        public Boolean ChangeTouchPageToLast()
            => this.ChangeTouchPageToFirstOrLast(false);

        /// <summary>
        /// Returns whether the selection moved. It returns false when the current page is already
        /// the first or last, and true when the current name was not found (index -1).
        /// </summary>
        private Boolean ChangeTouchPageToFirstOrLast(Boolean first)
        {
            var workspace = this.GetWorkspace();
            var pageIndex = workspace.TouchPageNames.IndexOfNoCase(this.TouchPageName);
            var pageIndex2 = first ? 0 : workspace.TouchPageNames.Count - 1;
            this.TouchPageName = workspace.TouchPageNames[pageIndex2];

            return (pageIndex2 != pageIndex);
        }

        /// <summary>
        /// Wraps by exactly one step: anything past maxIndex becomes 0 and anything below 0 becomes
        /// maxIndex. This is enough because callers only ever move by one.
        /// </summary>
        private Int32 FixIndex(Int32 index, Int32 maxIndex)
        {
            if (index > maxIndex)
            {
                return 0;
            }

            if (index < 0)
            {
                return maxIndex;
            }

            return index;
        }

        /// <summary>
        /// Returns true only when the selection actually changes. It returns false if there is no
        /// workspace, if the name is not in the workspace (a warning is logged), or if the name is
        /// already selected.
        /// </summary>
        public Boolean ChangeTouchPage(String pageName)
        {
            var workspace = this.GetWorkspace();
            if (workspace == null)
            {
                return false;
            }

            if (!workspace.TouchPageNames.ContainsNoCase(pageName))
            {
                Tracer.Warning($"Unknown: page {pageName} not found in workspace {this.WorkspaceName}. Check 'service.yaml' or version mismatch.");
                return false;
            }

            if (pageName.EqualsNoCase(this.TouchPageName))
            {
                return false;
            }

            this.TouchPageName = pageName;

            return true;
        }

        public Boolean ChangeEncoderPage(String pageName)
        {
            var workspace = this.GetWorkspace();
            if (workspace == null)
            {
                return false;
            }

            if (!workspace.EncoderPageNames.ContainsNoCase(pageName))
            {
                Tracer.Warning($"Unknown: encoder {pageName} not found in workspace {this.WorkspaceName}. Check 'service.yaml' or version mismatch.");
                return false;
            }

            if (pageName.EqualsNoCase(this.EncoderPageName))
            {
                return false;
            }

            this.EncoderPageName = pageName;

            return true;
        }

        public Boolean ChangeWheelPage(String pageName)
        {
            var workspace = this.GetWorkspace();
            if (workspace == null)
            {
                return false;
            }

            if (!workspace.WheelPageNames.ContainsNoCase(pageName))
            {
                Tracer.Warning($"Unknown: wheel {pageName} not found in workspace {this.WorkspaceName}. Check 'service.yaml' or version mismatch.");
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
        /// The return value tells whether the workspace exists, and wasChanged tells whether the
        /// selection moved. Choosing the workspace that is already current returns true but keeps
        /// the current page selection. A real switch resets every page to the first page of the new
        /// workspace.
        /// </summary>
        public Boolean ChangeWorkspace(String workspaceName, out Boolean wasChanged)
        {
            wasChanged = false;
            var workspace = this.GetWorkspace(workspaceName);
            if (workspace == null)
            {
                return false;
            }

            if (workspaceName.EqualsNoCase(this.WorkspaceName))
            {
                return true;
            }

            this.SetWorkspace(workspace);
            wasChanged = true;

            return true;
        }

        /// <summary>
        /// Unlike ChangeWorkspace, this resets the pages to their first entries even when the named
        /// workspace is already selected.
        /// </summary>
        public Boolean SetWorkspace(String workspaceName)
        {
            var workspace = this.GetWorkspace(workspaceName);
            if (workspace == null)
            {
                return false;
            }

            this.SetWorkspace(workspace);

            return true;
        }

        /// <summary>
        /// Each of the workspace's three page-name lists must have at least one entry, because
        /// element 0 is read without a check.
        /// </summary>
        private void SetWorkspace(ProfileLayoutWorkspace20 workspace)
        {
            this.WorkspaceName = workspace.Name;
            this.TouchPageName = workspace.TouchPageNames[0];
            this.EncoderPageName = workspace.EncoderPageNames[0];
            this.WheelPageName = workspace.WheelPageNames[0];
        }

        /// <summary>
        /// Moves each page kind back to the first page of the current workspace. It returns the
        /// DrawFlags for the areas that changed. Example: if the touch page is already first and
        /// the encoder page is not, only DrawFlags.Encoder is returned. If there is no workspace,
        /// it returns DrawFlags.None and changes nothing.
        /// </summary>
        internal DrawFlags ResetWorkspace()
        {
            var workspace = this.GetWorkspace();  
            if (workspace == null)
            {
                return DrawFlags.None;
            }

            var result = DrawFlags.None;
            if (!this.TouchPageName.EqualsNoCase(workspace.TouchPageNames[0]))
            {
                this.TouchPageName = workspace.TouchPageNames[0];
                result |= DrawFlags.Touch;
            }

            if (!this.EncoderPageName.EqualsNoCase(workspace.EncoderPageNames[0]))
            {
                this.EncoderPageName = workspace.EncoderPageNames[0];
                result |= DrawFlags.Encoder;
            }

            if (!this.WheelPageName.EqualsNoCase(workspace.WheelPageNames[0]))
            {
                this.WheelPageName = workspace.WheelPageNames[0];
                result |= DrawFlags.Wheel;
            }

            return result;
        }

        /// <summary>
        /// Responds to a change in a page only when that page is the selected one; otherwise it
        /// returns false. If the current workspace no longer lists the page, the selection falls
        /// back to the workspace's first touch page. It returns true even when there is no
        /// workspace.
        /// </summary>
        public Boolean UpdateTouchPage(String pageName)
        {
            if (!pageName.EqualsNoCase(this.TouchPageName))
            {
                return false;
            }

            var workspace = this.GetWorkspace();
            if (workspace != null && !workspace.TouchPageNames.ContainsNoCase(pageName))
            {
                this.TouchPageName = workspace.TouchPageNames[0];
            }

            return true;
        }

        public Boolean UpdateEncoderPage(String pageName)
        {
            if (!pageName.EqualsNoCase(this.EncoderPageName))
            {
                return false;
            }

            var workspace = this.GetWorkspace();
            if (workspace != null && !workspace.EncoderPageNames.ContainsNoCase(pageName))
            {
                this.EncoderPageName = workspace.EncoderPageNames[0];
            }

            return true;
        }


        public Boolean UpdateWheelPage(String pageName)
        {
            if (!pageName.EqualsNoCase(this.WheelPageName))
            {
                return false;
            }

            var workspace = this.GetWorkspace();
            if (workspace != null && !workspace.WheelPageNames.ContainsNoCase(pageName))
            {
                this.WheelPageName = workspace.WheelPageNames[0];
            }

            return true;
        }

        /// <summary>
        /// Acts only when the named workspace is the selected one. If that workspace has
        /// disappeared, the selection falls back to the mode's first workspace rather than the home
        /// workspace. Otherwise, each page name that no longer resolves in the layout mode is reset
        /// to the workspace's first page of that kind.
        /// </summary>
        public Boolean UpdateWorkspace(String workspaceName)
        {
            if (!workspaceName.EqualsNoCase(this.WorkspaceName))
            {
                return false;
            }

            var workspace = this.GetWorkspace();
            if (workspace == null)
            {
                workspace = this._layoutMode20?.Workspaces[0];
                this.SetWorkspace(workspace);

                return true;
            }

            if (this.GetTouchPage() == null)
            {
                this.TouchPageName = workspace.TouchPageNames[0];
            }

            if (this.GetEncoderPage() == null)
            {
                this.EncoderPageName = workspace.EncoderPageNames[0];
            }

            if (this.GetWheelPage() == null)
            {
                this.WheelPageName = workspace.WheelPageNames[0];
            }

            return true;
        }

        /// <summary>
        /// Cells are 161 units square, and the row stride depends on the device kind. Trace for the
        /// 50 device: x=394, y=166 gives (166/161)*0x13 + (394-62)/161 = 0x13 + 2. On other devices
        /// only x from 73 up to 253 is a touch area, so the column is 0 or 1. Any result outside 0
        /// up to TOUCH_BUTTON_COUNT-1 becomes -1.
        /// </summary>
        public Boolean TryGetTouchButtonIndex(Int32 x, Int32 y, out Int32 buttonIndex)
        {
            buttonIndex = -1;
            switch (ProfileLayout20Extensions.IsZalbevan50Device(this.Profile))
            {
                case true:
                    buttonIndex = (y / 161) * 0x13 + (x - 62) / 161;
                    break;

                case false:
                    if (x >= 73 && x < 254)
                    {
                        buttonIndex = (y / 161) * 0x12 + (x - 73) / 161;
                    }
                    break;
            }

            if (buttonIndex < 0 || buttonIndex >= TOUCH_BUTTON_COUNT)
            {
                buttonIndex = -1;
            }

            return buttonIndex >= 0;
        }

        /// <summary>
        /// Returns null when the coordinates hit no button or when the current touch page has no
        /// control at that index.
        /// </summary>
        public ProfileLayoutButton GetTouchButton(Int32 x, Int32 y)
            => this.TryGetTouchButtonIndex(x, y, out var buttonIndex) && this.TryGetTouchButton(buttonIndex, out var layoutButton)
                    ? layoutButton
                    : null;

        public String GetTouchButtonActionName(Int32 x, Int32 y)
            => this.GetTouchButton(x, y)?.PressAction;

        /// <summary>
        /// FromString is called even when no button or action was found, so it also receives null
        /// names.
        /// </summary>
        public ActionString GetTouchButtonActionString(Int32 x, Int32 y)
            => ActionString.FromString(this.GetTouchButtonActionName(x, y));

        /// <summary>
        /// Returns null on the 50 device and for x in the touch area from 73 up to 253. Left of
        /// that area, the index is the row y/161. At x of 254 or more, 13 is added. Example: x=300,
        /// y=200 gives 1+13=14.
        /// </summary>
        public ProfileLayoutEncoder GetEncoderControl(Int32 x, Int32 y)
        {
            if (ProfileLayout20Extensions.IsZalbevan50Device(this.Profile))
            {
                return null;
            }

            var controlIndex = y / 161;

            if (x >= 73)
            {
                if (x < 254)
                {
                    return null;
                }

                controlIndex += 13;
            }

            return this.GetEncoderPage()?.Controls.GetItem(controlIndex);
        }

        public String GetEncoderPressActionName(Int32 x, Int32 y)
            => this.GetEncoderControl(x, y)?.PressAction;

        public String GetEncoderRotateActionName(Int32 x, Int32 y)
            => this.GetEncoderControl(x, y)?.RotateAction;

        /// <summary>
        /// Returns null instead of an ActionString when ActionString.IsNoAction reports that the
        /// name carries no action.
        /// </summary>
        public ActionString GetEncoderPressActionString(Int32 x, Int32 y)
        {
            var actionName = this.GetEncoderPressActionName(x, y);
            return !ActionString.IsNoAction(actionName)
                    ? new ActionString(actionName)
                    : null;
        }

        /// <summary>
        /// Without a current touch page, it returns false with control set to null. Otherwise the
        /// page's TryGetItem decides the result.
        /// </summary>
        public Boolean TryGetTouchButton(Int32 buttonIndex, out ProfileLayoutButton control)
        {
            var page = this.GetTouchPage();
            switch (page != null)
            {
                case true:
                    return page.Controls.TryGetItem(buttonIndex, out control);

                default:
                    control = null;
                    return false;
            }
        }

        /// <summary>
        /// Same pattern as TryGetTouchButton, but it reads the current encoder page.
        /// </summary>
        public Boolean TryGetEncoder(Int32 buttonIndex, out ProfileLayoutEncoder control)
        {
            var layout20 = this.GetEncoderPage();
            switch (layout20 != null)
            {
                case true:
                    return layout20.Controls.TryGetItem(buttonIndex, out control);

                default:
                    control = null;
                    return false;
            }
        }
    }
}
