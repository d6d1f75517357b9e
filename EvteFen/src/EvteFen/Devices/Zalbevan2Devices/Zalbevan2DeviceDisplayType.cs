/*
 * Display targets and screen areas of the touch consoles, backed by a byte so every value fits in
 * one byte (0 to 255). Rectangular and Center are the same value as Touch, and Round and Knob the
 * same as Wheel.
 */
namespace EvteFen.Devices.Zalbevan2Devices
{
    /// <summary>
    /// With the byte base type, a cast to byte keeps each value exactly, and a member above 0xFF
    /// would not compile.
    /// </summary>
    public enum Zalbevan2DeviceDisplayType : byte
    {
        None = 0,
        Touch = 0x41,
        Left = 0x4C,
        Right = 0x52,
        Wheel = 0x57,
        TouchDirect = 0x4D,
        WheelDirect = 0x4F,
        TouchCompressed = 0x43,
        WheelCompressed = 0x44,
        TouchDirect888 = 0x38,

        // Other names of the touch display and the round wheel display.
        Rectangular = Touch,
        /// <summary>
        /// Aliases compare equal to their target, so a switch cannot hold separate cases for Touch
        /// and Center.
        /// </summary>
        Center = Touch,
        Round = Wheel,
        Knob = Wheel,

        // Displays and screen areas of the other touch console models.
        Main = 0x61,
        /// <summary>
        /// Codes from 0x61 to 0x7B run one after another, one per display or screen area.
        /// </summary>
        Encoder = 0x62,
        Crown = 0x64,
        Dial = 0x65,
        Middle = 0x66,
        Top = 0x67,
        Bottom = 0x68,
        Buttons = 0x69,
        Pets = 0x6A,
        LeftKnob = 0x6B,
        TopKnob = 0x6C,
        RightKnob = 0x6D,
        MiniDisplayLeft = 0x6E,
        MiniDisplayRight = 0x6F,
        MiniDisplayTop = 0x70,
        ExternalDisplay = 0x71,
        ExternalTouchButton = 0x72,
        LeftCenterRight = 0x73,
        Widget1 = 0x74,
        Widget5 = 0x75,
        Widget6 = 0x76,
        WheelLogo = 0x77,
        WheelFull = 0x78,
        ExtendedWheel = 0x79,
        ButtonLC5060 = 0x7A,
        touch5060 = 0x7B,
    }
}
