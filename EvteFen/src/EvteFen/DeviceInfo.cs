/*
 * Describes a device by type, id, model, firmware version as text and as a Version, and serial
 * number as bytes and as text. Both constructors that take values route them through SetDevice,
 * which stores them and traces each one. The parameterless constructor keeps the placeholder
 * defaults and traces nothing. Subclasses can fill properties through the protected setters and
 * override GetFirmwareUpdateId, which returns null here.
 */
namespace EvteFen
{
    using System;

    public class DeviceInfo
    {
        public DeviceType Type { get; protected set; }
        /// <summary>
        /// These defaults survive only with the parameterless constructor. The other constructors
        /// overwrite them, with null where null is passed.
        /// </summary>
        public String DeviceId { get; protected set; } = "";
        public String DeviceModel { get; protected set; }
        public String FirmwareVersionString { get; protected set; } = "N/A";
        public Version FirmwareVersion { get; protected set; }
        public Byte[] SerialNumber { get; protected set; } = Array.Empty<Byte>();
        public String SerialNumberString { get; protected set; } = "N/A";

        public DeviceInfo()
        {
        }

        public DeviceInfo(DeviceInfo device)
        {
            // Copying reads every property of device, so a null device is rejected first. The
            // serial number array is shared with the source, not duplicated.
            device.CheckNullArgument(nameof(device));

            this.SetDevice(device.Type, device.DeviceId, device.DeviceModel, device.FirmwareVersionString, device.FirmwareVersion, device.SerialNumber, device.SerialNumberString);
        }

        public DeviceInfo(DeviceType type, String deviceId, String deviceModel, String firmwareVersionString, Version firmwareVersion, Byte[] serialNumber, String serialNumberString)
            => this.SetDevice(type, deviceId, deviceModel, firmwareVersionString, firmwareVersion, serialNumber, serialNumberString);

        public virtual String GetFirmwareUpdateId() => null;

        private void SetDevice(DeviceType type, String deviceId, String deviceModel, String firmwareVersionString, Version firmwareVersion, Byte[] serialNumber, String serialNumberString)
        {
            this.Type = type;
            this.DeviceId = deviceId;
            this.DeviceModel = deviceModel;
            this.FirmwareVersionString = firmwareVersionString;
            this.FirmwareVersion = firmwareVersion;
            this.SerialNumber = serialNumber;
            this.SerialNumberString = serialNumberString;

            Tracer.Trace($"{this.Type:G} ({(uint)this.Type}).");
            Tracer.Trace($"Device ID: {this.DeviceId}.");
            Tracer.Trace($"Device model: {this.DeviceModel}.");
            Tracer.Trace($"Firmware version: {this.FirmwareVersionString}.");
            Tracer.Trace($"Firmware version: {this.FirmwareVersion}.");
            // The ?. call makes a null serial number trace as empty text instead of throwing.
            Tracer.Trace($"Serial number: {this.SerialNumber?.ToHexString("")}.");
            Tracer.Trace($"Serial number: {this.SerialNumberString}.");
        }
    }
}
