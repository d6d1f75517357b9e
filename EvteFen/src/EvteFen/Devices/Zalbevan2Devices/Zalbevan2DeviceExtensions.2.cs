using EvteFen.Devices;

namespace EvteFen.Devices.Zalbevan2Devices
{
    public static class Zalbevan2DeviceExtensions
    {
        /// <summary>
        /// The 50 and 60 device types take touch on the wheel, and every other type on the center
        /// display.
        /// </summary>
        public static Zalbevan2DeviceDisplayType GetTouchDisplayType(this DeviceType deviceType)
            => deviceType.IsZalbevan50() || deviceType.IsZalbevan60() ? Zalbevan2DeviceDisplayType.Wheel : Zalbevan2DeviceDisplayType.Center;
    }
}
