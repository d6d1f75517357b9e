/*
 * Packs a device serial number's fields into a fixed-length byte array and reads them back, so the
 * raw bytes and the separate properties describe the same serial number. Both constructors run
 * Pack and Unpack, but in opposite orders. As a result, Value is always an array that Pack built,
 * with the class's own structure version in its first slot. The device subtype is kept beside the
 * bytes, not inside them, and only affects the text prefix. ToString builds display text from that
 * prefix plus formatted fields, and IsSet checks whether a raw array looks like a filled-in serial
 * number.
 */
using System;

namespace EvteFen.Devices.Zalbevan1Devices
{
    public class SerialNumber16
    {
        /// <summary>
        /// Shared array size: Pack allocates exactly this many bytes, and Unpack and IsSet reject
        /// arrays of any other length.
        /// </summary>
        public static int Length
        {
            get
            {
                return SerialNumber16.length;
            }
        }

        /// <summary>
        /// The getter hands out the stored array itself, so a caller that edits its bytes changes
        /// Value without updating the unpacked properties.
        /// </summary>
        public byte[] Value
        {
            get
            {
                return this.value;
            }
            private set
            {
                this.value = value;
            }
        }

        public byte StructureVersion
        {
            get
            {
                return this.structureVersion;
            }
        }

        public byte DeviceVersionMajor
        {
            get
            {
                return this.deviceVersionMajor;
            }
            private set
            {
                this.deviceVersionMajor = value;
            }
        }

        public byte DeviceVersionMinor
        {
            get
            {
                return this.deviceVersionMinor;
            }
            private set
            {
                this.deviceVersionMinor = value;
            }
        }

        public byte Year
        {
            get
            {
                return this.year;
            }
            private set
            {
                this.year = value;
            }
        }

        public byte WeekNumber
        {
            get
            {
                return this.weekNumber;
            }
            private set
            {
                this.weekNumber = value;
            }
        }

        public byte ComputerId
        {
            get
            {
                return this.computerId;
            }
            private set
            {
                this.computerId = value;
            }
        }

        public ushort SequenceNumber
        {
            get
            {
                return this.sequenceNumber;
            }
            private set
            {
                this.sequenceNumber = value;
            }
        }

        public ushort BatchNumber
        {
            get
            {
                return this.batchNumber;
            }
            private set
            {
                this.batchNumber = value;
            }
        }

        public Zalbevan1DeviceSubType DeviceSubType
        {
            get
            {
                return this.deviceSubType;
            }
            private set
            {
                this.deviceSubType = value;
            }
        }

        public string DeviceSubTypeString
        {
            get
            {
                Zalbevan1DeviceSubType zalbevan1DeviceSubType = this.DeviceSubType;
                int subType = (int)zalbevan1DeviceSubType;
                // Maps the subtype's integer value to a label; two subtype values share the second
                // label, and any value not matched here falls through to the last lookup.
                if (subType == EmbeddedData.GetIntValue(125)) return global::StringResources.Lookup(96405);
                if (subType == EmbeddedData.GetIntValue(225) || subType == EmbeddedData.GetIntValue(89)) return global::StringResources.Lookup(96529);
                if (subType == EmbeddedData.GetIntValue(177)) return global::StringResources.Lookup(96568);
                return global::StringResources.Lookup(96420);
            }
        }

        /// <summary>
        /// Pack runs first and Unpack then reads the fresh array back, so the properties hold
        /// exactly what was stored; there is no range check beyond the byte and ushort parameter
        /// types.
        /// </summary>
        public SerialNumber16(
            byte deviceVersionMajor,
            byte deviceVersionMinor,
            byte year,
            byte weekNumber,
            byte computerId,
            ushort sequenceNumber,
            ushort batchNumber,
            Zalbevan1DeviceSubType deviceSubType
        )
        {
            this.Pack(deviceVersionMajor, deviceVersionMinor, year, weekNumber, computerId, sequenceNumber, batchNumber);
            this.Unpack(this.Value);
            this.DeviceSubType = deviceSubType;
        }

        /// <summary>
        /// Unpack reads the caller's array, then Pack builds a new one from those fields. The
        /// caller's array is not kept, and its first byte is replaced by this class's structure
        /// version.
        /// </summary>
        public SerialNumber16(byte[] value, Zalbevan1DeviceSubType deviceSubType)
        {
            this.Unpack(value);
            this.Pack(this.DeviceVersionMajor, this.DeviceVersionMinor, this.Year, this.WeekNumber, this.ComputerId, this.SequenceNumber, this.BatchNumber);
            this.DeviceSubType = deviceSubType;
        }

        /// <summary>
        /// Each call allocates a new array, so any array handed out earlier by Value is left
        /// unchanged; each ushort field is split across two slots via HighByte and LowByte.
        /// </summary>
        private void Pack(byte versionMajor, byte versionMinor, byte packYear, byte week, byte computer, ushort sequence, ushort batch)
        {
            this.Value = new byte[SerialNumber16.Length];
            this.Value[EmbeddedData.GetIntValue(0)] = this.StructureVersion;
            this.Value[EmbeddedData.GetIntValue(1)] = versionMajor;
            this.Value[EmbeddedData.GetIntValue(9)] = versionMinor;
            this.Value[EmbeddedData.GetIntValue(13)] = packYear;
            this.Value[EmbeddedData.GetIntValue(18)] = week;
            this.Value[EmbeddedData.GetIntValue(19)] = computer;
            this.Value[EmbeddedData.GetIntValue(20)] = SerialNumber16.HighByte(sequence);
            this.Value[EmbeddedData.GetIntValue(21)] = SerialNumber16.LowByte(sequence);
            this.Value[EmbeddedData.GetIntValue(17)] = SerialNumber16.HighByte(batch);
            this.Value[EmbeddedData.GetIntValue(139)] = SerialNumber16.LowByte(batch);
        }

        /// <summary>
        /// Reads every field except the structure-version slot, which is never copied into a
        /// property. A wrong length throws ArgumentException, and a null array fails at the Length
        /// access.
        /// </summary>
        private void Unpack(byte[] data)
        {
            if (data.Length != SerialNumber16.Length)
            {
                throw new ArgumentException();
            }
            this.DeviceVersionMajor = data[EmbeddedData.GetIntValue(1)];
            this.DeviceVersionMinor = data[EmbeddedData.GetIntValue(9)];
            this.Year = data[EmbeddedData.GetIntValue(13)];
            this.WeekNumber = data[EmbeddedData.GetIntValue(18)];
            this.ComputerId = data[EmbeddedData.GetIntValue(19)];
            this.SequenceNumber = SerialNumber16.CombineBytes(data[EmbeddedData.GetIntValue(20)], data[EmbeddedData.GetIntValue(21)]);
            this.BatchNumber = SerialNumber16.CombineBytes(data[EmbeddedData.GetIntValue(17)], data[EmbeddedData.GetIntValue(139)]);
        }

        /// <summary>
        /// Every byte field uses the same resource format string, while sequence and batch use
        /// their own formats with a resource separator between them.
        /// </summary>
        public override string ToString()
        {
            return this.DeviceSubTypeString
                + this.DeviceVersionMajor.ToString(global::StringResources.Lookup(97099))
                + this.DeviceVersionMinor.ToString(global::StringResources.Lookup(97099))
                + this.Year.ToString(global::StringResources.Lookup(97099))
                + this.WeekNumber.ToString(global::StringResources.Lookup(97099))
                + this.ComputerId.ToString(global::StringResources.Lookup(97099))
                + this.SequenceNumber.ToString(global::StringResources.Lookup(97089))
                + global::StringResources.Lookup(97094)
                + this.BatchNumber.ToString(global::StringResources.Lookup(97092));
        }

        /// <summary>
        /// Goes through the byte-array constructor, so an array of the wrong length throws here
        /// rather than returning text.
        /// </summary>
        public static string ToString(byte[] value, Zalbevan1DeviceSubType deviceSubType)
        {
            return new SerialNumber16(value, deviceSubType).ToString();
        }

        /// <summary>
        /// The first byte must reach the same embedded value this class writes as its structure
        /// version, and it must differ from a second embedded value. The loop then returns early at
        /// the first byte that is neither zero nor that second value. The early return and both
        /// fall-through returns are each formed by comparing an embedded constant with zero.
        /// </summary>
        public static bool IsSet(byte[] value)
        {
            if (value != null && value.Length == SerialNumber16.Length && value[EmbeddedData.GetIntValue(0)] >= EmbeddedData.GetIntValue(67))
            {
                if (EmbeddedData.GetIntValue(89) != value[EmbeddedData.GetIntValue(0)])
                {
                    for (int i2 = EmbeddedData.GetIntValue(0); i2 < SerialNumber16.Length; i2 += EmbeddedData.GetIntValue(1))
                    {
                        if (value[i2] != EmbeddedData.GetIntValue(89) && value[i2] != 0)
                        {
                            return EmbeddedData.GetIntValue(1) != 0;
                        }
                    }
                    return EmbeddedData.GetIntValue(0) != 0;
                }
            }
            return EmbeddedData.GetIntValue(0) != 0;
        }

        private byte[] value;
        private byte deviceVersionMajor;
        private byte deviceVersionMinor;
        private byte year;
        private byte weekNumber;
        private byte computerId;
        private ushort sequenceNumber;
        private ushort batchNumber;
        private Zalbevan1DeviceSubType deviceSubType;
        /// <summary>
        /// Has no setter; Pack writes it into the first slot of Value, and Unpack never reads that
        /// slot back.
        /// </summary>
        private readonly byte structureVersion = (byte)EmbeddedData.GetIntValue(67);
        private static readonly int length = EmbeddedData.GetIntValue(93);

        /// <summary>
        /// HighByte and LowByte split a ushort for Pack, and CombineBytes joins the two bytes again
        /// for Unpack, using the same shift amount as HighByte.
        /// </summary>
        internal static byte HighByte(ushort word) { return (byte)(word >> EmbeddedData.GetIntValue(17) & EmbeddedData.GetIntValue(89)); }
        internal static byte LowByte(ushort word) { return (byte)(word & EmbeddedData.GetIntValue(89)); }
        internal static ushort CombineBytes(byte high, byte low) { return (ushort)(high << EmbeddedData.GetIntValue(17) | low); }
    }
}
