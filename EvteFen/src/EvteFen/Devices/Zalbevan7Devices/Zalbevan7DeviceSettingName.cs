/*
 * Device setting names numbered 1 to 4; ReverseClicks, ClickMultiplier and ClicksMultiplier are
 * other names for the encoder settings.
 */
namespace EvteFen.Devices.Zalbevan7Devices
{
    public enum Zalbevan7DeviceSettingName
    {
        None = 0,
        DisplayBrightness = 1,
        EncoderReverseClicks = 2,
        EncoderClicksMultiplier = 3,
        ScaleFactor = 4,
        ReverseClicks = EncoderReverseClicks,
        ClickMultiplier = EncoderClicksMultiplier,
        ClicksMultiplier = EncoderClicksMultiplier,
    }
}
