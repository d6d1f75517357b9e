namespace EvteFen.Devices.Zalbevan1Devices
{
    using System;

    /// <summary>
    /// The modifier keys held with a console control in a layout file: Shift and Extra choose the
    /// workspace the control's action goes to.
    /// </summary>
    [Flags]
    public enum DeviceControlModifier
    {
        None = 0,
        Shift = 1,
        Extra = 2,
    }

    /// <summary>
    /// A console control as a layout file names it: the kind of control, its code and the
    /// modifiers held with it. Two controls are the same key of a layout when all three match.
    /// </summary>
    public class DeviceControl : IEquatable<DeviceControl>
    {
        public enum UIControlType
        {
            None = 0,
            Button = 1,
            Encoder = 2,
        }

        public UIControlType ControlType { get; set; }

        public DeviceControlCode Code { get; set; }

        public DeviceControlModifier Modifiers { get; set; }

        public Boolean Equals(DeviceControl other) => other != null && other.ControlType == this.ControlType && other.Code == this.Code && other.Modifiers == this.Modifiers;

        public override Boolean Equals(Object obj) => this.Equals(obj as DeviceControl);

        public override Int32 GetHashCode() => HashCode.Combine(this.ControlType, this.Code, this.Modifiers);

        public override String ToString() => $"{this.ControlType} {this.Code} {this.Modifiers}";
    }
}
