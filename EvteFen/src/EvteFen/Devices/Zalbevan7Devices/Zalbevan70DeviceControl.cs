/*
 * Controls of the device: display buttons 0 to 8, page buttons 9 and 10, then Logo at 11, above
 * LastButton.
 */
namespace EvteFen.Devices.Zalbevan7Devices
{
    public enum Zalbevan70DeviceControl
    {
        None = -1,
        FirstDisplayButton = 0,
        LastDisplayButton = 8,
        PreviousPageButton = 9,
        NextPageButton = 10,
        LastButton = 10,
        LastTouchButton = LastDisplayButton,
        PageSwitch = NextPageButton,
        Logo = 11,
    }
}
