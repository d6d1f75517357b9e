/*
 * Immutable result of a successfully unpacked frame, handed to MessageReceived subscribers:
 * message id, sender sequence number and payload bytes.
 */
namespace EvteFen
{
    using System;

    public class BinaryChannelMessageReceivedEventArgs : EventArgs
    {
        public Int32 MessageId => this.messageId;

        public Int32 SequenceNumber => this.sequenceNumber;

        public Byte[] MessagePayload => this.messagePayload;

        private readonly Int32 messageId;

        private readonly Int32 sequenceNumber;

        /// <summary>
        /// When raised by the channel base, a zero-size payload arrives as an empty array, not
        /// null.
        /// </summary>
        private readonly Byte[] messagePayload;

        public BinaryChannelMessageReceivedEventArgs(Int32 messageId, Int32 sequenceNumber, Byte[] messagePayload)
        {
            this.messageId = messageId;
            this.sequenceNumber = sequenceNumber;
            this.messagePayload = messagePayload;
        }
    }
}
