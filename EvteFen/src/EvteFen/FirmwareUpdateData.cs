namespace EvteFen {
    using System;
    using System.IO;
    using System.Reflection;

    using EvteFen.Devices.Zalbevan2Devices;

    using Newtonsoft.Json.Linq;

    // Data structure for Firmware update telemetry
    public class FirmwareUpdateData {
        // True if user agrees to telemetry collection
        public Boolean PersonalDataConsent { get; set; }

        public DeviceType Type { get; set; }

        // Device subtype
        public String SubType { get; set; }

        // The unique identification number of MCU in the device
        public String McuId { get; set; }

        // Hash of the serial number of the device to be updated
        public String SerialNumber { get; set; }

        // Type of firmware package to install
        public String PackageType { get; set; }

        // Current version of firmware on device
        public String OldVersion { get; set; }

        // New version of device firmware to update to
        public String NewVersion { get; set; }

        // Name of the firmware update package used for this update, if any
        public String UpdateFileName { get; set; }

        // Overall result of software update (0 = success, other values mean error)
        public Int32 ErrorNumber { get; set; }

        // Failure reason of update
        public String ErrorMessage { get; set; }

        // Log of the update event flow
        public String LogFile { get; set; }

        // Operating System type of user's computer
        public ZalbevanOperatingSystem OSType { get; set; }

        // Operating System Version of user's computer
        public String OSVersion { get; set; }

        // Zalbevan software type installed
        public ZalbevanSoftwareType ZalbevanType { get; set; }

        // Duration between update start and update failure or success
        public Int32 UpdateDuration { get; set; }

        // Version of Zalbevan software installed
        public String ZalbevanVersion { get; set; }

        public FirmwareUpdateData() {
        }
    }

    /// <summary>
    /// Builds one firmware update telemetry record step by step; call Reset before reusing it for
    /// another update.
    /// </summary>
    public class FirmwareUpdateReport {
        private FirmwareUpdateData data = null;

        public FirmwareUpdateReport() {
            this.Reset();
        }

        /// <summary>
        /// Records consent and the host OS and software details at the moment of reset, not at save
        /// time.
        /// </summary>
        public void Reset() {
            this.data = new FirmwareUpdateData();
            this.data.PersonalDataConsent = ScarifTelemetry.Instance.PersonalDataConsent;
            this.data.ErrorNumber = 0;
            this.data.OSType = Helpers.GetOperatingSystem();
            this.data.OSVersion = Environment.OSVersion.VersionString;
            this.data.ZalbevanType = Helpers.ZalbevanSoftwareType;
            this.data.ZalbevanVersion = Helpers.ZalbevanSoftwareVersion.ToString();
        }

        public void ApplySoftwareUpdateInfo(SoftwareUpdateInfo softwareUpdateInfo) {
            this.data.PackageType = softwareUpdateInfo.PackageType;
            this.data.UpdateFileName = Path.GetFileName(softwareUpdateInfo.PackageFilePath);
            this.data.NewVersion = softwareUpdateInfo.Version;
        }

        public void ApplyDeviceInfo(Zalbevan2Device device) {
            this.data.Type = device.Type;
            this.data.OldVersion = device.FirmwareVersionString;
            // Only a hash of the serial number is stored in the record.
            this.data.SerialNumber = ScarifTelemetry.Instance.GetSerialNumberHash(device.SerialNumber);
            this.data.SubType = device.SubType.ToString();
            this.data.McuId = ScarifTelemetry.Instance.GetMcuIdString(device);
        }

        public void ApplyUpdateResult(Int32 errorNumber, String errorMessage, Int32 updateDuration) {
            this.data.ErrorNumber = errorNumber;
            this.data.ErrorMessage = errorMessage;
            this.data.UpdateDuration = updateDuration;
        }

        public void ApplyLog(String log) {
            this.data.LogFile = log;
        }

        public void Save(String fileName) {
            using (var writer = new SafeTextWriter(fileName)) {
                // Writes one "Name = value" line per public property; a null value prints as an
                // empty string after "=".
                foreach (PropertyInfo propertyInfo in this.data.GetType().GetProperties()) {
                    var name = propertyInfo.Name;
                    // The log is left out of the property lines and written in full after a blank
                    // line, keeping the header block short.
                    if (name.EqualsNoCase(nameof(this.data.LogFile))) {
                        continue;
                    }
                    writer.WriteLine($"{name} = {propertyInfo.GetValue(this.data)}");
                }

                writer.WriteLine();
                writer.WriteLine(this.data.LogFile);
            }
        }

        /// <summary>
        /// Returns the live record, not a copy, so later Apply calls change what the caller holds.
        /// </summary>
        public FirmwareUpdateData ToData() {
            return this.data;
        }
    }
}
