/*
 * Wraps a native Bluetooth link to one address as a device adapter that frames outgoing payloads
 * and reassembles incoming ones. DoConnect hooks the native DataReceived and DeviceDisconnected
 * events only after a successful connect, and DoDisconnect unhooks them before disconnecting.
 * Incoming bytes for this address are appended to a fixed-size buffer under a lock.
 * ProcessMessageBuffer then peels complete frames off the front of that buffer and raises one data
 * event per payload. Each frame starts with the same marker byte from EmbeddedData and carries a
 * 7-bit length, or an escape of 126 or 127 followed by a wider length field.
 */
namespace EvteFen.Devices.Zalbevan2Devices
{
    using System;

    public class BluetoothAdapter : DeviceAdapter
    {
        /// <summary>
        /// Null when the platform offers no Bluetooth; DoConnect, DoDisconnect and DoSend check
        /// this through IsBluetoothAvailable and return false in that case.
        /// </summary>
        private readonly INativeBluetooth nativeBluetooth;

        private readonly String _bluetoothAddress;

        /// <summary>
        /// Reassembly buffer for incoming frames; its length also caps the largest payload
        /// ProcessMessageBuffer accepts, since a whole frame must fit in it.
        /// </summary>
        private readonly Byte[] nativeMessageBuffer = new Byte[EmbeddedData.GetIntValue(111)];

        /// <summary>
        /// Count of buffered bytes not yet parsed; unparsed data always starts at index 0, because
        /// parsed or dropped bytes are shifted out.
        /// </summary>
        private Int32 nativeMessageBufferIndex;

        public BluetoothAdapter(
            DeviceType deviceType,
            String deviceId,
            Object connectionData,
            INativeApi nativeApi) : base(deviceType, deviceId, nativeApi)
        {
            // The as-cast leaves the address null when connectionData is not a string.
            this._bluetoothAddress = connectionData as String;
            this.nativeBluetooth = nativeApi.GetNativeBluetooth();
        }

        protected override Boolean DoConnect()
        {
            Tracer.Trace($"[BT]:[CONNECT]:Address={this._bluetoothAddress}:START");

            if (!this.IsBluetoothAvailable())
            {
                return false;
            }

            if (this.nativeBluetooth.Connect(this._bluetoothAddress))
            {
                Tracer.Trace($"[BT]:[CONNECT]:Address={this._bluetoothAddress}:SUCCESS");

                // Events are hooked only after Connect succeeds, so a failed attempt leaves no
                // handlers attached.
                this.nativeBluetooth.DeviceDisconnected += this.OnDeviceDisconnected;
                this.nativeBluetooth.DataReceived += this.OnDataReceived;

                return true;
            }

            Tracer.Trace($"[BT]:[CONNECT]:Address={this._bluetoothAddress}:FAIL");
            return false;
        }

        protected override Boolean DoDisconnect()
        {
            Tracer.Trace($"[BT]:[DISCONNECT]:Address={this._bluetoothAddress}:START");

            if (!this.IsBluetoothAvailable())
            {
                return false;
            }

            // Unhooking before Disconnect means a DeviceDisconnected raised while Disconnect runs
            // is not forwarded by this adapter.
            this.nativeBluetooth.DataReceived -= this.OnDataReceived;
            this.nativeBluetooth.DeviceDisconnected -= this.OnDeviceDisconnected;

            this.nativeBluetooth.Disconnect(this._bluetoothAddress);

            Tracer.Trace($"[BT]:[DISCONNECT]:Address={this._bluetoothAddress}:SUCCESS");
            return true;
        }

        protected override Boolean DoSend(Byte[] data)
        {
            if (!this.IsBluetoothAvailable())
            {
                return false;
            }

            // Header size is 6 bytes for payloads under 126 bytes, 8 when a 16-bit length follows,
            // and 14 in the long form. For 10 bytes of data the packet is 16 bytes with the
            // payload at index 6; for 300 bytes it is 308 bytes with the payload at index 8.
            var offsetToPayload = 6;
            if (data.Length >= 126)
            {
                if (data.Length < 65536)
                {
                    offsetToPayload += 2;
                }
                else
                {
                    offsetToPayload += 8;
                }
            }

            var packetData = new Byte[offsetToPayload + data.Length];
            packetData[0] = (byte)EmbeddedData.GetIntValue(235);

            if (data.Length < 126)
            {
                packetData[1] = (byte)data.Length;
            }
            else
            {
                if (data.Length < 65536)
                {
                    // Escape 126 puts the length big-endian in bytes 2 and 3, so a length of 300
                    // is written as 0x01, 0x2C.
                    packetData[1] = (byte)126;
                    packetData[2] = (byte)((data.Length >> 8) & 0xFF);  // MSB
                    packetData[3] = (byte)((data.Length) & 0xFF);  // LSB
                }
                else
                {
                    // Escape 127 puts the length big-endian in bytes 6 to 9; the other header
                    // bytes stay zero from the array allocation.
                    packetData[1] = (byte)127;
                    packetData[6] = (byte)((data.Length >> 24) & 0xFF);
                    packetData[7] = (byte)((data.Length >> 16) & 0xFF);
                    packetData[8] = (byte)((data.Length >> 8) & 0xFF);
                    packetData[9] = (byte)((data.Length) & 0xFF);
                }
            }

            // Sets the top bit of the length byte, so 10 becomes 0x8A and the escape 126 becomes
            // 0xFE; the receive path masks this bit off with 0x7F.
            packetData[1] |= (Byte)0x80;
            data.CopyTo(packetData, offsetToPayload);

            this.nativeBluetooth.Send(this._bluetoothAddress, packetData);

            Tracer.Verbose($"[BT]:[SEND]:total length = {packetData.Length}, DATTON: {packetData.GetExtract(16)}");
            return true;
        }

        private void OnDeviceDisconnected(Object sender, NativeBluetoothDisconnectedEventArgs eventArgs)
        {
            // The native events carry an address, so each handler ignores events for other
            // addresses.
            if (eventArgs.BluetoothAddress == this._bluetoothAddress)
            {
                this.SendDeviceDisconnectedEvent();
            }
        }

        private void OnDataReceived(Object sender, NativeBluetoothDataReceivedEventArgs eventArgs)
        {
            if (eventArgs.BluetoothAddress != this._bluetoothAddress)
            {
                return;
            }

            // The lock keeps concurrent DataReceived calls from interleaving their appends and
            // parses on the shared buffer and index.
            lock (this.nativeMessageBuffer)
            {
                Tracer.Trace($"[BT]:[READ]:ADDED {eventArgs.Data.Length} bytes to buffer, RCVDATTON: {eventArgs.Data.GetExtract(EmbeddedData.GetIntValue(100))}");

                var data = eventArgs.Data;
                var dataOffset = 0;
                while (dataOffset < data.Length)
                {
                    var space = this.nativeMessageBuffer.Length - this.nativeMessageBufferIndex;
                    // The buffer is full only when the last parse left bytes that could not form a
                    // frame; everything buffered is then discarded so the rest of the chunk still
                    // fits.
                    if (space <= 0)
                    {
                        Tracer.Error($"[BT]:[READ]:Buffer full, dropping {this.nativeMessageBufferIndex} bytes");
                        this.nativeMessageBufferIndex = 0;
                        space = this.nativeMessageBuffer.Length;
                    }

                    // Copies at most the free space at a time. A 5000-byte chunk arriving with
                    // 1000 bytes free takes several passes, and parsing after each pass frees room
                    // for the next.
                    var count = Math.Min(space, data.Length - dataOffset);
                    Buffer.BlockCopy(data, dataOffset, this.nativeMessageBuffer, this.nativeMessageBufferIndex, count);
                    this.nativeMessageBufferIndex += count;
                    dataOffset += count;

                    this.ProcessMessageBuffer();
                }
            }
        }

        /// <summary>
        /// Runs only under the lock in OnDataReceived. Each loop pass either drops leading junk,
        /// returns to wait for more bytes, drops the whole buffer on an impossible length, or
        /// extracts one frame and shifts the rest to index 0.
        /// </summary>
        private void ProcessMessageBuffer()
        {
            {
                while (this.nativeMessageBufferIndex > 0)
                {
                    var i = 0;
                    // Scans for the first marker byte; i ends as the number of bytes before it, or
                    // as the whole buffered count when there is no marker.
                    for (; i < this.nativeMessageBufferIndex && this.nativeMessageBuffer[i] != EmbeddedData.GetIntValue(235); i += 1) { }
                    if (i > 0)
                    {
                        Tracer.Error($"[BT]:[READ]:WRONG_SOF!!! dropping {i} bytes");
                        // Shifting the remainder down puts the marker at index 0; when no marker
                        // was found the index drops to 0 and the loop ends.
                        this.nativeMessageBufferIndex -= i;
                        if (this.nativeMessageBufferIndex > 0)
                        {
                            Buffer.BlockCopy(this.nativeMessageBuffer, i, this.nativeMessageBuffer, 0, this.nativeMessageBufferIndex);
                        }
                        Tracer.Error($"[BT]:[READ]:WRONG_SOF!!! dropped {i} bytes");
                        // Parsing continues within this call after shifting the junk out.
                        continue;
                    }

                    // A header needs at least the marker and the length byte.
                    if (this.nativeMessageBufferIndex < 2)
                    {
                        // Wait for more data
                        Tracer.Error($"[BT]:[READ]:Insufficient data to read packet length");
                        return;
                    }

                    // Find the length of the packet
                    var offsetToPayload = 2;
                    // The low 7 bits give the length; the values 126 and 127 are escapes for a
                    // wider field.
                    var packetLength = (this.nativeMessageBuffer[1] & 0x7F);
                    if (packetLength >= 126)
                    {
                        // Extended length
                        if (packetLength == 126 && this.nativeMessageBufferIndex >= 4)
                        {
                            offsetToPayload += 2;
                            // Big-endian 16-bit length from bytes 2 and 3, so 0x01, 0x2C gives 300
                            // with the payload at index 4, and 304 bytes must be buffered.
                            packetLength = (this.nativeMessageBuffer[2] << 8) | this.nativeMessageBuffer[3];
                        }
                        else if (packetLength == 127 && this.nativeMessageBufferIndex >= 6)
                        {
                            offsetToPayload += 4;
                            // Big-endian 32-bit length from bytes 2 to 5 with the payload at index
                            // 6; a top byte of 0x80 or more shifts into the sign bit and gives a
                            // negative value, which the next check rejects.
                            packetLength = (this.nativeMessageBuffer[2] << 24) | (this.nativeMessageBuffer[3] << 16) | (this.nativeMessageBuffer[4] << 8) | this.nativeMessageBuffer[5];
                        }
                        else
                        {
                            // Wait for more data
                            Tracer.Error($"[BT]:[READ]:Extended length but waiting for more data");
                            return;
                        }
                    }

                    // A frame longer than the buffer can hold could never complete, so all
                    // buffered bytes are discarded and parsing restarts with the next data.
                    if (packetLength < 0 || packetLength > this.nativeMessageBuffer.Length - offsetToPayload)
                    {
                        Tracer.Error($"[BT]:[READ]:Packet length {packetLength} exceeds buffer size, dropping {this.nativeMessageBufferIndex} bytes");
                        this.nativeMessageBufferIndex = 0;
                        return;
                    }

                    var offsetAfterPacket = offsetToPayload + packetLength;
                    // The frame is incomplete, so the bytes are kept until the next chunk arrives.
                    if (this.nativeMessageBufferIndex < offsetAfterPacket)
                    {
                        Tracer.Error($"[BT]:[READ]:Packet length bigger than buffer");
                        return;
                    }

                    //Extract the packet and copy the rest of the buffer down
                    var packet = new Byte[packetLength];
                    Buffer.BlockCopy(this.nativeMessageBuffer, offsetToPayload, packet, 0, packetLength);

                    // Shifts the remaining bytes to the front so that the next frame's marker, if
                    // present, sits at index 0.
                    this.nativeMessageBufferIndex -= offsetAfterPacket;
                    if (this.nativeMessageBufferIndex > 0)
                    {
                        Buffer.BlockCopy(this.nativeMessageBuffer, offsetAfterPacket, this.nativeMessageBuffer, 0, this.nativeMessageBufferIndex);
                    }

                    // Raised while the lock is still held, before the next frame is parsed.
                    this.SendDataReceivedEvent(packet);
                }
            }
        }

        private Boolean IsBluetoothAvailable()
        {
            if (this.nativeBluetooth == null)
            {
                Tracer.Warning("Bluetooth is not available on this platform / device.");
                return false;
            }

            return true;
        }
    }
}
