/*
 * Lets a remote source push button and encoder events into an implementer, one method per event
 * kind.
 */
#nullable enable


namespace EvteFen.Devices.Zalbevan3Devices
{
    public interface IRemoteDeviceEventHandler
    {
        void InvokeButtonEvent(DeviceButtonEventArgs e);
        void InvokeEncoderEvent(DeviceEncoderEventArgs e);
    }
}
