/*
 * Assembles an outgoing message in a fixed-size byte array. The constructor writes the length into
 * byte 0 and the type into byte 1, and sets a cursor to 3. Each Append method writes at the cursor
 * and advances it, so calls must follow wire order, and bytes never appended stay zero.
 */
namespace EvteFen.Devices.Zalbevan2Devices
{
    using System;

    public class Zalbevan2DeviceMessageRequest
    {
        /// <summary>
        /// The next write position is not bounds-checked, so writing past the array's end throws.
        /// </summary>
        private Int32 append8Point;

        public Byte MessageType { get; }

        public Byte[] Message { get; }

        public Zalbevan2DeviceMessageRequest(Byte messageType, Int32 messageLength)
        {
            this.MessageType = messageType;
            this.Message = new Byte[messageLength];

            // Byte 0 holds the total length capped at 255: a 58-byte request stores 58 and a
            // 300-byte one stores 0xFF, while byte 2 stays zero.
            this.Message[0] = (Byte)(messageLength > 0xFF ? 0xFF : messageLength);
            this.Message[1] = this.MessageType;

            this.append8Point = 3;
        }

        public void Append(params Byte[] bytes)
        {
            // Buffer.BlockCopy throws if the bytes do not fit between the cursor and the array's
            // end.
            Buffer.BlockCopy(bytes, 0, this.Message, this.append8Point, bytes.Length);
            this.append8Point += bytes.Length;
        }

        public void Append8(Byte value)
        {
            this.Message[this.append8Point] = value;
            this.append8Point += 1;
        }

        /// <summary>
        /// Writes the low 16 bits: 0x1234 becomes 12 34 when big-endian and 34 12 otherwise.
        /// </summary>
        public void Append16(Int32 value, Boolean bigEndian = true)
        {
            if (bigEndian)
            {
                this.Message[this.append8Point] = (Byte)((value >> 8) & 0xFF);
                this.append8Point++;

                this.Message[this.append8Point] = (Byte)(value & 0xFF);
                this.append8Point++;
            }
            else
            {
                this.Message[this.append8Point] = (Byte)(value & 0xFF);
                this.append8Point++;

                this.Message[this.append8Point] = (Byte)((value >> 8) & 0xFF);
                this.append8Point++;
            }
        }

        /// <summary>
        /// 0x11223344 becomes 11 22 33 44 when big-endian and 44 33 22 11 otherwise.
        /// </summary>
        public void Append32(UInt32 value, Boolean bigEndian = true)
        {
            if (bigEndian)
            {
                this.Message[this.append8Point] = (Byte)((value >> 24) & 0xFF);
                this.append8Point++;

                this.Message[this.append8Point] = (Byte)((value >> 16) & 0xFF);
                this.append8Point++;

                this.Message[this.append8Point] = (Byte)((value >> 8) & 0xFF);
                this.append8Point++;

                this.Message[this.append8Point] = (Byte)(value & 0xFF);
                this.append8Point++;
            }
            else
            {
                this.Message[this.append8Point] = (Byte)(value & 0xFF);
                this.append8Point++;

                this.Message[this.append8Point] = (Byte)((value >> 8) & 0xFF);
                this.append8Point++;

                this.Message[this.append8Point] = (Byte)((value >> 16) & 0xFF);
                this.append8Point++;

                this.Message[this.append8Point] = (Byte)((value >> 24) & 0xFF);
                this.append8Point++;
            }
        }
    }
}
