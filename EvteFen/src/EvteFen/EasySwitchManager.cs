/*
 * Keeps the current set of devices keyed by device id and tells subscribers when that set is
 * replaced. Data flows in through EasySwitchMessageHandler.UpdateEasySwitch, which reads a
 * DeviceListPayload from a request and hands its Devices to the manager. The manager then swaps
 * out its whole collection and raises EasySwitchUpdated through Helpers.BeginInvoke. Commands flow
 * out the other way: TriggerEasySwitch goes through the handler, which sends a "TriggerEasySwitch"
 * event carrying a device and channel pair. The manager creates its handler in its constructor and
 * passes itself in, so the handler can push updates back.
 */
namespace EvteFen
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using EvteFen = global::Zalbevan.EvteFen;

    public class EasySwitchManager : EvteFenManagerBase
    {
        private readonly DictionaryNoCase<EasySwitchDevice> _devices = new DictionaryNoCase<EasySwitchDevice>();
        private readonly EasySwitchMessageHandler _messageHandler;

        public event EventHandler<EasySwitchUpdatedEventArgs> EasySwitchUpdated;

        internal EasySwitchMessageHandler MessageHandler => this._messageHandler;

        public IEnumerable<EasySwitchDevice> Devices => this._devices.Values;

        internal EasySwitchManager(EvteFen evteFen) : base(evteFen) =>
            this._messageHandler = new EasySwitchMessageHandler(evteFen, this);

        /// <summary>
        /// Availability means only that the last update delivered at least one device.
        /// </summary>
        public Boolean IsAvailable() => this._devices.Count > 0;

        public Boolean HasDevice(String deviceId) => this._devices.ContainsKey(deviceId);

        public Boolean TryGetDevice(String deviceId, out EasySwitchDevice device) =>
            this._devices.TryGetValueSafe(deviceId, out device);

        public Boolean TryGetDevice(Int32 deviceIndex, out EasySwitchDevice device)
        {
            if ((deviceIndex >= 0) && (deviceIndex < this._devices.Count))
            {
                // The index follows the dictionary's enumeration order, and ElementAt walks the
                // values to reach it, so each lookup costs time in proportion to the index.
                device = this._devices.Values.ElementAt(deviceIndex);
                return device != null;
            }
            device = null;
            return false;
        }

        internal void UpdateEasySwitch(IEnumerable<EasySwitchDevice> easySwitchDevices)
        {
            // Clearing first means a device missing from the new list disappears, because each
            // update replaces the whole set. A null sequence would throw in the foreach after the
            // clear, which would leave the manager empty.
            this._devices.Clear();
            foreach (EasySwitchDevice typedValue in easySwitchDevices)
            {
                this._devices.Add(typedValue.DeviceId, typedValue);
            }

            // Copying the event to a local means an unsubscribe between the null check and the
            // call cannot leave a null delegate to invoke.
            var invocationList = this.EasySwitchUpdated;
            if (invocationList != null)
            {
                Helpers.BeginInvoke(invocationList, this, new EasySwitchUpdatedEventArgs());
            }
        }

        public void TriggerEasySwitch(String deviceId, Int32 channel) =>
            this.MessageHandler.TriggerEasySwitch(deviceId, channel);
    }
}

internal class EasySwitchMessageHandler : EvteFen.EvteFenMessageHandler
{
    private readonly EvteFen.EasySwitchManager _easysSwitchManager;

    public EasySwitchMessageHandler(Zalbevan.EvteFen evteFen, EvteFen.EasySwitchManager EasySwitchManager)
        : base(evteFen, null)
    {
        // Sets the channel this handler works on.
        this.ChannelName = "EasySwitch";
        this._easysSwitchManager = EasySwitchManager;
    }

    private System.Object UpdateEasySwitch(ZalbevanMessageRequest messageRequest)
    {
        var messagePayload = messageRequest.GetDataAsObject<DeviceListPayload>();
        this._easysSwitchManager.UpdateEasySwitch(messagePayload.Devices);
        // The result goes back as a boxed true once the manager has taken the list.
        return true;
    }

    public void TriggerEasySwitch(System.String deviceId, System.Int32 channel)
    {
        // The device id and the channel travel together as one pair in the event payload.
        var paramAndOptions = new DeviceChannelPair<System.String, System.Int32>(deviceId, channel);
        base.SendEvent("TriggerEasySwitch", paramAndOptions);
    }

    private class DeviceListPayload
    {
        public EvteFen.EasySwitchDevice[] Devices { get; set; }
    }
}

namespace EvteFen
{
    using System;

    public class EasySwitchUpdatedEventArgs : EventArgs { }
}
