namespace EvteFen
{
    using System;

    /// <summary>
    /// The device kinds actions can be offered for, by what the devices have.
    /// </summary>
    public static class DeviceHelpers
    {
        /// <summary>
        /// Every supported device kind that shows images on its buttons (has touch buttons).
        /// </summary>
        public static DeviceType GetDevicesWithDisplay()
        {
            var devices = DeviceType.None;
            foreach (var deviceType in SupportedDevices.DeviceTypes)
            {
                if (SupportedDevices.HasTouchButtons(deviceType))
                {
                    devices |= deviceType;
                }
            }

            return devices;
        }
    }
}
