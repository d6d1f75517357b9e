namespace EvteFen
{
    using System;

    /// <summary>
    /// Provides data for the message received event that occured on the binary communications channel.
    /// </summary>
    public class BinaryChannelMessageReceivedEventArgs : EventArgs
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="BinaryChannelMessageReceivedEventArgs" /> class.
        /// </summary>
        /// <param name="messageId">Identity of the message type, defines the expected structure of the message's payload.</param>
        /// <param name="sequenceNumber">Binary message's sequence number.</param>
        /// <param name="messagePayload">Message payload in byte array.</param>
        public BinaryChannelMessageReceivedEventArgs(Int32 messageId, Int32 sequenceNumber, Byte[] messagePayload)
        {
            // The payload array is stored without copying; receivers share it with the unpacked
            // message.
            this.MessageId = messageId;
            this.SequenceNumber = sequenceNumber;
            this.MessagePayload = messagePayload;
        }

        /// <summary>
        /// Identity of the message type, defines the expected structure of the message's payload.
        /// </summary>
        public Int32 MessageId { get; }

        /// <summary>
        /// Binary message's sequence number.
        /// Incremented at every message send.
        /// </summary>
        public Int32 SequenceNumber { get; }

        /// <summary>
        /// Message payload in byte array.
        /// </summary>
        public Byte[] MessagePayload { get; }
    }
}
