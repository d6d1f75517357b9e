/*
 * Frames outgoing payloads with a small binary header, sends them through the native Bluetooth
 * service and rebuilds incoming frames from raw chunks. DoConnect attaches the data and disconnect
 * handlers only after the native Connect succeeds, and DoDisconnect detaches them before calling
 * Disconnect. Incoming chunks are appended to a fixed 256-byte buffer under a lock. Complete
 * frames are then cut from the front of that buffer, and each payload is passed to
 * SendDataReceivedEvent. The device address taken from the connection data both selects the remote
 * device and filters the shared native events.
 */
namespace EvteFen.Devices.Zalbevan2Devices
{
    using System;
    using System.IO.Ports;

    public class BluetoothAdapter: DeviceAdapter
    {
        /// <summary>
        /// Bluetooth address passed to Connect, Send and Disconnect and compared with each event's
        /// BluetoothAddress; it comes from connectionData, not from the deviceId parameter, and is
        /// null when connectionData is not a string.
        /// </summary>
        private readonly String _deviceId;

        private readonly INativeBluetooth _bluetooth;

        /// <summary>
        /// Holds received bytes that are not yet parsed; _length counts the valid bytes starting at
        /// index 0, and both are changed only inside the lock on this array.
        /// </summary>
        private readonly Byte[] _buffer = new Byte[256];

        private Int32 _length;

        public BluetoothAdapter(DeviceType deviceType, String deviceId, Object connectionData, INativeApi nativeApi)
            : base(deviceType, deviceId, nativeApi)
        {
            // Initialize adapter.

            this._deviceId = connectionData as String;
            // When this yields null, DoConnect, DoDisconnect and DoSend all return false through
            // IsBluetoothAvailable instead of throwing.
            this._bluetooth = nativeApi.GetNativeBluetooth();
        }

        protected override Boolean DoConnect()
        {
            Tracer.Trace($"BluetoothAdapter.DoConnect. id: {this._deviceId}    linkType: Bluetooth");
            if (!this.IsBluetoothAvailable())
            {
                return false;
            }
            if (this._bluetooth.Connect(this._deviceId))
            {
                Tracer.Trace($"BluetoothAdapter.DoConnect. Call to native API succeeded.   [OK]");
                // Handlers are attached only after a successful Connect, so a failed attempt
                // leaves no subscriptions behind.
                this._bluetooth.DataReceived += this.OnDataReceived;
                this._bluetooth.DeviceDisconnected += this.OnDeviceDisconnected;
                return true;
            }

            Tracer.Trace($"BluetoothAdapter.DoConnect. Call to native API returned empty.   [ERROR]");
            return false;
        }

        protected override Boolean DoDisconnect()
        {
            Tracer.Trace($"BluetoothAdapter.DoDisconnect. id: {this._deviceId}    linkType: Bluetooth");

            if (!this.IsBluetoothAvailable())
            {
                return false;
            }

            // Detaching before Disconnect means events raised after this point are no longer
            // handled by this adapter.
            this._bluetooth.DataReceived -= this.OnDataReceived;
            this._bluetooth.DeviceDisconnected -= this.OnDeviceDisconnected;

            this._bluetooth.Disconnect(this._deviceId);
            Tracer.Trace($"BluetoothAdapter.DoDisconnect. Call to native API returned.   [OK]");

            return true;
        }

        protected override Boolean DoSend(Byte[] data)
        {
            if (!this.IsBluetoothAvailable())
            {
                return false;
            }
            // Header size: 6 bytes for payloads under 126 bytes, 8 under 65536, and 14 otherwise.
            // This is the two fixed bytes, plus 0, 2 or 8 bytes of extended length, plus four more
            // bytes this method never sets.
            var headerLen = 6;
            if (data.Length >= 126)
            {
                if (data.Length < 65536)
                {
                    headerLen += 2;
                }
                else
                {
                    headerLen += 8;
                }
            }
            
            var nextData = new Byte[headerLen + data.Length];
            // Byte 0 is always 130, the start marker that OnDataReceived scans for.
            nextData[0] = 130;
            if (data.Length < 126)
            {
                // Example: a 10-byte payload gives byte 1 the value 10 and a 16-byte frame.
                nextData[1] = (Byte)data.Length;
            }
            else
            {
                if (data.Length < 65536)
                {
                    // Example: a 300-byte payload gives byte 1 the value 126, bytes 2 and 3 the
                    // values 1 and 44, and a 308-byte frame.
                    nextData[1] = 126;
                    nextData[2] = (Byte)((data.Length >> 8) & 255);
                    nextData[3] = (Byte)(data.Length & 255);
                }
                else
                {
                    // Only bytes 6 to 9 of the 8-byte length field are written, holding the length
                    // big-endian.
                    nextData[1] = 127;
                    nextData[8] = (Byte)((data.Length >> 8) & 255);
                    nextData[6] = (Byte)((data.Length >> 24) & 255);
                    nextData[7] = (Byte)((data.Length >> 16) & 255);
                    nextData[9] = (Byte)(data.Length & 255);
                }
            }
            // Sets the high bit of byte 1 for every size, so 10 becomes 138 and 126 becomes 254;
            // OnDataReceived strips this bit again with & 127.
            nextData[1] |= 128;

            data.CopyTo(nextData, headerLen);
            this._bluetooth.Send(this._deviceId, nextData);
            Tracer.Verbose($"BluetoothAdapter.DoSend. Call to native API. Size: {nextData.Length} Data: {nextData.GetExtract(16)}");

            return true;
        }

        private void OnDeviceDisconnected(Object sender, NativeBluetoothDisconnectedEventArgs e)
        {
            if (e.BluetoothAddress == this._deviceId)
            {
                // Bubble event.

                this.SendDeviceDisconnectedEvent();
            }
        }

        private void OnDataReceived(Object sender, NativeBluetoothDataReceivedEventArgs e)
        {
            if (e.BluetoothAddress != this._deviceId)
            {
                return;
            }
            // The lock serialises overlapping callbacks; SendDataReceivedEvent is raised while it
            // is still held.
            lock (this._buffer)
            {
                // Store data in buffer and update buffer length.

                Tracer.Trace($"BluetoothAdapter.OnDataReceived. Received packet. Size: {e.Data.Length} Data: {e.Data.GetExtract(101)}");
                // Example: with 200 bytes buffered, a 100-byte chunk exceeds the 56 free bytes, so
                // the 200 bytes are discarded and the chunk is stored from index 0.
                if (e.Data.Length > this._buffer.Length - this._length)
                {
                    Tracer.Error($"BluetoothAdapter.OnDataReceived. Buffer full. Skipped {this._length} bytes of data.");
                    this._length = 0;

                    // A chunk over 256 bytes can never fit, so it is dropped after the buffer has
                    // been cleared.
                    if (e.Data.Length > this._buffer.Length)
                    {
                        Tracer.Error($"BluetoothAdapter.OnDataReceived. Packet too large. Skipped {e.Data.Length} bytes of data.");
                        return;
                    }
                }

                e.Data.CopyTo(this._buffer, this._length);
                this._length += e.Data.Length;

                while (this._length > 0)
                {
                    // Find start of data package.

                    var start = 0;
                    // Stops at the first 130 byte, or at _length when none is present; in that
                    // case every buffered byte is skipped below.
                    for (; start < this._length && this._buffer[start] != 130; start += 1)
                    {
                    }

                    // There is data between current position and start of data package.
                    // Remove the invalid data from the buffer.

                    if (start > 0)
                    {
                        Tracer.Error($"BluetoothAdapter.OnDataReceived. Skipped {start} bytes of data.");
                        // The remaining bytes are shifted to the front and parsed on the next
                        // pass of the loop.
                        this._length -= start;

                        // Remove invalid data.

                        if (this._length > 0)
                        {
                            // Example: with 10 bytes buffered and the marker at index 3, bytes 3
                            // to 9 move to indexes 0 to 6 and _length becomes 7.
                            Buffer.BlockCopy(src: this._buffer, srcOffset: start, dst: this._buffer, dstOffset: 0, this._length);
                        }

                        Tracer.Error($"Invalid data. Skipped {start} bytes of data.");
                        continue;
                    }

                    // Returning here keeps the lone marker byte so that the next chunk can
                    // complete the header.
                    if (this._length < 2)
                    {
                        // Need at least two bytes for header information.

                        Tracer.Error("DataLength smaller than 4");
                        return;
                    }

                    // Get data header length.

                    var headerLen = 2;
                    // Example: a second byte of 138 gives len 10, so the whole frame is 12 bytes.
                    var len = (this._buffer[1] & 127);

                    if (len >= 126)
                    {
                        // A value of 126 reads a 16-bit length from bytes 2 and 3, and 127 reads a
                        // 32-bit length from bytes 2 to 5. If the extended field is not fully
                        // buffered yet, the return keeps the data for a later chunk.
                        if (126 == len && this._length >= 4)
                        {
                            headerLen += 2;
                            len = (this._buffer[2] << 8) | this._buffer[3];
                        }
                        else if (127 == len && this._length >= 6)
                        {
                            headerLen += 4;
                            len = (this._buffer[2] << 24) | (this._buffer[3] << 16) | (this._buffer[4] << 8) | this._buffer[5];
                        }
                        else
                        {
                            Tracer.Error("Invalid data");
                            return;
                        }
                    }

                    // len is negative when the top bit of the 32-bit field is set. A frame longer
                    // than the buffer can never complete, so everything buffered is discarded.
                    if (len < 0 || len > this._buffer.Length - headerLen)
                    {
                        Tracer.Error($"BluetoothAdapter.OnDataReceived. Invalid data length {len}. Skipped {this._length} bytes of data.");
                        this._length = 0;
                        return;
                    }

                    // Calculate full package length.

                    var readLen = headerLen + len;

                    // The frame is not complete yet; the bytes stay buffered and parsing resumes
                    // on the next chunk.
                    if (this._length < readLen)
                    {
                        Tracer.Error($"Network error downloading calbelia connection.");
                        return;
                    }

                    // Send data packet.

                    var finished = new Byte[len];

                    // Extract data and shift remaining data.

                    Buffer.BlockCopy(src: this._buffer, srcOffset: headerLen, dst: finished, dstOffset: 0, len);

                    // Example: 20 bytes buffered and a 12-byte frame leave 8 bytes, which move to
                    // the front for the next pass of the loop.
                    this._length -= readLen;

                    if (this._length > 0)
                    {
                        Buffer.BlockCopy(src: this._buffer, srcOffset: readLen, dst: this._buffer, dstOffset: 0, this._length);
                    }

                    // Send event.

                    this.SendDataReceivedEvent(finished);
                }
            }
        }
        /// <summary>
        /// Guards every operation against a null native service; the warning text names DoConnect
        /// whichever method calls it.
        /// </summary>
        private Boolean IsBluetoothAvailable()
        {
            if (this._bluetooth == null)
            {
                Tracer.Warning($"BluetoothAdapter.DoConnect. unable to connect Bluetooth while system has no Bluetooth service available.");
                return false;
            }
            return true;
        }
    }
}
