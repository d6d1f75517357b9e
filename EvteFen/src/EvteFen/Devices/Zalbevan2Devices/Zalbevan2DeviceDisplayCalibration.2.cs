/*
 * Holds per-display calibration offsets as four bytes, which round-trip through a single UInt32
 * via Pack and Unpack. Each byte stores an x offset in its low nibble and a y offset in its high
 * nibble. Both use sign and magnitude, with bit 3 as the sign, so a readable offset lies in -7..7.
 * ChangeDx and ChangeDy read both offsets of a display, adjust one of them and rewrite the whole
 * byte.
 */
using System;

namespace EvteFen.Devices.Zalbevan2Devices
{
    public class Zalbevan2DeviceDisplayCalibration
    {
        /// <summary>
        /// One byte per display slot, chosen by GetIndex; Unpack replaces the array rather than
        /// filling the existing one.
        /// </summary>
        private Byte[] Deltas;

        public Zalbevan2DeviceDisplayCalibration()
        {
            this.Clear();
        }

        public void Clear()
            => this.Deltas = new Byte[4];

        public void Clear(Zalbevan2DeviceDisplayType displayType)
            => this.Deltas[this.GetIndex(displayType)] = 0;

        // Methods

        public void Unpack(UInt32 deltas)
            => this.Deltas = BitConverter.GetBytes(deltas);

        /// <summary>
        /// BitConverter uses the machine byte order, so on little-endian hosts the Left slot (index
        /// 0) is the least significant byte.
        /// </summary>
        public UInt32 Pack()
            => BitConverter.ToUInt32(this.Deltas, 0);

        public Int32 GetDx(Zalbevan2DeviceDisplayType displayType)
            => this.GetDelta((Int32)(this.Deltas[this.GetIndex(displayType)] & 0b00001111));

        public Int32 GetDy(Zalbevan2DeviceDisplayType displayType)
            => this.GetDelta((Int32)((this.Deltas[this.GetIndex(displayType)] >> 4) & 0b00001111));

        public void ChangeDx(Zalbevan2DeviceDisplayType displayType, Int32 delta)
            => this.SetByte(displayType, this.GetDx(displayType) + delta, this.GetDy(displayType));

        public void ChangeDy(Zalbevan2DeviceDisplayType displayType, Int32 delta)
            => this.SetByte(displayType, this.GetDx(displayType), this.GetDy(displayType) + delta);

        /// <summary>
        /// Example: dx -2 and dy 3 give 0b1010 | 0b0011_0000, the byte 0x3A; GetDx then reads the
        /// low nibble 0xA back as -2.
        /// </summary>
        private void SetByte(Zalbevan2DeviceDisplayType displayType, Int32 dx, Int32 dy)
            => this.Deltas[this.GetIndex(displayType)] = (Byte)(this.GetBits(dx) | (this.GetBits(dy) << 4));

        private Byte GetBits(Int32 delta)
            => (Byte)((delta >= 0 ? 0 : 0b00001000) | Math.Abs(delta));

        /// <summary>
        /// A sign bit with zero magnitude (0b1000) decodes to 0, the same as 0b0000.
        /// </summary>
        private Int32 GetDelta(Int32 bits)
        {
            var delta = bits & 0b00000111;

            if ((bits & 0b00001000) != 0)
            {
                return -delta;
            }

            return delta;
        }

        /// <summary>
        /// Only four display types have a slot; any other, such as Wheel or Keypad, throws here,
        /// including when reached through Clear(displayType), GetDx or ChangeDy.
        /// </summary>
        private Int32 GetIndex(Zalbevan2DeviceDisplayType displayType)
        {
            if (displayType == Zalbevan2DeviceDisplayType.Left)

            {
                return 0;
            }

            if (displayType == Zalbevan2DeviceDisplayType.Left2)
            {
                return 1;
            }

            if (displayType == Zalbevan2DeviceDisplayType.KeypadLeft)
            {
                return 2;
            }

            if (displayType == Zalbevan2DeviceDisplayType.WheelDisc)
            {
                return 3;
            }

            throw new Exception($"Not supported: {displayType}");
        }
    }
}
