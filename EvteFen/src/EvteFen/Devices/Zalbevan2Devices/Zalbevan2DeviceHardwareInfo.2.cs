/*
 * Turns a hardware info record into an MCU id, a CPU id, a debug register value and readable
 * strings for each. The main constructor stores a copy of the record and reads the MCU id, then
 * for a 24-byte record reverses two 4-byte spans in the caller's array and reads them as UInt32
 * values, which on a little-endian machine gives their big-endian value. The byte constructor sets
 * only the device type. The copy constructor reparses a copy of another instance's record and then
 * replaces its device type.
 */
namespace EvteFen.Devices.Zalbevan2Devices
{
    using System;

    public class Zalbevan2DeviceHardwareInfo
    {
        private readonly Byte[] message13;
        private readonly Byte[] mcuId;
        private readonly String mcuIdString;
        private readonly UInt32 cpuId;
        private readonly String cpuIdString;
        private readonly UInt32 dbgMcuRegister;
        private readonly String dbgMcuRegisterString;
        private readonly Byte deviceType;

        public Byte[] Message13 => this.message13;

        public Byte[] McuId => this.mcuId;

        public String McuIdString => this.mcuIdString;

        public UInt32 CpuId => this.cpuId;

        public String CpuIdString => this.cpuIdString;

        public UInt32 DbgMcuRegister => this.dbgMcuRegister;

        public String DbgMcuRegisterString => this.dbgMcuRegisterString;

        public Byte DeviceType => this.deviceType;

        public Zalbevan2DeviceHardwareInfo(Byte[] message13)
        {
            // The stored copy is taken before the Array.Reverse calls below, so Message13 keeps
            // the bytes in their received order.
            this.message13 = message13.CreateDeepCopy(true);

            // The MCU id and its hex string are set before the length check, so a record of any
            // other size still gets them.
            this.mcuId = message13.SubArray(3, 12);
            this.mcuIdString = this.McuId.ToHexString();

            if (message13.Length != 24)
            {
                Tracer.Trace("Unexpected size of hardware info record!");
                // For any size other than 24, the CPU and debug fields stay null or zero, and so
                // does deviceType.
                return;
            }

            // The reversal changes the caller's array in place, not the stored copy.
            System.Array.Reverse(message13, 15, 4);

            this.cpuId = BitConverter.ToUInt32(message13, 15);
            this.cpuIdString = "CPU" + Environment.NewLine;
            // Fields are cut out by shift and mask; for CpuId 0x12345678, bits 20-23 give 3, bits
            // 4-7 give 7 and bits 0-3 give revision 8.
            this.cpuIdString += ((Int32)((this.CpuId >> 24) & 0xFF) == 0x41 ? "Apollo" : "Unknown");
            this.cpuIdString += Environment.NewLine;
            this.cpuIdString += ((this.CpuId >> 20) & 0xF).ToString();
            this.cpuIdString += Environment.NewLine;
            this.cpuIdString += ((Int32)((this.CpuId >> 8) & 0xFF) == 0xC2 ? "Part " : "Unknown");
            this.cpuIdString += ((this.CpuId >> 4) & 0xF).ToString();
            this.cpuIdString += Environment.NewLine + $"Revision {this.CpuId & 0xF}";

            Array.Reverse(message13, 19, 4);
            this.dbgMcuRegister = BitConverter.ToUInt32(message13, 19);

            // The low 12 bits are the device id and the top 16 bits the revision; for 0x10030450
            // the text shows DEV_ID 0x450 and REV_ID 0x1003.
            var devId = this.DbgMcuRegister & 0xFFF;
            this.dbgMcuRegisterString = $"DEV_ID: 0x{devId:X3}";
            if (devId == 0x450)
            {
                this.dbgMcuRegisterString = this.DbgMcuRegisterString + Environment.NewLine + "STM32H753VI";
            }
            else if (devId == 0x483)
            {
                this.dbgMcuRegisterString = this.DbgMcuRegisterString + Environment.NewLine + "STM32H750VB";
            }
            else
            {
                this.dbgMcuRegisterString = this.DbgMcuRegisterString + Environment.NewLine + "Unknown";
            }

            this.dbgMcuRegisterString = this.DbgMcuRegisterString + Environment.NewLine + $"REV_ID: 0x{(this.DbgMcuRegister >> 16) & 0xFFFF:X4}";

            // The device type is the last byte of the 24-byte record.
            this.deviceType = message13[23];
        }

        /// <summary>
        /// Only the device type is set here; every other field stays null or zero.
        /// </summary>
        public Zalbevan2DeviceHardwareInfo(Byte deviceType)
        {
            this.deviceType = deviceType;
        }

        /// <summary>
        /// The record is copied twice, here and again inside the main constructor, and the main
        /// constructor's device type is then overwritten.
        /// </summary>
        public Zalbevan2DeviceHardwareInfo(Zalbevan2DeviceHardwareInfo that, Byte deviceType) : this(that.Message13.CreateDeepCopy(true))
        {
            this.deviceType = deviceType;
        }
    }
}
