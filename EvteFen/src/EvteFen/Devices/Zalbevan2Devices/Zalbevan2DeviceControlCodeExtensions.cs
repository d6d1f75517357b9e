/*
 * Extension methods that sort control codes into groups by comparing their enum values with the
 * first and last member of each group. They also turn a code into its zero-based position within
 * its group.
 */
namespace EvteFen.Devices.Zalbevan2Devices
{
    using System;

    public static class Zalbevan2DeviceControlCodeExtensions
    {
        public static Boolean IsTouchWheel(this Zalbevan2DeviceControlCode controlCode)
        {
            return controlCode == Zalbevan2DeviceControlCode.TouchWheel;
        }

        public static Boolean IsEncoder(this Zalbevan2DeviceControlCode controlCode)
        {
            // Any code whose value lies between Encoder1 and Encoder8 counts, so each group relies
            // on its enum values being contiguous.
            return controlCode >= Zalbevan2DeviceControlCode.Encoder1 && controlCode <= Zalbevan2DeviceControlCode.Encoder8;
        }

        public static Int32 GetEncoderIndex(this Zalbevan2DeviceControlCode controlCode)
        {
            // Offset from Encoder1: with consecutive values, Encoder1 gives 0 and Encoder8 gives
            // 7. There is no range check, so call IsEncoder first.
            return controlCode - Zalbevan2DeviceControlCode.Encoder1;
        }

        public static Boolean IsRoundButton(this Zalbevan2DeviceControlCode controlCode)
        {
            return controlCode >= Zalbevan2DeviceControlCode.RoundButton1 && controlCode <= Zalbevan2DeviceControlCode.RoundButton12;
        }

        public static Int32 GetRoundButtonIndex(this Zalbevan2DeviceControlCode controlCode)
        {
            // Same offset scheme: with consecutive values, RoundButton12 gives 11.
            return controlCode - Zalbevan2DeviceControlCode.RoundButton1;
        }

        public static Boolean IsSquareButton(this Zalbevan2DeviceControlCode controlCode)
        {
            return controlCode >= Zalbevan2DeviceControlCode.SquareButton1 && controlCode <= Zalbevan2DeviceControlCode.SquareButton8;
        }

        public static Int32 GetSquareButtonIndex(this Zalbevan2DeviceControlCode controlCode)
        {
            return controlCode - Zalbevan2DeviceControlCode.SquareButton1;
        }

        public static Boolean IsPadButton(this Zalbevan2DeviceControlCode controlCode)
        {
            // Spans PadButton1 to PadButton15, fifteen codes when the values are consecutive.
            return controlCode >= Zalbevan2DeviceControlCode.PadButton1 && controlCode <= Zalbevan2DeviceControlCode.PadButton15;
        }

        public static Int32 GetPadButtonIndex(this Zalbevan2DeviceControlCode controlCode)
        {
            return controlCode - Zalbevan2DeviceControlCode.PadButton1;
        }
    }
}
