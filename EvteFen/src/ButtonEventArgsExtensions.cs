/*
 * Extension methods let a DeviceButtonEventArgs be asked about its button event directly. Each one
 * passes the args' EventType to the same-named method on DeviceButtonEventExtensions and returns
 * that answer unchanged, so the classification rules live only in that helper.
 */
using Zalbevan;
using EvteFen.Devices;

internal static class ButtonEventArgsExtensions
{
    public static bool IsPress(this DeviceButtonEventArgs args)
    {
        return DeviceButtonEventExtensions.IsPress(args.EventType);
    }

    public static bool IsLongPress(this DeviceButtonEventArgs args)
    {
        return DeviceButtonEventExtensions.IsLongPress(args.EventType);
    }

    public static bool IsRepeatPress(this DeviceButtonEventArgs args)
    {
        return DeviceButtonEventExtensions.IsRepeatPress(args.EventType);
    }

    public static bool IsRelease(this DeviceButtonEventArgs args)
    {
        return DeviceButtonEventExtensions.IsRelease(args.EventType);
    }

    public static bool IsButtonPressed(this DeviceButtonEventArgs args)
    {
        return DeviceButtonEventExtensions.IsButtonPressed(args.EventType);
    }

    public static bool DidButtonStateChange(this DeviceButtonEventArgs args)
    {
        return DeviceButtonEventExtensions.DidButtonStateChange(args.EventType);
    }
}
