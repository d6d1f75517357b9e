namespace EvteFen.Devices.Zalbevan2Devices
{
    using System;

    /// <summary>
    /// The touch consoles' screen geometry: the middle slice of the full LCD surface is the touch
    /// display between the side strips.
    /// </summary>
    public static class ZalbevanConfiguration
    {
        public static Int32 FullLcdSurfaceMiddleSliceWidth => Zalbevan2DeviceDisplayType.Center.GetWidth();

        public static Int32 FullLcdSurfaceMiddleSliceHeight => Zalbevan2DeviceDisplayType.Center.GetHeight();
    }
}
