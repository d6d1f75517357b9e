namespace EvteFen.Devices.Zalbevan7Devices
{
    /// <summary>
    /// The settings the extended family's device manager applies to its devices when they change.
    /// </summary>
    public static class Zalbevan7DeviceSettingType
    {
        public const Zalbevan7DeviceSettingName DisplayBrightness = Zalbevan7DeviceSettingName.DisplayBrightness;

        public const Zalbevan7DeviceSettingName ScaleFactor = Zalbevan7DeviceSettingName.ScaleFactor;
    }
}
