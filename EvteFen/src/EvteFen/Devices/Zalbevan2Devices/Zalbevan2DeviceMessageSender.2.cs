/*
 * Builds fixed-layout command messages for a device and passes them to delegates supplied by the
 * owner. Each command creates a Zalbevan2DeviceMessageRequest whose length is three bytes plus the
 * payload, then appends the payload bytes in order. It hands the message either to Send, which
 * ignores the reply, or to SendAndReceive, which wraps the reply in a
 * Zalbevan2DeviceMessageResponse. SetActions must run before any command, because both paths call
 * the stored function delegate. Register reads and writes share one reply parser that checks
 * length, optional status, the echoed register and a big-endian value.
 */
namespace EvteFen.Devices.Zalbevan2Devices
{
    using System;

    public class Zalbevan2DeviceMessageSender
    {
        private Action<Byte[], Int32> sendAction;

        /// <summary>
        /// Called with the message bytes and a timeout in milliseconds; it returns the raw reply
        /// bytes.
        /// </summary>
        private Func<Byte[], Int32, Byte[]> sendAndReceiveFunction;

        /// <summary>
        /// 2.5 × 1000 gives 2500 ms, the default timeout for SendAndReceive.
        /// </summary>
        private const Int32 MsgTimeoutMilliseconds = (Int32)(2.5 * 1000.0);

        internal Zalbevan2DeviceMessageSender()
        {
        }

        /// <summary>
        /// Both delegates are stored as given; calling any send method before this leaves the
        /// function field null, so the call throws NullReferenceException.
        /// </summary>
        internal void SetActions(Action<Byte[], Int32> sendAction, Func<Byte[], Int32, Byte[]> sendAndReceiveFunction)
        {
            this.sendAction = sendAction;
            this.sendAndReceiveFunction = sendAndReceiveFunction;
        }

        public Zalbevan2DeviceMessageRequest CreateRequest(Byte messageType, Int32 messageLength)
        {
            return new Zalbevan2DeviceMessageRequest(messageType, messageLength);
        }

        public void Send(Zalbevan2DeviceMessageRequest messageRequest)
        {
            // Passes a timeout of 0 and discards whatever bytes the function returns, so callers
            // of Send get no information from the device's reply.
            this.sendAndReceiveFunction(messageRequest.Message, 0);
        }

        public Zalbevan2DeviceMessageResponse SendAndReceive(Zalbevan2DeviceMessageRequest messageRequest,
                                                              Int32 timeoutInMilliseconds = MsgTimeoutMilliseconds)
        {
            var response = this.sendAndReceiveFunction(messageRequest.Message, timeoutInMilliseconds);
            // The response keeps the request's message type alongside the raw bytes for the check
            // methods.
            return new Zalbevan2DeviceMessageResponse(messageRequest.MessageType, response);
        }

        public Boolean SetRgb(params Byte[] data)
        {
            // Data must come in groups of four bytes: 8 bytes pass and give a request length of 3
            // + 8 = 11, while 6 bytes are rejected. An empty array passes and gives a request
            // length of 3.
            if (data.Length % 4 != 0)
            {
                Tracer.Warning("SetRgb: Incorrect data length!");
                return false;
            }

            var request = new Zalbevan2DeviceMessageRequest((Byte)2, (3 + data.Length));

            request.Append(data);
            this.Send(request);
            return true;
        }

        public void ResetCore(Byte reason)
        {
            // Length 4 is the three extra bytes plus the single reason byte.
            var request = new Zalbevan2DeviceMessageRequest((Byte)6, (4));

            request.Append(new[] { reason });
            this.Send(request);
        }

        public Boolean SetBacklightLevel(Byte backlightLevel)
        {
            var request = new Zalbevan2DeviceMessageRequest((Byte)9, 4);

            request.Append(new[] { backlightLevel });

            var response = this.SendAndReceive(request);

            return response.CheckLengthAndStatus(4, 3);
        }

        public Boolean DrawDisplay(Zalbevan2DeviceDisplayType displayType, Int32 imageIndex)
        {
            var request = new Zalbevan2DeviceMessageRequest((Byte)EmbeddedData.GetIntValue(62), 5);

            // Both values are cast to Byte, keeping only the low 8 bits, so an imageIndex of 256
            // is sent as 0.
            request.Append(new[] { (Byte)imageIndex, (Byte)displayType });
            this.Send(request);
            return true;
        }

        public Boolean UpdateImage(Zalbevan2DeviceDisplayType displayType,
                                   Int32 imageIndex,
                                   Int32 x,
                                   Int32 y,
                                   Int32 width,
                                   Int32 height,
                                   Byte[] image)
        {
            // 13 covers the three extra bytes plus the ten position and size bytes appended below.
            var request = new Zalbevan2DeviceMessageRequest((Byte)16, (13 + image.Length));

            // Each value is sent high byte first in two bytes: x = 300 (0x012C) becomes 0x01,
            // 0x2C. Values above 65535 lose their upper bits.
            request.Append(new[]
            {
                (Byte)imageIndex, (Byte)displayType, (Byte)(x >> 8), (Byte)(x & 0xFF), (Byte)(y >> 8),
                (Byte)(y & 0xFF), (Byte)(width >> 8), (Byte)(width & 0xFF), (Byte)(height >> 8),
                (Byte)(height & 0xFF)
            });

            request.Append(image);
            this.Send(request);
            return true;
        }

        public Boolean SendMidiMessage(Byte header, Byte status, Byte data1, Byte data2)
        {
            // Seven bytes are the three extra bytes plus header, status and the two data bytes.
            var request = new Zalbevan2DeviceMessageRequest((Byte)20, 7);

            request.Append(new[] { header, status, data1, data2 });

            var response = this.SendAndReceive(request);

            return response.CheckLengthAndStatus(4, 3);
        }

        public Boolean UploadFile(Byte[] data, UInt32 address)
        {
            // Prepare the message, include some room for the message header.
            var request = new Zalbevan2DeviceMessageRequest((Byte)EmbeddedData.GetIntValue(69), 11 + data.Length);

            // The length 11 is the three extra bytes plus these two 32-bit fields, both appended
            // with the flag set to true.
            request.Append32((UInt32)data.Length, true); // The total image length
            request.Append32(address, true);      // The load address
            request.Append(data);                 // The app image

            // Send the message

            var response = this.SendAndReceive(request, EmbeddedData.GetIntValue(187)); // Takes quite long so use longer timeout

            return response.CheckLengthAndStatus(4, 3);
        }

        public Boolean WriteConfigurationRegister(Byte register, UInt32 newValue, out UInt32 writtenValue)
        {
            var request = new Zalbevan2DeviceMessageRequest((Byte)EmbeddedData.GetIntValue(67), 8);

            // The register number comes first, then newValue most significant byte first:
            // 0x12345678 is sent as 0x12, 0x34, 0x56, 0x78.
            request.Append(new[]
            {
                register, (Byte)((newValue >> 24) & 0xFF), (Byte)((newValue >> 16) & 0xFF),
                (Byte)((newValue >> 8) & 0xFF), (Byte)(newValue & 0xFF)
            });

            return this.SendConfigurationRegisterMessage(request,
                                                         register,
                                                         out writtenValue);
        }

        public Boolean ReadConfigurationRegister(Byte register, out UInt32 value)
        {
            var request = new Zalbevan2DeviceMessageRequest((Byte)EmbeddedData.GetIntValue(70), 4);

            request.Append(new[] { register });

            return this.SendConfigurationRegisterMessage(request,
                                                         register,
                                                         out value);
        }

        private Boolean SendConfigurationRegisterMessage(Zalbevan2DeviceMessageRequest request,
                                                         Byte register,
                                                         out UInt32 value)
        {
            // Assigned first so the out parameter has a defined value on every early return.
            value = 0;

            var response = this.SendAndReceive(request);

            if (response.CheckLengths(8, 9) == false)
            {
                return false;
            }

            // An 8-byte reply skips the status check; only a 9-byte reply has its byte at index 8
            // passed to CheckStatus.
            if (response.Response.Length == 9)
            {
                if (response.CheckStatus(8) == false)
                {
                    return false;
                }
            }

            // Byte 3 must echo the requested register, otherwise the reply is rejected even when
            // its length and status passed.
            if (response.Response[3] != register)
            {
                Tracer.Warning($"SendConfigurationRegisterMessage: Confirmed register: 0x{register} 0x{response.Response[3]}");
                return false;
            }

            // The value is read as a big-endian 32-bit number starting at index 4, the same byte
            // order used when writing.
            return response.Response.TryGetBigEndianUInt32(4, out value);
        }

        public Boolean DrawMemoryImage(Zalbevan2DeviceDisplayType displayType, Byte[] imageHash)
        {
            // The hash must be exactly 16 bytes, which together with the three extra bytes and the
            // display type byte gives the request length of 20 below.
            if (imageHash.Length != 16)
            {
                Tracer.Warning("DrawMemoryImage: Incorrect hash length!");
                return false;
            }

            var request = new Zalbevan2DeviceMessageRequest((Byte)EmbeddedData.GetIntValue(72), 20);

            request.Append(new[] { (Byte)displayType });
            request.Append(imageHash);

            var response = this.SendAndReceive(request);

            // Short-circuit evaluation reads bytes 3 and 5 only after the length check passes;
            // success also needs byte 3 to echo the display type and byte 5 to equal 1.
            return response.CheckLength(6) && ((Byte)displayType == response.Response[3])
                   && (1 == response.Response[5]);
        }

        public Boolean UploadMemoryImage(Zalbevan2DeviceDisplayType displayType,
                                         Int32 width,
                                         Int32 height,
                                         Byte[] imageHash,
                                         Byte[] compressedImage)
        {
            if (imageHash.Length != 16)
            {
                Tracer.Warning("UploadMemoryImage: Incorrect hash length!");
                return false;
            }

            // 24 is the three extra bytes, five display type and dimension bytes and the 16-byte
            // hash; the compressed data follows them.
            var request = new Zalbevan2DeviceMessageRequest((Byte)EmbeddedData.GetIntValue(95),
                                                             24 + compressedImage.Length);

            // Width and height go out high byte first, two bytes each, after the display type.
            request.Append(new[]
            {
                (Byte)displayType, (Byte)(width >> 8), (Byte)(width & 0xFF), (Byte)(height >> 8),
                (Byte)(height & 0xFF)
            });

            request.Append(imageHash);

            request.Append(compressedImage);

            // Only the reply length is checked here, with no status or echoed-field test.
            return this.SendAndReceive(request).CheckLength(6);
        }

        public Boolean ClearMemoryImages()
        {
            // Length 3 means the request carries no payload.
            var request = new Zalbevan2DeviceMessageRequest((Byte)EmbeddedData.GetIntValue(103), 3);

            return this.SendAndReceive(request)
                       .CheckLengthAndStatus(4, 3);
        }
    }
}
