using System;

/// <summary>The data of the TriggerEasySwitch event (EasySwitchMessageHandler): the device and the channel to switch it to.</summary>
internal class DeviceChannelPair<TDevice, TChannel>
{
    public DeviceChannelPair(TDevice deviceId, TChannel channel)
    {
        this.DeviceId = deviceId;
        this.Channel = channel;
    }

    public TDevice DeviceId { get; }

    public TChannel Channel { get; }
}
