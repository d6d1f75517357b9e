/*
 * Extension methods that test which group of controls a Zalbevan2DeviceControlCode belongs to
 * (touch wheel, encoders, round, square or pad buttons) and convert a code into its zero-based
 * position within that group.
 */
using System;
using EvteFen.Devices.Zalbevan2Devices;

namespace EvteFen.Devices.Zalbevan2Devices
{
    public static class Zalbevan2DeviceControlCodeExtensions
    {
        public static Boolean IsTouchWheel(this Zalbevan2DeviceControlCode controlCode)
        {
            return controlCode == Zalbevan2DeviceControlCode.Touch_Wheel;
        }

        public static Boolean IsEncoder(this Zalbevan2DeviceControlCode controlCode)
        {
            // The range test relies on Encoder_1 through Encoder_12 being consecutive ascending
            // enum values.
            return controlCode >= Zalbevan2DeviceControlCode.Encoder_1 && controlCode <= Zalbevan2DeviceControlCode.Encoder_12;
        }

        public static Int32 GetEncoderIndex(this Zalbevan2DeviceControlCode controlCode)
        {
            // Encoder_1 gives 0 and Encoder_12 gives 11. There is no range check, so callers
            // should test IsEncoder first.
            return controlCode - Zalbevan2DeviceControlCode.Encoder_1;
        }

        public static Boolean IsRoundButton(this Zalbevan2DeviceControlCode controlCode)
        {
            return controlCode >= Zalbevan2DeviceControlCode.Round_1 && controlCode <= Zalbevan2DeviceControlCode.Round_8;
        }

        public static Int32 GetRoundButtonIndex(this Zalbevan2DeviceControlCode controlCode)
        {
            return controlCode - Zalbevan2DeviceControlCode.Round_1;
        }

        public static Boolean IsSquareButton(this Zalbevan2DeviceControlCode controlCode)
        {
            return controlCode >= Zalbevan2DeviceControlCode.Square_1 && controlCode <= Zalbevan2DeviceControlCode.Square_8;
        }

        public static Int32 GetSquareButtonIndex(this Zalbevan2DeviceControlCode controlCode)
        {
            return controlCode - Zalbevan2DeviceControlCode.Square_1;
        }

        public static Boolean IsPadButton(this Zalbevan2DeviceControlCode controlCode)
        {
            // There are fifteen pads, so GetPadButtonIndex yields 0 through 14 for codes that pass
            // this test.
            return controlCode >= Zalbevan2DeviceControlCode.Pad_1 && controlCode <= Zalbevan2DeviceControlCode.Pad_15;
        }

        public static Int32 GetPadButtonIndex(this Zalbevan2DeviceControlCode controlCode)
        {
            return controlCode - Zalbevan2DeviceControlCode.Pad_1;
        }
    }
}
