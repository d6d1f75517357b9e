namespace EvteFen
{
    using System;
    using System.IO;
    using System.Threading;
    using Zalbevan.LogiConnection;

    /// <summary>
    /// Provides common functionality for sending and receiving binary messages.
    /// Each message has a 32-byte header: marker (uint32), reserved (int64), sequence number (int32),
    /// message ID (int32), payload size (int32) and content hash (uint64), followed by the payload bytes.
    /// Optionally writes sent and received messages to log files.
    /// </summary>
    public abstract class BinaryChannelBase
    {
        // Packing constants
        private const Int32 DefaultSize = 32;
        /// <summary>
        /// The hash occupies bytes 24 to 31, after marker (4), reserved (8), sequence (4), ID (4)
        /// and size (4).
        /// </summary>
        private const Int32 ContentHashIndex = 24;
        private const Int32 ContentHashSize = 8;
        /// <summary>
        /// Written by BinaryWriter as little endian, so the first four bytes on the wire are 0x58
        /// 0x52 0x41 0x57.
        /// </summary>
        private const UInt32 BinaryChannelMagic = 0x57415258; // "XRAW" as in little endian.

        private readonly LogiConnectionRawBase RawTransport;

        private readonly Boolean LoggingEnabled;
        private readonly String LogFileNameOut;
        private readonly String LogFileNameIn;

        private Int32 _nextSequenceNumber;

        /// <summary>
        /// Initializes a new instance of the <see cref="BinaryChannelBase"/> class.
        /// </summary>
        /// <param name="rawTransport">Transport to use for sending and receiving raw binary messages.</param>
        protected BinaryChannelBase(LogiConnectionRawBase rawTransport)
        {
            this.RawTransport = rawTransport;
            // Subscribed in the constructor and never removed, so the transport keeps this channel
            // alive as long as it lives.
            this.RawTransport.MessageReceived += this.OnRawMessageReceived;

            // Read once at construction; changing the switch later has no effect on an existing
            // channel.
            this.LoggingEnabled = Tracer.IsEnabledInFileOrArgs(@"--enablebinarychannellog");

            if (this.LoggingEnabled)
            {
                var logFilePath = Path.Combine(Tracer.GetLogFileDirectory(), "Binary", "Channel");

                // Appended to the path text rather than combined, so the names end in
                // "ChannelOut.txt" and "ChannelIn.txt" inside the Binary folder.
                this.LogFileNameOut = logFilePath + "Out.txt";
                this.LogFileNameIn = logFilePath + "In.txt";
            }
        }

        /// <summary>
        /// Occurs when a binary message has been received and has been unpacked into its components.
        /// </summary>
        public event EventHandler<BinaryChannelMessageReceivedEventArgs> MessageReceived;

        /// <summary>
        /// Packs a message id and message payload, and adds message size, sequence number and
        /// content hash, for sending with <see cref="LogiConnectionRawBase.SendMessageAsync(byte[])"/>.
        /// </summary>
        /// <param name="messageId">The identity of the message.</param>
        /// <param name="messagePayload">Byte array to send.</param>
        /// <returns>A buffer of bytes including message data stored as little endian integers:
        /// <br> Marker (uint32), reserved (int64), sequence number (int32), message ID (int32), message payload size (int32) and content hash (uint64).</br>
        /// <br> Message payload byte array.</br>
        /// <br> If the payload array is null or empty, payload size will be 0.</br>
        /// </returns>
        protected Byte[] Pack(Int32 messageId, Byte[] messagePayload)
        {
            // A null payload is treated like an empty one, giving a 32-byte header-only message.
            var messageSize = messagePayload?.Length ?? 0;

            var messageBuffer = new Byte[DefaultSize + messageSize];
            Int32 messageSequenceNumber;

            // Use a stream and binary writer to write integer fields in little endian format.
            // The buffer is exactly the size required, i.e. we never actually write more than length bytes.
            using (var stream = new MemoryStream(messageBuffer))
            using (var writer = new BinaryWriter(stream))
            {
                // 1. Write marker; uint32
                writer.Write(BinaryChannelMagic);

                // 2. Write reserved zero value; int64
                writer.Write((Int64)0);

                // 3. Increment the sequence number the exact amount we need to reserve the number for this message.
                messageSequenceNumber = Interlocked.Increment(ref this._nextSequenceNumber);

                // 4. Write current message's sequence number; int32
                writer.Write(messageSequenceNumber);

                // 5. Write message ID; int32
                writer.Write(messageId);

                // 6. Write message size; int32
                writer.Write(messageSize);

                // 7. Write zero content hash; uint64.
                // The real hash value will be computed after writing *all* buffer content
                writer.Write((UInt64)0);

                // 8. Write message content bytes if message size is greater than 0
                if (messageSize > 0)
                {
                    // Writes the whole array; messageSize was taken from the same array, so the
                    // buffer is exactly filled.
                    writer.Write(messagePayload);
                }
            }

            // Write calculated 64-bit hash value to message buffer at the content hash position.
            BitConverter.GetBytes(messageBuffer.GetKnuthHash()).CopyTo(messageBuffer, ContentHashIndex);

            // Write packed binary message to file...
            this.WriteLogFile(this.LogFileNameOut, messageBuffer, messageId, messageSequenceNumber);

            // The hash is computed with its own field zeroed, which the receiver must reproduce
            // before comparing.
            return messageBuffer;
        }

        private static Boolean TryUnpack(Byte[] buffer, out Int32 messageId, out Int32 seqNum, out Byte[] messagePayload)
        {
            messageId = 0;
            seqNum = 0;
            messagePayload = null;

            // Sanity check
            if (buffer == null || buffer.Length < DefaultSize)
            {
                // Anything shorter than the 32-byte header, including null, is rejected before any
                // field is read.
                return false;
            }

            // Validate hash value
            var receivedHash = BitConverter.ToUInt64(buffer, ContentHashIndex);
            // A zero hash skips validation entirely, so a message carrying zero in the hash field
            // is accepted unchecked.
            if (receivedHash > 0)
            {
                // Clear the hash bytes from the message buffer to compute the hash the same way as the sender
                Array.Clear(buffer, ContentHashIndex, ContentHashSize);

                // Compute the hash of the buffer
                var computedHash = buffer.GetKnuthHash();

                // Restore the received hash bytes
                BitConverter.GetBytes(receivedHash).CopyTo(buffer, ContentHashIndex);

                // Verify the value from message with the computed hash
                if (receivedHash != computedHash)
                {
                    // The buffer has already been restored to its received bytes, so logging it
                    // afterwards shows what arrived.
                    Tracer.Warning("Hash validation failed!");
                    return false;
                }
            }

            // Read message bytes from the buffer from the start
            using (var readStream = new MemoryStream(buffer))
            using (var reader = new BinaryReader(readStream))
            {
                // 1. Read marker; uint32
                if (reader.ReadUInt32() != BinaryChannelMagic)
                {
                    return false;
                }

                // 2. Skip reserved value; int64
                reader.ReadInt64();

                // 3. Read current message's sequence number; int32
                seqNum = reader.ReadInt32();

                // 4. Read message ID; int32
                messageId = reader.ReadInt32();

                // 5. Read message size; int32
                var messageSize = reader.ReadInt32();

                // 6. Read content hash; uint64
                reader.ReadUInt64();

                // 7. Validate message size; return false if longer than the buffer
                if (messageSize < 0 || buffer.Length - DefaultSize < messageSize)
                {
                    // A size larger than the remaining bytes is rejected; extra trailing bytes
                    // beyond the declared size are ignored.
                    return false;
                }

                // 8. Read the payload bytes
                messagePayload = reader.ReadBytes(messageSize);
            }

            // If all went well
            return true;
        }

        /// <summary>
        /// Only messages that pass TryUnpack reach MessageReceived subscribers; failures are only
        /// traced and logged.
        /// </summary>
        private void OnRawMessageReceived(Object sender, LogiConnectionRawMessageReceivedEventArgs e)
        {
            // Unpack received bytes and report to registered recipients by raising the MessageReceived event.
            if (TryUnpack(e.Message, out var messageId, out var seqNum, out var messagePayload) == true)
            {
                // Write received message bytes to file...
                this.WriteLogFile(this.LogFileNameIn, e.Message, messageId, seqNum);

                // ... and send it forward to the subscriber
                this.MessageReceived?.Invoke(this, new BinaryChannelMessageReceivedEventArgs(messageId, seqNum, messagePayload));
            }
            else
            {
                // e.Message may be null here, so the length falls back to 0.
                Tracer.Warning($"{this.GetType().Name} failed to process received buffer containing {e.Message?.Length ?? 0} bytes.");

                // Write broken message bytes to file for debugging...
                this.WriteLogFile(this.LogFileNameIn, e.Message);
            }
        }

        /// <summary>
        /// messageId -1 marks an unparsed message and drops the sequence and ID from the file name.
        /// </summary>
        private void WriteLogFile(String logFileDir, Byte[] messageBytes, Int32 messageId = -1, Int32 seqNum = -1)
        {
            // Write message to file
            if (!this.LoggingEnabled)
            {
                return;
            }

            // A received message whose real ID is -1 is also named like a broken one.
            var fileName = -1 == messageId
                ? $"{Tracer.GetDateTime()}.txt"
                : $"{Tracer.GetDateTime()}_{seqNum}_{messageId}.txt";

            IoHelpers.WriteBinaryFile(Path.Combine(logFileDir, fileName), messageBytes);
        }
    }
}
