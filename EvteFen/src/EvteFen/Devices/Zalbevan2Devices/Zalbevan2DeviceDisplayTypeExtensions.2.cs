/*
 * Maps each display type to its pixel size, using constants from KeypadDisplay and WheelDisplay,
 * and tells wheel types apart from the rest. The side slots and the single keypad buttons share
 * one button size, while the whole keypad, the wheel disc and the wheel ring have their own.
 * GetWidth and GetHeight throw the ArgumentException built by GetUnknownDisplayTypeException for
 * any type they do not list, such as Center.
 */
using System;

using Zalbevan.Devices;

namespace EvteFen.Devices.Zalbevan2Devices
{
    public static class Zalbevan2DeviceDisplayTypeExtensions
    {
        public static Int32 GetWidth(this Zalbevan2DeviceDisplayType displayType)
        {
            switch (displayType)
            {
                case Zalbevan2DeviceDisplayType.Left:
                case Zalbevan2DeviceDisplayType.Left2:
                case Zalbevan2DeviceDisplayType.KeypadLeft:
                case Zalbevan2DeviceDisplayType.KeypadRight:
                case Zalbevan2DeviceDisplayType.KeypadButton:
                    return KeypadDisplay.KeypadButtonDisplayWidth;

                case Zalbevan2DeviceDisplayType.Keypad:
                    return KeypadDisplay.KeypadDisplayWidth;

                case Zalbevan2DeviceDisplayType.WheelDisc:
                    return WheelDisplay.WheelDiscWidth;

                // Wheel takes its width from the ring constant but its height from the disc
                // constant, so the two wheel types always report the same height.
                case Zalbevan2DeviceDisplayType.Wheel:
                    return WheelDisplay.WheelRingWidth;

                default:
                    throw GetUnknownDisplayTypeException(displayType);
            }
        }

        public static Int32 GetHeight(this Zalbevan2DeviceDisplayType displayType)
        {
            switch (displayType)
            {
                case Zalbevan2DeviceDisplayType.Left:
                case Zalbevan2DeviceDisplayType.Left2:
                case Zalbevan2DeviceDisplayType.KeypadLeft:
                case Zalbevan2DeviceDisplayType.KeypadRight:
                case Zalbevan2DeviceDisplayType.KeypadButton:
                    return KeypadDisplay.KeypadButtonDisplayHeight;

                case Zalbevan2DeviceDisplayType.Keypad:
                    return KeypadDisplay.KeypadDisplayHeight;

                case Zalbevan2DeviceDisplayType.Wheel:
                case Zalbevan2DeviceDisplayType.WheelDisc:
                    return WheelDisplay.WheelDiscHeight;

                default:
                    throw GetUnknownDisplayTypeException(displayType);
            }
        }

        /// <summary>
        /// Only builds the exception and does not throw it, so each caller writes throw in its
        /// default branch and the stack trace points at that switch.
        /// </summary>
        internal static Exception GetUnknownDisplayTypeException(this Zalbevan2DeviceDisplayType displayType)
            => new ArgumentException($"Internal error: Unexpected display type {displayType}.", nameof(displayType));

        /// <summary>
        /// True only for Wheel and WheelDisc; every other value, including ones the size methods
        /// reject, gives false.
        /// </summary>
        public static Boolean IsWheel(this Zalbevan2DeviceDisplayType displayType)
            => displayType == Zalbevan2DeviceDisplayType.Wheel    ||
               displayType == Zalbevan2DeviceDisplayType.WheelDisc;
    }
}
