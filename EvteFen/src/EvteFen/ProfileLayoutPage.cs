/*
 * Holds the fixed-size array of controls that makes up one layout page, and reads and writes the
 * action strings stored on each control. Every lookup by index goes through TryGetControl, which
 * logs a warning and reports failure instead of reading past the end. A page can also be tied to a
 * dynamic page by plugin name and page name, matched case-insensitively.
 */
namespace EvteFen
{
    using System;

    public abstract class ProfileLayoutPage<T> : ProfileLayoutItem where T : ProfileLayoutControl
    {
        /// <summary>
        /// Controls stays null until it is assigned through its property.
        /// </summary>
        public ProfileLayoutPage()
        {
        }

        /// <summary>
        /// Every slot gets a fresh T through its parameterless constructor, so no control is null;
        /// for example, a count of 4 gives four separate controls.
        /// </summary>
        public ProfileLayoutPage(Int32 controlCount, String? displayName)
        {
            this.Controls = new T[controlCount];

            for (Int32 i = 0; i < this.Controls.Length; i++)
            {
                this.Controls[i] = Activator.CreateInstance(typeof(T)) as T;
            }

            this.DisplayName = displayName;
        }

        public ProfileLayoutPage(Int32 controlCount, String? displayName, String? dynamicPageName, String? dynamicPagePluginName)
            : this(controlCount, displayName)
        {
            // Missing names only trigger a debug break; the values are still stored as given.
            if (String.IsNullOrEmpty(dynamicPageName) || String.IsNullOrEmpty(dynamicPagePluginName))
            {
                Helpers.BreakInDebug();
            }

            this.DynamicPageName = dynamicPageName;
            this.DynamicPagePluginName = dynamicPagePluginName;
            // A dynamic page starts at page number 0.
            this.DynamicPageNumber = 0;
        }

        public T[] Controls { get; set; }

        public String? DynamicPageName { get; set; }

        public String? DynamicPagePluginName { get; set; }

        public Int32 DynamicPageNumber { get; set; }

        public String? GetAction(Int32 controlIndex, DeviceControlActionType actionType)
        {
            if (this.TryGetControl(controlIndex, out var control))
            {
                return control.GetAction(actionType);
            }

            return null;
        }

        public String? GetPressAction(Int32 controlIndex, Boolean isFnPressed)
        {
            // The Fn state picks the Fn variant of the press action; the rotate getter below does
            // the same for rotation.
            return this.GetAction(controlIndex, isFnPressed ? DeviceControlActionType.FnPressAction : DeviceControlActionType.PressAction);
        }

        public String? GetRotateAction(Int32 controlIndex, Boolean isFnPressed)
        {
            return this.GetAction(controlIndex, isFnPressed ? DeviceControlActionType.FnRotateAction : DeviceControlActionType.RotateAction);
        }

        /// <summary>
        /// Returns false, and changes nothing, when the index is at or beyond the control count.
        /// </summary>
        public Boolean SetAction(Int32 controlIndex, DeviceControlActionType actionType, String action)
        {
            if (this.TryGetControl(controlIndex, out var control))
            {
                control.SetAction(actionType, action);

                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns true as soon as any control matches; controls after the first match are not
        /// checked.
        /// </summary>
        public Boolean HasAction(String actionName, Boolean affectsAllParameters)
        {
            for (var i = 0; i < this.Controls.Length; i++)
            {
                if (this.Controls[i].HasAction(actionName, affectsAllParameters))
                {
                    return true;
                }
            }

            return false;
        }

        public Boolean HasAction(DeviceControlActionType actionType, String actionName, Boolean affectsAllParameters)
        {
            for (var i = 0; i < this.Controls.Length; i++)
            {
                if (this.Controls[i].HasAction(actionType, actionName, affectsAllParameters))
                {
                    return true;
                }
            }

            return false;
        }

        public Boolean IsDynamicPage(String dynamicPagePluginName, String dynamicPageName)
        {
            return this.DynamicPagePluginName.EqualsNoCase(dynamicPagePluginName) && this.DynamicPageName.EqualsNoCase(dynamicPageName);
        }

        private Boolean TryGetControl(Int32 controlIndex, out T control)
        {
            control = null;

            // Only the upper bound is checked; for a 4-control page, index 4 gives a warning
            // naming the range 0 .. 3.
            if (this.Controls.Length <= controlIndex)
            {
                Tracer.Warning($@"Unknown control index {controlIndex} (valid range is 0 .. {this.Controls.Length - 1})");

                return false;
            }

            control = this.Controls[controlIndex];

            return true;
        }
    }
}
