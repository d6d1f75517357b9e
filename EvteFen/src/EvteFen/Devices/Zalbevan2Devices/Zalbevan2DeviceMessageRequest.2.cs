/*
 * Builds an outgoing message in a byte buffer whose size is fixed when it is created. Byte 0 holds
 * the length capped at 0xFF, byte 1 the message type, and byte 2 is left zero. Every Append method
 * writes at appendIndex, starting at 3, and moves it past what it wrote. No method checks the
 * remaining space itself, so writing past the length given to the constructor throws from the
 * array or from Buffer.BlockCopy.
 */
namespace EvteFen.Devices.Zalbevan2Devices
{
    using System;

    public class Zalbevan2DeviceMessageRequest
    {
        /// <summary>
        /// Position of the next byte to write; appends are strictly sequential and cannot rewind.
        /// </summary>
        private Int32 appendIndex;
        private readonly Byte messageType;
        private readonly Byte[] message;

        public Byte MessageType => this.messageType;

        public Byte[] Message => this.message;

        public Zalbevan2DeviceMessageRequest(Byte messageType, Int32 messageLength)
        {
            this.messageType = messageType;
            this.message = new Byte[messageLength];
            // Lengths above 255 do not fit in one byte, so for example 300 is stored as 0xFF while
            // the buffer still holds all 300 bytes.
            this.Message[0] = (Byte)(messageLength > 0xFF ? 0xFF : messageLength);
            this.Message[1] = this.MessageType;
            this.appendIndex = 3;
        }

        public void Append(params Byte[] bytes)
        {
            // Copies the whole array in one step; an empty array writes nothing and leaves the
            // index where it is.
            Buffer.BlockCopy(bytes, 0, this.Message, this.appendIndex, bytes.Length);
            this.appendIndex += bytes.Length;
        }

        public void Append8(Byte value)
        {
            this.Message[this.appendIndex] = value;
            this.appendIndex += 1;
        }

        /// <summary>
        /// Only the low 16 bits are written; 0x1234 becomes 0x12, 0x34 in big-endian order and
        /// 0x34, 0x12 otherwise.
        /// </summary>
        public void Append16(Int32 value, Boolean bigEndian = true)
        {
            if (bigEndian)
            {
                this.Message[this.appendIndex] = (Byte)((value >> 8) & 0xFF);
                this.appendIndex += 1;
                this.Message[this.appendIndex] = (Byte)(value & 0xFF);
                this.appendIndex += 1;
            }
            else
            {
                this.Message[this.appendIndex] = (Byte)(value & 0xFF);
                this.appendIndex += 1;
                this.Message[this.appendIndex] = (Byte)((value >> 8) & 0xFF);
                this.appendIndex += 1;
            }
        }

        /// <summary>
        /// Writes four bytes; 0x11223344 becomes 11 22 33 44 in big-endian order and 44 33 22 11
        /// otherwise.
        /// </summary>
        public void Append32(UInt32 value, Boolean bigEndian = true)
        {
            if (bigEndian)
            {
                this.Message[this.appendIndex] = (Byte)((value >> 24) & 0xFF);
                this.appendIndex += 1;
                this.Message[this.appendIndex] = (Byte)((value >> 16) & 0xFF);
                this.appendIndex += 1;
                this.Message[this.appendIndex] = (Byte)((value >> 8) & 0xFF);
                this.appendIndex += 1;
                this.Message[this.appendIndex] = (Byte)(value & 0xFF);
                this.appendIndex += 1;
            }
            else
            {
                this.Message[this.appendIndex] = (Byte)(value & 0xFF);
                this.appendIndex += 1;
                this.Message[this.appendIndex] = (Byte)((value >> 8) & 0xFF);
                this.appendIndex += 1;
                this.Message[this.appendIndex] = (Byte)((value >> 16) & 0xFF);
                this.appendIndex += 1;
                this.Message[this.appendIndex] = (Byte)((value >> 24) & 0xFF);
                this.appendIndex += 1;
            }
        }
    }
}
