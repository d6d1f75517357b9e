namespace EvteFen.Devices.Zalbevan1Devices
{
    public enum Zalbevan1Led
    {
        /// <summary>
        /// The numbering differs from Zalbevan1ColorMode, so never cast between the two.
        /// </summary>
        Hue = 4,
        Sat = 3,
        Lum = 2,
        CustomMode = 1,
        Custom = CustomMode,
        AllLedsOff = 0,
        Standard = 5,
        HueFlat = 6,
        Advanced = 7,
    }
}
