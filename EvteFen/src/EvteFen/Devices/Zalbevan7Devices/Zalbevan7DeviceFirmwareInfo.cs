/*
 * Plain holder for one firmware entry: entity, type, active flag, and version and build both as
 * text and as integers. Zalbevan7Device.Open traces every field.
 */
namespace EvteFen.Devices.Zalbevan7Devices
{
    using System;

    public class Zalbevan7DeviceFirmwareInfo
    {
        public Boolean IsActive { get; set; }

        public String VersionString { get; set; }

        public String BuildString { get; set; }

        public String PrefixString { get; set; }

        public Int32 Version { get; set; }

        public Int32 Build { get; set; }

        public UInt32 Entity { get; set; }

        public UInt32 Type { get; set; }

        public Zalbevan7DeviceFirmwareInfo()
        {
        }
    }
}
