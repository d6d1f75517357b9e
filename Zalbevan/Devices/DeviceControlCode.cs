/*
 * Names every control of the console family by the number the device reports it with, and gives
 * the assignable buttons and dials a short name through ControlCodes. The extension methods sort a
 * code into knobs or wheels by comparing numbers, so the tests depend on where each member sits in
 * the enum.
 */
namespace Zalbevan
{
    using System;

    /// <summary>
    /// The controls of the console family (Zalbevan1 devices). The device reports a control by
    /// this number (below 127). The order matters: the trackball and arrow controls come first
    /// (up to <see cref="ARight"/>), then the keys, then the buttons and dials.
    /// </summary>
    public enum DeviceControlCode
    {
        /// <summary>
        /// At -1, None lies below Up (0) and outside both ranges the extension methods test, so
        /// IsCrop and IsColorWheel answer false for it and a reported 0 stays a real control.
        /// </summary>
        None = -1,

        // Trackball, arrows and their diagonals.
        Up = 0,
        /// <summary>
        /// Every member after Up takes the previous value plus one, so Right is 1 and ARight is 6.
        /// Inserting a member here shifts every later code, and with it the codes the device is
        /// matched against.
        /// </summary>
        Right,
        Down,
        Left,
        DownRight,
        ALeft,
        ARight,

        // Keys.
        Clock,
        Alpha,
        Beta,
        Gamma,
        Omega,
        Soft,
        /// <summary>
        /// Fn is 13, Fn1 to Fn5 are 14 to 18, and the long variants follow at 19 to 23, so each
        /// FnNLong equals FnN plus 5.
        /// </summary>
        Fn,
        Fn1,
        Fn2,
        Fn3,
        Fn4,
        Fn5,
        Fn1Long,
        Fn2Long,
        Fn3Long,
        Fn4Long,
        Fn5Long,
        Power,
        UserPage,
        Custom,
        HueFlat,
        Standard,
        Button,
        Advanced,

        // General and audio buttons.
        Button01,
        Button02,
        Button03,
        Button04,
        Button05,
        Button06,
        Button07,
        Button08,
        Button09,
        Button10,
        Button11,
        Button12,
        Button13,
        Button14,
        Button15,
        /// <summary>
        /// AudioButton01 is 46, straight after Button15 at 45. The audio buttons run to 54, and
        /// Knob01 starts at 55.
        /// </summary>
        AudioButton01,
        AudioButton02,
        AudioButton03,
        AudioButton04,
        AudioButton05,
        AudioButton06,
        AudioButton07,
        AudioButton08,
        AudioButton09,

        // Dials.
        Knob01,
        Knob02,
        Knob03,
        Knob04,
        Knob05,
        Knob06,
        Knob07,
        Knob08,
        Knob09,
        /// <summary>
        /// VideoJog is 64 and AudioRing 65, directly after Knob09 at 63. The knob range therefore
        /// ends before the wheels, and the two tests never both answer true.
        /// </summary>
        VideoJog,
        AudioRing,
    }

    /// <summary>
    /// The console's assignable controls by name (the buttons and dials that a profile page holds).
    /// </summary>
    public static class ControlCodes
    {
        /// <summary>
        /// These are C# constants, so callers compile their numeric values in. Renumbering the enum
        /// means rebuilding those callers as well. The 35 names cover the general buttons, audio
        /// buttons, knobs and wheels; the arrows and keys have none here.
        /// </summary>
        public const DeviceControlCode Button01 = DeviceControlCode.Button01;
        public const DeviceControlCode Button02 = DeviceControlCode.Button02;
        public const DeviceControlCode Button03 = DeviceControlCode.Button03;
        public const DeviceControlCode Button04 = DeviceControlCode.Button04;
        public const DeviceControlCode Button05 = DeviceControlCode.Button05;
        public const DeviceControlCode Button06 = DeviceControlCode.Button06;
        public const DeviceControlCode Button07 = DeviceControlCode.Button07;
        public const DeviceControlCode Button08 = DeviceControlCode.Button08;
        public const DeviceControlCode Button09 = DeviceControlCode.Button09;
        public const DeviceControlCode Button10 = DeviceControlCode.Button10;
        public const DeviceControlCode Button11 = DeviceControlCode.Button11;
        public const DeviceControlCode Button12 = DeviceControlCode.Button12;
        public const DeviceControlCode Button13 = DeviceControlCode.Button13;
        public const DeviceControlCode Button14 = DeviceControlCode.Button14;
        public const DeviceControlCode Button15 = DeviceControlCode.Button15;
        public const DeviceControlCode AudioButton01 = DeviceControlCode.AudioButton01;
        public const DeviceControlCode AudioButton02 = DeviceControlCode.AudioButton02;
        public const DeviceControlCode AudioButton03 = DeviceControlCode.AudioButton03;
        public const DeviceControlCode AudioButton04 = DeviceControlCode.AudioButton04;
        public const DeviceControlCode AudioButton05 = DeviceControlCode.AudioButton05;
        public const DeviceControlCode AudioButton06 = DeviceControlCode.AudioButton06;
        public const DeviceControlCode AudioButton07 = DeviceControlCode.AudioButton07;
        public const DeviceControlCode AudioButton08 = DeviceControlCode.AudioButton08;
        public const DeviceControlCode AudioButton09 = DeviceControlCode.AudioButton09;
        public const DeviceControlCode Knob01 = DeviceControlCode.Knob01;
        public const DeviceControlCode Knob02 = DeviceControlCode.Knob02;
        public const DeviceControlCode Knob03 = DeviceControlCode.Knob03;
        public const DeviceControlCode Knob04 = DeviceControlCode.Knob04;
        public const DeviceControlCode Knob05 = DeviceControlCode.Knob05;
        public const DeviceControlCode Knob06 = DeviceControlCode.Knob06;
        public const DeviceControlCode Knob07 = DeviceControlCode.Knob07;
        public const DeviceControlCode Knob08 = DeviceControlCode.Knob08;
        public const DeviceControlCode Knob09 = DeviceControlCode.Knob09;
        public const DeviceControlCode VideoJog = DeviceControlCode.VideoJog;
        public const DeviceControlCode AudioRing = DeviceControlCode.AudioRing;
    }

    /// <summary>
    /// IsCrop is a range test from Knob01 to Knob09, so any value from 55 to 63 passes, including
    /// an integer cast to the enum. IsColorWheel instead compares against its two members one by
    /// one.
    /// </summary>
    public static class DeviceControlCodeExtensions
    {
        /// <summary>The knobs (potentiometers on the models that have them).</summary>
        public static Boolean IsCrop(this DeviceControlCode controlCode) => controlCode >= DeviceControlCode.Knob01 && controlCode <= DeviceControlCode.Knob09;

        /// <summary>The wheels (the jog wheel and the ring).</summary>
        public static Boolean IsColorWheel(this DeviceControlCode controlCode) => controlCode == DeviceControlCode.VideoJog || controlCode == DeviceControlCode.AudioRing;
    }
}
