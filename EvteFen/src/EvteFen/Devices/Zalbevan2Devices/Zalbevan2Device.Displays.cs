/*
 * Partial Zalbevan2Device members that exchange messages with the device for haptic button maps,
 * backlight, display images, mouse and keyboard events, production data and flash operations.
 * Simple commands are packed here by PackMessage into a three-byte header plus payload and go to
 * messageTransport through SendRaw or SendAndReceiveRaw. Haptics, backlight and image uploads go
 * through request helpers on MessageSender instead. Image paths pick RGB888 or RGB565 per display
 * type and the UseRgb888ImageFormat flag, and deflate only some display types. A backlight change
 * is sent at once, cached in backlightLevel, and written again into configuration register 2 when
 * a restartable timer elapses.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Timers;

namespace EvteFen.Devices.Zalbevan2Devices
{
    public partial class Zalbevan2Device : DeviceInfo, IDisposable
    {
        /// <summary>
        /// Default timeout for every send and send-and-receive in this file, in milliseconds,
        /// including the public raw helpers at the end.
        /// </summary>
        const int PacketTimeoutInMilliseconds = 2500;
        /// <summary>
        /// Size of the header PackMessage writes in front of each payload: a length byte, the
        /// opcode and a zero byte.
        /// </summary>
        const int MessageHeaderLength = 3;

        /// <summary>
        /// Returns false without sending anything when HasAdvancedHaptics is false. Otherwise it
        /// builds one request holding a grid of square button rectangles and reports whatever
        /// CheckLengthAndStatus(4, 3) says about the reply.
        /// </summary>
        public bool MapHapticButtons(DeviceType deviceType)
        {
            if (this.HasAdvancedHaptics == false)
            {
                Tracer.Warning($"Tried to map haptic buttons on device {deviceType} that doesn't support haptics.");
                return false;
            }

            int buttonX;
            Zalbevan2DeviceMessageRequest message = null;

            // Zalbevan50 devices get a five-column grid and a different request code; all other
            // types get four columns and a larger entry count.
            if (deviceType.IsZalbevan50())
            {
                message = MessageSender.CreateRequest(0xA1, 0xFE);
                message.Append8(0x50);
                message.Append8(0x3E);

                for (int i = 0; i < 0x3E; i++)
                {
                    // Each entry is four 16-bit values: x, y, width, height, with 174 as the cell
                    // size. For i = 7: column 7 % 5 = 2 gives x = 0x3E + 348, and row 7 / 5 = 1
                    // gives y = 174.
                    buttonX = 0x3E + ((i % 5) * 174);

                    int buttonY = ((i / 5) * 174);
                    message.Append16(buttonX, true);
                    message.Append16(buttonY, true);
                    message.Append16(174, true);
                    message.Append16(174, true);
                }
            }
            else
            {
                message = MessageSender.CreateRequest(0xA1, 0x7E);
                message.Append8(0x50);
                message.Append8(0xBF);

                for (int i = 0; i < 0xBF; i++)
                {
                    // Same layout with four columns and a 0x48 x offset. For i = 5: column 1 gives
                    // x = 0x48 + 174, and row 1 gives y = 174.
                    buttonX = 0x48 + ((i % 4) * 174);
                    int buttonY = ((i / 4) * 174);
                    message.Append16(buttonX, true);
                    message.Append16(buttonY, true);
                    message.Append16(174, true);
                    message.Append16(174, true);
                }
            }

            bool success = MessageSender.SendAndReceive(message, PacketTimeoutInMilliseconds).CheckLengthAndStatus(4, 3);

            Tracer.Trace($"Setting haptic map for device type {deviceType}: {success}");

            return success;
        }

        /// <summary>
        /// Returns false without sending when the device lacks advanced haptics. Success is judged
        /// by the same CheckLengthAndStatus(4, 3) test used for mapping.
        /// </summary>
        public bool ClearHapticButtonEvents()
        {
            if (this.HasAdvancedHaptics == false)
            {
                Tracer.Warning($"Tried to clear haptics buttons maps on device that doesn't support haptics.");
                return false;
            }

            var message = this.MessageSender.CreateRequest(0xD0, 5);
            message.Append8(0x50);
            message.Append8(0x01);

            return this.MessageSender.SendAndReceive(message, PacketTimeoutInMilliseconds).CheckLengthAndStatus(4, 3);
        }

        public Zalbevan2DeviceHapticsSender CreateHapticsSender()
        {
            // An index of -1 is passed on to the sender's constructor, which decides what it
            // means.
            return this.CreateHapticsSender(-1);
        }

        public Zalbevan2DeviceHapticsSender CreateHapticsSender(int waveformIndex)
        {
            // Callers get null rather than a sender here, so they must check the result before
            // using it.
            if (this.HasAdvancedHaptics == false)
            {
                Tracer.Warning("Tried to create haptic sender on device that doesn't support haptics.");
                return null;
            }

            return new Zalbevan2DeviceHapticsSender(this, waveformIndex);
        }

        public int GetBacklightLevel() => this.backlightLevel;
        /// <summary>
        /// Accepts -1 as a request for level 6. Any other value outside 0 to 0x5a (90) is ignored
        /// silently, and so is a value equal to the cached level, so no message goes out for them.
        /// </summary>
        public void SetBacklightLevel(int backlightLevel)
        {
            if(backlightLevel == -1)
            {
                backlightLevel = 6;
            }
            if (backlightLevel < 0 || backlightLevel > 0x5a) { return; }
            if (backlightLevel == this.backlightLevel) { return; }

            // The device is told first and the cache is updated only afterwards; if the send
            // throws, backlightLevel keeps its old value.
            MessageSender.SetBacklightLevel((byte)backlightLevel);

            this.backlightLevel = backlightLevel;
            Tracer.Trace($"Set backlight level to: {this.backlightLevel}");

            // Level 0 neither starts nor stops the timer. If a timer is already running, its
            // handler still fires and then returns early because the cached level is below 1.
            if (backlightLevel > 0)
            {
                //Start timeout timer
                if (this.backlightTimer == null)
                {
                    // Created lazily once per device and subscribed only here, so the handler is
                    // never attached twice. The interval is in milliseconds.
                    this.backlightTimer = new System.Timers.Timer(0xf2f);
                    this.backlightTimer.Elapsed += this.OnBacklightTimerElapsed;
                }

                // Stop then Start restarts the countdown, so a burst of changes leads to a single
                // register write after the last one.
                this.backlightTimer.Stop();
                this.backlightTimer.Start();
            }
        }

        private void OnBacklightTimerElapsed(Object sender, ElapsedEventArgs e)
        {
            // System.Timers.Timer repeats by default, so stopping here makes each
            // SetBacklightLevel call produce at most one register write.
            this.backlightTimer.Stop();

            if (this.backlightLevel < 1 || this.backlightLevel > 0x5a)
            {
                return;
            }

            // Configuration register 2 carries the backlight level in bits 8 to 15.
            if (!this.ReadConfigurationRegister(0x02, out var deviceConfiguration))
            {
                Tracer.Warning("Could not read configuration register to set backlight level.");
                return; 
            }

            // Skips the write when the register already holds the cached level, so an unchanged
            // setting costs only one read.
            if (((int)(deviceConfiguration >> 0x08) & 0xff) == this.backlightLevel)
            {
                Tracer.Warning("Backlight level is already set.");
                return;
            }

            // Overwrite temporary backlight level with stored level
            deviceConfiguration = (deviceConfiguration & 0xffff00ff) | ((uint)(this.backlightLevel & 0xff) << 0x08);
            // Forces bits in the low byte on after the level is placed. For example, register
            // 0x00001200 with level 0x20 becomes 0x00002000 after the masking, then 0x000020FB.
            deviceConfiguration |= 0xFB;

            if (!this.WriteConfigurationRegister(0x02, deviceConfiguration))
            {
                Tracer.Warning("Could not write the configuration to set backlight level.");
                return;
            }

            Tracer.Trace($"Set backlight level to: {this.backlightLevel}");
        }

        /// <summary>
        /// Any reply that is null or not exactly 0x24 bytes gives null. A valid reply is passed to
        /// SubArray starting past the three-byte header.
        /// </summary>
        public byte[] GetSerialNumber()
        {
            var result = this.SendAndReceive(0x03, new byte[0]);
            if ((result != null) && result.Length == 0x24)
            {
                return result.SubArray(MessageHeaderLength);
            }

            return null;
        }

        public int ApiLevel
        {
            get => this.apiLevel;
            set => this.apiLevel = value;
        }

        public bool IsDirectDraw
        {
            get => this.isDirectDraw;
            set => this.isDirectDraw = value;
        }

        public bool IsDirectFullDraw
        {
            // Reads and writes the isClosing field, not a separate draw flag.
            get => this.isClosing;
            set => this.isClosing = value;
        }

        /// <summary>
        /// Chooses the pixel format with the same UseRgb888Format test DrawDisplay uses. The wheel
        /// flag is passed on to the RGB565 converter.
        /// </summary>
        public void UploadImage(Zalbevan2DeviceDisplayType displayType, int imageIndex, BitmapImage image)
        {
            var imageBytes = this.UseRgb888Format(displayType)
                ? BitmapImageBytes.ConvertToRgb888(image)
                : BitmapImageBytes.ConvertToRgb565(image, displayType.IsWheel());

            this.UploadImage(displayType, imageIndex, imageBytes);
        }

        /// <summary>
        /// Only Buttons and Pets images are deflated before upload. The upload always covers the
        /// whole display from 0,0 with the display type's own width and height.
        /// </summary>
        public void UploadImage(Zalbevan2DeviceDisplayType displayType, int imageIndex, byte[] image)
        {
            if (displayType == Zalbevan2DeviceDisplayType.Buttons ||
                displayType == Zalbevan2DeviceDisplayType.Pets)
            {
                image = CompressBytes(image);
            }

            this.MessageSender.UpdateImage(displayType, imageIndex, 0, 0, displayType.GetWidth(), displayType.GetHeight(), image);
        }

        /// <summary>
        /// Sends the bytes exactly as given, with no compression. The caller must supply data
        /// already in the device's pixel format for that rectangle.
        /// </summary>
        public void UploadPartialImage(Zalbevan2DeviceDisplayType displayType, int imageIndex, byte[] image, int x, int y, int width,
                                       int height)
        {
            this.MessageSender.UpdateImage(displayType, imageIndex, x, y, width, height, image);
        }

        public void DrawImage(Zalbevan2DeviceDisplayType displayType, int imageIndex) => this.MessageSender.DrawDisplay(displayType, imageIndex);

        public bool DrawMemoryImage(Zalbevan2DeviceDisplayType displayType, byte[] imageHash) =>
            this.MessageSender.DrawMemoryImage(displayType, imageHash);

        /// <summary>
        /// Unlike UploadImage, this always deflates, whatever the display type. The hash is passed
        /// along for DrawMemoryImage to refer to later.
        /// </summary>
        public bool UploadMemoryImage(Zalbevan2DeviceDisplayType displayType, byte[] image, byte[] imageHash)
        {
            var imageBytes = this.CompressBytes(image);

            return this.MessageSender.UploadMemoryImage(displayType,
                                                        displayType.GetWidth(), displayType.GetHeight(),
                                                        imageHash, imageBytes);
        }

        /// <summary>
        /// Always draws the full display area of the given type, starting at 0,0.
        /// </summary>
        public bool DrawDisplay(Zalbevan2DeviceDisplayType displayType, BitmapImage image, bool limitOnSlowConnections = false) =>
            this.DrawDisplay(displayType, image, 0, 0, displayType.GetWidth(), displayType.GetHeight(), limitOnSlowConnections);

        public bool DrawDisplay(Zalbevan2DeviceDisplayType displayType, BitmapImage image, int x, int y, int width, int height,
                                bool limitOnSlowConnections = false) =>
            this.DrawDisplay(displayType, image.ToArray(), x, y, width, height, limitOnSlowConnections);

        /// <param name="limitOnSlowConnections">If connection is considered slow limit the rendering.</param>
        public bool DrawDisplay(Zalbevan2DeviceDisplayType displayType, byte[] imageBytes, int x, int y, int width, int height,
                                bool limitOnSlowConnections = false)
        {
            // Limit rendering on bluetooth
            if (limitOnSlowConnections && this.IsBluetoothConnection)
            {
                // Returns true on purpose so callers treat a skipped frame on Bluetooth as
                // success.
                return true;
            }

            // Also returns true, so a wheel draw on a device without a wheel is only logged, not
            // reported as failure.
            if (!HasWheel && displayType.IsWheel())
            {
               Tracer.Warning("Zalbevan2Device DrawDisplay tried to draw on wheel display, but that device doesn't have a wheel.");
               return true;
            }
           
            if(this.debugDumpEnabled)
            {
                // The dump holds the bytes exactly as passed in, before any conversion or
                // compression. The file name records display type, origin and size.
                var filename = $"{Tracer.GetDateTime()}.{(char)displayType}.{x}x{y}.{width}x{height}.raw";
                IoHelpers.WriteBinaryFile(Path.Combine(this.debugDumpDirectory, filename), imageBytes);
            }

            // Returns false only when the input cannot be turned into ARGB pixels.
            var bitmap = imageBytes.GetArgbBytes();
            if (bitmap == null)
            {
                return false;
            }

            if (this.UseRgb888Format(displayType))
            {
                // In RGB888 mode, Wheel requests are retargeted to Center. That also keeps them
                // out of the Bluetooth-to-Pets redirect below.
                displayType = Zalbevan2DeviceDisplayType.Center;
                imageBytes = BitmapImageBytes.ConvertToRgb888(bitmap, width, height);
            }
            else
            {
                imageBytes = BitmapImageBytes.ConvertToRgb565(bitmap, width, height, displayType.IsWheel());
            }

            if (this.IsBluetoothConnection && displayType.IsWheel())
            {
                // Over Bluetooth, remaining wheel frames go to Pets, which the switch then
                // compresses.
                displayType = Zalbevan2DeviceDisplayType.Pets;
            }

            switch (displayType)
            {
                // Only these two types are deflated; the types in the next group go out raw.
                case Zalbevan2DeviceDisplayType.Buttons:
                case Zalbevan2DeviceDisplayType.Pets:
                    //Compress the images for buttons and pets
                    imageBytes = this.CompressBytes(imageBytes);
                    break;

                case Zalbevan2DeviceDisplayType.Center:
                case Zalbevan2DeviceDisplayType.LeftKnob:
                case Zalbevan2DeviceDisplayType.TopKnob:
                case Zalbevan2DeviceDisplayType.RightKnob:
                case Zalbevan2DeviceDisplayType.MiniDisplayLeft:
                case Zalbevan2DeviceDisplayType.MiniDisplayRight:
                case Zalbevan2DeviceDisplayType.MiniDisplayTop:
                    // No compression
                    break;

                // Any display type not listed, including one produced by the remapping above, is
                // rejected with a warning and false before anything is sent.
                default:
                    Tracer.Warning($"Zalbevan2Device DrawDisplay could not find display type: {(int)displayType} - {displayType}");
                    return false;
            }

            // Goes straight to messageTransport rather than through MessageSender.
            this.messageTransport.DrawDisplay(displayType, imageBytes, x, y, width, height);
            return true;
        }

        /// <summary>
        /// Check which display types support RGB888 pixel format
        /// </summary>
        private bool UseRgb888Format(Zalbevan2DeviceDisplayType displayType) =>
            this.UseRgb888ImageFormat
            && (displayType == Zalbevan2DeviceDisplayType.Center || displayType == Zalbevan2DeviceDisplayType.Wheel);

        /// <summary>
        /// The deflate stream must be disposed before ToArray: disposing writes the final
        /// compressed block. It also closes the MemoryStream, but ToArray still works on a closed
        /// MemoryStream.
        /// </summary>
        private byte[] CompressBytes(byte[] bytes)
        {
            var memoryStream = new MemoryStream();
            using (var deflateStream = new DeflateStream(memoryStream, CompressionMode.Compress, false))
            {
                deflateStream.Write(bytes, 0, bytes.Length);
            }

            return memoryStream.ToArray();
        }

        /// <summary>
        /// Moves are sent as 16-bit little-endian values, low byte first. For example, dx = -3
        /// becomes 0xFD, 0xFF. Bits above 16 are dropped.
        /// </summary>
        public void SendMouseEvent(byte buttons, int dx, int dy)
        {
            const int opcode = 0x69;
            var payload = new byte[5]
            {
                buttons,
                (byte)(dx & 0xff),
                (byte)((dx >> 0x08) & 0xff),
                (byte)(dy & 0xff),
                (byte)((dy >> 0x08) & 0xff)
            };

            this.Send(opcode, payload);
        }

        /// <summary>
        /// Payload is the modifier byte followed by three key codes, always four bytes. Unused
        /// slots are whatever the caller passes.
        /// </summary>
        public void SendKeyboardEvent(byte modifiers, byte key1, byte key2, byte key3)
        {
            const int opcode = 0xAC;
            var payload = new byte[4]
            {
                modifiers,
                key1,
                key2,
                key3
            };
            this.Send(opcode, payload);
        }

        /// <summary>
        /// Only a reply of exactly 0x104 bytes is accepted. The 0x100 bytes after its first four
        /// are returned as a new array.
        /// </summary>
        public byte[] ReadProductionData()
        {
            const int opcode = 0xBF;
            var result = this.SendAndReceive(opcode, Array.Empty<byte>());
            if (result is null || result.Length != 0x104)
            {
                Tracer.Error($"ReadProductionData invalid response length of {result?.Length}");
                return null;
            }
            var data = new byte[0x100];
            Buffer.BlockCopy(result, 4, data, 0, data.Length);
            return data;
        }

        /// <summary>
        /// Builds the payload as a 4-byte big-endian data length, then a fixed 4-byte big-endian
        /// header, then the data. For 10 bytes of data, the length bytes are 00 00 00 0A and the
        /// message payload is 18 bytes.
        /// </summary>
        public bool WriteProductionData(byte[] productionData)
        {
            const int opcode = 0x44;

            var length = productionData.Length;
            var data = new byte[8 + length];
            data[0] = (byte)((length >> 0x18) & 0xff);
            data[1] = (byte)((length >> 0x10) & 0xff);
            data[2] = (byte)((length >> 0x08) & 0xff);
            data[3] = (byte)(length & 0xff);

            //Magic header
            var header = 0x1000101;
            data[4] = (byte)((header >> 0x18) & 0xff);
            data[5] = (byte)((header >> 0x10) & 0xff);
            data[6] = (byte)((header >> 0x08) & 0xff);
            data[7] = (byte)(header & 0xff);

            Buffer.BlockCopy(productionData, 0, data, 8, length);

            try
            {
                var result = this.SendAndReceive(opcode, data);
                // Success needs a 4-byte reply whose byte 3 is 0x01; a null reply gives false.
                return result?.Length == 4 && result[0x03] == 0x01;
            }
            catch (Exception e)
            {
                Tracer.Error(e, "WriteProductionData exception");
                return false;
            }
        }

        /// <summary>
        /// Succeeds only on a 7-byte reply whose bytes 3 to 6 are all 0x01. Any exception from the
        /// send is logged and reported as false.
        /// </summary>
        public bool FlashProductionData(byte option)
        {
            const int opcode = 0x70;
            var data = new byte[1];
            data[0] = option;
            try
            {
                var result = this.SendAndReceive(opcode, data);
                if (result is null || result.Length != 7)
                {
                    return false;
                }

                if (result[0x03] != 0x01 ||
                    result[0x04] != 0x01 ||
                    result[0x05] != 0x01 ||
                    result[0x06] != 0x01)
                {
                    return false;
                }

                return true;
            }
            catch (Exception e)
            {
                Tracer.Error(e, "FlashProductionData exception");
                return false;
            }
        }

        /// <summary>
        /// Order matters: the device is put in flashing mode, then reset, then the code waits 0x100
        /// milliseconds before closing the connection. Any exception in these steps yields false.
        /// </summary>
        public bool ResetCore(byte option)
        {
            try
            {
                this.SetFlashingMode();

                this.MessageSender.ResetCore(option);

                Thread.Sleep(0x100);
                this.Close();

                return true;
            }
            catch (Exception e)
            {
                Tracer.Error(e, "ResetCore exception");
                return false;
            }
        }

        /// <summary>
        /// Success is judged only by a reply length of 4; the reply's contents are not checked.
        /// </summary>
        public bool EnableFlashProtection()
        {
            const int opcode = 0x3C;
            var data = new byte[1];
            data[0] = 0x01;
            try
            {
                var result = this.SendAndReceive(opcode, data);
                return (4 == result?.Length);
            }
            catch (Exception e)
            {
                Tracer.Error(e, $"{nameof(this.EnableFlashProtection)} exception");
                return false;
            }
        }

        /// <summary>
        /// Returns 0xFF when there is no wheel and 0 on any exception. A null or too-short reply
        /// throws inside the try when byte 3 is read, so it also ends in 0.
        /// </summary>
        public byte SetWheelSensitivity(byte wheelSensitivity)
        {
            try
            {
                if (!HasWheel)
                {
                    return 0xFF;
                }

                const int opcode = 0x71;
                var data = new byte[1];
                data[0] = wheelSensitivity;
                var response= this.SendAndReceive(opcode, data);
                return response[0x03];
            }
            catch (Exception e)
            {
                Tracer.Error(e, $"{nameof(SetWheelSensitivity)} exception");
                return 0;
            }
        }

        /// <summary>
        /// Sends the same request with 0x00 and returns byte 3 of the reply, with the same 0xFF and
        /// 0 results as SetWheelSensitivity.
        /// </summary>
        public byte GetWheelSensitivity() => this.SetWheelSensitivity(0x00);

        /// <summary>
        /// Sends opcode 0x24 with an empty payload, so the message is just the 3-byte header 03 24
        /// 00.
        /// </summary>
        public void ResetDisplays() => this.Send(0x24);

        private byte[] PackMessage(byte opcode, byte[] payload) => this.PackMessage(opcode, payload, payload.Length);

        /// <summary>
        /// The length byte counts header plus payload and is capped at 0xff, but the buffer keeps
        /// its full size. A 300-byte payload gives a 303-byte message whose first byte is 0xff.
        /// </summary>
        private byte[] PackMessage(byte opcode, byte[] payload, int payloadLength)
        {
            var responseLength = MessageHeaderLength + payloadLength;
            var responseBytes = new byte[responseLength];
            responseBytes[0] = (byte)((responseLength > 0xff) ? 0xff : responseLength);
            responseBytes[1] = opcode;
            responseBytes[2] = 0x00;
            Array.Copy(payload, 0, responseBytes, MessageHeaderLength, payloadLength);
            return responseBytes;
        }

        /// <summary>
        /// Fire-and-forget: no reply is read, and the default packet timeout applies.
        /// </summary>
        private void Send(byte opcode, params byte[] paramValues)
        {
            var message = this.PackMessage(opcode, paramValues);

            this.SendRaw(message);
        }

        /// <summary>
        /// Returns the raw reply, header included, which is why callers index from byte 3 or skip
        /// the first bytes.
        /// </summary>
        private byte[] SendAndReceive(byte opcode, params byte[] paramValues)
        {
            var message = this.PackMessage(opcode, paramValues);

            return this.SendAndReceiveRaw(message);
        }

        /// <summary>
        /// Logs the text and raises ErrorEvent2 with code -1 when there are subscribers. It returns
        /// the same text so the caller can reuse it.
        /// </summary>
        private string RaiseErrorEvent(string message)
        {
            Tracer.Warning(message);
            this.ErrorEvent2?.Invoke(this, new DeviceErrorEventArgs(-1, this.Type, this.DeviceId, message));
            return message;
        }

        /// <summary>
        /// Public passthroughs that let callers send prebuilt messages. They skip PackMessage, so
        /// the caller must include the header.
        /// </summary>
        public void SendRaw(byte[] message, int timeoutInMilliseconds = PacketTimeoutInMilliseconds) => this.messageTransport.Send(message, timeoutInMilliseconds);

        public byte[] SendAndReceiveRaw(byte[] message, int timeoutInMilliseconds = PacketTimeoutInMilliseconds) => this.messageTransport.SendAndReceive(message, timeoutInMilliseconds);
    }
}
