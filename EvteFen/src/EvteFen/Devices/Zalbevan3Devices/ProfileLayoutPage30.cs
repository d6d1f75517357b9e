/*
 * Holds one layout page's controls keyed by control id, each carrying an optional press action
 * name and rotate action name. Getters read straight from the dictionary, while setters go through
 * GetOrCreateControl, so assigning a name creates the control when it is absent.
 * TryGetControlWithAction scans press and rotate names through IsAction.
 */
namespace EvteFen.Devices.Zalbevan3Devices
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public class ProfileLayoutPage30 : ProfileLayoutItem
    {
        public Dictionary<Int32, ProfileLayoutControl30> Controls { get; set; } = new Dictionary<Int32, ProfileLayoutControl30>();

        /// <summary>
        /// Returns true whether or not the control exists, so a missing control and a control with
        /// no press name look alike. Callers must test actionName rather than the return value, as
        /// ProfileState30 does.
        /// </summary>
        public Boolean TryGetPressActionName(Int32 controlId, out String actionName)
        {
            actionName = this.Controls.TryGetValue(controlId, out var control) ? control.PressAction : null;

            return true;
        }

        /// <summary>
        /// Creates the control if needed, so even assigning a null name leaves an entry in
        /// Controls.
        /// </summary>
        public void SetPressActionName(Int32 controlId, string actionName)
        {
            var control = this.GetOrCreateControl(controlId);
            control.PressAction = actionName;
        }

        public Boolean TryGetRotateActionName(Int32 controlId, out String actionName)
        {
            actionName = this.Controls.TryGetValue(controlId, out var control) ? control.RotateAction : null;

            return true;
        }

        public void SetRotateActionName(Int32 controlId, string actionName)
        {
            var control = this.GetOrCreateControl(controlId);
            control.RotateAction = actionName;
        }

        public IEnumerable<ProfileLayoutControl30> EnumerateControls()
        {
            return this.Controls.Values;
        }

        public Boolean TryGetControl(Int32 controlId, out ProfileLayoutControl30 control)
        {
            return this.Controls.TryGetValue(controlId, out control);
        }

        /// <summary>
        /// Checks each control's press name before its rotate name and returns the first match in
        /// the dictionary's enumeration order. With several matches, the chosen control depends on
        /// that order, which the dictionary does not specify.
        /// </summary>
        public Boolean TryGetControlWithAction(String actionName, Boolean affectsAllParameters, out ProfileLayoutControl30 control)
        {
            control = this.Controls.Values.FirstOrDefault(item =>
                IsAction(item.PressAction, actionName, affectsAllParameters) || IsAction(item.RotateAction, actionName, affectsAllParameters));

            return control != null;
        }

        /// <summary>
        /// Null or empty stored actions never match. Otherwise affectsAllParameters chooses between
        /// EqualsNoCase on the whole name and StartsWithNoCase, so a stored action that only begins
        /// with actionName also counts.
        /// </summary>
        private Boolean IsAction(String action, String actionName, Boolean affectsAllParameters)
        {
            if (!String.IsNullOrEmpty(action))
            {
                if (!affectsAllParameters)
                {
                    if (StringExtensions.EqualsNoCase(action, actionName))
                    {
                        return true;
                    }
                }
                else if (StringExtensions.StartsWithNoCase(action, actionName))
                {
                    return true;
                }
            }

            return false;
        }

        public ProfileLayoutControl30 GetOrCreateControl(Int32 controlId)
        {
            if (!this.Controls.TryGetValue(controlId, out var control))
            {
                control = new ProfileLayoutControl30(controlId);
                this.Controls[controlId] = control;
            }

            return control;
        }

        public void RemoveControl(Int32 controlId)
        {
            this.Controls.Remove(controlId);
        }
    }
}
