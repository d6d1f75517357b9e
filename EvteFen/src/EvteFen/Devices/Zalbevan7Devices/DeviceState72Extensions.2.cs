/*
 * Compares control and action assignments by value. Two nulls count as equal, and a null against a
 * non-null counts as unequal.
 */
namespace EvteFen.Devices.Zalbevan7Devices
{
    using System;
    using Zalbevan;

    public static class DeviceState72Extensions
    {
        public static Boolean IsSameAs(this DeviceState72ControlAssignment @this, DeviceState72ControlAssignment that)
        {
            if ((@this == null) && (that == null))
            {
                return true;
            }

            // Both action assignments are compared with the overload below, so a null action
            // assignment on both sides still matches.
            return (@this != null)
                && (that != null)
                && (@this.ControlId == that.ControlId)
                && @this.PressActionAssignment.IsSameAs(that.PressActionAssignment)
                && @this.RotateActionAssignment.IsSameAs(that.RotateActionAssignment);
        }

        public static Boolean IsSameAs(this DeviceState72ControlActionAssignment @this, DeviceState72ControlActionAssignment that)
        {
            if ((@this == null) && (that == null))
            {
                return true;
            }

            // Action names and image names ignore case, the display name must match exactly, and
            // colours are compared with ==.
            return (@this != null)
                && (that != null)
                && @this.ActionName.EqualsNoCase(that.ActionName)
                && @this.DisplayName.EqualsExactly(that.DisplayName)
                && @this.Image.EqualsNoCase(that.Image)
                && @this.ActiveImage.EqualsNoCase(that.ActiveImage)
                && (@this.BackgroundColor == that.BackgroundColor);
        }
    }
}
