/*
 * Bridges the info channel and EasySwitchManager. Incoming updates are deserialized into a device
 * array and handed to the manager. Outgoing switch requests go out as a device-and-channel event
 * named SwitchRequest.
 */
using System;
using Zalbevan;
using EvteFen;

internal class EasySwitchMessageHandler : EvteFenMessageHandler
{
    private readonly EasySwitchManager _manager;

    public EasySwitchMessageHandler(Zalbevan.EvteFen evteFen, EasySwitchManager manager)
        : base(evteFen, null)
    {
        this.ChannelName = "InfoChannel";
        this._manager = manager;
    }

    private object UpdateEasySwitch(ZalbevanMessageRequest request)
    {
        // Returns true only after the manager holds the new list.
        EasySwitchUpdateData result = request.GetDataAsObject<EasySwitchUpdateData>();
        this._manager.UpdateEasySwitch(result.Devices);

        return true;
    }

    public void TriggerEasySwitch(string deviceId, int channel)
    {
        DeviceChannel<String, Int32> switchRequest = new DeviceChannel<String, Int32>(deviceId, channel);
        this.SendEvent("SwitchRequest", switchRequest);
    }

    private class EasySwitchUpdateData
    {
        public EasySwitchDevice[] Devices { get; set; }
    }
}
