/*
 * Gives the width and height of each display type and says whether it is a wheel. GetWidth and
 * GetHeight switch over the same eight types and build their error through one shared helper,
 * while IsWheel answers false instead of throwing. A caller pairs the two size methods to get a
 * full size; for example, Center gives 360 by 270 and Dial gives 240 by 240.
 */
namespace EvteFen.Devices.Zalbevan2Devices
{
    using System;

    /// <summary>
    /// Screen and dial sizes for each display type. Any type not listed throws an
    /// ArgumentException.
    /// </summary>
    public static class Zalbevan2DeviceDisplayTypeExtensions
    {
        public static Int32 GetWidth(this Zalbevan2DeviceDisplayType displayType)
        {
            switch (displayType)
            {
                // Center and touch5060 are 360 wide, and Left, Right and ButtonLC5060 are
                // 60. All five share a height of 270.
                case Zalbevan2DeviceDisplayType.Center:
                case Zalbevan2DeviceDisplayType.touch5060:
                    {
                        return 360;
                    }

                // The wheel types are square, 240 by 240. This is the same set that IsWheel
                // reports.
                case Zalbevan2DeviceDisplayType.Knob:
                case Zalbevan2DeviceDisplayType.Crown:
                case Zalbevan2DeviceDisplayType.Dial:
                    {
                        return 240;
                    }

                case Zalbevan2DeviceDisplayType.Left:
                case Zalbevan2DeviceDisplayType.Right:
                case Zalbevan2DeviceDisplayType.ButtonLC5060:
                    {
                        return 60;
                    }

                default:
                    {
                        // Any value not listed, including one outside the enum's defined members,
                        // ends here, so a new display type needs a case in both GetWidth and
                        // GetHeight.
                        throw displayType.GetUnknownDisplayTypeException();
                    }
            }
        }

        public static Int32 GetHeight(this Zalbevan2DeviceDisplayType displayType)
        {
            switch (displayType)
            {
                case Zalbevan2DeviceDisplayType.Center:
                case Zalbevan2DeviceDisplayType.touch5060:
                case Zalbevan2DeviceDisplayType.Left:
                case Zalbevan2DeviceDisplayType.Right:
                case Zalbevan2DeviceDisplayType.ButtonLC5060:
                    {
                        return 270;
                    }

                case Zalbevan2DeviceDisplayType.Knob:
                case Zalbevan2DeviceDisplayType.Crown:
                case Zalbevan2DeviceDisplayType.Dial:
                    {
                        // This matches GetWidth for the same three types, so every wheel is
                        // square.
                        return 240;
                    }

                default:
                    {
                        throw displayType.GetUnknownDisplayTypeException();
                    }
            }
        }

        /// <summary>
        /// The exception is only built here, not thrown. Each caller writes throw on the result, so
        /// every default branch still ends its method. The reported parameter name is displayType.
        /// </summary>
        internal static Exception GetUnknownDisplayTypeException(this Zalbevan2DeviceDisplayType displayType)
        {
            return new ArgumentException($"Unknown display type {displayType}.", nameof(displayType));
        }

        /// <summary>
        /// True only for Knob, Crown and Dial.
        /// </summary>
        public static Boolean IsWheel(this Zalbevan2DeviceDisplayType displayType)
        {
            // Unlike the size methods, this never throws. Any value outside the three wheel types,
            // undefined ones included, gives false.
            switch (displayType)
            {
                case Zalbevan2DeviceDisplayType.Knob:
                case Zalbevan2DeviceDisplayType.Crown:
                case Zalbevan2DeviceDisplayType.Dial:
                    return true;
                default:
                    return false;
            }
        }

    }
}
