/*
 * Configuration and maintenance operations for the device: resetting or clearing its displays and
 * RGB buttons, identifying it through command/reply exchanges, and reading or changing
 * configuration register bits and vibration settings. Queries go through SendAndReceive with a
 * command byte, reject replies of an unexpected length, and then read the payload (several methods
 * start reading at index 3). The flash drive, Bluetooth and MIDI toggles are stored inverted in
 * register 0x00, so a set bit means disabled. Every bit change is a read through
 * ReadConfigurationRegister followed by a write through WriteConfigurationRegister, and the
 * vibration index is cached in vibraWaveformIndex and mirrored into the low byte of register 0x02.
 */
namespace EvteFen.Devices.Zalbevan2Devices;

using System;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

public partial class Zalbevan2Device : DeviceInfo, IDisposable
{
    /// <summary>
    /// Returns at once when isInitialized is set. Otherwise it clears pending transport messages
    /// and haptic button events, then blanks the displays or the RGB buttons depending on ApiLevel.
    /// On wired API level 1 devices it also draws the logos. The backlight then goes to 0 and is
    /// restored to backlightLevel after three seconds, unless isDeviceClosing is true. Any
    /// exception is only traced, so the caller gets no sign of failure.
    /// </summary>
    public void Reset(Boolean isDeviceClosing)
    {
        #region Local method

        // The resource name comes from the enum name, so Left gives "Images.LogoLeft.png".
        void DrawLogo(Zalbevan2DeviceDisplayType type)
        {
            this.DisplayEmbeddedImage(type, $"Images.Logo{type}.png");
        }
        #endregion Local method

        try
        {
            Tracer.Trace($"{nameof(isDeviceClosing)}: {isDeviceClosing}");

            if (this.isInitialized)
            {
                Tracer.Warning("Reset skipped");
                return;
            }

            this.messageTransport.Clear();

            this.ClearHapticButtonEvents();

            // Above API level 1 the displays are reset and, on devices with a wheel, the stored
            // memory images are cleared. Level 1 instead sets every RGB button to black (0, 0, 0).
            if (this.ApiLevel > 1)
            {
                ResetDisplays();

                if (this.HasWheel)
                {
                    this.MessageSender.ClearMemoryImages();
                }
            }
            else
            {
                var rgbSender = this.CreateRgbSender();
                rgbSender.AddAll(0x00, 0x00, 0x00);
                rgbSender.SendAll();
            }

            if (!this.IsBluetoothConnection && this.ApiLevel == 1)
            {
                DrawLogo(Zalbevan2DeviceDisplayType.Center);
                DrawLogo(Zalbevan2DeviceDisplayType.Left);
                DrawLogo(Zalbevan2DeviceDisplayType.Right);
                if (this.HasWheel)
                {
                    // When the device is closing, the wheel shows the icon image instead of the
                    // logo.
                    if (!isDeviceClosing)
                    {
                        DrawLogo(Zalbevan2DeviceDisplayType.WheelLogo);
                        Tracer.Trace("Logo drawn");
                    }
                    else
                    {
                        this.DisplayEmbeddedImage(Zalbevan2DeviceDisplayType.WheelLogo, "Images.Icon.png");
                        Tracer.Trace("Icon drawn");
                    }
                }
            }

            this.MessageSender.SetBacklightLevel(0);

            // Blocks the calling thread for 3000 ms, keeping the backlight off for that whole
            // time.
            System.Threading.Thread.Sleep(3000);

            if (!isDeviceClosing)
            {
                this.MessageSender.SetBacklightLevel((Byte)this.backlightLevel);
            }
        }
        catch (Exception ex)
        {
            Tracer.Trace(ex, "Device reset failed");
        }
    }

    /// <summary>
    /// Draws a freshly built bitmap over the 480x270 main display and the 240x240 wheel, clears
    /// haptic button events, and switches the RGB buttons off. Unlike Reset, it ignores ApiLevel
    /// and leaves the backlight alone.
    /// </summary>
    public void ClearDevice()
    {
        #region Local method

        void ClearDisplay(Zalbevan2DeviceDisplayType displayType, Int32 width, Int32 height)
        {
            using var bitmapBuilder = new BitmapBuilder(width, height);
            this.DrawDisplay(displayType, bitmapBuilder.ToArray(), 0, 0, width, height, false);
        }
        #endregion Local method

        ClearDisplay(Zalbevan2DeviceDisplayType.Main, 480, 270);
        ClearDisplay(Zalbevan2DeviceDisplayType.Wheel, 240, 240);

        this.ClearHapticButtonEvents();

        // switch off RGB buttons
        var rgbSender = this.CreateRgbSender();
        rgbSender.AddAll(0);
        rgbSender.SendAll();
    }

    /// <summary>
    /// Both IDs must be exactly 12 bytes, and null fails that test. The IDs match either directly
    /// or after reversing the byte order inside each of the three 4-byte words. For example, 01 02
    /// 03 04 becomes 04 03 02 01, so an ID reported in the opposite endianness still compares
    /// equal.
    /// </summary>
    public Boolean IsSameMcuId(Byte[] otherMcuId)
    {
        if (this.McuId is not { Length: 12 } || otherMcuId is not { Length: 12 })
        {
            return false;
        }

        if (this.McuId.IsEqualTo(otherMcuId))
        {
            return true;
        }

        // Works on a clone so the caller's array is left unchanged.
        var swappedMcuId = (Byte[])otherMcuId.Clone();
        swappedMcuId.Swap(0, 3);
        swappedMcuId.Swap(1, 2);
        swappedMcuId.Swap(4, 7);
        swappedMcuId.Swap(5, 6);
        swappedMcuId.Swap(8, 11);
        swappedMcuId.Swap(9, 10);
        return this.McuId.IsEqualTo(swappedMcuId);
    }

    /// <summary>
    /// Sends bytes 16–31 of a 32-byte random challenge with command 0x3D and expects a 19-byte
    /// reply. The challenge's first 16 bytes are then overwritten with the ASCII form of the
    /// decrypted salt's first 16 characters. The MD5 of all 32 bytes must equal the 16 reply bytes
    /// from index 3 on (19 − 3 = 16, the MD5 size).
    /// </summary>
    public Boolean Authenticate()
    {
        var challenge = new Byte[32];
        RandomNumberGenerator.Fill(challenge);
        var result = this.SendAndReceive(0x3D, challenge.SubArray(16, 16));
        if (result == null || result.Length != 19)
        {
            Tracer.Warning($"Unexpected answer length: {result?.Length}");
            return false;
        }

        var salt = AesString.Decrypt("<ENCRYPTED_SALT>", "<SALT_KEY>");
        // Encoding.GetBytes throws if the salt holds fewer than 16 characters.
        Encoding.ASCII.GetBytes(salt, 0, 16, challenge, 0);
        using var md5 = MD5.Create();
        var hash = md5.ComputeHash(challenge);
        var expectedHash = result.SubArray(3);
        return hash.IsEqualTo(expectedHash);
    }

    /// <summary>
    /// Echo test: 16 random bytes are sent, and the reply must be 19 bytes long and repeat them
    /// starting at offset 3.
    /// </summary>
    public Boolean Loopback()
    {
        var testData = new Byte[16];
        this.random.NextBytes(testData);
        var result = this.SendAndReceive((Byte)Zalbevan2DeviceControlCode.Loopback, testData);
        return result?.Length == 19 && testData.IsEqualTo(result, 3, testData.Length);
    }

    /// <summary>
    /// The first successful call fetches the 12-byte reply to 0x07 and caches the payload after the
    /// header; later calls reuse that cache. A failed fetch leaves the cache null, so the next call
    /// retries. The payload holds three triplets: bytes 0–2 for 'T', 3–5 for 'B' and 6–8 for 'X'.
    /// For example, 01 02 03 with 'T' gives 1.2.3.
    /// </summary>
    public Version GetFirmwareVersion(Char firmwareType)
    {
        if (this.firmwareVersionBytes == null)
        {
            var result = this.SendAndReceive(0x07, Array.Empty<Byte>());
            if (result == null || result.Length != 12)
            {
                Tracer.Warning($"Unexpected answer length: {result?.Length}");
                return null;
            }
            this.firmwareVersionBytes = result.SubArray(MessageHeaderLength);
        }

        switch (firmwareType)
        {
            case 'X':
                return new Version(this.firmwareVersionBytes[6], this.firmwareVersionBytes[7], this.firmwareVersionBytes[8]);

            case 'T':
                return new Version(this.firmwareVersionBytes[0], this.firmwareVersionBytes[1], this.firmwareVersionBytes[2]);

            case 'B':
                return new Version(this.firmwareVersionBytes[3], this.firmwareVersionBytes[4], this.firmwareVersionBytes[5]);

            default:
            {
                Tracer.Warning($"Unknown firmwareType: '{firmwareType}'");
                return null;
            }
        }
    }

    /// <summary>
    /// Command 0x67 accepts a reply of either 62 (0x3E) or 24 bytes, and the ID is the 12 bytes
    /// right after the header.
    /// </summary>
    public Byte[] GetMcuId()
    {
        var mcuId = this.SendAndReceive(0x67, Array.Empty<Byte>());
        if (mcuId is not { Length: 0x3E or 24 })
        {
            Tracer.Warning($"Unexpected answer length: {mcuId?.Length}");
            return null;
        }

        return mcuId.SubArray(MessageHeaderLength, 12);
    }

    /// <summary>
    /// Uses the same 0x67 exchange as GetMcuId, but passes the whole reply, header included, to the
    /// hardware info constructor.
    /// </summary>
    public Zalbevan2DeviceHardwareInfo GetHardwareInfo()
    {
        var hardwareInfo = this.SendAndReceive(0x67, Array.Empty<Byte>());
        if (hardwareInfo is not { Length: 0x3E or 24 })
        {
            Tracer.Warning($"Unexpected answer length: {hardwareInfo?.Length}");
            return null;
        }

        return new Zalbevan2DeviceHardwareInfo(hardwareInfo);
    }

    /// <summary>
    /// Refused over a Bluetooth connection. The 16-byte reply must carry 0x01 at index 3. The 12
    /// bytes from index 4 are returned as ASCII text, or null while they are all zero.
    /// </summary>
    public String GetBluetoothBroadcastId()
    {
        if (this.IsBluetoothConnection)
        {
            Tracer.Warning("Device is a Bluetooth device");
            return null;
        }

        var result = this.SendAndReceive(0x0A, Array.Empty<Byte>());
        if (result == null || result.Length != 16)
        {
            Tracer.Warning($"Unexpected answer length: {result?.Length}");
            return null;
        }

        if (result[3] != 0x01)
        {
            Tracer.Warning("Zalbevan Protocol Version not 1.0");
            return null;
        }

        var address = result.SubArray(4);
        // The UInt64 covers bytes 0–7 and the UInt32 covers bytes 8–11, so together they test all
        // 12 bytes for zero.
        if (BitConverter.ToUInt64(address, 0) != 0 || BitConverter.ToUInt32(address, 8) != 0)
        {
            return Encoding.ASCII.GetString(address);
        }

        Tracer.Warning("MagicLeap is not ready yet");
        return null;
    }

    /// <summary>
    /// Bytes 3–6 of a 7-byte reply are combined little-endian, with byte 3 as the least
    /// significant. Bytes 01 00 00 80 give 0x80000001. Any other length or a null reply yields 0,
    /// which is indistinguishable from a report of zero.
    /// </summary>
    public UInt32 GetSelfTestReport()
    {
        var result = this.SendAndReceive(0x04, Array.Empty<Byte>());
        return result?.Length == 7
            ? ((UInt32)result[6] << 24) | ((UInt32)result[5] << 16) | ((UInt32)result[4] << 8) | result[3]
            : 0;
    }

    /// <summary>
    /// The control code and the three channels go out as one 4-byte message.
    /// </summary>
    public void SetRgb(Zalbevan2DeviceControlCode controlCode, Byte r, Byte g, Byte b)
    {
        this.MessageSender.SetRgb(new[] { (Byte)controlCode, r, g, b });
    }

    public void SetRgb(Zalbevan2DeviceControlCode controlCode, UInt32 rgb)
    {
        this.SetRgb(controlCode, ColorExtensions.GetR(rgb), ColorExtensions.GetG(rgb), ColorExtensions.GetB(rgb));
    }

    public Zalbevan2DeviceRgbSender CreateRgbSender(Boolean singleMode)
    {
        return new Zalbevan2DeviceRgbSender(this, singleMode);
    }

    public Zalbevan2DeviceRgbSender CreateRgbSender()
    {
        // Single mode follows the legacy API flag.
        return this.CreateRgbSender(this.isLegacyApi);
    }

    /// <summary>
    /// Within the bounds of configRegisters, the locally held value is returned without asking the
    /// device. Higher register numbers are logged and then read through MessageSender.
    /// </summary>
    public Boolean ReadConfigurationRegister(Byte register, out UInt32 value)
    {
        if (register < this.configRegisters.Length)
        {
            value = this.configRegisters[register];
            return true;
        }

        Tracer.Warning($"Configuration register #{register} is out of bounds");
        return this.MessageSender.ReadConfigurationRegister(register, out value);
    }

    /// <summary>
    /// The write runs on a separate task, and the caller blocks for at most 500 ms waiting for it.
    /// The result is always true.
    /// </summary>
    public Boolean WriteConfigurationRegister(Byte register, UInt32 newValue)
    {
        var writer = new ConfigRegisterWriter { Device = this, Register = register, Value = newValue };
        Helpers.StartNewTask(writer.WriteRegister, TaskCreationOptions.DenyChildAttach).Wait(500);
        return true;
    }

    /// <summary>
    /// bitIndex is masked with 31, so 32 selects bit 0 and -1 selects bit 31.
    /// </summary>
    public Boolean GetConfigurationRegisterBit(Byte register, Int32 bitIndex)
    {
        if (this.ReadConfigurationRegister(register, out var value))
        {
            var mask = 1 << (bitIndex & 31);
            return (value & mask) > 0;
        }

        Tracer.Warning("Failed to get configuration register bit");
        return false;
    }

    /// <summary>
    /// Read-modify-write: for example, register value 0b101 with bit 1 set to true is written back
    /// as 0b111. The default branch handles false by clearing the bit.
    /// </summary>
    public void SetConfigurationRegisterBit(Byte register, Int32 bitIndex, Boolean value)
    {
        if (this.ReadConfigurationRegister(register, out var readValue))
        {
            var bit = (UInt32)(1 << (bitIndex & 31));
            switch (value)
            {
                default:
                    readValue &= ~bit;
                    break;

                case true:
                    readValue |= bit;
                    break;
            }

            if (!this.WriteConfigurationRegister(register, readValue))
            {
                Tracer.Warning($"Failed to write register #{register}");
            }
        }
        else
        {
            Tracer.Warning("Unable to retrieve the configuration register");
        }
    }

    /// <summary>
    /// The bit is inverted: bit 0 clear means the flash drive is enabled. Bits 1 and 3 below follow
    /// the same rule for Bluetooth and MIDI.
    /// </summary>
    public Boolean IsFlashDriveEnabled()
    {
        return this.GetConfigurationRegisterBit(0x00, 0) == false;
    }

    /// <summary>
    /// Passing true clears bit 0.
    /// </summary>
    public void EnableFlashDrive(Boolean enable)
    {
        this.SetConfigurationRegisterBit(0x00, 0, enable == false);
    }

    public Boolean IsBluetoothEnabled()
    {
        return this.GetConfigurationRegisterBit(0x00, 1) == false;
    }

    public void EnableBluetooth(Boolean enable)
    {
        this.SetConfigurationRegisterBit(0x00, 1, enable == false);
    }

    public Boolean IsMidiEnabled()
    {
        return this.GetConfigurationRegisterBit(0x00, 3) == false;
    }

    public void EnableMidi(Boolean enable)
    {
        this.SetConfigurationRegisterBit(0x00, 3, enable == false);
    }

    public Boolean IsVibraAvailable()
    {
        // Vibration is unavailable only on Zalbevan60 types.
        return this.Type.IsZalbevan60() == false;
    }

    public Int32 GetVibraWaveformIndex()
    {
        return this.vibraWaveformIndex;
    }

    /// <summary>
    /// The index is normalized first, and the cache is updated before register 0x02 is read. A
    /// failed read therefore still leaves the new index cached but unwritten.
    /// </summary>
    public void SetVibraWaveformIndex(Int32 waveformIndex)
    {
        waveformIndex = this.FixVibraWaveformIndex(waveformIndex);
        if (this.vibraWaveformIndex == waveformIndex)
        {
            // Nothing to do here
            return;
        }

        this.vibraWaveformIndex = waveformIndex;

        if (!this.ReadConfigurationRegister(0x02, out UInt32 value))
        {
            Tracer.Warning("Couldn't read configuration register");
            return;
        }

        // Replaces the low byte and sets bit 8. For example, register 0x12345678 with index 0x42
        // becomes 0x12345642 and then 0x12345742.
        value = (value & 0xFFFFFF00) | (UInt32)(this.vibraWaveformIndex & 0xFF);
        value |= 0x00000100;

        if (!this.WriteConfigurationRegister(0x02, value))
        {
            Tracer.Warning("Couldn't set wave form index");
        }
    }

    public Int32 GetDefaultVibraWaveformIndex()
    {
        return this.HasAdvancedHaptics
            ? 0x02
            : 0x42;
    }

    /// <summary>
    /// The valid range is 0–4 with advanced haptics and 0–255 otherwise. Anything outside it falls
    /// back to the default, so -1 becomes 0x42 on a device without advanced haptics.
    /// </summary>
    public Int32 FixVibraWaveformIndex(Int32 waveformIndex)
    {
        var maxIndex = this.HasAdvancedHaptics
            ? 0x04
            : 0xFF;

        switch (waveformIndex)
        {
            default:
            {
                return waveformIndex;
            }

            case var _ when waveformIndex < 0x00:
            case var _ when waveformIndex > maxIndex:
                return this.GetDefaultVibraWaveformIndex();
        }
    }

    /// <summary>
    /// Does nothing on advanced-haptics devices. Indexes 1–254 are sent directly with 0x6A. A
    /// negative index (the default -1) sends the stored index unless that index is 0. An index of 0
    /// does nothing silently, and everything else only logs a warning.
    /// </summary>
    public void Vibrate(Int32 waveformIndex = -1)
    {
        if (this.HasAdvancedHaptics)
        {
            return;
        }

        if (waveformIndex is > 0x00 and < 0xFF)
        {
            this.Send(0x6A, [(Byte)waveformIndex]);
            return;
        }

        if (waveformIndex < 0x00 && this.vibraWaveformIndex != 0x00)
        {
            this.Send(0x6A, [(Byte)this.vibraWaveformIndex]);
            return;
        }

        if (waveformIndex != 0x00)
        {
            Tracer.Warning($"Unknown Zalbevan60 haptic feedback index: {waveformIndex}");
        }
    }

    public Boolean HasAdvancedHaptics
    {
        get => this.advancedHaptics;
        private set => this.advancedHaptics = value;
    }
}
