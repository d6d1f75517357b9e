/*
 * Packs device version, year, week, computer id and two 16-bit counters into a fixed 16-byte
 * serial number, reads them back, and formats them as a display string that starts with a label
 * for the device subtype. Both constructors run Pack and Unpack in turn, so Value and the field
 * properties always describe the same bytes. The subtype is kept beside the bytes and is never
 * written into Value. The static helpers let callers format or test a raw array without keeping an
 * instance.
 */
#nullable enable

namespace EvteFen.Devices.Zalbevan1Devices
{
    using System;

    public class SerialNumber16
    {
        private const Int32 Length16 = 16;

        private const Int32 _structureVersionPosition = 0;

        private const Int32 _deviceVersionMajorPosition = 1;

        private const Int32 _deviceVersionMinorPosition = 2;

        private const Int32 _yearPosition = 3;

        private const Int32 _weekNumberPosition = 4;

        private const Int32 _computerIdPosition = 5;

        /// <summary>
        /// Sequence and batch numbers are stored big-endian, high byte first: 0x1234 puts 0x12 at
        /// offset 6 and 0x34 at offset 7.
        /// </summary>
        private const Int32 _sequenceNumberPositionHi = 6;

        private const Int32 _sequenceNumberPositionLo = 7;

        private const Int32 _batchNumberPositionHi = 8;

        private const Int32 _batchNumberPositionLo = 9;

        public byte[] Value { get; private set; }

        public byte StructureVersion { get { return this._structureVersion; } }

        public byte DeviceVersionMajor { get; private set; }

        public byte DeviceVersionMinor { get; private set; }

        public byte Year { get; private set; }

        public byte WeekNumber { get; private set; }

        public byte ComputerId { get; private set; }

        public UInt16 SequenceNumber { get; private set; }

        public UInt16 BatchNumber { get; private set; }

        public Zalbevan1DeviceSubType DeviceSubType { get; private set; }

        /// <summary>
        /// This is the prefix used by ToString; any subtype outside the three named ones falls to
        /// the default and shows N/A.
        /// </summary>
        public String DeviceSubTypeString
        {
            get
            {
                switch (this.DeviceSubType)
                {
                    case Zalbevan1DeviceSubType.Smart:
                        return "Rev 01";

                    case Zalbevan1DeviceSubType.MCC:
                        return "MCC";

                    case Zalbevan1DeviceSubType.Prototype:
                        return "Beta";

                    case Zalbevan1DeviceSubType.Unknown:
                    default:
                        return "N/A";
                }
            }
        }

        /// <summary>
        /// Field initializers run before constructor bodies, so Pack already sees 0x42 here and
        /// writes it to offset 0 of every packed array.
        /// </summary>
        private readonly byte _structureVersion = 0x42;

        public static Int32 Length { get { return Length16; } }

        public SerialNumber16(byte deviceVersionMajor, byte deviceVersionMinor, byte year, byte weekNumber, byte computerId, ushort sequenceNumber, ushort batchNumber, Zalbevan1DeviceSubType deviceSubType)
        {
            this.Pack(deviceVersionMajor, deviceVersionMinor, year, weekNumber, computerId, sequenceNumber, batchNumber);
            this.Unpack(this.Value);
            this.DeviceSubType = deviceSubType;
        }

        /// <summary>
        /// Unpack checks the length and reads the fields, then Pack rebuilds Value as a new array
        /// from them. The caller's byte 0 and offsets 10 to 15 are therefore replaced by 0x42 and
        /// zeros. A null array throws NullReferenceException at data.Length.
        /// </summary>
        public SerialNumber16(byte[] value, Zalbevan1DeviceSubType deviceSubType)
        {
            this.Unpack(value);
            this.Pack(this.DeviceVersionMajor, this.DeviceVersionMinor, this.Year, this.WeekNumber, this.ComputerId, this.SequenceNumber, this.BatchNumber);
            this.DeviceSubType = deviceSubType;
        }

        private void Pack(byte versionMajor, byte versionMinor, byte year, byte weekNumber, byte computerId, UInt16 sequenceNumber, UInt16 batchNumber)
        {
            this.Value = new Byte[Length]; // Empty sequence
            this.Value[_structureVersionPosition] = this.StructureVersion;
            this.Value[_deviceVersionMajorPosition] = versionMajor;
            this.Value[_deviceVersionMinorPosition] = versionMinor;
            this.Value[_yearPosition] = year;
            this.Value[_weekNumberPosition] = weekNumber;
            this.Value[_computerIdPosition] = computerId;
            this.Value[_sequenceNumberPositionHi] = ExtractHighByte(sequenceNumber);
            this.Value[_sequenceNumberPositionLo] = ExtractLowByte(sequenceNumber);
            this.Value[_batchNumberPositionHi] = ExtractHighByte(batchNumber);
            this.Value[_batchNumberPositionLo] = ExtractLowByte(batchNumber);
        }

        private void Unpack(byte[] data)
        {
            // Offset 0 is never read here, so the structure version in the input is neither
            // checked nor kept.
            if (data.Length != Length)
            {
                throw new ArgumentException();
            }

            this.DeviceVersionMajor = data[_deviceVersionMajorPosition];
            this.DeviceVersionMinor = data[_deviceVersionMinorPosition];
            this.Year = data[_yearPosition];
            this.WeekNumber = data[_weekNumberPosition];
            this.ComputerId = data[_computerIdPosition];
            this.SequenceNumber = CombineBytes(data[_sequenceNumberPositionHi], data[_sequenceNumberPositionLo]);
            this.BatchNumber = CombineBytes(data[_batchNumberPositionHi], data[_batchNumberPositionLo]);
        }

        internal static byte ExtractHighByte(ushort value)
        {
            return (byte)((value & 0xff00) >> 8);
        }

        internal static byte ExtractLowByte(ushort value)
        {
            return (byte)(value & 0xff);
        }

        internal static ushort CombineBytes(byte high, byte low)
        {
            // High 0x12 and low 0x34 give 0x1234 (4660), which reverses ExtractHighByte and
            // ExtractLowByte.
            return (ushort)((high << 8) | low);
        }

        public override string ToString()
        {
            // The 0# format pads to at least two digits. Smart, version 1.2, year 9, week 7,
            // computer 3, sequence 42 and batch 5 give Rev 010102090703000042-00005.
            return $"{this.DeviceSubTypeString}{this.DeviceVersionMajor:0#}{this.DeviceVersionMinor:0#}{this.Year:0#}{this.WeekNumber:0#}{this.ComputerId:0#}{this.SequenceNumber:000000}-{this.BatchNumber:00000}";
        }

        public static string ToString(Byte[] value, Zalbevan1DeviceSubType deviceSubType)
        {
            return new SerialNumber16(value, deviceSubType).ToString();
        }

        /// <summary>
        /// Returns false for null or non-16-byte input. From 0x42 upward, only the first byte
        /// decides: the result is true unless that byte is 0x58. Below 0x42, the array counts as
        /// set if any byte is neither 0x00 nor 0x58, so an all-zero array gives false and one
        /// ending in 0x01 gives true.
        /// </summary>
        public static Boolean IsSet(Byte[] value)
        {
            if (value == null || value.Length != Length)
            {
                return false;
            }

            if (value[0] >= 0x42)
            {
                return value[0] != 0x58;
            }

            for (Int32 i = 0; i < Length; i++)
            {
                if (value[i] != 0x58 && value[i] != 0x00)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
