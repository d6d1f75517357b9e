/*
 * Implements the device's haptic button mapping, backlight control, display image upload and
 * drawing, production-data commands, and mouse and keyboard event injection. Each operation builds
 * a command message and passes it to the message sender or the transport. Image paths convert
 * bitmaps to RGB888 or RGB565 depending on the device flag and the display type, and
 * Deflate-compress the payload for some display types. A backlight change is sent at once, then
 * checked again by a timer that reads configuration register 2 and rewrites it if the level
 * differs. Low-level helpers frame a command byte and payload and send it, either waiting for a
 * reply or not.
 */
namespace EvteFen.Devices.Zalbevan2Devices
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;
    using System.Net.NetworkInformation;
    using System.Threading;
    using System.Timers;

    public partial class Zalbevan2Device : DeviceInfo, IDisposable
    {
        /// <summary>
        /// Sends one request describing a grid of rectangular haptic button regions whose count and
        /// layout depend on the model. Returns false without sending anything when advanced haptics
        /// are unavailable, and otherwise true only if the reply passes CheckLengthAndStatus(4, 3).
        /// </summary>
        public Boolean MapHapticButtons(DeviceType deviceType)
        {
            if (!HasAdvancedHaptics)
            {
                Tracer.Warning($"{deviceType} does not support Advanced Haptics mapping");
                return false;
            }
            Int32 num;
            Int32 num2;
            Zalbevan2DeviceMessageRequest request;
            if (deviceType.IsZalbevan50())
            {
                request = MessageSender.CreateRequest((Byte)EmbeddedData.GetIntValue(148), EmbeddedData.GetIntValue(243));
                request.Append8((Byte)EmbeddedData.GetIntValue(81));
                request.Append8((Byte)EmbeddedData.GetIntValue(62));
                // Each button adds four 16-bit values: x, y, width and height, with square cells.
                // Buttons run five per row: column i % 5 moves x by one cell from the base offset
                // and row i / 5 moves y, so i = 7 gives column 2, row 1, x = base + 2 cells, y = 1
                // cell.
                for (Int32 i = 0; i < EmbeddedData.GetIntValue(62); i++)
                {
                    num = EmbeddedData.GetIntValue(62) + i % 5 * EmbeddedData.GetIntValue(161);
                    num2 = i / 5 * EmbeddedData.GetIntValue(161);
                    request.Append16(num, true);
                    request.Append16(num2, true);
                    request.Append16(EmbeddedData.GetIntValue(161), true);
                    request.Append16(EmbeddedData.GetIntValue(161), true);
                }
            }
            else
            {
                request = MessageSender.CreateRequest((Byte)EmbeddedData.GetIntValue(148), EmbeddedData.GetIntValue(119));
                request.Append8((Byte)EmbeddedData.GetIntValue(81));
                request.Append8((Byte)EmbeddedData.GetIntValue(179));
                // Other models use four columns per row and a different base x offset, so j = 5
                // lands in column 1 of row 1.
                for (Int32 j = 0; j < EmbeddedData.GetIntValue(179); j++)
                {
                    Int32 num3 = EmbeddedData.GetIntValue(73) + j % 4 * EmbeddedData.GetIntValue(161);
                    num = j / 4 * EmbeddedData.GetIntValue(161);
                    request.Append16(num3, true);
                    request.Append16(num, true);
                    request.Append16(EmbeddedData.GetIntValue(161), true);
                    request.Append16(EmbeddedData.GetIntValue(161), true);
                }
            }

            Boolean result = MessageSender.SendAndReceive(request, EmbeddedData.GetIntValue(237)).CheckLengthAndStatus(4, 3);
            Tracer.Trace($"Mapped {deviceType} haptic buttons: {result}");
            return result;
        }

        /// <summary>
        /// Uses the same haptics gate and the same reply check as MapHapticButtons, but sends a
        /// different command with a single flag byte of 1.
        /// </summary>
        public Boolean ClearHapticButtonEvents()
        {
            if (!HasAdvancedHaptics)
            {
                Tracer.Warning($"Device does not support Advanced Haptics mapping");
                return false;
            }
            Zalbevan2DeviceMessageRequest request = MessageSender.CreateRequest((Byte)EmbeddedData.GetIntValue(197), 5);
            request.Append8((Byte)EmbeddedData.GetIntValue(81));
            request.Append8(1);
            return MessageSender.SendAndReceive(request, EmbeddedData.GetIntValue(237)).CheckLengthAndStatus(4, 3);
        }

        public Zalbevan2DeviceHapticsSender CreateHapticsSender()
        {
            return CreateHapticsSender(-1);
        }

        /// <summary>
        /// Returns null when advanced haptics are unavailable, so callers must check the result
        /// before using it.
        /// </summary>
        public Zalbevan2DeviceHapticsSender CreateHapticsSender(Int32 waveformIndex)
        {
            if (!HasAdvancedHaptics)
            {
                Tracer.Warning($"Device does not support Advanced Haptics");
                return null;
            }
            return new Zalbevan2DeviceHapticsSender(this, waveformIndex);
        }

        /// <summary>
        /// Returns the cached level recorded by SetBacklightLevel, not a value read from the
        /// device.
        /// </summary>
        public Int32 GetBacklightLevel()
        {
            return backlightLevel;
        }

        public void SetBacklightLevel(Int32 backlightLevel)
        {
            // -1 selects a default level from embedded data, and that default then goes through
            // the same range check as any other value.
            if (-1 == backlightLevel)
            {
                backlightLevel = EmbeddedData.GetIntValue(20);
            }
            // Out-of-range levels are ignored silently: nothing is sent and the cache is
            // unchanged.
            if (backlightLevel < 0 || backlightLevel > EmbeddedData.GetIntValue(91))
            {
                return;
            }
            // Repeating the current level sends nothing and does not restart the reassert timer.
            if (backlightLevel == this.backlightLevel)
            {
                return;
            }
            // The command is sent before the cache is updated, so an exception from the sender
            // leaves the old level cached.
            MessageSender.SetBacklightLevel((Byte)backlightLevel);
            this.backlightLevel = backlightLevel;
            Tracer.Trace($"Set backlight to {this.backlightLevel}");
            // Level 0 does not start the timer and does not stop one that is already running; that
            // handler returns early because the level is below 1.
            if (backlightLevel <= 0)
            {
                return;
            }
            // The timer is created once and reused. Stop followed by Start restarts the full
            // interval, so in a burst of changes only the last level is reasserted.
            if (null == backlightTimer)
            {
                backlightTimer = new System.Timers.Timer(EmbeddedData.GetDoubleValue(15));
                backlightTimer.Elapsed += OnBacklightTimerElapsed;
            }
            backlightTimer.Stop();
            backlightTimer.Start();
        }

        /// <summary>
        /// Runs on a thread-pool thread, because the timer has no synchronizing object. It stops
        /// the timer first, which makes each Start a single shot. It reads the register back
        /// instead of trusting the earlier command.
        /// </summary>
        private void OnBacklightTimerElapsed(Object sender, ElapsedEventArgs e)
        {
            backlightTimer.Stop();
            if (backlightLevel < 1)
            {
                return;
            }
            if (EmbeddedData.GetIntValue(91) < backlightLevel)
            {
                return;
            }
            if (!ReadConfigurationRegister(2, out UInt32 value))
            {
                Tracer.Warning("Could not read configuration register");
                return;
            }
            // Bits 8–15 of register 2 hold the backlight level; a register value of 0x00003200
            // means level 0x32 = 50.
            if (((Int32)(value >> 8) & 0xFF) == backlightLevel)
            {
                Tracer.Warning("Backlight setting is already in place");
                return;
            }
            // Keeps the bits selected by the embedded mask, puts the level into bits 8–15 and sets
            // the extra embedded bits, then writes the register. Level 50 contributes 0x3200.
            value = value & (UInt32)EmbeddedData.GetIntValue(244) | (UInt32)((backlightLevel & 0xFF) << 8);
            value |= (UInt32)EmbeddedData.GetIntValue(240);
            if (!WriteConfigurationRegister(2, value))
            {
                Tracer.Warning(String.Concat("Could not write configuration register"));
                return;
            }
            Tracer.Trace($"Reasserting backlight setting of {backlightLevel}");
        }

        /// <summary>
        /// Sends command 3 with an empty payload. Returns null if there is no reply or the reply
        /// length differs from the expected length; otherwise returns the reply from index 3 on,
        /// dropping the frame header.
        /// </summary>
        public Byte[] GetSerialNumber()
        {
            Byte[] array = SendAndReceive(3);
            if (EmbeddedData.GetIntValue(153) == array?.Length)
            {
                return array.SubArray(3);
            }
            return null;
        }

        /// <summary>
        /// Picks the pixel format with UseRgb888Format; the RGB565 conversion also receives the
        /// wheel flag of the display type.
        /// </summary>
        public void UploadImage(Zalbevan2DeviceDisplayType displayType, Int32 imageIndex, BitmapImage image)
        {
            Byte[] numArray = UseRgb888Format(displayType)
                ? BitmapImageBytes.ConvertToRgb888(image)
                : BitmapImageBytes.ConvertToRgb565(image, displayType.IsWheel());
            UploadImage(displayType, imageIndex, numArray);
        }

        public void UploadImage(Zalbevan2DeviceDisplayType displayType, Int32 imageIndex, Byte[] image)
        {
            // Two display type codes take a Deflate-compressed image. The upload always covers the
            // full display from origin 0,0.
            if (EmbeddedData.GetIntValue(125) == (Byte)displayType || EmbeddedData.GetIntValue(126) == (Byte)displayType)
            {
                image = CompressBytes(image);
            }
            MessageSender.UpdateImage(displayType, imageIndex, 0, 0, displayType.GetWidth(), displayType.GetHeight(), image);
        }

        /// <summary>
        /// No conversion or compression happens here; the caller must supply bytes already in the
        /// device format for that display.
        /// </summary>
        public void UploadPartialImage(Zalbevan2DeviceDisplayType displayType, Int32 imageIndex, Byte[] image, Int32 x, Int32 y, Int32 width, Int32 height)
        {
            MessageSender.UpdateImage(displayType, imageIndex, x, y, width, height, image);
        }

        public void DrawImage(Zalbevan2DeviceDisplayType displayType, Int32 imageIndex)
        {
            MessageSender.DrawDisplay(displayType, imageIndex);
        }

        public Boolean DrawMemoryImage(Zalbevan2DeviceDisplayType displayType, Byte[] imageHash)
        {
            return MessageSender.DrawMemoryImage(displayType, imageHash);
        }

        /// <summary>
        /// Always compresses, unlike UploadImage. The hash is passed through with the data so
        /// DrawMemoryImage can refer to the image later.
        /// </summary>
        public Boolean UploadMemoryImage(Zalbevan2DeviceDisplayType displayType, Byte[] image, Byte[] imageHash)
        {
            Byte[] uploadData = CompressBytes(image);
            return MessageSender.UploadMemoryImage(displayType, displayType.GetWidth(), displayType.GetHeight(), imageHash, uploadData);
        }

        public Int32 ApiLevel
        {
            get
            {
                return apiLevel;
            }
            set
            {
                apiLevel = value;
            }
        }

        public Boolean IsDirectDraw
        {
            get
            {
                return directDraw;
            }
            set
            {
                directDraw = value;
            }
        }

        public Boolean IsDirectFullDraw
        {
            get
            {
                return directFullDraw;
            }
            set
            {
                directFullDraw = value;
            }
        }

        /// <summary>
        /// Draws over the whole display using its own width and height.
        /// </summary>
        public Boolean DrawDisplay(Zalbevan2DeviceDisplayType displayType, BitmapImage image, Boolean limitOnSlowConnections = false)
        {
            Int32 width = displayType.GetWidth();
            Int32 height = displayType.GetHeight();
            return DrawDisplay(displayType, image, 0, 0, width, height, limitOnSlowConnections);
        }

        public Boolean DrawDisplay(Zalbevan2DeviceDisplayType displayType, BitmapImage image, Int32 x, Int32 y, Int32 width, Int32 height, Boolean limitOnSlowConnections = false)
        {
            return DrawDisplay(displayType, ((BitmapImageBase)image).ToArray(), x, y, width, height, limitOnSlowConnections);
        }

        /// <summary>
        /// Returns true when it skips on purpose (slow-link limit over Bluetooth, or a wheel image
        /// on a device without a wheel). Returns false only when ARGB bytes cannot be obtained or
        /// the final display type code is not accepted.
        /// </summary>
        public Boolean DrawDisplay(Zalbevan2DeviceDisplayType displayType, Byte[] imageBytes, Int32 x, Int32 y, Int32 width, Int32 height, Boolean limitOnSlowConnections = false)
        {
            if (limitOnSlowConnections && IsBluetoothConnection)
            {
                return true;
            }
            if (!HasWheel)
            {
                if (displayType.IsWheel())
                {
                    Tracer.Warning("Device does not have a wheel");
                    return true;
                }
            }
            // Dumps the unconverted input bytes to a file named from the timestamp, the display
            // type code as a character, and x, y, width and height padded to two digits (x = 5
            // becomes "05").
            if (isImageLoggingEnabled)
            {
                String str = logDirectory;
                var dateTime = Tracer.GetDateTime();
                String str1 = String.Concat("-", (Char)(Byte)displayType);
                Byte[] numArray = imageBytes;
                IoHelpers.WriteBinaryFile(Path.Combine(str, String.Concat(new String[] { dateTime.ToString(), str1, "-", x.ToString("00"), "-", y.ToString("00"), "-", width.ToString("00"), "-", height.ToString("00"), ".dat" })), numArray);
            }
            Byte[] argbBytes = imageBytes.GetArgbBytes();
            if (null == argbBytes)
            {
                return false;
            }
            if (UseRgb888Format(displayType))
            {
                imageBytes = BitmapImageBytes.ConvertToRgb888(argbBytes, width, height);
                // In RGB888 mode the target becomes one fixed display code, whichever of the two
                // RGB888-eligible types was requested.
                displayType = (Zalbevan2DeviceDisplayType)(Byte)EmbeddedData.GetIntValue(101);
            }
            else
            {
                imageBytes = BitmapImageBytes.ConvertToRgb565(argbBytes, width, height, displayType.IsWheel());
            }

            // Over Bluetooth, wheel images are retargeted to a code that falls in the compressed
            // range checked below.
            if (IsBluetoothConnection && displayType.IsWheel())
            {
                displayType = (Zalbevan2DeviceDisplayType)(Byte)EmbeddedData.GetIntValue(126);
            }
            Byte typeCode = (Byte)displayType;
            Boolean isKnownType;
            // Classifies the final code. Codes up to the first bound are accepted only for two
            // specific values. The unsigned subtraction in the next branch matches exactly two
            // consecutive codes, whose images are compressed; smaller codes wrap to a large
            // unsigned value and fail that test.
            if (typeCode <= EmbeddedData.GetIntValue(123))
            {
                isKnownType = typeCode == EmbeddedData.GetIntValue(101) || typeCode == EmbeddedData.GetIntValue(123);
            }
            else if ((UInt32)(typeCode - EmbeddedData.GetIntValue(125)) <= 1)
            {
                imageBytes = CompressBytes(imageBytes);
                isKnownType = true;
            }
            else
            {
                // Remaining codes are taken as offsets from a base value: offsets 0, 1, 3 and 6
                // are accepted, 2, 4 and 5 are rejected, and any other code is accepted only if it
                // equals one further specific value.
                switch (typeCode - EmbeddedData.GetIntValue(165))
                {
                    case 0:
                    case 1:
                    case 3:
                    case 6:
                        isKnownType = true;
                        break;
                    case 2:
                    case 4:
                    case 5:
                        isKnownType = false;
                        break;
                    default:
                        isKnownType = typeCode == EmbeddedData.GetIntValue(90);
                        break;
                }
            }
            if (!isKnownType)
            {
                Tracer.Warning($"Unknown device type: {(Int32)displayType} = {displayType}");
                return false;
            }
            // The transport receives the possibly retargeted type and the converted, possibly
            // compressed bytes, together with the caller's original rectangle.
            transport.DrawDisplay(displayType, imageBytes, x, y, width, height);
            return true;
        }

        /// <summary>
        /// RGB888 applies only when the device-wide flag is set and the display type is one of two
        /// specific codes; in every other case the format is RGB565.
        /// </summary>
        private Boolean UseRgb888Format(Zalbevan2DeviceDisplayType displayType)
        {
            if (UseRgb888ImageFormat)
            {
                if (EmbeddedData.GetIntValue(81) != (Byte)displayType)
                {
                    return EmbeddedData.GetIntValue(101) == (Byte)displayType;
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Produces raw Deflate data with no zlib or gzip header. The deflate stream must be
        /// disposed before ToArray, because disposal flushes the final block. ToArray still works
        /// after the MemoryStream has been closed.
        /// </summary>
        private Byte[] CompressBytes(Byte[] data)
        {
            MemoryStream memoryStream = new MemoryStream();
            using (DeflateStream deflateStream = new DeflateStream(memoryStream, CompressionMode.Compress, false))
            {
                deflateStream.Write(data, 0, data.Length);
            }
            return memoryStream.ToArray();
        }

        /// <summary>
        /// The payload is the button byte, then dx and dy as 16-bit little-endian values; values
        /// outside 16 bits are truncated, and dx = -1 becomes FF FF.
        /// </summary>
        public void SendMouseEvent(Byte buttons, Int32 dx, Int32 dy)
        {
            Int32 num = EmbeddedData.GetIntValue(104);
            Byte[] numArray = new Byte[] { buttons, (Byte)(dx & 255), (Byte)((dx >> 8) & 255), (Byte)(dy & 255), (Byte)((dy >> 8) & 255) };
            Send((Byte)num, numArray);
        }

        /// <summary>
        /// Sends the modifier byte followed by three key codes as a fixed four-byte payload.
        /// </summary>
        public void SendKeyboardEvent(Byte modifiers, Byte key1, Byte key2, Byte key3)
        {
            Int32 num = EmbeddedData.GetIntValue(160);
            Byte[] numArray = new Byte[] { modifiers, key1, key2, key3 };
            Send((Byte)num, numArray);
        }

        /// <summary>
        /// Reads the production data.
        /// </summary>
        /// <returns>
        /// Production data
        /// </returns>
        public Byte[] ReadProductionData()
        {
            // Requires an exact reply length, then copies a fixed-size block that starts at offset
            // 4, past the reply header.
            Byte[] array = SendAndReceive((Byte)EmbeddedData.GetIntValue(179));
            if (null == array || EmbeddedData.GetIntValue(245) != array.Length)
            {
                Tracer.Error($"got {array?.Length} bytes of data back, expected 245");
                return null;
            }

            Byte[] result = new Byte[EmbeddedData.GetIntValue(71)];
            Buffer.BlockCopy(array, 4, result, 0, result.Length);
            return result;
        }

        /// <summary>
        /// Writes production data.
        /// </summary>
        /// <param name="productionData">The production data.</param>
        /// <returns>
        ///   <c>True</c> if the data was successfully written. <c>False</c> otherwise
        /// </returns>
        public Boolean WriteProductionData(Byte[] productionData)
        {
            // The frame is a 4-byte big-endian data length, a 4-byte big-endian embedded constant,
            // then the data; a length of 300 encodes as 00 00 01 2C. A null argument throws here,
            // outside the try.
            Int32 dataLength = productionData.Length;
            Byte[] numArray = new Byte[8 + dataLength];
            numArray[0] = (Byte)((dataLength >> (3 - 0) * 8) & 0xFF);
            numArray[1] = (Byte)((dataLength >> (3 - 1) * 8) & 0xFF);
            numArray[2] = (Byte)((dataLength >> (3 - 2) * 8) & 0xFF);
            numArray[3] = (Byte)((dataLength >> (3 - 3) * 8) & 0xFF);
            Int32 num = EmbeddedData.GetIntValue(246);
            numArray[4] = (Byte)((num >> (3 - 0) * 8) & 0xFF);
            numArray[5] = (Byte)((num >> (3 - 1) * 8) & 0xFF);
            numArray[6] = (Byte)((num >> (3 - 2) * 8) & 0xFF);
            numArray[7] = (Byte)((num >> (3 - 3) * 8) & 0xFF);
            Buffer.BlockCopy(productionData, 0, numArray, 8, dataLength);
            try
            {
                Byte[] array = SendAndReceive((Byte)EmbeddedData.GetIntValue(69), numArray);
                // Success requires a reply of exactly 4 bytes whose byte 3 equals 1; exceptions
                // are logged and give false.
                return 4 == (array?.Length) && 1 == array[3];
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "Writing production data failed");
            }
            return false;
        }

        public Boolean FlashProductionData(Byte option)
        {
            try
            {
                Byte[] array = SendAndReceive((Byte)EmbeddedData.GetIntValue(53), new[] { option });
                // Success requires a reply of exactly 7 bytes with bytes 3 to 6 all equal to 1.
                return 7 == (array?.Length) && 1 == array[3] && 1 == array[4] && 1 == array[5] && 1 == array[6];
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "Updating production data failed");
            }
            return false;
        }

        /// <summary>
        /// Switches to flashing mode, sends the reset, waits a fixed embedded delay, then closes
        /// this connection. True means these steps completed without an exception, not that the
        /// device confirmed the reset.
        /// </summary>
        public Boolean ResetCore(Byte option)
        {
            try
            {
                SetFlashingMode();
                MessageSender.ResetCore(option);
                Thread.Sleep(EmbeddedData.GetIntValue(71));
                Close();
                return true;
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "Resetting device failed");
            }
            return false;
        }

        public Boolean EnableFlashProtection()
        {
            try
            {
                Byte[] array = SendAndReceive((Byte)EmbeddedData.GetIntValue(60), new Byte[] { 1 });
                // Any 4-byte reply counts as success and no status byte is checked; a null reply
                // gives length 0 and therefore false.
                return 4 == (array?.Length ?? 0);
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "Enabling flash protection failed");
            }
            return false;
        }

        /// <summary>
        /// Returns 255 without sending when there is no wheel, otherwise returns byte 3 of the
        /// reply. A null or short reply throws inside the try, so the method returns 0.
        /// </summary>
        public Byte SetWheelSensitivity(Byte wheelSensitivity)
        {
            try
            {
                if (!HasWheel)
                {
                    return 255;
                }
                Int32 num = EmbeddedData.GetIntValue(108);
                Byte[] numArray = new[] { wheelSensitivity };
                return SendAndReceive((Byte)num, numArray)[3];
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "Setting wheel sensitivity failed");
            }
            return 0;
        }

        /// <summary>
        /// Reuses the setter with value 0 and returns its reply byte, with the same 255 and 0
        /// special results.
        /// </summary>
        public Byte GetWheelSensitivity()
        {
            return SetWheelSensitivity(0);
        }

        public void ResetDisplays()
        {
            Send((Byte)EmbeddedData.GetIntValue(153));
        }

        private Byte[] PackMessage(Byte command, Byte[] payload)
        {
            return PackMessage(command, payload, payload.Length);
        }

        /// <summary>
        /// The frame is byte 0 = total length capped at 255, byte 1 = command, byte 2 = 0, then the
        /// payload. A 5-byte payload gives a length byte of 8, and payloads over 252 bytes all
        /// report 255.
        /// </summary>
        private Byte[] PackMessage(Byte command, Byte[] payload, Int32 length)
        {
            Int32 num = 3 + length;
            Byte[] numArray = new Byte[num];
            numArray[0] = (Byte)(num > 255 ? 255 : num);
            numArray[1] = command;
            numArray[2] = 0;
            Array.Copy(payload, 0, numArray, 3, length);
            return numArray;
        }

        /// <summary>
        /// Sends without waiting for a reply, using the embedded timeout. Calling it with no
        /// payload still sends a 3-byte header frame.
        /// </summary>
        private void Send(Byte command, params Byte[] payload)
        {
            Byte[] array = PackMessage(command, payload);
            SendRaw(array, EmbeddedData.GetIntValue(237));
        }

        private Byte[] SendAndReceive(Byte command, params Byte[] payload)
        {
            Byte[] message = PackMessage(command, payload);
            return SendAndReceiveRaw(message, EmbeddedData.GetIntValue(237));
        }

        /// <summary>
        /// Logs the message, raises the error handler with code -1 and this device's type and id,
        /// and returns the same message string.
        /// </summary>
        private String RaiseErrorEvent(String message)
        {
            Tracer.Warning(message);
            errorHandler?.Invoke(this, new DeviceErrorEventArgs(-1L, Type, DeviceId, message));
            return message;
        }

        /// <summary>
        /// Sends the bytes unframed, so the caller must supply a complete message.
        /// </summary>
        public void SendRaw(Byte[] message, Int32 timeoutInMilliseconds = 2500)
        {
            transport.Send(message, timeoutInMilliseconds);
        }
    }
}
