namespace EvteFen.Devices.Zalbevan2Devices
{
    public static class Zalbevan2DeviceExtensions
    {
        public static Zalbevan2DeviceDisplayType GetTouchDisplayType(this DeviceType deviceType)
        {
            // Zalbevan 50 and 60 devices report the touch5060 screen. All others use Center.
            return deviceType.IsZalbevan50() || deviceType.IsZalbevan60() ? Zalbevan2DeviceDisplayType.touch5060 : Zalbevan2DeviceDisplayType.Center;
        }
    }
}
