/*
 * Holds a signed x and y offset for each of four displays, one byte per display, so the whole set
 * travels as a single uint. Unpack and Pack convert between that uint and the byte array in host
 * byte order. ChangeDx and ChangeDy decode both current offsets of a display, add the delta to one
 * of them, and re-encode the byte through SetByte.
 */
namespace EvteFen.Devices.Zalbevan2Devices
{
    using System;
    using System.Text;

    public class Zalbevan2DeviceDisplayCalibration
    {
        /// <summary>
        /// One byte per display, indexed by GetIndex: the low nibble is dx and the high nibble is
        /// dy.
        /// </summary>
        private byte[] _deltas = null; 

        public Zalbevan2DeviceDisplayCalibration()
        {
            this.Clear();  
        }

        public void Clear()
        {
            this._deltas = new byte[4];  
        }

        public void Clear(Zalbevan2DeviceDisplayType displayType)
        {
            this._deltas[this.GetIndex(displayType)] = 0;  
        }

        public void Unpack(uint deltas)
        {
            // Replaces the array instead of writing into it; BitConverter yields exactly four
            // bytes, matching the four display indexes.
            this._deltas = BitConverter.GetBytes(deltas);  
        }

		public uint Pack()
		{
            return BitConverter.ToUInt32(this._deltas, 0);  
		}

        public int GetDx(Zalbevan2DeviceDisplayType displayType)
        {
            return this.GetDelta( this._deltas[this.GetIndex(displayType)] & 0x0F);
        }

        public int GetDy(Zalbevan2DeviceDisplayType displayType)
        {
            return this.GetDelta((this._deltas[this.GetIndex(displayType)] >> 4) & 0x0F) ;
        }

        public void ChangeDx(Zalbevan2DeviceDisplayType displayType, int delta)
        {
            this.SetByte(displayType, this.GetDx(displayType) + delta, this.GetDy(displayType));
        }

        public void ChangeDy(Zalbevan2DeviceDisplayType displayType, int delta)
        {
            this.SetByte(displayType, this.GetDx(displayType),  this.GetDy(displayType)+ delta);
        }

        private void SetByte(Zalbevan2DeviceDisplayType displayType, int dx, int dy)
        {
            // Shift binds tighter than OR, so dy lands in the high nibble: dx -3 gives 0x0B, dy 2
            // gives 0x20, and the stored byte is 0x2B.
            this._deltas[this.GetIndex(displayType)] = (byte)(this.GetBits(dx) | this.GetBits(dy) << 4);
        }

        private byte GetBits(int delta)
        {
            // Sign-magnitude encoding: bit 3 is the sign and bits 0-2 are the magnitude, so the
            // offsets read back run from -7 to 7.
            return (byte)((delta >= 0 ? 0 : 0x08) | Math.Abs(delta));
        }
        private int GetDelta(int bits)
        {
            int delta = bits & 0x07;
            // A nibble of 0x08 has zero magnitude and decodes as 0, so zero has two encodings.
            if ((bits & 0x08) != 0)
            {
                return -delta;
            }
            return delta;
        }

        private int GetIndex(Zalbevan2DeviceDisplayType displayType)
        {
            switch (displayType)
            {
                case Zalbevan2DeviceDisplayType.Left:
                {
                    return 0;
                }
                case Zalbevan2DeviceDisplayType.Center:
                {
                    return 1;
                }
                case Zalbevan2DeviceDisplayType.Right:
                {
                    return 2;
                }
                case Zalbevan2DeviceDisplayType.Knob:
                {
                    return 3;
                }
                default:
                {
                    // Any value other than these four throws.
                    throw new Exception($"Unknown display type {displayType}");
                }
            }
        }

    }
}
