/*
 * Gathers telemetry about a firmware update into a FirmwareUpdateData record and writes it out as
 * text. Reset, which the constructor runs, fills in host and software details. The Apply methods
 * then add the package, the device, the result and the log. Save writes each public property of
 * the record as a "Name : value" line and puts the log last under its own heading.
 */
namespace EvteFen
{
    using System;
    using System.IO;
    using System.Reflection;

    using EvteFen.Devices.Zalbevan2Devices;

    /// <summary>
    /// Save writes every public property by reflection, so a property added here appears in saved
    /// reports with no other change.
    /// </summary>
    public class FirmwareUpdateData
    {
        public Boolean PersonalDataConsent { get; set; }
        public DeviceType Type { get; set; }
        public String SubType { get; set; }
        public String McuId { get; set; }
        public String SerialNumber { get; set; }
        public String PackageType { get; set; }
        public String OldVersion { get; set; }
        public String NewVersion { get; set; }
        public String UpdateFileName { get; set; }
        public Int32 ErrorNumber { get; set; }
        public String ErrorMessage { get; set; }
        public String LogFile { get; set; }
        public ZalbevanOperatingSystem OSType { get; set; }
        public String OSVersion { get; set; }
        public ZalbevanSoftwareType ZalbevanType { get; set; }
        public Int32 UpdateDuration { get; set; }
        public String ZalbevanVersion { get; set; }
    }

    public class FirmwareUpdateReport
    {
        private FirmwareUpdateData data;

        public FirmwareUpdateReport() => this.Reset();

        /// <summary>
        /// Starts a new record and drops anything applied before; device, package and result fields
        /// stay at their defaults until applied.
        /// </summary>
        public void Reset()
        {
            this.data = new FirmwareUpdateData();
            this.data.OSType = Helpers.GetOperatingSystem();
            this.data.ZalbevanType = Helpers.ZalbevanSoftwareType;
            this.data.ErrorNumber = 0;
            this.data.OSVersion = Environment.OSVersion.VersionString;
            // Consent is read once per Reset, so a later change is not reflected until the next
            // Reset.
            this.data.PersonalDataConsent = ScarifTelemetry.Instance.PersonalDataConsent;
            this.data.ZalbevanVersion = Helpers.ZalbevanSoftwareVersion.ToString();
        }

        public void ApplySoftwareUpdateInfo(SoftwareUpdateInfo softwareUpdateInfo)
        {
            this.data.PackageType = softwareUpdateInfo.PackageType;
            this.data.NewVersion = softwareUpdateInfo.Version;
            // Keeps only the file name, without its directory.
            this.data.UpdateFileName = Path.GetFileName(softwareUpdateInfo.PackageFilePath);
        }

        public void ApplyDeviceInfo(Zalbevan2Device device)
        {
            this.data.Type = device.Type;
            this.data.OldVersion = device.FirmwareVersionString;
            this.data.SubType = device.SubType.ToString();
            this.data.McuId = ScarifTelemetry.Instance.GetMcuIdString(device);
            this.data.SerialNumber = ScarifTelemetry.Instance.GetSerialNumberHash(device.SerialNumber);
        }

        public void ApplyUpdateResult(Int32 errorNumber, String errorMessage, Int32 updateDuration)
        {
            this.data.ErrorNumber = errorNumber;
            this.data.ErrorMessage = errorMessage;
            this.data.UpdateDuration = updateDuration;
        }

        public void ApplyLog(String log) => this.data.LogFile = log;

        public void Save(String fileName)
        {
            using (var writer = new SafeTextWriter(fileName, writeBom: true))
            {
                var myType = this.data.GetType();
                PropertyInfo[] info = myType.GetProperties();
                foreach (var prop in info)
                {
                    var name = prop.Name;
                    // The log is written after the loop under a "Log:" heading instead of as a
                    // single name and value line.
                    if (name.EqualsNoCase("LogFile"))
                    {
                        continue;
                    }

                    writer.WriteLine($"{name} : {prop.GetValue(this.data, null)}");
                }

                writer.WriteLine("Log:");
                writer.WriteLine(this.data.LogFile);
            }
        }

        /// <summary>
        /// Returns the live record: later Apply calls change it, while Reset swaps in a new object
        /// and leaves this one as it was.
        /// </summary>
        public FirmwareUpdateData ToData() => this.data;
    }
}
