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
        LastButton = 41
    }
}
