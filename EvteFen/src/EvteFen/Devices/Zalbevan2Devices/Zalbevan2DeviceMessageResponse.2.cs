/*
 * Holds a reply to one message type and offers checks on it. Each check writes a warning through
 * Tracer and returns false at the first condition that fails. A null reply fails every check
 * except CheckStatuses with no indexes. The combined methods test the length first and test status
 * bytes only if the length matched, because && stops at the first false.
 */
namespace EvteFen.Devices.Zalbevan2Devices
{
    using System;

    public class Zalbevan2DeviceMessageResponse
    {
        private readonly Byte messageType;
        private readonly Byte[] response;

        public Byte MessageType => this.messageType;

        public Byte[] Response => this.response;

        internal Zalbevan2DeviceMessageResponse(Byte messageType, Byte[] response)
        {
            this.messageType = messageType;
            this.response = response;
        }

        public Boolean CheckLength(Int32 expectedLength)
        {
            if (!this.CheckResponse())
            {
                return false;
            }

            if (this.Response.Length != expectedLength)
            {
                Tracer.Warning($"Response for message {this.MessageType} has invalid length. Expected {expectedLength}, found {this.Response.Length}");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Passes if the length equals any listed value; with an empty list it always warns and
        /// returns false.
        /// </summary>
        public Boolean CheckLengths(params Int32[] expectedLengths)
        {
            if (!this.CheckResponse())
            {
                return false;
            }

            // Check if length matches any of passed lengths
            foreach (var expectedLength in expectedLengths)
            {
                if (this.Response.Length == expectedLength)
                {
                    return true;
                }
            }

            Tracer.Warning($"Response for message {this.MessageType} has invalid length. Expected either {String.Join(", ", expectedLengths)}, found {this.Response.Length}");
            return false;
        }

        public Boolean CheckStatus(Int32 statusByteIndex)
        {
            if (!this.CheckResponse())
            {
                return false;
            }

            // A status index past the end fails with a length warning instead of throwing.
            if (statusByteIndex >= this.Response.Length)
            {
                Tracer.Warning($"Response for message {this.MessageType} has invalid length. Required to have {statusByteIndex + 1} bytes, found {this.Response.Length} bytes");
                return false;
            }

            // Only 0x01 counts as success; any other value, 0x00 included, fails.
            if (this.Response[statusByteIndex] != 0x01)
            {
                Tracer.Warning($"Response for message {this.MessageType} does not indicate success. Byte at {statusByteIndex} is {this.Response[statusByteIndex]}");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Stops at the first failing index; with no indexes it returns true without even testing
        /// for null.
        /// </summary>
        public Boolean CheckStatuses(params Int32[] statusByteIndexes)
        {
            foreach (var statusByteIndex in statusByteIndexes)
            {
                if (!this.CheckStatus(statusByteIndex))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// For example CheckLengthAndStatus(4, 3) passes only for a 4-byte reply whose byte 3 is
        /// 0x01.
        /// </summary>
        public Boolean CheckLengthAndStatus(Int32 expectedResponseLength, Int32 statusByteIndex)
        {
            return this.CheckLength(expectedResponseLength) && this.CheckStatus(statusByteIndex);
        }

        public Boolean CheckLengthAndStatuses(Int32 expectedResponseLength, params Int32[] statusByteIndexes)
        {
            return this.CheckLength(expectedResponseLength) && this.CheckStatuses(statusByteIndexes);
        }

        /// <summary>
        /// Shared null guard that every other check except CheckStatuses calls first.
        /// </summary>
        private Boolean CheckResponse()
        {
            if (this.Response == null)
            {
                Tracer.Warning($"Response for message {this.MessageType} is null");
                return false;
            }

            return true;
        }
    }
}
