/*
 * Compares control assignments and their action assignments by value. Two nulls count as equal and
 * a single null as unequal.
 */
namespace EvteFen.Devices.Zalbevan7Devices
{
    using System;

    public static class DeviceState72Extensions
    {
        /// <summary>
        /// Action assignments are compared through the overload below, so null action assignments
        /// on both sides also count as equal.
        /// </summary>
        public static Boolean IsSameAs(this DeviceState72ControlAssignment @this, DeviceState72ControlAssignment that)
            => @this == null && that == null
                || @this != null && that != null
                    && @this.ControlId == that.ControlId
                    && @this.PressActionAssignment.IsSameAs(that.PressActionAssignment)
                    && @this.RotateActionAssignment.IsSameAs(that.RotateActionAssignment);

        /// <summary>
        /// Action name and images ignore case, the display name must match exactly, and the
        /// background colour is compared with ==.
        /// </summary>
        public static Boolean IsSameAs(this DeviceState72ControlActionAssignment @this, DeviceState72ControlActionAssignment that)
            => @this == null && that == null
                || @this != null && that != null
                    && @this.ActionName.EqualsNoCase(that.ActionName)
                    && @this.Image.EqualsNoCase(that.Image)
                    && @this.ActiveImage.EqualsNoCase(that.ActiveImage)
                    && @this.DisplayName.EqualsExactly(that.DisplayName)
                    && @this.BackgroundColor == that.BackgroundColor;
    }
}
