/*
 * Decodes a device info response into hardware identifiers and readable text. The byte-array
 * constructor always takes the 12 bytes from index 3 as the MCU id. It fills the CPU id, debug
 * register and device type only when the response is exactly 24 bytes. The other constructors
 * either set only the device type or rebuild from another instance's stored message and replace
 * its device type.
 */
namespace EvteFen.Devices.Zalbevan2Devices
{
    using System;

    public class Zalbevan2DeviceHardwareInfo
    {
        public Byte[] Message13 { get; }

        public Byte[] McuId { get; }

        public String McuIdString { get; }

        public UInt32 CpuId { get; }

        public String CpuIdString { get; }

        public UInt32 DbgMcuRegister { get; }

        public String DbgMcuRegisterString { get; }

        public Byte DeviceType { get; }

        public Zalbevan2DeviceHardwareInfo(Byte[] message13)
        {
            this.Message13 = message13.CreateDeepCopy(true);

            this.McuId = message13.SubArray(3, 12);
            this.McuIdString = this.McuId.ToHexString("");

            // With any other length, CpuId, DbgMcuRegister and DeviceType stay zero and both
            // description strings stay null.
            if (message13.Length != 24)
            {
                Tracer.Trace("Cannot create a Zalbevan2DeviceHardwareInfo from the GetDeviceInfo response");
                return;
            }

            // The four bytes are reversed inside the passed array itself, so BitConverter, which
            // reads in host byte order, yields the big-endian value on a little-endian host.
            Array.Reverse(message13, 15, 4);
            this.CpuId = BitConverter.ToUInt32(message13, 15);
            this.CpuIdString = "\nCPU ID: ";
            this.CpuIdString += ((this.CpuId >> 24) & 0xFF) == 0x0A ? "STM32F4xx" : "unknown";

            this.CpuIdString += " Rev ";
            this.CpuIdString += (this.CpuId >> 16) & 0x0F;
            this.CpuIdString += " Ext ";
            this.CpuIdString += ((this.CpuId >> 8) & 0xFF) == 0x0A ? "STM32F405/407" : "unknown";
            this.CpuIdString += (this.CpuId >> 4) & 0x0F;
            this.CpuIdString += $" Minor {this.CpuId & 0x0F}";

            Array.Reverse(message13, 19, 4);
            this.DbgMcuRegister = BitConverter.ToUInt32(message13, 19);

            // The low 12 bits pick the name, and bits 16 to 27 are printed as the revision.
            var code = this.DbgMcuRegister & 0xFFF;
            this.DbgMcuRegisterString = $"\nDevice ID: 0x{code:X3} ";
            switch (code)
            {
                case 0x413: this.DbgMcuRegisterString += "STM32F405/F407/F415/F417"; break;
                case 0x441: this.DbgMcuRegisterString += "STM32F412xE/xG"; break;
                default: this.DbgMcuRegisterString += "unknown"; break;
            }

            this.DbgMcuRegisterString += $", Rev_ID: 0x{(this.DbgMcuRegister >> 16) & 0xFFF:X4}";

            this.DeviceType = message13[23];
        }

        /// <summary>
        /// Every other property is left null or zero.
        /// </summary>
        public Zalbevan2DeviceHardwareInfo(Byte deviceType) => this.DeviceType = deviceType;

        public Zalbevan2DeviceHardwareInfo(Zalbevan2DeviceHardwareInfo that, Byte deviceType)
            : this(that.Message13.CreateDeepCopy(true)) => this.DeviceType = deviceType;
    }
}
