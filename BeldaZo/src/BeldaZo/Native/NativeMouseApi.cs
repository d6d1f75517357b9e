/*
 * Mouse and event-tap enums: a click-state field ID, button numbers, tap placement, location and
 * options.
 */
namespace BeldaZo.Native
{
    public enum CGEventField : uint {

        kCGMouseEventClickState = 1,
        MouseEventClickState = kCGMouseEventClickState,
    }

    public enum CGMouseButton {

        kCGMouseButtonLeft = 0,
        kCGMouseButtonRight = 1,
        kCGMouseButtonCenter = 2,
        /// <summary>
        /// The short names alias the k-prefixed values, so Left and kCGMouseButtonLeft compare
        /// equal.
        /// </summary>
        Left = kCGMouseButtonLeft,
        Right = kCGMouseButtonRight,
        Center = kCGMouseButtonCenter
    }

    public enum CGEventTapPlacement : uint
    {

        kCGHeadInsertEventTap = 0,
        kCGTailAppendEventTap = 1
    }

    public enum CGEventTapLocation : uint
    {

        kCGHIDEventTap = 0,
        kCGSessionEventTap = 1,
        kCGAnnotatedSessionEventTap = 2,
        /// <summary>
        /// HID aliases kCGHIDEventTap, whose value of 0 is also this enum's default.
        /// </summary>
        HID = kCGHIDEventTap

    }

    public enum CGEventTapOptions : uint
    {

        kCGEventTapOptionDefault = 0,
        kCGEventTapOptionListenOnly = 1
    }
}
