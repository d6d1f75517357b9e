/*
 * Color modes numbered 1 to 9; no member is 0, so a field left at its default value has no name.
 */
namespace EvteFen.Devices.Zalbevan1Devices
{
    public enum Zalbevan1ColorMode
    {
        Hue = 1,
        Sat = 2,
        Lum = 3,
        Bw = 4,
        HueSatFlat = 5,
        Standard = 6,
        Advanced = 7,
        Custom = 8,
        ThousandsOfColors = 9,
    }
}
