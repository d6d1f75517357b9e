/*
 * Implements the device's reset, clearing, identity, authentication, firmware and hardware
 * queries, configuration registers and haptic vibration. Most queries send a one-byte command
 * through SendAndReceive and accept the reply only at an exact length, reading the payload from
 * byte 3 onward; a reply of the wrong length is logged and turned into null, false or 0.
 * Configuration reads come from the cached configRegisters array, and writes go through a
 * background RegisterWriteRequest. The stored vibraWaveformIndex is shared by
 * SetVibraWaveformIndex, which also writes it into register 0x02, and Vibrate, which falls back to
 * it.
 */
namespace EvteFen.Devices.Zalbevan2Devices
{
    using System;
    using System.Security.Cryptography;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;

    public partial class Zalbevan2Device : DeviceInfo, IDisposable
    {
        /// <summary>
        /// Puts the device back into a known state, or into a closing state when isDeviceClosing is
        /// true. Every exception inside the body is caught and traced, so a failed reset is not
        /// reported to the caller.
        /// </summary>
        public void Reset(Boolean isDeviceClosing)
        {
            void DrawLogo(Zalbevan2DeviceDisplayType type) => this.DrawEmbeddedImage(
                type,
                $"EvteFen.Devices.Zalbevan2Devices.logo-{type}.png"
                );

            try
            {
                Tracer.Trace($"Device Reset({isDeviceClosing})");

                if (this.isDisposed)
                {
                    Tracer.Warning("Device already disposed");
                    return;
                }

                // Pending transport data and haptic button events are dropped first, so nothing
                // queued before the reset is handled after it.
                this.transport.Clear();

                this.ClearHapticButtonEvents();

                // Above API level 1 the displays are reset and, on wheel devices, the memory
                // images are cleared; at level 1 every RGB LED is set to black instead.
                if (this.ApiLevel > 1)
                {
                    this.ResetDisplays();

                    if (this.HasWheel)
                    {
                        this.MessageSender.ClearMemoryImages();
                    }
                }
                else
                {
                    var rgbSender = this.CreateRgbSender();
                    rgbSender.AddAll(0, 0, 0);
                    rgbSender.SendAll(true);
                }

                // Only a USB connection at API level 1 gets the embedded logo images; the center
                // logo needs a wheel and is replaced by an empty image when the device is closing.
                if (!this.IsBluetoothConnection && this.ApiLevel == 1)
                {
                    // USB API level 1 devices

                    DrawLogo(Zalbevan2DeviceDisplayType.Left);
                    DrawLogo(Zalbevan2DeviceDisplayType.Right);
                    DrawLogo(Zalbevan2DeviceDisplayType.Top);

                    if (this.HasWheel)
                    {
                        if (isDeviceClosing)
                        {
                            this.DrawEmbeddedImage(Zalbevan2DeviceDisplayType.Center, "EvteFen.Devices.Zalbevan2Devices.empty.png");
                            Tracer.Trace("Cleared device Center display");
                        }
                        else
                        {
                            DrawLogo(Zalbevan2DeviceDisplayType.Center);
                            Tracer.Trace("Drew starting logo");
                        }
                    }
                }

                // Backlight goes to 0, then after a 55 ms pause is restored to the stored
                // backlightLevel unless the device is closing, in which case it stays off.
                this.MessageSender.SetBacklightLevel(0);

                Thread.Sleep(55);

                if (!isDeviceClosing)
                {
                    this.MessageSender.SetBacklightLevel((Byte)this.backlightLevel);
                }
            }
            catch (Exception ex)
            {
                Tracer.Trace(ex, "Background device reset failed");
            }
        }

        /// <summary>
        /// Blanks the left (60x270) and center (240x240) displays with empty bitmaps, clears haptic
        /// button events and sets every RGB LED to 0. The right and top displays are not drawn
        /// here.
        /// </summary>
        public void ClearDevice()
        {
            void ClearDisplay(Zalbevan2DeviceDisplayType type, Int32 width, Int32 height)
            {
                using (var builder = new BitmapBuilder(width, height))
                {
                    this.DrawDisplay(type, builder.ToArray(), 0, 0, width, height, false);
                }
            }

            ClearDisplay(Zalbevan2DeviceDisplayType.Left, 60, 270);
            ClearDisplay(Zalbevan2DeviceDisplayType.Center, 240, 240);

            this.ClearHapticButtonEvents();

            var rgbSender = this.CreateRgbSender();
            rgbSender.AddAll(0u);
            rgbSender.SendAll(true);
        }

        public Boolean IsSameMcuId(Byte[] otherMcuId)
        {
            // Both IDs must be exactly 12 bytes; null or any other length gives false.
            if (this.McuId?.Length != 12 || otherMcuId?.Length != 12)
            {
                // Unable to compare invalid MCU ID's
                return false;
            }

            if (this.McuId.IsEqualTo(otherMcuId))
            {
                return true;
            }

            // Compare with the byte order of each 32-bit word reversed

            var other = (Byte[])otherMcuId.Clone();

            other.Swap(0, 3); // 0 <-> 3
            other.Swap(1, 2); // 1 <-> 2
            other.Swap(4, 7); // 4 <-> 7
            other.Swap(5, 6); // 5 <-> 6
            other.Swap(8, 11); // 8 <-> 11
            other.Swap(9, 10); // 9 <-> 10

            return this.McuId.IsEqualTo(other);
        }

        /// <summary>
        /// Challenge-response check: 100 random bytes are made, bytes 16..31 are sent with command
        /// 0x3D, and the device must answer with 19 bytes.
        /// </summary>
        public Boolean Authenticate()
        {
            var response = default(Byte[]);

            var data = new Byte[100];

            this.random.NextBytes(data);

            response = this.SendAndReceive(0x3D, data.SubArray(16, 16));

            if (response is null || response.Length != 19)
            {
                Tracer.Warning($"Device did not respond to authentication request, response.Length: {response?.Length}");
                return false;
            }

            var key = AesString.Decrypt("hqi+qey2ThyM9vEKfbl+d4eRVxnAGdHHcwEmCmQIIr8=", "COMPANION");
            // The first 16 bytes of the buffer are overwritten with the first 16 ASCII characters
            // of the decrypted key, so the hashed buffer is key, then the 16 sent bytes, then 68
            // random bytes the device never saw.
            _ = Encoding.ASCII.GetBytes(key, 0, 16, data, 0);

            using var md5 = MD5.Create();

            // The MD5 hash of the full 100-byte buffer must equal the reply from byte 3 onward; 19
            // - 3 gives the 16 bytes of an MD5 hash.
            return md5.ComputeHash(data).IsEqualTo(response.SubArray(3));
        }

        /// <summary>
        /// Sends 16 random bytes with command 0xB4 and succeeds only if the 19-byte reply echoes
        /// them starting at byte 3.
        /// </summary>
        public Boolean Loopback()
        {
            var command = new Byte[16];

            this.random.NextBytes(command);

            var response = this.SendAndReceive(0xB4, command);

            return response is { Length: 19 } && command.IsEqualTo(response, 3, command.Length);
        }

        public Version GetFirmwareVersion(Char firmwareType)
        {
            // Get from cache or execute command: get device info (contains firmware version for installed firmwares)
            if (this.firmwareVersionBytes is null)
            {
                // The reply must be 12 bytes; after the 3-byte header it carries 9 bytes, three
                // version parts for each of three firmwares. A failed request leaves the cache
                // null, so the next call asks the device again.
                var response = this.SendAndReceive(0x07, Array.Empty<Byte>());

                if (response is not { Length: 12 })
                {
                    Tracer.Warning($"Device did not respond to firmware version request, response.Length: {response?.Length}");
                    return null;
                }

                this.firmwareVersionBytes = response.SubArray(3);
            }

            // Extract version from cached response

            switch (firmwareType)
            {
                case 'C':
                    // Byte order of the cached 9 bytes: H uses 0..2, M uses 3..5, C uses 6..8,
                    // each read as major, minor, build.
                    return new Version(this.firmwareVersionBytes[6], this.firmwareVersionBytes[7], this.firmwareVersionBytes[8]);

                case 'M':
                    return new Version(this.firmwareVersionBytes[3], this.firmwareVersionBytes[4], this.firmwareVersionBytes[5]);

                case 'H':
                    return new Version(this.firmwareVersionBytes[0], this.firmwareVersionBytes[1], this.firmwareVersionBytes[2]);

                default:
                    Tracer.Warning($"Invalid firmware type '{firmwareType}'");
                    return null;
            }
        }

        public Byte[] GetMcuId()
        {
            // Command 0x66 is accepted at either reply length, 62 or 24 bytes; the 12 ID bytes
            // start at byte 3, the length IsSameMcuId expects.
            var response = this.SendAndReceive(0x66, Array.Empty<Byte>());

            if (response is not { Length: 62 } and not { Length: 24 })
            {
                Tracer.Warning($"Device did not respond to MCU ID request, response.Length: {response?.Length}");
                return null;
            }

            return response.SubArray(3, 12);
        }

        public Zalbevan2DeviceHardwareInfo GetHardwareInfo()
        {
            // Same 0x66 command and length check as GetMcuId; the whole reply, header included,
            // goes to the hardware info constructor.
            var response = this.SendAndReceive(0x66, Array.Empty<Byte>());

            if (response is not { Length: 62 } and not { Length: 24 })
            {
                Tracer.Warning($"Device did not respond to hardware info request, response.Length: {response?.Length}");
                return null;
            }

            return new Zalbevan2DeviceHardwareInfo(response);
        }

        public String GetBluetoothBroadcastId()
        {
            // Only available over USB; a Bluetooth connection gives null before anything is sent.
            if (this.IsBluetoothConnection)
            {
                Tracer.Warning("Device is not connected over USB");
                return null;
            }

            var response = this.SendAndReceive(0x0A, Array.Empty<Byte>());

            if (response is not { Length: 16 })
            {
                Tracer.Warning($"Device did not respond to Bluetooth broadcast ID request, response.Length: {response?.Length}");
                return null;
            }

            // Byte 3 is a flag that must be 1; the 12 bytes after it are the ID.
            if (response[3] != 1)
            {
                Tracer.Warning("Device does not have Bluetooth ID pairing feature disabled");
                return null;
            }

            var data = response.SubArray(4);
            // The 12 ID bytes are tested as one 64-bit and one 32-bit value, so an ID of all zero
            // bytes is rejected.
            if (BitConverter.ToUInt64(data, 0) == 0 && BitConverter.ToUInt32(data, 8) == 0)
            {
                Tracer.Warning("Device has invalid Bluetooth broadcast ID");
                return null;
            }

            return Encoding.ASCII.GetString(data);
        }

        /// <summary>
        /// Returns 0 when the reply is not 7 bytes long. Otherwise bytes 3..6 form a little-endian
        /// value; for example 01 02 03 04 gives 0x04030201.
        /// </summary>
        public UInt32 GetSelfTestReport()
        {
            var response = this.SendAndReceive(0x04, Array.Empty<Byte>());

            if (response is not { Length: 7 })
            {
                return 0;
            }

            return (UInt32)(response[6] << 24 | response[5] << 16 | response[4] << 8 | response[3]);
        }

        public void SetRgb(Zalbevan2DeviceControlCode controlCode, Byte r, Byte g, Byte b)
            => this.MessageSender.SetRgb(new[] { (Byte)controlCode, r, g, b });

        public void SetRgb(Zalbevan2DeviceControlCode controlCode, UInt32 rgb)
            => this.SetRgb(controlCode, rgb.GetR(), rgb.GetG(), rgb.GetB());

        public Zalbevan2DeviceRgbSender CreateRgbSender(Boolean singleMode)
            => new Zalbevan2DeviceRgbSender(this, singleMode);

        /// <summary>
        /// Single mode follows isInitialized, so a sender made before initialization is not in
        /// single mode.
        /// </summary>
        public Zalbevan2DeviceRgbSender CreateRgbSender()
            => this.CreateRgbSender(this.isInitialized);

        /// <summary>
        /// Registers inside the cached array are read without any device traffic; out-of-range
        /// registers are logged and read from the device through MessageSender.
        /// </summary>
        public Boolean ReadConfigurationRegister(Byte register, out UInt32 value)
        {
            if (register >= this.configRegisters.Length)
            {
                Tracer.Warning($"Unexpected register {register}");
                return this.MessageSender.ReadConfigurationRegister(register, out value);
            }

            value = this.configRegisters[register];
            return true;
        }

        /// <summary>
        /// Runs the write on a background task and waits at most 250 ms for it. The result is true
        /// whether or not the write finished within that wait.
        /// </summary>
        public Boolean WriteConfigurationRegister(Byte register, UInt32 newValue)
        {
            Helpers.StartNewTask(
                new Action(new RegisterWriteRequest { Device = this, Register = register, Value = newValue }.ApplyRegisterWrite),
                TaskCreationOptions.DenyChildAttach).Wait(250);

            return true;
        }

        public Boolean GetConfigurationRegisterBit(Byte register, Int32 bitIndex)
        {
            if (this.ReadConfigurationRegister(register, out var value))
            {
                // Masking with 0x1F keeps the shift in 0..31, so for example bitIndex 33 tests bit
                // 1.
                var bit = 1 << (bitIndex & 0x1F);
                return (value & bit) > 0;
            }

            Tracer.Warning("Could not read configuration register cache");
            return false;
        }

        /// <summary>
        /// Read-modify-write on a single bit: the other bits keep their cached values. If the
        /// cached read fails, nothing is written.
        /// </summary>
        public void SetConfigurationRegisterBit(Byte register, Int32 bitIndex, Boolean value)
        {
            if (this.ReadConfigurationRegister(register, out var newValue))
            {
                var bit = (UInt32)(1 << (bitIndex & 0x1F));

                switch (value)
                {
                    case true:
                        newValue |= bit;
                        break;

                    case false:
                        newValue &= ~bit;
                        break;
                }

                if (!this.WriteConfigurationRegister(register, newValue))
                {
                    Tracer.Warning("Could not write configuration register");
                }

                return;
            }

            Tracer.Warning("Could not read configuration register");
        }

        /// <summary>
        /// In register 0x00 a set bit means off: bit 0 is the flash drive, bit 1 Bluetooth and bit
        /// 3 MIDI, which is why each getter and setter inverts the flag.
        /// </summary>
        public Boolean IsFlashDriveEnabled()
            => this.GetConfigurationRegisterBit(0x00, 0) is false;

        public void EnableFlashDrive(Boolean enable)
            => this.SetConfigurationRegisterBit(0x00, 0, enable is false);

        public Boolean IsBluetoothEnabled()
            => this.GetConfigurationRegisterBit(0x00, 1) is false;

        public void EnableBluetooth(Boolean enable)
            => this.SetConfigurationRegisterBit(0x00, 1, enable is false);

        public Boolean IsMidiEnabled()
            => this.GetConfigurationRegisterBit(0x00, 3) is false;

        public void EnableMidi(Boolean enable)
            => this.SetConfigurationRegisterBit(0x00, 3, enable is false);

        /// <summary>
        /// Vibration is reported unavailable only for device types that IsZalbevan60 matches.
        /// </summary>
        public Boolean IsVibraAvailable()
            => this.Type.IsZalbevan60() is false;

        public Int32 GetVibraWaveformIndex() => this.vibraWaveformIndex;

        public void SetVibraWaveformIndex(Int32 waveformIndex)
        {
            // Out-of-range indexes are first replaced by the default, and an unchanged index
            // writes nothing.
            waveformIndex = this.FixVibraWaveformIndex(waveformIndex);
            if (this.vibraWaveformIndex == waveformIndex)
            {
                return;
            }

            this.vibraWaveformIndex = waveformIndex;

            if (!this.ReadConfigurationRegister(0x02, out var value))
            {
                Tracer.Warning("Could not update haptic feedback vibration index");
                return;
            }

            // The mask clears bytes 0 and 2 and keeps bytes 1 and 3, then the index goes into byte
            // 0. For example, 0x12345678 with index 3 becomes 0x12005603.
            value = (value & 0xFF00FF00) | (UInt32)(this.vibraWaveformIndex & 0xFF);

            if (!this.WriteConfigurationRegister(0x02, value))
            {
                Tracer.Warning("Could not update haptic feedback vibration index");
            }
        }

        /// <summary>
        /// Without advanced haptics the default waveform is 0x43; with them it is 0x02.
        /// </summary>
        public Int32 GetDefaultVibraWaveformIndex()
        {
            if (!this.HasAdvancedHaptics)
            {
                return 0x43;
            }

            return 0x02;
        }

        public Int32 FixVibraWaveformIndex(Int32 waveformIndex)
        {
            // The valid range is 0..4 with advanced haptics and 0..255 without. For example, with
            // advanced haptics, 7 becomes the default 2.
            var maximumWaveformIndex = this.HasAdvancedHaptics ? 0x04 : 0xFF;

            if (waveformIndex >= 0 && waveformIndex <= maximumWaveformIndex)
            {
                return waveformIndex;
            }

            return this.GetDefaultVibraWaveformIndex();
        }

        /// <summary>
        /// Does nothing when advanced haptics are on. An index from 1 to 254 is sent as is with
        /// command 0x31. A negative index uses the stored index unless that is 0. Index 0 is
        /// silently ignored, and any other value, including a negative one with a stored index of
        /// 0, is logged as invalid.
        /// </summary>
        public void Vibrate(Int32 waveformIndex = -1)
        {
            if (this.HasAdvancedHaptics)
            {
                return;
            }

            if (waveformIndex is > 0 and < 0xFF)
            {
                this.Send(0x31, new[] { (Byte)waveformIndex });
                return;
            }

            if (waveformIndex < 0 && this.vibraWaveformIndex != 0)
            {
                this.Send(0x31, new[] { (Byte)this.vibraWaveformIndex });
                return;
            }

            if (waveformIndex != 0x00)
            {
                Tracer.Warning($"Invalid haptic feedback waveform {waveformIndex}");
            }
        }

        public Boolean HasAdvancedHaptics
        {
            get => this.advancedHapticsEnabled;
            private set => this.advancedHapticsEnabled = value;
        }
    }
}
