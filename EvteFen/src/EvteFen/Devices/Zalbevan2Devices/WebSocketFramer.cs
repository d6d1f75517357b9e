/*
 * Frames outgoing payloads as binary WebSocket frames and splits an incoming byte stream back into
 * frame payloads, using caller-supplied delegates in both directions. Send writes a header into a
 * reused 16-byte buffer and passes the header and the payload to the send function in separate
 * calls. Receive appends each chunk to an 8 KB buffer under a lock and scans for 0x82 start bytes.
 * It emits each complete payload through the event action and moves any unparsed tail to the start
 * of the buffer for the next call. Send takes no lock on its shared header buffer, so Send calls
 * must not overlap.
 */
namespace EvteFen.Devices.Zalbevan2Devices
{
    using System;

    public class WebSocketFramer
    {
        private readonly Func<Byte[], Int32, Int32, Boolean> _sendFrameFunc;

        private readonly Action<Byte[]> _sendEventAction;

        /// <summary>
        /// Reused by every Send; 16 bytes covers the largest header, which is 14 bytes.
        /// </summary>
        private readonly Byte[] _headerBuffer = new Byte[16];

        /// <summary>
        /// Accumulates received bytes across Receive calls and also serves as the lock object.
        /// </summary>
        private readonly Byte[] _buffer = new Byte[8192];

        /// <summary>
        /// Count of unparsed bytes; during Receive they start at the scan index, and between calls
        /// they start at offset 0.
        /// </summary>
        private Int32 _length;

        public WebSocketFramer(Func<Byte[], Int32, Int32, Boolean> sendFrameFunc, Action<Byte[]> sendEventAction)
        {
            this._sendFrameFunc = sendFrameFunc;
            this._sendEventAction = sendEventAction;
        }

        public Boolean Send(Byte[] data)
        {
            try
            {
                // The base size is 2 bytes of flags and length plus 4 bytes of masking key, and
                // the extended length adds 2 or 8. Example: a 200-byte payload gives 8, and a
                // 70000-byte payload gives 14.
                var headerSize = 6;

                if (data.Length >= 126)
                {
                    if (data.Length < 0x10000)
                    {
                        headerSize += 2;
                    }
                    else
                    {
                        headerSize += 8;
                    }
                }

                // Clearing is needed because the 64-bit length form leaves bytes 2 to 5 unwritten,
                // and the masking key bytes are never written.
                Array.Clear(this._headerBuffer, 0, this._headerBuffer.Length);
                // 0x82 sets FIN plus the binary opcode, and it is also the start byte that Receive
                // scans for.
                this._headerBuffer[0] = 0x82;

                if (data.Length < 126)
                {
                    this._headerBuffer[1] = (Byte)data.Length;
                }
                else if (data.Length < 0x10000)
                {
                    // Example: 200 bytes yields 7E then 00 C8, and the mask bit later turns 7E
                    // into FE.
                    this._headerBuffer[1] = 126;
                    this._headerBuffer[2] = (Byte)((data.Length >> 1 * 8) & 0xFF);      // MSB is sent first
                    this._headerBuffer[3] = (Byte)((data.Length >> 0 * 8) & 0xFF);      // LSB is sent last
                }
                else
                {
                    // Example: 70000 bytes yields 7F, zeros in bytes 2 to 5, then 00 01 11 70.
                    this._headerBuffer[1] = 127;

                    // Bytes 2 to 5 stay zero, the length goes in the lower 32 bits (MSB first)
                    this._headerBuffer[6] = (Byte)((data.Length >> 3 * 8) & 0xFF);      // MSB is sent first
                    this._headerBuffer[7] = (Byte)((data.Length >> 2 * 8) & 0xFF);
                    this._headerBuffer[8] = (Byte)((data.Length >> 1 * 8) & 0xFF);
                    this._headerBuffer[9] = (Byte)((data.Length >> 0 * 8) & 0xFF);      // LSB is sent last
                }

                // Set the mask bit
                this._headerBuffer[1] |= 1 << 7;

                // The send function's return values are ignored; Send reports false only when
                // something throws, for example when data is null.
                this._sendFrameFunc(this._headerBuffer, 0, headerSize);

                // Payloads longer than 103 bytes whose second byte is 0x10 go out in two calls
                // split at offset 103. The payload itself is passed on unchanged either way.
                if (data.Length > 103 && data[1] == 0x10)
                {
                    this._sendFrameFunc(data, 0, 103);
                    this._sendFrameFunc(data, 103, data.Length - 103);
                }
                else
                {
                    this._sendFrameFunc(data, 0, data.Length);
                }
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "Function exception");
                return false;
            }
            return true;
        }

        public void Receive(Byte[] receivedData, Int32 receivedDataOffset, Int32 receivedDataLength)
        {
            try
            {
                lock (this._buffer)
                {
                    // A chunk that would overflow the buffer is dropped whole, and the bytes
                    // already buffered are kept.
                    if ((this._length + receivedDataLength) > this._buffer.Length)
                    {
                        Tracer.Error($"Data received event has too much data to feed in the internal buffer, accumulated raw data length was {receivedDataLength}");
                        return;
                    }

                    Array.Copy(receivedData, receivedDataOffset, this._buffer, this._length, receivedDataLength);
                    this._length += receivedDataLength;

                    // Search for the 0x82 flag
                    var i = 0;
                    // Each pass either emits one frame and advances i by its size, skips one byte,
                    // or breaks to wait for more data.
                    while (this._length > 0)
                    {
                        var startFlagSkippedByteCount = 0;
                        // Bytes before a 0x82 are discarded; they are counted only for the error
                        // log.
                        while ((this._length > 0) && (this._buffer[i] != 0x82))
                        {
                            i += 1;
                            this._length -= 1;
                            startFlagSkippedByteCount += 1;
                        }

                        if (startFlagSkippedByteCount > 0)
                        {
                            Tracer.Error($"Failed to parse start of the buffer content, dropped {startFlagSkippedByteCount} bytes before startFlag.");
                        }

                        if (this._length == 0)
                        {
                            break;
                        }

                        // Parse header
                        if (this._length < 2)
                        {
                            Tracer.Trace("Incomplete buffer, can't find complete header, waiting for more data.");
                            break;
                        }

                        var messageStart = 2;
                        // The mask bit is masked off and no masking key is read, so the incoming
                        // payload is taken to start right after the length bytes.
                        var dataPayloadLen = this._buffer[i + 1] & 0x7F;

                        if (dataPayloadLen >= 126)
                        {
                            if (126 == dataPayloadLen)
                            {
                                messageStart += 2;
                            }
                            else if (127 == dataPayloadLen)
                            {
                                // With 127, only four length bytes are read, as a big-endian
                                // 32-bit value in bytes 2 to 5, and the payload starts at offset
                                // 6.
                                messageStart += 4;
                            }
                            else
                            {
                                Tracer.Error("Unhandled size byte.");
                                continue;
                            }
                        }

                        // Parse data, 32 bits max payload size
                        if (messageStart != 2)
                        {
                            // The length checks make sure the extended length bytes have arrived
                            // before they are read; otherwise the loop stops and waits for more
                            // data.
                            if (messageStart == 4 && this._length >= 4)
                            {
                                dataPayloadLen = this._buffer[i + 2] << 8 | this._buffer[i + 3];
                            }
                            else if (messageStart == 6 && this._length >= 6)
                            {
                                dataPayloadLen = this._buffer[i + 2] << 24 | this._buffer[i + 3] << 16 | this._buffer[i + 4] << 8 | this._buffer[i + 5];
                            }
                            else
                            {
                                Tracer.Verbose("Not enough data to find dataPayloadLen");
                                break;
                            }
                        }

                        var bytesConsumed = messageStart + dataPayloadLen;
                        // A frame too large for the buffer could never complete, so only its 0x82
                        // is dropped and scanning resumes at the next byte.
                        if (bytesConsumed > this._buffer.Length)
                        {
                            Tracer.Error($"Frame of {bytesConsumed} bytes cannot fit in the internal buffer, dropped startFlag.");
                            i += 1;
                            this._length -= 1;
                            continue;
                        }
                        if (this._length < bytesConsumed)
                        {
                            Tracer.Verbose("Not enough data to find end of message.");
                            break;
                        }

                        // Four-byte payloads beginning 04 00 00 are consumed without being
                        // emitted, matching the filter in the WebSocket adapter.
                        if (!(dataPayloadLen == 4 && this._buffer[i + 2] == 4 && this._buffer[i + 3] == 0 && this._buffer[i + 4] == 0))
                        {
                            // This is a valid packet, get data in rawData
                            var rawData = new Byte[dataPayloadLen];
                            // Each emitted payload is a fresh copy, so the receiver may keep it
                            // after the buffer is reused.
                            Buffer.BlockCopy(this._buffer, i + messageStart, rawData, 0, dataPayloadLen);
                            this._sendEventAction(rawData);
                        }

                        // Discard header + payload size data
                        this._length -= bytesConsumed;

                        // Example: the bytes 82 03 AA BB CC 82 05 give messageStart 2 and
                        // bytesConsumed 5. The first pass emits AA BB CC and leaves i at 5 and
                        // _length at 2, and the next pass breaks because the 5-byte payload has
                        // not arrived.
                        i += bytesConsumed;
                    }
                    // In that example, the two leftover bytes 82 05 move to offset 0, so the next
                    // chunk is appended after them.
                    if (this._length > 0)
                    {
                        // Append the left over raw data at the very beginning of the buffer
                        // Resulting buffer should look something like:
                        // <New Data><Trailing Data, still unparsed>..........
                        Buffer.BlockCopy(this._buffer, i, this._buffer, 0, this._length);
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions, including those from bad offsets or lengths passed by the caller,
                // are logged and not rethrown.
                Tracer.Error(ex, "Function exception");
            }
        }
    }
}
