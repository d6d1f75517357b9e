namespace EvteFen.Devices.Zalbevan2Devices
{
    /// <summary>
    /// The enum is backed by byte, so each value fits in one byte. None is zero.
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
    }
}
