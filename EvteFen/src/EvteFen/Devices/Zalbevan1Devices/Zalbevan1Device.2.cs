/*
 * Drives a device through a DeviceAdapter using two framings: three-byte short messages, and long
 * messages made of a 'V' byte, hex-text bytes and a closing 0xE0 byte. Open connects, subscribes
 * to incoming data and queries the type, firmware, serial number and EEPROM flags before applying
 * initial settings. Incoming data is split by its first byte. A short message either wakes a
 * pending query through a shared reply table and wait handle, or becomes a button or encoder event
 * with Fn-layer remapping and press-repeat tracking. Long messages carry the EEPROM commands, each
 * waiting for its single reply. Every send reads Adapter, so Open has to have set it first.
 */
namespace EvteFen.Devices.Zalbevan1Devices
{
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using Zalbevan;

    public class Zalbevan1Device : DeviceInfo, IDisposable
    {
        /// <summary>
        /// Uppercase hex alphabet used by EncodeLongMessage; DecodeLongMessage also accepts
        /// lowercase.
        /// </summary>
        private const String                            HexDigits = "0123456789ABCDEF";

        private readonly DevicePressEventRepeater _device_press_event_repeater;
        private readonly INativeApi _native_api;
        /// <summary>
        /// Stays Undefined unless ReadDeviceInformation finds a Zalbevan2 and reads its subtype
        /// cell; UpdateSerialNumber passes it to SerialNumber16.ToString.
        /// </summary>
        private Zalbevan1DeviceSubType                 _sub_type = Zalbevan1DeviceSubType.Undefined;
        private readonly DeviceDiscoveryMediaType       _media_type;
        /// <summary>
        /// Toggled by each Fn press; while true, directional codes from Left to DownRight are
        /// shifted by 5 before events are raised.
        /// </summary>
        private Boolean                                 _inside_fn_level;
        /// <summary>
        /// Starts set, meaning no query is waiting. SendShortMessage resets it while it waits for
        /// replies, and OnShortMessageReceived treats the reset state as a waiting query.
        /// </summary>
        private readonly ManualResetEvent               _short_message_received_event            = new ManualResetEvent(true);
        /// <summary>
        /// Replies keyed by status byte, so a later reply with the same status overwrites an
        /// earlier one. Button and encoder statuses are never stored here.
        /// </summary>
        private readonly Dictionary<Byte, ShortMessage> _short_messages                          = new Dictionary<Byte, ShortMessage>();
        /// <summary>
        /// Holds the control whose next encoder message is swallowed; None when no message is to be
        /// dropped.
        /// </summary>
        private DeviceControlCode                       _is_layout_switching;
        /// <summary>
        /// Both flags default to true and are replaced only when all EEPROM reads in
        /// ReadDeviceInformation succeed.
        /// </summary>
        private Boolean                                 _has_potentiometer                       = true;
        private Boolean                                 _has_wheel                               = true;
        /// <summary>
        /// Last long payload received, still in its raw 'V'…0xE0 form; SendLongMessage checks its
        /// length and returns it.
        /// </summary>
        private Byte[]                                  _long_message;
        /// <summary>
        /// Signals arrival of a long reply; starts set and is reset by SendLongMessage before a
        /// request that expects an answer.
        /// </summary>
        private readonly ManualResetEvent               _long_message_received_event            = new ManualResetEvent(true);

        private INativeApi NativeApi => this._native_api;

        public Zalbevan1DeviceSubType SubType
        {
            get => this._sub_type;
            private set => this._sub_type = value;
        }

        public Boolean IsConnected => this.Adapter?.IsConnected == true;

        public DeviceDiscoveryMediaType MediaType => this._media_type;

        public event EventHandler<DeviceButtonEventArgs> ButtonEvent;

        public event EventHandler<DeviceEncoderEventArgs> EncoderEvent;

        public DeviceAdapter Adapter { get; private set; }

        /// <summary>
        /// DeviceModel is copied from the id; the type is only worked out later, in
        /// ReadDeviceInformation.
        /// </summary>
        public Zalbevan1Device(INativeApi nativeApi, DeviceDiscoveryMediaType mediaType, String deviceId)
        {
            this._native_api = nativeApi;

            this._device_press_event_repeater = new DevicePressEventRepeater(this.OnButtonPressRepeaterEvent);

            this.DeviceId = deviceId;

            this.DeviceModel = deviceId.ToString();

            this._media_type = mediaType;
        }

        /// <summary>
        /// Returns false only when Connect fails; in that case Adapter stays assigned but no data
        /// handler is attached. Any exception raised after connecting closes the device again and
        /// is rethrown.
        /// </summary>
        public Boolean Open(DeviceAdapter adapter)
        {
            var result = false;

            // Closing first detaches the handler and disconnects any adapter from an earlier Open,
            // so one instance never listens on two adapters.
            this.Close();

            this.Adapter = adapter;

            try
            {
                if (this.Adapter.Connect() == false)
                {
                    Tracer.Error($"SwitchLedDeviceHandler: Can't Connect device {this.MediaType} {this.DeviceId}");
                    return false;
                }

                // Subscribed before the queries below, because their replies arrive through this
                // handler and would otherwise time out.
                this.Adapter.DataReceived += this.OnDataRecieved;

                this.ReadDeviceInformation();

                this.SetDoubleSpeed();

                this.SetColorMode(Zalbevan1ColorMode.ThousandsOfColors);

                // On a Zalbevan1 this call only logs a warning, because SwitchLed skips AllLedsOff
                // for that type.
                this.SwitchLed(Zalbevan1Led.AllLedsOff, false);

                result =  true;
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, "Error during device loading");

                this.Close();

                throw;
            }

            return result;
        }

        /// <summary>
        /// Packets shorter than three bytes are dropped. A packet starting with 'V' is treated as a
        /// long reply; anything else is read as a short message from its first three bytes, and
        /// extra bytes are ignored.
        /// </summary>
        private void OnDataRecieved(Object sender, DeviceRawDataEventArgs args)
        {
            if (args.Data.Length < 3)
            {
                return;
            }

            if (args.Data[0] == 'V')
            {
                this.OnLongMessageReceived(args.Data);
            }
            else
            {
                this.OnShortMessageReceived(args.Data[0], args.Data[1], args.Data[2]);
            }
        }

        /// <summary>
        /// Each step depends on replies from the device. The outer catch logs any failure and stops
        /// the remaining steps, so a timeout early on leaves the firmware, serial and wheel or
        /// potentiometer values at their previous state.
        /// </summary>
        public void ReadDeviceInformation()
        {
            try
            {
               // The type comes only from the id prefix; any id without "LD1" or "LD2" becomes
               // Unsupported and still goes through the queries below.
               this.Type = this.DeviceId.StartsWith("LD1")
                                ? DeviceType.Zalbevan1
                                : this.DeviceId.StartsWith("LD2")
                                    ? DeviceType.Zalbevan2
                                    : DeviceType.Unsupported;

                Tracer.Trace($"Device type = {this.Type}");

                if (this.Type == DeviceType.Zalbevan2)
                {
                    try
                    {
                        // Only Zalbevan2 has a subtype cell. If the read fails, the subtype stays
                        // Undefined and loading continues.
                        this.SubType = (Zalbevan1DeviceSubType)this.ReadEeprom(0xD6);

                        Tracer.Trace($"Device subType = {this.SubType} (eprom: {(Int32)this.SubType:X2})");
                    }
                    catch (Exception ex)
                    {
                        Tracer.Trace(ex, "Device subType don't found");
                    }
                }

                this.FirmwareVersionString  = this.GetFirmwareVersion();

                Tracer.Trace($"Firmware version : {this.FirmwareVersionString}");

                this.SerialNumber = this.GetSerialNumber();

                // UpdateSerialNumber queries the serial number again itself and also builds
                // SerialNumberString.
                this.UpdateSerialNumber();

                Tracer.Trace($"Serial Number {this.SerialNumberString}");

                var isPotentiometer = this.ReadEeprom(0xD7);

                var isWheelValue = this.ReadEeprom(0xD8);

                var extraValue = this.ReadEeprom(0xD9);

                Tracer.Trace($"Eeprom values: {isPotentiometer}, {isWheelValue}, {extraValue}");

                // A cell counts as present when it holds 0x02 or 0xFF. For example, 0x02 and 0x00
                // give a potentiometer but no wheel. 0xD9 is read and logged but not otherwise
                // used.
                this._has_potentiometer = isPotentiometer == 0x02 || isPotentiometer == 0xFF;

                this._has_wheel =         isWheelValue     == 0x02 || isWheelValue     == 0xFF;

                Tracer.Trace($"Potentiometer = {this._has_potentiometer}, Wheel = {this._has_wheel}");
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, "ReadDeviceInformation");
            }
        }

        /// <summary>
        /// Failures are logged, not thrown, so Open and Dispose can call this unconditionally. The
        /// repeater is cleared even when no adapter is set.
        /// </summary>
        public void Close()
        {
            try
            {
                // Disconnect if connected
                if (this.Adapter != null)
                {
                    this.Adapter.Disconnect();

                    // Detaching the handler keeps a reused adapter from feeding a closed device.
                    this.Adapter.DataReceived -= this.OnDataRecieved;

                    this.Adapter = null;
                }

                // Clear repeater
                this._device_press_event_repeater.Clear();
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, "Close");
            }
        }

        /// <summary>
        /// Runs for every non-'V' packet. It stores query replies, wakes a waiting
        /// SendShortMessage, and otherwise turns button and encoder statuses into events.
        /// </summary>
        private void OnShortMessageReceived(Byte status, Byte data1, Byte data2)
        {
            Tracer.Verbose("OnShortMessageReceived");

            switch (status)
            {
                case 0x6D:
                case 0xDA:
                case 0xDB:
                    break;

                default:
                    this._short_messages[status] = new ShortMessage { Status = status, Data1 = data1, Data2 = data2 };
                    break;
            }

            // While a query is waiting, the first incoming message of any status, including a
            // button or encoder message, only sets the event and is not dispatched as input.
            if (this._short_message_received_event.WaitOne(0) == false)
            {
                this._short_message_received_event.Set();

                return;
            }

            // For input statuses the second byte names the control and the third carries the
            // direction for encoders.
            var controlCode = (DeviceControlCode)data1;

            switch (status)
            {
                case 0xDA: // button pressed
                    this.RaiseButtonEvent(controlCode, true);
                    return;

                case 0x6D: // button released
                    this.RaiseButtonEvent(controlCode, false);
                    return;

                case 0xDB: // encoder
                    break;

                default:
                    return;
            }

            // The second encoder message from a marked control is dropped and the mark is cleared.
            // For a crop control on a device with a potentiometer, three messages in a row give
            // event, dropped, event.
            if (controlCode == this._is_layout_switching)
            {
                this._is_layout_switching = DeviceControlCode.None;

                return;
            }

            // 0x01 means clockwise and 0xDC counter-clockwise; any other value raises no encoder
            // event, but the marking below still runs.
            if (data2 == 0x01)
            {
                this.RaiseEncoderEvent(controlCode, true);
            }
            else if (data2 == 0xDC)
            {
                this.RaiseEncoderEvent(controlCode, false);
            }

            // Marking happens after the event, so only the next message from this control is
            // dropped; the wheel and potentiometer flags come from ReadDeviceInformation.
            if (controlCode.IsCrop() && this._has_potentiometer)
            {
                this._is_layout_switching = controlCode;
            }
            else if (controlCode.IsColorWheel() && this._has_wheel)
            {
                this._is_layout_switching = controlCode;
            }
        }

        /// <summary>
        /// A Fn press flips the layer and is itself still reported as a Press, while its release
        /// does not flip anything. Because the shift is also applied on release, press and release
        /// of a key map to the same code as long as the layer does not change in between.
        /// </summary>
        protected void RaiseButtonEvent(DeviceControlCode deviceControlCode, Boolean isPressed)
        {
            if (deviceControlCode == DeviceControlCode.Fn && isPressed)
            {
                this._inside_fn_level = !this._inside_fn_level;
            }
            else if (this._inside_fn_level)
            {
                if (deviceControlCode >= DeviceControlCode.Left && deviceControlCode <= DeviceControlCode.DownRight)
                {
                    // For example, with the layer on, Left is raised as the code 5 positions
                    // further on in DeviceControlCode.
                    deviceControlCode += 5; // control alignment
                }
            }

            if (isPressed)
            {
                // The repeater is keyed by the final code, so Stop below has to receive the same
                // shifted code to end the same repeat.
                this._device_press_event_repeater.Start(DateTime.Now.Ticks, (UInt64)deviceControlCode, null);

                this.RaiseButtonEvent(deviceControlCode, DeviceButtonEventType.Press, -1);
            }
            else
            {
                // The count returned by the repeater goes out with the Release event; presses are
                // raised with -1.
                var repeatCount = this._device_press_event_repeater.Stop((UInt64)deviceControlCode);

                this.RaiseButtonEvent(deviceControlCode, DeviceButtonEventType.Release, repeatCount);
            }
        }

        /// <summary>
        /// Callback from the press repeater. Anything other than a press or a repeat notification
        /// throws.
        /// </summary>
        private void OnButtonPressRepeaterEvent(UInt64 id, Boolean isPress, Boolean isRepeat, Int32 repeatNumber, Object data)
        {
            switch ((DeviceControlCode)id)
            {
                // reducing noise: no button event for the hidden key !
                case DeviceControlCode.Fn: return;
            }

            var eventType = isPress
                                ? DeviceButtonEventType.Press
                                : isRepeat
                                    ? DeviceButtonEventType.Repeat
                                    : throw new InvalidOperationException();

            this.RaiseButtonEvent((DeviceControlCode)id, eventType, repeatNumber);
        }

        private void RaiseButtonEvent(DeviceControlCode code, DeviceButtonEventType eventType, Int32 repeatNumber)
        {
            // Every event carries -1 as its first argument and the device's current Type and
            // DeviceId.
            this.ButtonEvent?.Invoke(this, new DeviceButtonEventArgs(-1, this.Type, this.DeviceId, (Int32)code, eventType, repeatNumber));
        }

        protected void RaiseEncoderEvent(DeviceControlCode deviceControlCode, Boolean    isClockwise)
        {
            // Direction is reported as +1 for clockwise and -1 for counter-clockwise.
            this.EncoderEvent?.Invoke(this, new DeviceEncoderEventArgs(-1, this.Type, this.DeviceId, (Int32)deviceControlCode, isClockwise ? 1 : -1));
        }

        /// <summary>
        /// Sends three bytes. With no expected statuses it returns right after sending; otherwise
        /// it blocks until a reply for every listed status has been stored. Callers then read those
        /// replies with GetShortMessage.
        /// </summary>
        public void SendShortMessage(Byte status, Byte data1, Byte data2, params Byte[] expectedStatuses)
        {
            if (this.Adapter.IsConnected == false)
            {
                Tracer.Warning("SendShortMessage when device is not connected");

                return;
            }

            // Cleared and reset before the send, so only replies to this query wake the loop below.
            if (expectedStatuses.Length > 0)
            {
                this._short_messages.Clear();
                this._short_message_received_event.Reset();
            }

            this.Adapter.Send(new[] { status, data1, data2 });

            if (expectedStatuses.Length == 0)
            {
                return;
            }

            // Each wait allows 142 ms, and a gap longer than that throws TimeoutException. The
            // event is reset after each reply, and the loop ends once every expected status is in
            // the reply table.
            do
            {
                // The 142 ms limit applies to each wait, not to the whole exchange, so several
                // replies can together take longer without a timeout.
                if (this._short_message_received_event.WaitOne(142) == false)
                {
                    throw new TimeoutException();
                }

                this._short_message_received_event.Reset();
            }
            while (Array.TrueForAll(expectedStatuses, this._short_messages.ContainsKey) == false);

            // Setting the event again marks the query as finished, so later button and encoder
            // messages are dispatched instead of being taken as replies.
            this._short_message_received_event.Set();

            foreach (var expectedStatus in expectedStatuses)
            {
                this._short_messages.ContainsKey(expectedStatus);
            }
        }

        /// <summary>
        /// Only the latest payload is kept; a second long message arriving before the reader runs
        /// replaces the first.
        /// </summary>
        private void OnLongMessageReceived(Byte[] payload)
        {
            Tracer.Verbose($"OnLongMessageReceived length {payload.Length}");

            this._long_message = payload;

            this._long_message_received_event.Set();
        }

        /// <summary>
        /// Returns null when disconnected or when no reply is expected. Otherwise it waits at most
        /// 189 ms and requires the raw reply, including 'V' and 0xE0, to have exactly the given
        /// length.
        /// </summary>
        private Byte[] SendLongMessage(Byte[] payload, Int32 expectedResultLength)
        {
            if (this.Adapter.IsConnected == false)
            {
                Tracer.Warning("SendLongMessage when device is not connected");

                return null;
            }

            if (expectedResultLength > 0)
            {
                this._long_message_received_event.Reset();
            }

            Tracer.Verbose($"SendLongMessage request length {payload.Length}");

            this.Adapter.Send(payload);

            if (expectedResultLength == 0)
            {
                return null;
            }

            if (this._long_message_received_event.WaitOne(189) == false)
            {
                throw new TimeoutException();
            }

            if (this._long_message.Length != expectedResultLength)
            {
                Tracer.Warning($"SendLongMessage: actual {this._long_message.Length}, bad expectedResultLength: {expectedResultLength}");

                throw new InvalidOperationException("Invalid message length");
            }

            return this._long_message;
        }

        /// <summary>
        /// Reads a reply stored by the last SendShortMessage, which cleared the table first, so a
        /// missing status throws instead of returning an older reply.
        /// </summary>
        private ShortMessage GetShortMessage(Byte statusByte)
        {
            if (this._short_messages.TryGetValue(statusByte, out var result) == false)
            {
                throw new InvalidOperationException($"Can't get response of {statusByte:X2}h status message");
            }

            return result;
        }

        public String GetFirmwareVersion()
        {
            this.SendShortMessage(0xDD, 0x76, 0x8C, 0xDE);

            var response = this.GetShortMessage(0xDE);

            // Data2 is the major and Data1 the minor part; Data2 = 1 and Data1 = 12 give "1.12".
            return $"{response.Data2}.{response.Data1}";
        }

        /// <summary>
        /// Zalbevan2 devices first try the 16-byte EEPROM copy at 0x75; a read failure is only
        /// traced before the short-message query below.
        /// </summary>
        public Byte[] GetSerialNumber()
        {
            if (Type == DeviceType.Zalbevan2)
            {
                try
                {
                    var result = this.ReadEeprom(0x75, SerialNumber16.Length);

                    // if Serial Number is full of 0xFF then try classic way !
                    if (SerialNumber16.IsSet(result) == true)
                    {
                        return result;
                    }
                }
                catch (Exception ex)
                {
                    Tracer.Trace(ex, "Serial number don't found in eprom @75");
                }
            }

            // Two replies make up a 32-bit value. With 0xDE holding Data1 = 0x34 and Data2 = 0x12,
            // and 0xDF holding 0x78 and 0x56, the result is 0x56781234, returned as 4 bytes in the
            // machine's byte order.
            this.SendShortMessage(0xDD, 0x76, 0x0A, 0xDE, 0xDF);

            {
                var serialNumberLow = this.GetShortMessage(0xDE);

                var serialNumberLowUint = serialNumberLow.Data2 << 8 | serialNumberLow.Data1;

                var serialNumberHigh = this.GetShortMessage(0xDF);

                return BitConverter.GetBytes((serialNumberHigh.Data2 << 8 | serialNumberHigh.Data1) << 16 | serialNumberLowUint);
            }
        }

        /// <summary>
        /// Only arrays of exactly SerialNumber16.Length bytes are accepted; after writing, the
        /// serial number and its string are read back from the device.
        /// </summary>
        public void SetSerialNumber(Byte[] serialNumber)
        {
            if (serialNumber.Length != SerialNumber16.Length)
            {
                throw new ArgumentException();
            }

            this.WriteEeprom(0x75, serialNumber);

            this.UpdateSerialNumber();
        }

        /// <summary>
        /// The string format follows the array length: the 16-byte form is formatted together with
        /// the subtype, a 4-byte form as an unsigned decimal, and any other length gives an empty
        /// string.
        /// </summary>
        private void UpdateSerialNumber()
        {
            this.SerialNumber = this.GetSerialNumber();

            this.SerialNumberString = SerialNumber16.Length == this.SerialNumber.Length
                                        ? SerialNumber16.ToString(this.SerialNumber, this.SubType)
                                        : 4 == this.SerialNumber.Length
                                            ? $"{BitConverter.ToUInt32(this.SerialNumber, 0)}"
                                            : "";
        }

        public void SwitchLed(Zalbevan1Led led, Boolean state)
        {
            if (this.Type == DeviceType.Zalbevan1)
            {
                if (led == Zalbevan1Led.AllLedsOff)
                {
                    Tracer.Warning($"SwitchLed not implemented on {nameof(DeviceType.Zalbevan2)}");
                    return;
                }
            }

            // On sends 0xDC and off sends 0x00 as the third byte, without waiting for a reply.
            this.SendShortMessage(0xDD, (Byte)led, (Byte)(state ? 0xDC : 0x00));
        }

        public void RebootToFlashMode() // DFU mode
        {
            // Like the setters below, this sends a 0xDD command and returns without waiting for
            // any acknowledgement.
            this.SendShortMessage(0xDD, 0xDC, 0xDC);
        }

        public void SetColorMode(Zalbevan1ColorMode mode)
        {
            this.SendShortMessage(0xDD, 0x76, (Byte)mode);
        }

        public void SetSleepTimeout(Byte timeout)
        {
            this.SendShortMessage(0xDD, 0x7D, timeout);
        }

        public Byte GetSleepTimeout()
        {
            // This waits for a reply that also uses status 0xDD. That status is stored in the
            // reply table because it is not one of the input statuses.
            this.SendShortMessage(0xDD, 0x7E, 0x00, 0xDD);

            return this.GetShortMessage(0xDD).Data2;
        }

        public void SleepNow()
        {
            this.SendShortMessage(0xDD, 0xAE, 0x00);
        }

        public void SetDoubleSpeed()
        {
            this.SendShortMessage(0xDD, 0x76, 0x05);
        }

        public void SetNormalSpeed()
        {
            this.SendShortMessage(0xDD, 0x76, 0x14);
        }

        /// <summary>
        /// Each word becomes two hex characters of its low byte, and higher bits are dropped. The
        /// words {2, 0x05} encode to 'V', '0', '2', '0', '5', 0xE0, so n words always give 2n + 2
        /// bytes.
        /// </summary>
        private Byte[] EncodeLongMessage(Int32[] words)
        {
            using (var stream = new System.IO.MemoryStream(2 + words.Length * 2))
            {
                stream.WriteByte((Byte)'V');

                foreach (var word in words)
                {
                    stream.WriteByte((Byte)HexDigits[(word >> 4) & 0x0F]);
                    stream.WriteByte((Byte)HexDigits[(word     ) & 0x0F]);
                }

                stream.WriteByte(0xE0);

                return stream.ToArray();
            }
        }

        /// <summary>
        /// Reverses EncodeLongMessage. The frame must start with 'V' and end with 0xE0, and any
        /// character outside 0-9, A-F and a-f throws. With an odd character count, the last single
        /// character is ignored.
        /// </summary>
        private Byte[] DecodeLongMessage(Byte[] data)
        {
            Int32 Decode(Byte c)
            {
                if (c >= '0' && c <= '9') { return c - '0'; }
                if (c >= 'A')
                { if (c <= 'F')
                    { return c - 'A' + 10; } }
                if (c >= 'a' && c <= 'f') { return c - 'a' + 10; }

                throw new InvalidOperationException($"Invalid character code {c}");
            }

            if (data.Length < 3)
            {
                throw new InvalidOperationException("Invalid data");
            }

            if (data[0] != 'V' || data[data.Length - 1] != 0xE0)
            {
                throw new InvalidOperationException("Invalid data");
            }

            // For a 10-byte frame this gives 4 bytes, read from the character pairs at offsets 1
            // to 8.
            var wordsCount  = (data.Length - 2) / 2;

            using (var stream = new System.IO.MemoryStream(wordsCount))
            {
                var offset = 1;

                for (var wordIndex = 0; wordIndex < wordsCount; wordIndex++)
                {
                    var word = Decode(data[offset]) << 4;

                    offset += 1;

                    word   += Decode(data[offset]);

                    offset += 1;

                    stream.WriteByte((Byte)word);
                }

                return stream.ToArray();
            }
        }

        /// <summary>
        /// The expected response length counts decoded bytes; for 4 bytes the raw frame must be 4 ×
        /// 2 + 2 = 10 bytes long.
        /// </summary>
        private Byte[] SendZalbevanLongMessage(Int32 expectedResponseLength, params Int32[] words)
        {
            var request = this.EncodeLongMessage(words);

            var response = this.SendLongMessage(request, expectedResponseLength * 2 + 2);

            return this.DecodeLongMessage(response);
        }

        /// <summary>
        /// Checks only a prefix; bytes beyond expectedResponse are not compared, and a longer
        /// response passes.
        /// </summary>
        private void ExpectBytes(Byte[] response, params Byte[] expectedResponse)
        {
            if (response.Length < expectedResponse.Length)
            {
                throw new InvalidOperationException($"Result is too short. Actual: response.Length {response.Length}, expected expectedResponse.Length {expectedResponse.Length}");
            }

            for (var i = 0; i < expectedResponse.Length; i++)
            {
                if (response[i] != expectedResponse[i])
                {
                    throw new InvalidOperationException($"Unexpected result at offset {i}: {response[i]}, expected {expectedResponse[i]}");
                }
            }
        }

        /// <summary>
        /// In every request below, the first word equals the total number of words, and every reply
        /// starts with its own length followed by a byte specific to the command.
        /// </summary>
        public void EraseEeprom()
        {
            var result = this.SendZalbevanLongMessage(3,
                                                           2,
                                                           0x05);

            this.ExpectBytes(result,
                             3,
                             0xAE);
        }

        /// <summary>
        /// The address goes out as two words, low byte first. Byte 2 of the reply is not checked,
        /// and byte 3 is returned as the stored value.
        /// </summary>
        public Byte ReadEeprom(Int32 address)
        {
            var result = this.SendZalbevanLongMessage(4,
                                                           4,
                                                           0x14,
                                                           address  & 0xFF,
                                                           (address >> 8) & 0xFF);

            this.ExpectBytes(result,
                             4,
                             0x46);

            return result[3];
        }

        public void WriteEeprom(Int32 address, Byte data)
        {
            var result = this.SendZalbevanLongMessage(3,
                                                           5,
                                                           0x15,
                                                           address  & 0xFF,
                                                           (address >> 8) & 0xFF,
                                                           data);

            this.ExpectBytes(result,
                             3,
                             0x98);
        }

        /// <summary>
        /// The four bytes are reversed before conversion, so on a little-endian host the bytes
        /// 0x12, 0x34, 0x56 and 0x78 read from address onward give 0x12345678.
        /// </summary>
        public UInt32 ReadEeprom32(Int32 address)
        {
            var data = this.ReadEeprom(address, 4);

            Array.Reverse(data, 0, 4);

            return BitConverter.ToUInt32(data, 0);
        }

        /// <summary>
        /// Mirrors ReadEeprom32: the value is written with its most significant byte at the lowest
        /// address.
        /// </summary>
        public void WriteEeprom32(Int32 address, UInt32 value)
        {
            var data = BitConverter.GetBytes(value);

            Array.Reverse(data, 0, 4);

            this.WriteEeprom(address, data);
        }

        /// <summary>
        /// The reply holds three header bytes before the data, so a read of 16 bytes expects 19
        /// decoded bytes and copies bytes 3 to 18.
        /// </summary>
        public Byte[] ReadEeprom(Int32 startAddress, Int32 length)
        {
            var bytes = this.SendZalbevanLongMessage(3 + length,
                                                          5,
                                                          0x10,
                                                          startAddress  & 0xFF,
                                                          (startAddress >> 8) & 0xFF,
                                                          length);

            this.ExpectBytes(bytes,
                             (Byte)(3 + length),
                             0xE1);

            var result = new Byte[length];

            Array.Copy(bytes, 3, result, 0, length);

            return result;
        }

        /// <summary>
        /// Sends a header of five words followed by one word per data byte; the first word counts
        /// the whole request, for example 21 for 16 bytes.
        /// </summary>
        public void WriteEeprom(Int32 address, Byte[] value)
        {
            var words = new List<Int32>
                        {
                            5 + value.Length,
                            0x90,
                            address & 0xFF,
                            (address >> 8) & 0xFF,
                            value.Length
                        };

            words.AddRange(Array.ConvertAll(value, a => (Int32)a));

            var result = this.SendZalbevanLongMessage(4, words.ToArray());

            this.ExpectBytes(result,
                             4,
                             0xA6);
        }

        #region IDisposable

        public void Dispose() => this.Dispose(true);

        /// <summary>
        /// The flag makes repeated calls do nothing. Clearing the events drops subscriber
        /// references after the device is closed.
        /// </summary>
        protected virtual void Dispose(Boolean disposing)
        {
            if (this._disposed)
            {
                return;
            }

            if (disposing)
            {
                this.Close();

                this.ButtonEvent  =  null;
                this.EncoderEvent =  null;
            }

            this._disposed = true;
        }

        private Boolean _disposed;

        #endregion

        /// <summary>
        /// One three-byte short reply as stored in the reply table.
        /// </summary>
        private class ShortMessage
        {
            public Byte Status;
            public Byte Data1;
            public Byte Data2;
        }
    }
}
