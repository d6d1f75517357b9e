/*
 * Connection event data for a remote device that adds the model, firmware version and serial
 * number strings. All three are set once in the constructor through a tuple assignment and are
 * exposed read-only.
 */
namespace EvteFen.Devices
{
    using System;

    public class RemoteDeviceConnectedEventArgs : DeviceConnectedEventArgs
    {
        public string DeviceModel => this.deviceModel;

        public string FirmwareVersion => this.firmwareVersion;

        public string SerialNumber => this.serialNumber;

        public RemoteDeviceConnectedEventArgs(Int64 timeStamp, DeviceType deviceType, String deviceId, String deviceModel, String firmwareVersion, String serialNumber)
            : base(timeStamp, deviceType, deviceId) => (this.deviceModel, this.firmwareVersion, this.serialNumber) = (deviceModel, firmwareVersion, serialNumber);

        private readonly String deviceModel;

        private readonly String firmwareVersion;

        private readonly String serialNumber;
    } // end class
} // end namespace
