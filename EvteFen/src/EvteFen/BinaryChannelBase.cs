/*
 * Frames messages for a raw local connection and checks them on receipt. Pack writes a 32-byte
 * header followed by the payload: a tag, a reserved zero Int64, the sequence number, the message
 * id, the payload size and a checksum. It then fills the checksum over the whole buffer. Incoming
 * raw messages go through TryUnpack, and only the ones that pass are raised as MessageReceived.
 * When file logging is switched on at construction, both directions can be dumped to binary files,
 * and one per-instance counter numbers every send.
 */
namespace EvteFen
{
    using System;
    using System.IO;
    using System.Threading;

    using Logi.LocalConnection;

    public abstract class BinaryChannelBase
    {
        /// <summary>
        /// Header size in bytes is 4 + 8 + 4 + 4 + 4 + 8 = 32, so the payload always starts at this
        /// offset.
        /// </summary>
        private const Int32 EmptyMessageSize = 32;

        /// <summary>
        /// Checksum offset is 4 + 8 + 4 + 4 + 4 = 24, which leaves the last eight header bytes for
        /// it.
        /// </summary>
        private const Int32 KnuthHashOffset = 24;

        private const Int32 KnuthHashSize = sizeof(UInt64);

        private const UInt32 UnpackCookieTag = 0x57415258;

        public event EventHandler<BinaryChannelMessageReceivedEventArgs> MessageReceived;

        private readonly LogiConnectionRawBase rawTransport;

        private readonly Boolean enableReadWriteFileLog;

        private readonly String readFileLogDirectoryName;

        private readonly String writeFileLogDirectoryName;

        /// <summary>
        /// Incremented atomically in Pack, so the first packed message gets 1 and concurrent
        /// senders get distinct numbers.
        /// </summary>
        private Int32 sequenceNumber;

        protected BinaryChannelBase(LogiConnectionRawBase rawTransport)
        {
            this.rawTransport = rawTransport;
            this.rawTransport.MessageReceived += this.OnRawMessageReceived;

            this.enableReadWriteFileLog = Tracer.IsEnabledInFileOrArgs("bc");
            // With logging off, both directory names stay null; WriteLogFile returns before it
            // reads them.
            if (!this.enableReadWriteFileLog)
            {
                return;
            }

            var rootDirectoryName = Path.Combine(Tracer.GetLogFileDirectory(), "BinaryChannelService", "RW Logs");
            this.readFileLogDirectoryName = rootDirectoryName + "\\Read";
            this.writeFileLogDirectoryName = rootDirectoryName + "\\Write";
        }

        protected Byte[] Pack(Int32 messageId, Byte[] messagePayload)
        {
            var messagePayloadSize = messagePayload?.Length ?? 0;
            // A null payload counts as empty, giving a bare 32-byte header with a size field of
            // zero.
            var messageBytes = new Byte[EmptyMessageSize + messagePayloadSize];

            var sequenceNumber = Interlocked.Increment(ref this.sequenceNumber);

            using (var ms = new MemoryStream(messageBytes))
            using (var writer = new BinaryWriter(ms))
            {
                // Write the cookie tag
                writer.Write(UnpackCookieTag);

                // Reserved Int64, written as zero and skipped by TryUnpack.
                writer.Write(0L);

                writer.Write(sequenceNumber);
                writer.Write(messageId);
                writer.Write(messagePayloadSize);

                // Placeholder for the message checksum
                writer.Write(0UL);

                if (messagePayloadSize > 0)
                {
                    writer.Write(messagePayload);
                }
            }

            // Message checksum
            BitConverter.GetBytes(messageBytes.GetKnuthHash()).CopyTo(messageBytes, KnuthHashOffset);

            // The checksum was hashed while its own field was still zero, which matches how
            // TryUnpack clears that field before recomputing it. The log file gets the final
            // bytes.
            this.WriteLogFile(this.writeFileLogDirectoryName, messageBytes, messageId, sequenceNumber);
            return messageBytes;
        }

        private static Boolean TryUnpack(Byte[] messageBytes, out Int32 messageId, out Int32 sequenceNumber, out Byte[] messagePayload)
        {
            messageId = 0;
            sequenceNumber = 0;
            messagePayload = null;

            // Null or anything shorter than the header is rejected before any field is read.
            if (messageBytes == null || messageBytes.Length < EmptyMessageSize)
            {
                return false;
            }

            var messageHash = BitConverter.ToUInt64(messageBytes, KnuthHashOffset);
            // A stored checksum of zero skips verification, so such a message is checked only by
            // its tag and size fields.
            if (messageHash != 0)
            {
                // Temporarily reset field so that we can calculate the exepcted hash
                Array.Clear(messageBytes, KnuthHashOffset, KnuthHashSize);

                // The caller's array is changed in place while hashing and restored right after,
                // so the bytes logged and unpacked are the bytes received.
                var expectedHash = messageBytes.GetKnuthHash();

                // Restore field value
                BitConverter.GetBytes(messageHash).CopyTo(messageBytes, KnuthHashOffset);

                if (messageHash != expectedHash)
                {
                    Tracer.Warning("OnRawMessageReceived: Discarding message with incorrect hash");
                    return false;
                }
            }

            // Check that the message starts with Unpack cookie
            using (var ms = new MemoryStream(messageBytes))
            using (var reader = new BinaryReader(ms))
            {
                if (reader.ReadUInt32() != UnpackCookieTag)
                {
                    return false;
                }

                reader.ReadInt64();

                sequenceNumber = reader.ReadInt32();
                messageId = reader.ReadInt32();
                var messagePayloadSize = reader.ReadInt32();

                // Reading the checksum field only advances the reader to the payload at offset 32.
                reader.ReadUInt64();

                if (messagePayloadSize < 0)
                {
                    return false;
                }

                // Trailing bytes beyond the stated size are ignored. For example, a 40-byte
                // message accepts a size of up to 8 and rejects 9.
                if (messageBytes.Length - EmptyMessageSize < messagePayloadSize)
                {
                    return false;
                }

                messagePayload = reader.ReadBytes(messagePayloadSize);
            }

            return true;
        }

        private void OnRawMessageReceived(object sender, LogiConnectionRawMessageReceivedEventArgs args)
        {
            // A rejected message is logged raw under the read directory, with no id or sequence in
            // its file name.
            if (!TryUnpack(args.Message, out var messageId, out var sequenceNumber, out var unpackedPayload))
            {
                Tracer.Warning($"{this.GetType().Name}: Received invalid message of length: {args.Message?.Length ?? 0}");
                this.WriteLogFile(this.readFileLogDirectoryName, args.Message);
                return;
            }

            this.WriteLogFile(this.readFileLogDirectoryName, args.Message, messageId, sequenceNumber);

            var handler = this.MessageReceived;
            // Subscribers run synchronously on whatever thread raised the transport's event.
            handler?.Invoke(this, new BinaryChannelMessageReceivedEventArgs(messageId, sequenceNumber, unpackedPayload));
        }

        private void WriteLogFile(String directoryName, Byte[] data, Int32 messageId = -1, Int32 sequenceNumber = -1)
        {
            if (!this.enableReadWriteFileLog)
            {
                return;
            }

            String fileName;
            // -1 is the default that marks a message that was not unpacked. Otherwise the name
            // holds the sequence as eight hex digits and the decimal id, so sequence 26 with id 7
            // ends in -0000001A-7.bin.
            if (-1 != messageId)
            {
                fileName = $"{Tracer.GetDateTime()}-{sequenceNumber:X8}-{messageId}.bin";
            }
            else
            {
                fileName = Tracer.GetDateTime() + ".bin";
            }

            IoHelpers.WriteBinaryFile(Path.Combine(directoryName, fileName), data);
        }
    }
}
