/*
 * Holds the raw reply to a device message and validates it. CheckLength, CheckLengths and
 * CheckStatus first fail on a null reply, then test a length or require a status byte equal to 1.
 * On failure they log a warning through Tracer and return false. The combined checks test length
 * first and test statuses only if it passes, as the haptics Send does with length 4 and status
 * index 3.
 */
namespace EvteFen.Devices.Zalbevan2Devices
{
    using System;
    using System.Linq;

    public class Zalbevan2DeviceMessageResponse
    {
        public Byte MessageType { get; }

        public Byte[] Response { get; }

        internal Zalbevan2DeviceMessageResponse(Byte messageType, Byte[] response)
        {
            this.MessageType = messageType;
            this.Response = response;
        }

        public Boolean CheckLength(Int32 expectedLength)
        {
            if (!this.CheckResponse())
            {
                return false;
            }

            if (this.Response.Length != expectedLength)
            {
                Tracer.Warning($"Wrong response length from message {this.MessageType}, expected {expectedLength}, got {this.Response.Length}");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Passes if the length matches any listed value, so with no values listed it always fails.
        /// </summary>
        public Boolean CheckLengths(params Int32[] expectedLengths)
        {
            if (!this.CheckResponse())
            {
                return false;
            }

            foreach (var expectedLength in expectedLengths)
            {
                if (this.Response.Length == expectedLength)
                {
                    return true;
                }
            }

            Tracer.Warning($"Wrong response length from message {this.MessageType},"
                + $" expected [{string.Join(", ", expectedLengths)}], got {this.Response.Length}");
            return false;
        }

        public Boolean CheckStatus(Int32 statusByteIndex)
        {
            if (!this.CheckResponse())
            {
                return false;
            }

            // An index at or past the end fails with a warning instead of throwing.
            if (statusByteIndex >= this.Response.Length)
            {
                Tracer.Warning($"Response from message {this.MessageType} doesn't contain the requested status byte"
                    + $" (index {statusByteIndex + 1}), response length is {this.Response.Length}");
                return false;
            }

            // Only the value 1 counts as OK, so 0 or any other byte fails.
            if (this.Response[statusByteIndex] != 1)
            {
                Tracer.Warning($"Response status from message {this.MessageType} is not OK, got {this.Response[statusByteIndex]} at index {statusByteIndex}");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Stops at the first failing index, so later indexes are neither checked nor logged. An
        /// empty list returns true even for a null reply, because the null test runs only inside
        /// CheckStatus.
        /// </summary>
        public Boolean CheckStatuses(params Int32[] statusByteIndexes)
        {
            foreach (var byteIndex in statusByteIndexes)
            {
                if (!this.CheckStatus(byteIndex))
                {
                    return false;
                }
            }
            return true;
        }

        public Boolean CheckLengthAndStatus(Int32 expectedResponseLength, Int32 statusByteIndex)
        {
            if (this.CheckLength(expectedResponseLength))
            {
                return this.CheckStatus(statusByteIndex);
            }
            return false;
        }

        public Boolean CheckLengthAndStatuses(Int32 expectedResponseLength, params Int32[] statusByteIndexes)
        {
            if (this.CheckLength(expectedResponseLength))
            {
                return this.CheckStatuses(statusByteIndexes);
            }
            return false;
        }

        /// <summary>
        /// This shared guard treats a null Response as no reply.
        /// </summary>
        private Boolean CheckResponse()
        {
            if (this.Response == null)
            {
                Tracer.Warning($"No response from message {this.MessageType}");
                return false;
            }
            return true;
        }
    }
}
