/*
 * Builds and parses binary WebSocket frames over a transport supplied as two delegates. Send
 * writes a 0x82 header with the mask bit set through the send delegate, then the payload in one or
 * two calls. Receive appends incoming bytes to ReceiveBuf, splits out complete frames and passes
 * each payload to the event delegate. Partial frames stay buffered between calls under a lock on
 * that buffer, with Endout counting the pending bytes. Four-byte payloads starting 4, 0, 0 are
 * consumed without an event.
 */
namespace EvteFen.Devices.Zalbevan2Devices
{
    using System;

    public class WebSocketFramer
    {
        /// <summary>
        /// Writes count bytes from offset; Send calls it once for the header and once or twice for
        /// the payload.
        /// </summary>
        private readonly Func<byte[], Int32, Int32, Boolean> _sendFrameFunc;
        /// <summary>
        /// Receives a new array holding exactly one frame's payload.
        /// </summary>
        private readonly Action<byte[]> _sendEventAction;
        /// <summary>
        /// Header scratch space shared by every Send and cleared first, so no bytes from an earlier
        /// header remain.
        /// </summary>
        private readonly Byte[] SendBuf = new Byte[16];
        /// <summary>
        /// Its size bounds both how many bytes can wait at once and the largest payload accepted.
        /// </summary>
        private readonly Byte[] ReceiveBuf = new Byte[EmbeddedData.GetIntValue(107)];
        /// <summary>
        /// Count of unconsumed bytes, which start at index 0 between calls and at offset inside the
        /// parse loop.
        /// </summary>
        private Int32 Endout;

        public WebSocketFramer(Func<byte[], Int32, Int32, Boolean> sendFrameFunc, Action<Byte[]> sendEventAction)
        {
            this._sendFrameFunc = sendFrameFunc;
            this._sendEventAction = sendEventAction;
        }

        public Boolean Send(Byte[] data)
        {
            try
            {
                // Six covers the two fixed bytes plus the four-byte masking key that the 0x80 mask
                // bit implies. Lengths of 126 or more add a 2- or 8-byte extended length.
                Int32 headerLength = 6;
                if (data.Length >= 126)
                {
                    if (data.Length < 65536)
                    {
                        headerLength += 2;
                    }
                    else
                    {
                        headerLength += 8;
                    }
                }

                Array.Clear(SendBuf, 0, SendBuf.Length);
                // 0x82 marks a final binary frame, and Receive scans for this same byte to find
                // frame starts.
                SendBuf[0] = 0x82;
                if (data.Length < 126)
                {
                    // data length does not need a special case
                    SendBuf[1] = (Byte)data.Length;
                }
                else if (data.Length < 65536)
                {
                    // For example, 300 bytes (0x012C) gives 0xFE after the mask bit, then 0x01 and
                    // 0x2C, with an 8-byte header.
                    SendBuf[1] = 126; // flag
                    SendBuf[2] = (Byte)((data.Length >> 8) & 0xff);
                    SendBuf[3] = (Byte)((data.Length >> 0) & 0xff);
                }
                else
                {
                    SendBuf[1] = 127; // flag
                    SendBuf[8] = (Byte)((data.Length >> 8) & 0xff);
                    SendBuf[7] = (Byte)((data.Length >> 16) & 0xff);
                    SendBuf[6] = (Byte)((data.Length >> 24) & 0xff);
                    SendBuf[9] = (Byte)((data.Length >> 0) & 0xff);
                }

                SendBuf[1] |= 0x80; // mask

                this._sendFrameFunc(SendBuf, 0, headerLength);

                // A payload longer than splitLength whose second byte is 16 reaches the transport
                // in two calls, the first exactly splitLength bytes. The header already sent
                // covers the whole payload either way.
                var splitLength = EmbeddedData.GetIntValue(102);
                if (data.Length > splitLength && data[1] == 16)
                {
                    this._sendFrameFunc(data, 0, splitLength);
                    this._sendFrameFunc(data, splitLength, data.Length - splitLength);
                }
                else
                {
                    this._sendFrameFunc(data, 0, data.Length);
                }

                // False is returned only when an exception is caught and logged.
                return true;
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "WebSocketFramer.send exception");
                return false;
            }
        }

        public void Receive(Byte[] receivedData, Int32 receivedDataOffset, Int32 receivedDataLength)
        {
            try
            {
                // Serializes Receive calls, since Endout and ReceiveBuf persist between them.
                lock (this.ReceiveBuf)
                {
                    // An overflowing chunk is dropped whole, and bytes already buffered are kept.
                    if (this.Endout + receivedDataLength > this.ReceiveBuf.Length)
                    {
                        Tracer.Error($"WebSocketFramer.receive overflow rcvd {receivedDataLength} bytes");
                        return;
                    }
                    Array.Copy(receivedData, receivedDataOffset, this.ReceiveBuf, this.Endout, receivedDataLength);
                    this.Endout += receivedDataLength;

                    // Each consumed frame or discarded byte advances offset and shrinks Endout by
                    // the same amount.
                    Int32 offset = 0;

                    while (this.Endout > 0)
                    {
                        Int32 unframableByteCount = 0;
                        // Resynchronizes by skipping bytes until a 0x82 start byte, counting them
                        // for the error log.
                        while (this.Endout > 0 && this.ReceiveBuf[offset] != 0x82)
                        {
                            offset += 1;
                            this.Endout -= 1;
                            unframableByteCount += 1;
                        }

                        if (unframableByteCount > 0)
                        {
                            Tracer.Error($"{unframableByteCount} unframable bytes discarded");
                        }

                        if (this.Endout == 0)
                        {
                            break;
                        }

                        Int32 headerLength;
                        if (this.Endout < 2)
                        {
                            Tracer.Trace($"Too short, not enough length yet");
                            break;
                        }
                        else
                        {
                            headerLength = 2;

                            // The low seven bits choose the layout: below 126 is the length
                            // itself, 126 adds a 2-byte length and 127 adds a 4-byte length, both
                            // read big-endian below.
                            Int32 frameLengthFlags = (Int32)(this.ReceiveBuf[offset + 1] & 127);
 
                            if (frameLengthFlags < 126)
                            {
                                // Do nothing since header is just 2 bytes long
                            }
                            else if (frameLengthFlags == 126)
                            {
                                headerLength += 2;
                            }
                            else if (frameLengthFlags == 127)
                            {
                                headerLength += 4;
                            }
                            else
                            {
                                Tracer.Error("Invalid receivedData[1]");
                                continue;
                            }
                        }

                        Int32 payloadLength;
                        // An extended length is read only once its bytes have arrived, and
                        // otherwise the frame waits. For example, 0x82 0x05 plus five bytes gives
                        // payload 5 and packet 7.
                        if (headerLength == 2)
                        {
                            payloadLength = (Int32)this.ReceiveBuf[offset + 1] & 127;
                        }
                        else if (headerLength == 4 && this.Endout >= 4)
                        {
                            payloadLength = (this.ReceiveBuf[offset + 2] << 8) | this.ReceiveBuf[offset + 3];
                        }
                        else if (headerLength == 6 && this.Endout >= 6)
                        {
                            payloadLength = (this.ReceiveBuf[offset + 2] << 24) | (this.ReceiveBuf[offset + 3] << 16) | (this.ReceiveBuf[offset + 4] << 8) | this.ReceiveBuf[offset + 5];
                        }
                        else
                        {
                            Tracer.Verbose($"Incomplete frame");
                            break;
                        }

                        // A 4-byte length with its top bit set reads as negative. That, or a
                        // payload too big for the buffer, drops only the 0x82 byte so the scan
                        // resumes one byte later.
                        if (payloadLength < 0 || payloadLength > this.ReceiveBuf.Length - headerLength)
                        {
                            Tracer.Error($"Invalid frame length {payloadLength}, discarding frame start byte");
                            offset += 1;
                            this.Endout -= 1;
                            continue;
                        }

                        Int32 packetLength = headerLength + payloadLength;

                        if (this.Endout < packetLength)
                        {
                            Tracer.Verbose($"Waiting for the rest of the packet");
                            break;
                        }
                        // Periodic ping frames are the analog of TCP keepalive and
                        // don't need to be handled at the WebSocketFramer level.
                        if (!((payloadLength == 4)
                                && (this.ReceiveBuf[offset + 2] == 4)
                                && (this.ReceiveBuf[offset + 3] == 0x00)
                                && this.ReceiveBuf[offset + 4] == 0x00))
                        {
                            // copy payload from receive buffer over to a temporary array
                            Byte[] temp = new Byte[payloadLength];
                            Buffer.BlockCopy(this.ReceiveBuf, offset + headerLength, temp, 0, payloadLength);
                            this._sendEventAction(temp);
                        }

                        this.Endout -= packetLength;
                        offset += packetLength;
                    }
                    // Moving the leftovers to index 0 lets the next call append right after them.
                    if (this.Endout > 0)
                    {
                        // then move the remaining bytes down to index 0
                        Buffer.BlockCopy(this.ReceiveBuf, offset, this.ReceiveBuf, 0, this.Endout);
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions, including any from the event delegate, are logged and not rethrown.
                Tracer.Error(ex, "WebSocketFramer.Receive exception");
            }
        }
    }
}
