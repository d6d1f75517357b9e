/*
 * Extension methods that let a DeviceButtonEventArgs be asked about presses, releases and state
 * changes directly. Each one forwards to the same-named method on the event's EventType value, so
 * the rules live there.
 */
using Zalbevan;
using EvteFen.Devices;

internal static class ButtonEventHelper
{
    public static bool IsPress(this DeviceButtonEventArgs buttonEvent) => buttonEvent.EventType.IsPress();

    public static bool IsLongPress(this DeviceButtonEventArgs buttonEvent) => buttonEvent.EventType.IsLongPress();

    public static bool IsRepeatPress(this DeviceButtonEventArgs buttonEvent) => buttonEvent.EventType.IsRepeatPress();

    public static bool IsRelease(this DeviceButtonEventArgs buttonEvent) => buttonEvent.EventType.IsRelease();

    public static bool IsButtonPressed(this DeviceButtonEventArgs buttonEvent) => buttonEvent.EventType.IsButtonPressed();

    public static bool DidButtonStateChange(this DeviceButtonEventArgs buttonEvent) => buttonEvent.EventType.DidButtonStateChange();
}
