namespace EvteFen.Devices.Zalbevan2Devices
{
    public enum Zalbevan2DeviceControlCode
    {
        /// <summary>
        /// None is -1 so it cannot collide with TouchWheel, which is zero.
        /// </summary>
        None = -1,
        /// <summary>
        /// TouchPanel is 255, outside the 0 to 41 run of physical controls.
        /// </summary>
        TouchPanel = 255,
        TouchWheel = 0,
        LeftEncoder1 = 1,
        LeftEncoder2 = 2,
        LeftEncoder3 = 3,
        RightEncoder1 = 4,
        RightEncoder2 = 5,
        RightEncoder3 = 6,
        RoundButton1 = 7,
        RoundButton2 = 8,
        RoundButton3 = 9,
        RoundButton4 = 10,
        RoundButton5 = 11,
        RoundButton6 = 12,
        RoundButton7 = 13,
        RoundButton8 = 14,
        LeftButton1 = 15,
        LeftButton2 = 16,
        LeftButton3 = 17,
        LeftButton4 = 18,
        LeftButton5 = 19,
        LeftButton6 = 20,
        RightButton1 = 21,
        RightButton2 = 22,
        RightButton3 = 23,
        RightButton4 = 24,
        RightButton5 = 25,
        RightButton6 = 26,
        PadButton1 = 27,
        PadButton2 = 28,
        PadButton3 = 29,
        PadButton4 = 30,
        PadButton5 = 31,
        PadButton6 = 32,
        PadButton7 = 33,
        PadButton8 = 34,
        PadButton9 = 35,
        PadButton10 = 36,
        PadButton11 = 37,
        PadButton12 = 38,
        PadButton13 = 39,
        PadButton14 = 40,
        PadButton15 = 41,
        /// <summary>
        /// LastButton aliases PadButton15 at 41. A loop from 0 to LastButton covers every control
        /// except TouchPanel, and ToString may return either name.
        /// </summary>
        LastButton = 41,

        // Other names the touch consoles' code uses for these controls.
        Screen = TouchWheel,
        TouchGrid = TouchPanel,
        Encoder1 = LeftEncoder1,
        Encoder2 = LeftEncoder2,
        Encoder8 = RightEncoder3,
        Button1 = RoundButton1,
        Button2 = RoundButton2,
        ButtonC = RoundButton8,
        RoundButton12 = RoundButton8,

        // Controls outside the grid.
        ScrollWheel = 42,
        ScrollWheelClick = 43,
        Dpad1 = 44,
        Dpad2 = 45,
        ButtonF = 46,
        Function = ButtonF,
        OptionBack = 47,
        Scrubber = 48,
        KeyLeft0 = 49,
        KeyLeft1 = 50,
        KeyLeft7 = 56,
        KeyRight1 = 57,
        SquareButton1 = 58,
        SquareButton8 = 65,

        /// <summary>
        /// The system keys, Reserved1 (home) to Reserved56; Reserved8 is the long-press key.
        /// </summary>
        Reserved1 = 66,
        Reserved8 = 73,
        Reserved56 = 121,

        /// <summary>
        /// LEDs are addressed by the code of the control they light, as one byte: the chain runs
        /// from the first encoder (Knob1, also the logo end of the chain) to the last control of
        /// each model (Button385 on the Live and Live S, TouchButton369 on the 2, Touch15 on the
        /// stream controller).
        /// </summary>
        Knob1 = LeftEncoder1,
        Knob = LeftEncoder1,
        Logo = LeftEncoder1,
        Encoder1LED = LeftEncoder1,
        Button385 = RoundButton8,
        TouchButton369 = RightEncoder3,
        Touch15 = PadButton15,
        ModeLedA = 122,
        ModeLedB = 123,
        ModeLedF = 124,
        EncoderTapLedBlueVertical = 125,
        LeftButtonLight = 126,
        MiddleButtonLight = 127,
        GreenWheelLight = 128,
        RedWheelLight = 129,

        /// <summary>
        /// The loopback test message, sent with this code as its message type.
        /// </summary>
        Loopback = 0xC8,
    }
}
