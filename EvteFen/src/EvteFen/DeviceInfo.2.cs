/*
 * Describes a connected device: its type, id, model, firmware version as text and as a Version,
 * and serial number as bytes and as text. Each constructor that takes values sends them through
 * SetDevice, which assigns each property and writes it to the trace log. Subclasses can set
 * properties through the protected setters and override GetFirmwareUpdateId.
 */
namespace EvteFen
{
    using System;

    public class DeviceInfo
    {

        public DeviceType Type { get; protected set; }

        public String DeviceId { get; protected set; } = "";

        public String DeviceModel { get; protected set; }

        public String FirmwareVersionString { get; protected set; } = "UNKNOWN";

        public Version FirmwareVersion { get; protected set; }

        public Byte[] SerialNumber { get; protected set; } = Array.Empty<Byte>();

        public String SerialNumberString { get; protected set; } = "UNKNOWN";

        /// <summary>
        /// Keeps the defaults: an empty DeviceId and serial array, "UNKNOWN" text fields, and a
        /// null model and firmware version.
        /// </summary>
        public DeviceInfo()
        {
        }

        public DeviceInfo(DeviceInfo device)
        {
            device.CheckNullArgument(nameof(device));

            // The new object shares the source's SerialNumber array rather than copying it.
            this.SetDevice(device.Type, device.DeviceId, device.DeviceModel, device.FirmwareVersionString, 
                device.FirmwareVersion, device.SerialNumber, device.SerialNumberString);
        }

        public DeviceInfo(DeviceType type, String deviceId, String deviceModel, String firmwareVersionString,
            Version firmwareVersion, Byte[] serialNumber, String serialNumberString)
        {
            // Every value given, null included, replaces the property defaults.
            this.SetDevice(type, deviceId, deviceModel, firmwareVersionString, firmwareVersion,
                serialNumber, serialNumberString);
        }

        public virtual String GetFirmwareUpdateId() => null;
        
        private void SetDevice(DeviceType type, String deviceId, String deviceModel, String firmwareVersionString,
            Version firmwareVersion, Byte[] serialNumber, String serialNumberString)
        {
            this.Type = type;
            // The type is logged as at least two hex digits followed by its name, so a value of 10
            // logs "0x0A".
            Tracer.Trace($"Device: Type = 0x{(UInt32)this.Type:X2} ({this.Type})");

            this.DeviceId = deviceId;
            Tracer.Trace($"Device: DeviceId = {this.DeviceId}");

            this.DeviceModel = deviceModel;
            Tracer.Trace($"Device: DeviceModel = {this.DeviceModel}");

            this.FirmwareVersionString = firmwareVersionString;
            Tracer.Trace($"Device: FirmwareVersionString = {this.FirmwareVersionString}");

            this.FirmwareVersion = firmwareVersion;
            Tracer.Trace($"Device: FirmwareVersion = {this.FirmwareVersion}");

            this.SerialNumber = serialNumber;
            // A null serial number logs an empty value instead of throwing.
            Tracer.Trace($"Device: SerialNumber = {this.SerialNumber?.ToHexString()}");

            this.SerialNumberString = serialNumberString;
            Tracer.Trace($"Device: SerialNumberString = {this.SerialNumberString}");
        }
    }
}
