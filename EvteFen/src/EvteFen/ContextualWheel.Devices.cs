namespace EvteFen
{
    using System.Linq;

    /// <summary>Whether a device with the wheel and an external wheel device are connected.</summary>
    public partial class ContextualWheel
    {
        /// <summary>
        /// Updates the connection state from the devices the device manager reports and the external
        /// devices counted by <see cref="ExternalDeviceConnected"/> and <see cref="ExternalDeviceDisconnected"/>.
        /// </summary>
        private void CheckDeviceConnection()
        {
            this._isDeviceConnected = this.EvteFen.DeviceManager.EnumerateDevices().Any();
            this._isExternalDeviceConnected = this._externalDevicesConnected > 0;
            Tracer.Trace($"ContextualWheel: device connected {this._isDeviceConnected}, external devices {this._externalDevicesConnected}");
        }
    }
}
