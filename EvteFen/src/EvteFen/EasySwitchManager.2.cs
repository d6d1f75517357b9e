/*
 * Holds the latest set of switchable devices keyed by device id and exposes lookups over it. The
 * message handler it creates pushes full replacement lists through UpdateEasySwitch, and listeners
 * of EasySwitchUpdated are then notified. Switch commands go the other way through the same
 * handler.
 */
namespace EvteFen
{
    using System;
    using System.Linq;
    using System.Collections.Generic;

    public class EasySwitchManager : EvteFenManagerBase
    {
        private readonly DictionaryNoCase<EasySwitchDevice> _easySwitchDevices = new DictionaryNoCase<EasySwitchDevice>();

        public IEnumerable<EasySwitchDevice> Devices => this._easySwitchDevices.Values;

        internal EasySwitchManager(EvteFen evteFen)
            : base(evteFen)
        {
            this.MessageHandler = new EasySwitchMessageHandler(evteFen, this);
        }

        internal EasySwitchMessageHandler MessageHandler { get; }

        public event EventHandler<EasySwitchUpdatedEventArgs> EasySwitchUpdated;

        /// <summary>
        /// Availability means at least one device arrived in the last update, so an empty update
        /// makes this false.
        /// </summary>
        public bool IsAvailable()
        {
            return this._easySwitchDevices.Count > 0;
        }

        public bool HasDevice(String deviceId)
        {
            return this._easySwitchDevices.ContainsKey(deviceId);
        }

        public Boolean TryGetDevice(String deviceId, out EasySwitchDevice device)
        {
            return this._easySwitchDevices.TryGetValueSafe(deviceId, out device);
        }

        public Boolean TryGetDevice(Int32 deviceIndex, out EasySwitchDevice device)
        {
            // Index lookup walks the values with ElementAt, which is a linear scan. Out-of-range
            // indexes, including negative ones, yield null and false.
            if ((deviceIndex >= 0) && (deviceIndex < this._easySwitchDevices.Count))
            {
                device = this._easySwitchDevices.Values.ElementAt(deviceIndex);
                return device != null;
            }

            device = null;
            return false;
        }

        internal void UpdateEasySwitch(IEnumerable<EasySwitchDevice> easySwitch)
        {
            // The new list replaces the old one rather than merging with it, so devices missing
            // from the update disappear from lookups.
            this._easySwitchDevices.Clear();

            foreach (EasySwitchDevice target in easySwitch)
            {
                this._easySwitchDevices.Add(target.DeviceId, target);
            }

            this.EasySwitchUpdated.BeginSafeInvoke(this, new EasySwitchUpdatedEventArgs());
        }

        public void TriggerEasySwitch(String deviceId, int channel)
        {
            this.MessageHandler.TriggerEasySwitch(deviceId, channel);
        }
    }
}
