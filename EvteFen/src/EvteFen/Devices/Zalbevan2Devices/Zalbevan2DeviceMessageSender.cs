/*
 * Builds the byte messages for a Zalbevan2 device's touch lighting, LCD images, MIDI, core reset,
 * file and firmware upload, and configuration registers, and passes them to transport delegates.
 * SetActions must supply those delegates before any other call, because every send goes through
 * the stored send-and-receive delegate. Each command sizes a Zalbevan2DeviceMessageRequest as the
 * 3-byte header plus its payload, appends the payload in order, then either sends without reading
 * a reply or waits and checks the reply's length and status bytes. Multi-byte numbers go out
 * big-endian, high byte first.
 */
using System;

namespace EvteFen.Devices.Zalbevan2Devices
{
    public class Zalbevan2DeviceMessageSender
    {
        /// <summary>
        /// Default wait for SendAndReceive when the caller gives no timeout; cLongResponseInMs
        /// (5000) is used by every command in this class that reads a reply.
        /// </summary>
        private const int ReadTimeoutInMiliseconds = 2500;
        /// <summary>
        /// Every request length below counts these header bytes plus the payload, and reply
        /// payloads start at this index.
        /// </summary>
        private const int cHeaderLength = 3;
        /// <summary>
        /// Status values handed to the response's status checks: cAckMessage for plain
        /// acknowledgements, cNackMessage for the optional status byte on register replies.
        /// </summary>
        private const int cAckMessage = 3;
        private const int cNackMessage = 8;
        private const int cLongResponseInMs = 5000;

        /// <summary>
        /// Stored by SetActions but not invoked by any method in this class.
        /// </summary>
        private Action<byte[], int> _sendAsyncAction;
        /// <summary>
        /// Takes the request bytes and a timeout in milliseconds, and returns the reply bytes.
        /// </summary>
        private Func<byte[], int, byte[]> _sendAndReceiveAction;

        /// <summary>
        /// Internal, so instances only come from inside this assembly, which then wires the
        /// transport through SetActions.
        /// </summary>
        internal Zalbevan2DeviceMessageSender()
        {
        }

        /// <summary>
        /// Until this runs both delegate fields are null, and any send throws
        /// NullReferenceException.
        /// </summary>
        internal void SetActions(Action<byte[], int> sendAction, Func<byte[], int, byte[]> sendAndWaitForResponseAction)
        {
            _sendAsyncAction = sendAction;
            _sendAndReceiveAction = sendAndWaitForResponseAction;
        }
        /// <summary>
        /// messageLength is the full length including the 3 header bytes, matching how the commands
        /// below size their requests.
        /// </summary>
        public Zalbevan2DeviceMessageRequest CreateRequest(byte messageType, int messageLength)
        {
            return new Zalbevan2DeviceMessageRequest(messageType, messageLength);
        }
        public void Send(Zalbevan2DeviceMessageRequest messageRequest)
        {
            // Uses the send-and-receive delegate with a timeout of 0 and discards whatever bytes
            // it returns, so callers get no confirmation.
            _sendAndReceiveAction(messageRequest.Message, 0);
        }
        public Zalbevan2DeviceMessageResponse SendAndReceive(Zalbevan2DeviceMessageRequest messageRequest, int timeoutInMilliseconds = ReadTimeoutInMiliseconds)
        {
            var responseData = _sendAndReceiveAction(messageRequest.Message, timeoutInMilliseconds);
            // The reply is tagged with the request's message type so its checks can be matched to
            // the command.
            return new Zalbevan2DeviceMessageResponse(messageRequest.MessageType, responseData);
        }
        public bool SetRgb(params byte[] data)
        {
            // RGB data is accepted only in groups of 4 bytes; 12 bytes pass, 10 bytes are rejected
            // with false and nothing is sent.
            if(data.Length % 4 != 0)
            {
                Tracer.Warning("Returning on data length not going with 18 count!");
                return false;
            }
            var messageRequest = new Zalbevan2DeviceMessageRequest((byte)Zalbevan2DeviceMessageType.TouchInterface_SetRgb,
                                                                    cHeaderLength + data.Length);
            messageRequest.Append(data);
            Send(messageRequest);
            return true;
        }
        public void ResetCore(byte reason)
        {
            var messageRequest = new Zalbevan2DeviceMessageRequest((byte)Zalbevan2DeviceMessageType.System_CoreReset, 
                                                                    cHeaderLength + 1); // header + reason
            // The reason byte is the only payload, giving a 4-byte message; no reply is read.
            messageRequest.Append(new byte[1] { reason });
            Send(messageRequest);
        }
        public bool SetBacklightLevel(byte backlightLevel)
        {
            var messageRequest = new Zalbevan2DeviceMessageRequest((byte)Zalbevan2DeviceMessageType.LCD_SetBacklightBrightness,
                                                                    cHeaderLength + 1); // header + backlight
            messageRequest.Append(new byte[1] { backlightLevel });
            var messageResponse = SendAndReceive(messageRequest, cLongResponseInMs);
            // Succeeds only on a 4-byte reply whose status matches cAckMessage.
            return messageResponse.CheckLengthAndStatus(cHeaderLength + 1, cAckMessage);
        }
        public bool DrawDisplay(Zalbevan2DeviceDisplayType displayType, int imageIndex)
        {
            var messageRequest = new Zalbevan2DeviceMessageRequest((byte)Zalbevan2DeviceMessageType.LCD_DrawMemoryImage,
                                                                    cHeaderLength + 1 + 1); // header + image index + display type
            // Index comes before display type here, unlike DrawMemoryImage, which puts display
            // type first; casting to byte keeps the low 8 bits, so index 260 is sent as 4.
            messageRequest.Append(new[]
                                  {
                                      (byte)imageIndex, (byte)displayType
                                  });
            Send(messageRequest);
            return true;
        }
        public bool UpdateImage(Zalbevan2DeviceDisplayType displayType, int imageIndex, int x, int y, int width, int height, byte[] image)
        {
            var messageRequest = new Zalbevan2DeviceMessageRequest((byte)Zalbevan2DeviceMessageType.LCD_UploadUnencodedImage,
                                                                    cHeaderLength + image.Length + 1 + 1 + 2 + 2 + 2 + 2 + 1);
            messageRequest.Append(new[]
                                  {
                                      (byte)imageIndex, 
                                      (byte)displayType,
                                      (byte)((x >> 8) & 0xFF), // x-offset high byte
                                      (byte)((x >> 0) & 0xFF), // x-offset low byte
                                      (byte)((y >> 8) & 0xFF), // y-offset high byte
                                      (byte)((y >> 0) & 0xFF), // y-offset low byte
                                      (byte)((width >> 8) & 0xFF), // width-offset high byte
                                      (byte)((width >> 0) & 0xFF), // width-offset low byte
                                      (byte)((height >> 8) & 0xFF), // height-offset high byte
                                      (byte)((height >> 0) & 0xFF), // height-offset low byte
                                      (byte)0 // padding
                                  });
            // Pixel data follows the 11 fixed bytes unchanged; the method returns true without
            // reading a reply.
            messageRequest.Append(image);
            Send(messageRequest);
            return true;
        }
        public bool SendMidiMessage(byte header, byte status, byte data1, byte data2)
        {
            var messageRequest = new Zalbevan2DeviceMessageRequest((byte)Zalbevan2DeviceMessageType.MIDI_SendMessage, 
                                                                    cHeaderLength + 1 + 1 + 1 + 1); // header + header + status + data1 + data2
            // The four caller bytes are copied in order as the 4-byte payload; the first parameter
            // is payload, separate from the 3-byte message header.
            messageRequest.Append(new[]
                                  {
                                      header, status, data1, data2
                                  });
            var messageResponse = SendAndReceive(messageRequest, cLongResponseInMs);
            return messageResponse.CheckLengthAndStatus(cHeaderLength + 1, cAckMessage);
        }
        public bool UploadFile(byte[] data, uint address)
        {
            var messageRequest = new Zalbevan2DeviceMessageRequest((byte)Zalbevan2DeviceMessageType.System_UploadFile,
                                                                    cHeaderLength + 4 + 4 + data.Length); // header + address + length + data
            // Both 32-bit fields go in before the data with Append32's second argument set to
            // true, so the request is 3 + 4 + 4 + data.Length bytes.
            messageRequest.Append32(address, true);
            messageRequest.Append32((uint)data.Length, true);
            messageRequest.Append(data);
            // Passes 0xC6 as the timeout rather than cLongResponseInMs; success again means a
            // 4-byte acknowledgement.
            var messageResponse = SendAndReceive(messageRequest, 0xC6);
            return messageResponse.CheckLengthAndStatus(cHeaderLength + 1, cAckMessage);
        }
        public bool WriteConfigurationRegister(byte register, uint newValue, out uint writtenValue)
        {
            var messageRequest = new Zalbevan2DeviceMessageRequest((byte)Zalbevan2DeviceMessageType.System_WriteConfigurationRegisters,
                                                                    cHeaderLength + 1 + 4); // header + register + value
            messageRequest.Append(new byte[]
                                  {
                                      register, // register
                                      (byte)((newValue >> 24) & 0xFF), // value
                                      (byte)((newValue >> 16) & 0xFF), // ..
                                      (byte)((newValue >> 8)  & 0xFF), // ..
                                      (byte)((newValue >> 0)  & 0xFF), // ..
                                  });
            // The device answers with the register and its value, which is returned through
            // writtenValue so the caller can compare it with newValue.
            return SendConfigurationRegisterMessage(messageRequest, register, out writtenValue);
        }
        public bool ReadConfigurationRegister(byte register, out uint value)
        {
            var messageRequest = new Zalbevan2DeviceMessageRequest((byte)Zalbevan2DeviceMessageType.System_ReadConfigurationRegisters,
                                                                    cHeaderLength + 1); // header + register
            messageRequest.Append(new byte[]
                                  {
                                      register, // register
                                  });
            return SendConfigurationRegisterMessage(messageRequest, register, out value);
        }
        private bool SendConfigurationRegisterMessage(Zalbevan2DeviceMessageRequest messageRequest, byte register, out uint value)
        {
            // Set first because an out parameter must be assigned on every return path, including
            // the early failures.
            value = 0;
            var messageResponse = SendAndReceive(messageRequest, cLongResponseInMs);
            // A valid reply is 8 bytes (header, register, 4-byte value) or 9 bytes with a trailing
            // status byte; any other length fails.
            if(!messageResponse.CheckLengths(new[]
                                             {
                                                 cHeaderLength + 1 + 4, cHeaderLength + 1 + 4 + 1
                                             }))
            {
                return false;
            }
            // Only the 9-byte form carries a status, and it must satisfy
            // CheckStatus(cNackMessage); the 8-byte form skips this check.
            if(messageResponse.Response.Length == cHeaderLength + 1 + 4 + 1 && !messageResponse.CheckStatus(cNackMessage))
            {
                return false;
            }
            // register / value
            if(messageResponse.Response[cHeaderLength] != register)
            {
                Tracer.Warning($"Read register response from device for register {register} instead of {messageResponse.Response[cHeaderLength]}");
                return false;
            }
            // Reads the four bytes after the echoed register as a big-endian value; on failure the
            // result is false.
            return messageResponse.Response.TryGetBigEndianUInt32(cHeaderLength + 1, out value);
        }
        public bool DrawMemoryImage(Zalbevan2DeviceDisplayType displayType, byte[] imageHash)
        {
            // The hash must be exactly 16 bytes, matching the 16 bytes budgeted in the request
            // length.
            if(imageHash.Length != 0x10)
            {
                Tracer.Warning("Could not draw memory image, invalid image hash!");
                return false;
            }
            var messageRequest = new Zalbevan2DeviceMessageRequest((byte)Zalbevan2DeviceMessageType.LCD_DrawMemoryImageEx,
                                                                    cHeaderLength + 1 + 16); // header + display type + hash
            messageRequest.Append(new[]
                                  {
                                      (byte)displayType, // display type
                                  });
            messageRequest.Append(imageHash);
            var messageResponse = SendAndReceive(messageRequest, cLongResponseInMs);
            // The reply must be exactly 6 bytes, echo the display type at index 3, and hold 1 at
            // index 5; the byte at index 4 is not examined.
            return messageResponse.CheckLength(cHeaderLength + 1 + 1 + 1) &&
                   (byte)displayType == messageResponse.Response[cHeaderLength] && // make sure this is responding for correct display type!
                   messageResponse.Response[cHeaderLength + 2] == 1;
        }
        public bool UploadMemoryImage(Zalbevan2DeviceDisplayType displayType, int width, int height, byte[] imageHash, byte[] compressedImage)
        {
            // Same 16-byte hash rule as DrawMemoryImage, checked before any bytes are built.
            if(imageHash.Length != 0x10)
            {
                Tracer.Warning("Could not draw memory image, invalid image hash!");
                return false;
            }
            var messageRequest = new Zalbevan2DeviceMessageRequest((byte)Zalbevan2DeviceMessageType.LCD_UploadMemoryImageEx,
                                                                    cHeaderLength + 1 + 2 + 2 + 16 + compressedImage.Length); // header + data_type + width + height + hash + compressed_data
            messageRequest.Append(new[]
                                  {
                                      (byte)displayType,
                                      (byte)((width >> 8) & 0xFF), // width high byte
                                      (byte)((width >> 0) & 0xFF), // width low byte
                                      (byte)((height >> 8) & 0xFF), // height high byte
                                      (byte)((height >> 0) & 0xFF), // height low byte
                                  });
            // Hash and compressed data follow the type and dimensions in that order, with no
            // separate length field for the data.
            messageRequest.Append(imageHash);
            messageRequest.Append(compressedImage);
            var messageResponse = SendAndReceive(messageRequest, cLongResponseInMs);
            // Only the 6-byte reply length is checked here; none of its bytes are compared.
            return messageResponse.CheckLength(cHeaderLength + 1 + 1 + 1);
        }
        /// <summary>
        /// Tells the device to write the firmware uploaded with UploadFile into its flash; true
        /// when it acknowledges.
        /// </summary>
        public bool FlashFirmware()
        {
            // A header-only request with no payload.
            var messageRequest = new Zalbevan2DeviceMessageRequest((byte)Zalbevan2DeviceMessageType.System_FlashFirmware,
                                                                    cHeaderLength); // header
            var messageResponse = SendAndReceive(messageRequest, cLongResponseInMs);
            return messageResponse.CheckLengthAndStatus(cHeaderLength + 1, cAckMessage);
        }
        public bool ClearMemoryImages()
        {
            // Header-only like FlashFirmware, and judged the same way: a 4-byte reply whose status
            // matches cAckMessage.
            var messageRequest = new Zalbevan2DeviceMessageRequest((byte)Zalbevan2DeviceMessageType.LCD_ClearMemoryImages,
                                                                    cHeaderLength); // header
            var messageResponse = SendAndReceive(messageRequest, cLongResponseInMs);
            return messageResponse.CheckLengthAndStatus(cHeaderLength + 1, cAckMessage);
        }
    }
}
