/*
 * Stores control layouts per mode and per page for these devices. Each mode holds a list of pages,
 * and each page holds controls of type ProfileLayoutControl30, each with one press and one rotate
 * action name. The setters find the mode, change the page if it exists, then save with the
 * Controls item type and the control id as text, which DeviceState30 parses back to redraw that
 * one control. ReplaceAction and ForEachAction walk every control of every page of every mode to
 * rewrite action names, and return how many action slots changed.
 */
using System;
using System.Collections.Generic;

namespace EvteFen.Devices.Zalbevan3Devices
{
    public class ProfileLayout30 : ProfileLayout
    {
        public ProfileLayout30()
        {
        }

        public ProfileLayout30(DeviceType deviceType, ApplicationMode[] modes, ApplicationProfileFlags profileFlags)
            : base(deviceType, modes, profileFlags)
        {
        }

        /// <summary>
        /// The mode is created through SupportedDevices for the device type and added to this
        /// layout before it is returned, so callers get a mode that is already registered.
        /// </summary>
        public override ProfileLayoutMode CreateLayoutMode(DeviceType deviceType, String modeName)
        {
            var layoutMode = SupportedDevices.CreateProfileLayoutMode(deviceType, modeName);

            this.AddLayoutMode(layoutMode);
            return layoutMode;
        }

        /// <summary>
        /// Returns false only when the mode is missing. If the page index is not found, the page is
        /// left alone, yet the layout is still saved and true is returned.
        /// </summary>
        public Boolean SetPressActionName(String modeName, Int32 pageIndex, Int32 controlId, String actionName)
        {
            if (!this.TryGetLayoutMode(modeName, out var layoutMode))
            {
                return false;
            }

            if (layoutMode.TryGetPage(pageIndex, out var page))
            {
                page.SetPressActionName(controlId, actionName);
            }

            // The id goes out as text; for example, control 7 is saved as "7", which DeviceState30
            // parses to redraw just that control.
            this.Save(ProfileLayout30ItemType.Controls, controlId.ToString());
            return true;
        }

        public Boolean SetRotateActionName(String modeName, Int32 pageIndex, Int32 controlId, String actionName)
        {
            if (!this.TryGetLayoutMode(modeName, out var layoutMode))
            {
                return false;
            }

            if (layoutMode.TryGetPage(pageIndex, out var page))
            {
                page.SetRotateActionName(controlId, actionName);
            }

            this.Save(ProfileLayout30ItemType.Controls, controlId.ToString());
            return true;
        }

        /// <summary>
        /// After the removal and save, DeviceState30 no longer finds the control and sends an empty
        /// assignment for that id.
        /// </summary>
        public Boolean RemoveControlData(String modeName, Int32 pageIndex, Int32 controlId)
        {
            if (!this.TryGetLayoutMode(modeName, out var layoutMode))
            {
                return false;
            }

            if (layoutMode.TryGetPage(pageIndex, out var page))
            {
                page.RemoveControl(controlId);
            }

            this.Save(ProfileLayout30ItemType.Controls, controlId.ToString());
            return true;
        }

        /// <summary>
        /// Each control adds up to two changes: one for a press action and one for a rotate action
        /// that is non-empty and matches the predicate. For example, a control using the same
        /// matching action for both adds 2.
        /// </summary>
        protected override Int32 ReplaceAction(Func<String, Boolean> predicate, String newActionName)
        {
            var numberOfActionsModified = 0;

            foreach (var mode in this.LayoutModes)
            {
                // The cast requires every mode in LayoutModes to be a ProfileLayoutMode30; any
                // other mode type throws InvalidCastException.
                foreach (var page in ((ProfileLayoutMode30)mode).Pages)
                {
                    foreach (var control in page.Controls.Values)
                    {
                        if (!String.IsNullOrEmpty(control.PressAction) && predicate(control.PressAction))
                        {
                            control.PressAction = newActionName;
                            numberOfActionsModified++;
                        }

                        if (!String.IsNullOrEmpty(control.RotateAction) && predicate(control.RotateAction))
                        {
                            control.RotateAction = newActionName;
                            numberOfActionsModified++;
                        }
                    }
                }
            }

            return numberOfActionsModified;
        }

        /// <summary>
        /// Works like ReplaceAction, but func decides for each action name and supplies the
        /// replacement through its out parameter; only slots where it returns true are overwritten
        /// and counted.
        /// </summary>
        protected override Int32 ForEachAction(ForEachActionFunc func)
        {
            var numberOfActionsModified = 0;

            foreach (var mode in this.LayoutModes)
            {
                foreach (var page in ((ProfileLayoutMode30)mode).Pages)
                {
                    foreach (var control in page.Controls.Values)
                    {
                        if (!String.IsNullOrEmpty(control.PressAction) && func(control.PressAction, out var newPressActionName))
                        {
                            control.PressAction = newPressActionName;
                            numberOfActionsModified++;
                        }

                        if (!String.IsNullOrEmpty(control.RotateAction) && func(control.RotateAction, out var newRotateActionName))
                        {
                            control.RotateAction = newRotateActionName;
                            numberOfActionsModified++;
                        }
                    }
                }
            }

            return numberOfActionsModified;
        }

        /// <summary>
        /// Narrows the base generic TryGetLayoutMode to ProfileLayoutMode30.
        /// </summary>
        private Boolean TryGetLayoutMode(String modeName, out ProfileLayoutMode30 layoutMode)
        {
            return this.TryGetLayoutMode<ProfileLayoutMode30>(modeName, out layoutMode);
        }
    }

    /// <summary>
    /// One control's entry: an id plus press and rotate action names, either of which is null or
    /// empty when unassigned.
    /// </summary>
    public class ProfileLayoutControl30 : ProfileLayoutControl
    {
        private Int32 controlId;
        private String pressAction;
        private String rotateAction;

        public Int32 ControlId
        {
            get => this.controlId;
            set => this.controlId = value;
        }

        public String PressAction
        {
            get => this.pressAction;
            set => this.pressAction = value;
        }

        public String RotateAction
        {
            get => this.rotateAction;
            set => this.rotateAction = value;
        }

        public ProfileLayoutControl30()
        {
        }

        public ProfileLayoutControl30(Int32 controlId)
        {
            this.ControlId = controlId;
        }
    }

    /// <summary>
    /// A mode of this layout, made of an ordered list of pages addressed by index.
    /// </summary>
    public class ProfileLayoutMode30 : ProfileLayoutMode
    {
        private List<ProfileLayoutPage30> pages = new List<ProfileLayoutPage30>();

        public List<ProfileLayoutPage30> Pages
        {
            get => this.pages;
            set => this.pages = value;
        }

        public ProfileLayoutMode30()
        {
        }

        /// <summary>
        /// A mode created for a device starts with one empty page, while the parameterless
        /// constructor starts with none.
        /// </summary>
        public ProfileLayoutMode30(DeviceType deviceType, String modeName)
            : base(deviceType, modeName)
        {
            this.Pages.Add(new ProfileLayoutPage30());
        }

        /// <summary>
        /// Looks the index up through TryGetValue on the page list. On a miss it logs a warning
        /// with the index and returns false, for example for index 1 on a new mode that has only
        /// its single page.
        /// </summary>
        public Boolean TryGetPage(Int32 pageIndex, out ProfileLayoutPage30 page)
        {
            if (this.Pages.TryGetValue(pageIndex, out page))
            {
                return true;
            }

            Tracer.Warning($"ProfileLayout30: Page not found {pageIndex}");
            return false;
        }
    }
}
