/*
 * Drives one hardware control surface over a DeviceAdapter. Open connects, subscribes to incoming
 * data, reads identity and menu settings from the device, and then sends setup commands.
 * OnDataRecieved splits incoming packets into two kinds: framed long messages, which answer EEPROM
 * requests, and three-byte short messages, which either answer queries or become button and
 * encoder events. Outgoing requests block the caller: SendShortMessage waits on SendMRE until
 * every expected status is in ShortMessages, and SendLongMessage waits on LongMessage for one
 * framed reply. Button presses also feed a DevicePressEventRepeater, whose callbacks add Press and
 * LongPress events to the Down and Up events raised directly.
 */
namespace EvteFen.Devices.Zalbevan1Devices
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Threading;

    /// <summary>
    /// Open must assign an adapter before any request method is called, and the request methods
    /// that expect replies block until a reply arrives or the wait times out.
    /// </summary>
    public class Zalbevan1Device : DeviceInfo, IDisposable
    {
        #region Fields

        private readonly DevicePressEventRepeater DevicePressEventRepeater;
        private readonly INativeApi NativeApi;
        /// <summary>
        /// Stays Undefined unless the device type is ZalbevanCt and the EEPROM category byte is
        /// read without error.
        /// </summary>
        private Zalbevan1DeviceSubType _SubType = Zalbevan1DeviceSubType.Undefined;

        /// <summary>
        /// Both menu flags start true and are replaced by EEPROM values in ReadDeviceInformation.
        /// They decide whether crop or colour-wheel encoder codes are remembered for duplicate
        /// suppression.
        /// </summary>
        private Boolean ShowMenuButton = true;
        private Boolean EnableMenuCircle = true;
        /// <summary>
        /// Holds the last remembered crop or colour-wheel encoder code, so that an identical
        /// following report can be dropped once. ButtonCenter is written back as the reset value.
        /// </summary>
        private DeviceControlCode LastEncoderFeedback;

        #endregion

        #region Events

        public event EventHandler<DeviceButtonEventArgs> ButtonEvent;

        public event EventHandler<DeviceEncoderEventArgs> EncoderEvent;

        #endregion

        #region Properties

        public Zalbevan1DeviceSubType SubType { get => this._SubType; private set => this._SubType = value; }

        public DeviceAdapter Adapter { get; private set; }

        /// <summary>
        /// False both when no adapter is assigned and when the adapter reports that it is
        /// disconnected.
        /// </summary>
        public Boolean IsConnected => this.Adapter?.IsConnected == true;

        public DeviceDiscoveryMediaType MediaType { get; }

        #endregion

        #region Constructors

        public Zalbevan1Device(INativeApi nativeApi, DeviceDiscoveryMediaType mediaType, String deviceId)
        {
            this.NativeApi = nativeApi;
            this.MediaType = mediaType;

            // The repeater calls back into OnButtonPressRepeaterEvent with the control code as its
            // id.
            this.DevicePressEventRepeater = new DevicePressEventRepeater(this.OnButtonPressRepeaterEvent);

            // DeviceModel and DeviceId both take the same identifier string.
            this.DeviceModel = deviceId.ToString();
            this.DeviceId = deviceId;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Returns false only when Connect fails, and that adapter stays assigned. Any exception in
        /// the later setup closes the device and is rethrown. Returns true after setup even if
        /// reading device information failed, because ReadDeviceInformation logs its own errors.
        /// </summary>
        public bool Open(DeviceAdapter adapter)
        {
            var result = false;

            // Drops any earlier adapter and its subscription, so one instance never listens to two
            // adapters.
            this.Close();

            this.Adapter = adapter;

            try
            {
                if (!this.Adapter.Connect())
                {
                    Tracer.Error($"Device of media type '{this.MediaType}' with id '{this.DeviceId}' was not opened");
                    return false;
                }

                // Subscribe before any request: replies to the queries below arrive only through
                // this handler, and the blocking sends would time out without it.
                this.Adapter.DataReceived += this.OnDataRecieved;

                // Type must be known first, because SwitchLed and GetSerialNumber branch on it.
                this.ReadDeviceInformation();

                this.SetDoubleSpeed();

                this.SetColorMode(Zalbevan1ColorMode.Mode565);

                this.SwitchLed(Zalbevan1Led.Backlight, state: false);

                result = true;
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex);

                this.Close();

                throw;
            }

            return result;
        }

        /// <summary>
        /// Packets shorter than three bytes are dropped. A packet starting with 0x55 is a framed
        /// long message. Otherwise only the first three bytes are used, as status, code and value,
        /// and any further bytes are ignored.
        /// </summary>
        private void OnDataRecieved(Object sender, DeviceRawDataEventArgs args)
        {
            if (args.Data.Length < 3)
            {
                return;
            }
            // get the status
            if (args.Data[0] == 0x55) // Command
            {
                this.OnLongMessageReceived(args.Data);
                return;
            }

            this.OnShortMessageReceived(args.Data[0], args.Data[1], args.Data[2]);
        }

        public void ReadDeviceInformation()
        {
            try
            {
                var deviceId = this.DeviceId; // DevID/SerialNumber
                // The type comes only from the id prefix. LD-01 and RD-01 map to their own types,
                // and anything else, including an empty id, falls through to Rally1.
                this.Type = deviceId.StartsWith("LD-01") ? DeviceType.Zalbevan1 : deviceId.StartsWith("RD-01") ? DeviceType.ZalbevanCt : DeviceType.Rally1;

                Tracer.Trace($"DeviceType: {this.Type}");
                if ((Int32)DeviceType.ZalbevanCt == (Int32)this.Type)
                {
                    // A failed subtype read is traced, and the rest of the information is still
                    // read.
                    try
                    {
                        this.SubType = (Zalbevan1DeviceSubType)this.ReadEeprom(DeviceUsages.Category);

                        Tracer.Trace($"Sub Type: {this.SubType} ({(Int32)this.SubType})");
                    }
                    catch (Exception ex)
                    {
                        Tracer.Trace(ex, "Failed to read subtype");
                    }
                }

                this.FirmwareVersionString = this.GetFirmwareVersion();
                Tracer.Trace($"FirmwareVersionString: {this.FirmwareVersionString}");

                this.SerialNumber = this.GetSerialNumber();
                this.UpdateSerialNumber();
                Tracer.Trace($"SerialNumberString: {this.SerialNumberString}");

                var showMenuButton = this.ReadEeprom(DeviceUsages.ShowMenuButton);
                var enableMenuCircle = this.ReadEeprom(DeviceUsages.EnableMenuCircle);
                var menuCircleMode = this.ReadEeprom(DeviceUsages.MenuCircleMode);

                Tracer.Trace($"Menu settings: {showMenuButton}, {enableMenuCircle}, {menuCircleMode}");

                // A menu flag is true when its EEPROM byte equals either Enabled or On; any other
                // byte turns it off. menuCircleMode is read only for tracing.
                this.ShowMenuButton = DeviceUsages.Enabled == showMenuButton || DeviceUsages.On == showMenuButton;
                this.EnableMenuCircle = DeviceUsages.Enabled == enableMenuCircle || DeviceUsages.On == enableMenuCircle;

                Tracer.Trace($"ShowMenuButton: {this.ShowMenuButton}, EnableMenuCircle: {this.EnableMenuCircle}");
            }
            catch (Exception ex)
            {
                // Any failure stops the remaining reads but is not rethrown, so fields not yet
                // reached keep their earlier values.
                Tracer.Warning(ex, "Failed to communicate with device");
            }
        }

        /// <summary>
        /// With no adapter assigned, this only clears the repeater. Errors are logged and
        /// swallowed, so Close can run inside Open's failure path and inside Dispose.
        /// </summary>
        public void Close()
        {
            try
            {
                if (this.Adapter != null)
                {
                    this.Adapter.Disconnect();
                    this.Adapter.DataReceived -= this.OnDataRecieved;
                    this.Adapter = null;
                }

                this.DevicePressEventRepeater.Clear();
            }
            catch (Exception ex)
            {
                Tracer.Error(ex);
            }
        }

        /// <summary>
        /// Every short message first updates ShortMessages unless it is a button or encoder input.
        /// Replies to SendShortMessage are therefore keyed by their status byte, and a later reply
        /// with the same status overwrites an earlier one.
        /// </summary>
        private void OnShortMessageReceived(Byte status, Byte data, Byte data2)
        {
            Tracer.Verbose("OnShortMessageReceived: Enter");

            switch (status)
            {
                case DeviceUsages.BUTTON_UP:
                case DeviceUsages.BUTTON_DOWN:
                case DeviceUsages.ENCODER_FEEDBACK:
                    break;

                default:
                    this.ShortMessages[status] = new ShortMessage { Status = status, Code = data, Value = data2 };
                    break;
            }

            // SendMRE is unsignalled while a SendShortMessage call is waiting. In that case this
            // message only wakes the waiter and returns, so a button or encoder input arriving
            // then raises no event. WaitOne(0) tests the state without blocking.
            if (!this.SendMRE.WaitOne(0))
            {
                this.SendMRE.Set();

                return;
            }

            var deviceControlCode = (DeviceControlCode)data;

            switch (status)
            {
                case DeviceUsages.BUTTON_DOWN:
                    this.RaiseButtonEvent(deviceControlCode, isPressed: true);
                    break;

                case DeviceUsages.BUTTON_UP:
                    this.RaiseButtonEvent(deviceControlCode, isPressed: false);
                    break;

                // A report repeating the remembered code is swallowed and the memory is reset.
                // With both menu flags on, a crop or colour-wheel encoder therefore raises an
                // event for every other identical report. Example: crop reports A, A, A raise
                // events for the first and third only.
                case DeviceUsages.ENCODER_FEEDBACK:
                    if (deviceControlCode == this.LastEncoderFeedback)
                    {
                        this.LastEncoderFeedback = DeviceControlCode.ButtonCenter;

                        break;
                    }

                    // Value 0x01 gives clockwise and 0xe6 counter-clockwise. Any other value
                    // raises no event but can still set the remembered code below.
                    if (data2 == 0x01)
                    {
                        this.RaiseEncoderEvent(deviceControlCode, isClockwise: true);
                    }
                    else if (data2 == 0xe6)
                    {
                        this.RaiseEncoderEvent(deviceControlCode, isClockwise: false);
                    }

                    if (deviceControlCode.IsCrop() && this.ShowMenuButton)
                    {
                        this.LastEncoderFeedback = deviceControlCode;
                    }
                    else if (deviceControlCode.IsColorWheel() && this.EnableMenuCircle)
                    {
                        this.LastEncoderFeedback = deviceControlCode;
                    }
                    break;
            }
        }

        /// <summary>
        /// This is toggled by each press of CircleButtonFn rather than tracking a held key: the
        /// first press sets it and the second clears it.
        /// </summary>
        private Boolean FnIsDown;

        /// <summary>
        /// Maps the raw code, then raises Down or Up and starts or stops the repeater keyed by the
        /// mapped code. While FnIsDown is set, CropButton1 to CropButton4 are shifted up by five in
        /// the enum's integer value. The Fn press itself is passed on unshifted.
        /// </summary>
        protected void RaiseButtonEvent(DeviceControlCode deviceControlCode, Boolean isPressed)
        {
            if (deviceControlCode == DeviceControlCode.CircleButtonFn && isPressed)
            {
                this.FnIsDown = this.FnIsDown != true;
            }
            else if (this.FnIsDown)
            {
                // Workaround for non-working 2nd function on crop buttons
                if (deviceControlCode >= DeviceControlCode.CropButton1
                    && deviceControlCode <= DeviceControlCode.CropButton4)
                {
                    deviceControlCode = (DeviceControlCode)((Int32)deviceControlCode + 5);
                }
            }

            if (isPressed)
            {
                // The start time uses DateTime ticks. The Down event carries -1 because no
                // duration exists yet.
                this.DevicePressEventRepeater.Start(DateTime.Now.Ticks, (UInt64)deviceControlCode, null);

                this.RaiseButtonEvent(deviceControlCode, DeviceButtonEventType.Down, -1);
            }
            else
            {
                // The value Stop returns for this code is passed to the Up event as its delta.
                var deltaTicks = this.DevicePressEventRepeater.Stop((UInt64)deviceControlCode);

                this.RaiseButtonEvent(deviceControlCode, DeviceButtonEventType.Up, deltaTicks);
            }
        }

        /// <summary>
        /// Clock3 and Home get no repeated events. firstEvent maps to Press and lastEvent to
        /// LongPress, and firstEvent wins if both are set. A call with neither flag set throws.
        /// </summary>
        private void OnButtonPressRepeaterEvent(UInt64 id, Boolean firstEvent, Boolean lastEvent, Int32 deltaTicks, Object state)
        {
            var deviceControlCode = (DeviceControlCode)id;

            switch (deviceControlCode)
            {
                case DeviceControlCode.Clock3:
                case DeviceControlCode.Home:
                    return;
            }

            DeviceButtonEventType eventType;

            if (firstEvent)
            {
                eventType = DeviceButtonEventType.Press;
            }
            else if (lastEvent)
            {
                eventType = DeviceButtonEventType.LongPress;
            }
            else
            {
                throw new InvalidOperationException();
            }

            this.RaiseButtonEvent((DeviceControlCode)id, eventType, deltaTicks);
        }

        /// <summary>
        /// Every button event carries -1 as its first argument, the device's Type and DeviceId, and
        /// the control code as an integer.
        /// </summary>
        private void RaiseButtonEvent(DeviceControlCode deviceControlCode, DeviceButtonEventType deviceButtonEventType, Int32 deltaTicks)
        {
            this.ButtonEvent?.Invoke(this, new DeviceButtonEventArgs(-1, this.Type, this.DeviceId, (Int32)deviceControlCode, deviceButtonEventType, deltaTicks));
        }

        protected void RaiseEncoderEvent(DeviceControlCode deviceControlCode, Boolean isClockwise)
        {
            // Direction is passed as +1 for clockwise or -1 for counter-clockwise.
            this.EncoderEvent?.Invoke(this, new DeviceEncoderEventArgs(-1, this.Type, this.DeviceId, (Int32)deviceControlCode, isClockwise ? 1 : -1));
        }

        /// <summary>
        /// Starts signalled, which OnShortMessageReceived treats as no request pending.
        /// </summary>
        private readonly ManualResetEvent SendMRE = new ManualResetEvent(true);
        /// <summary>
        /// Replies keyed by status byte, cleared at the start of each awaited request.
        /// </summary>
        private readonly Dictionary<Byte, ShortMessage> ShortMessages = new Dictionary<Byte, ShortMessage>();

        /// <summary>
        /// Sends a three-byte short message. Without expected statuses it returns right after
        /// sending. With them, it blocks until a reply for every listed status has arrived. Each
        /// wait is bounded by DEVICE_RESPONSE_TIMEOUT, so the total can be longer if other replies
        /// keep arriving. Must be called after Open has assigned an adapter.
        /// </summary>
        public void SendShortMessage(Byte status, Byte data1, Byte data2, params Byte[] expectedStatuses)
        {
            if (!this.Adapter.IsConnected)
            {
                Tracer.Warning("SendShortMessage: Device not connected");

                return;
            }

            // Clearing and resetting before sending means only replies arriving after this point
            // can satisfy the wait.
            if (expectedStatuses.Length > 0)
            {
                this.ShortMessages.Clear();
                this.SendMRE.Reset();
            }

            this.Adapter.Send(new[] { status, data1, data2 });

            if (expectedStatuses.Length == 0)
            {
                return;
            }

            while (true)
            {
                if (!this.SendMRE.WaitOne(DeviceConstants.DEVICE_RESPONSE_TIMEOUT))
                {
                    throw new TimeoutException();
                }

                // Reset so the next loop iteration waits for another reply. Once all statuses are
                // present, the event is set again so that input messages are raised as events.
                this.SendMRE.Reset();

                if (Array.TrueForAll(expectedStatuses, this.ShortMessages.ContainsKey))
                {
                    this.SendMRE.Set();
                    break;
                }
            }
            foreach (var k in expectedStatuses)
            {
                this.ShortMessages.ContainsKey(k);
            }
        }

        /// <summary>
        /// Starts signalled and is reset only while a long reply is awaited.
        /// </summary>
        private readonly ManualResetEvent LongMessage = new ManualResetEvent(true);
        private Byte[] LongMessageReceived;

        /// <summary>
        /// Stores the whole framed packet, still hex-encoded, for SendLongMessage. A newer packet
        /// replaces an older unread one.
        /// </summary>
        private void OnLongMessageReceived(Byte[] data)
        {
            Tracer.Verbose($"onLongMessageReceived: Received bytes {data.Length}");

            this.LongMessageReceived = data;
            this.LongMessage.Set();
        }

        /// <summary>
        /// Returns null when not connected or when no reply is expected (expectedLength 0).
        /// Otherwise it waits up to 2000 ms for one framed packet and requires its raw length to
        /// equal expectedLength exactly.
        /// </summary>
        private Byte[] SendLongMessage(Byte[] buffer, Int32 expectedLength)
        {
            if (!this.Adapter.IsConnected)
            {
                Tracer.Warning("SendLongMessage: Device not connected");

                return null;
            }

            if (expectedLength > 0)
            {
                this.LongMessage.Reset();
            }

            Tracer.Verbose($"SendLongMessage: Send bytes {buffer.Length}");

            this.Adapter.Send(buffer);

            if (expectedLength == 0)
            {
                return null;
            }

            if (!this.LongMessage.WaitOne(2000))
            {
                throw new TimeoutException();
            }

            if (this.LongMessageReceived.Length != expectedLength)
            {
                Tracer.Warning($"onLongMessageReceived: Received {this.LongMessageReceived.Length} bytes, expected {expectedLength} bytes");
                throw new InvalidOperationException("Unexpected response length");
            }

            return this.LongMessageReceived;
        }

        #endregion

        /// <summary>
        /// Throws when no reply with that status was recorded since the last awaited request.
        /// </summary>
        private ShortMessage GetShortMessage(Byte status)
        {
            if (!this.ShortMessages.TryGetValue(status, out var result))
            {
                throw new InvalidOperationException($"Unknown status 0x{status:X2}");
            }

            return result;
        }

        /// <summary>
        /// Sends QUERY_COLOR with argument 0x00 and reads the CROP_ENCODER reply. The version is
        /// Value, then Code, so Value 2 and Code 10 give 2.10.
        /// </summary>
        public String GetFirmwareVersion()
        {
            this.SendShortMessage(DeviceUsages.QUERY_STATUS, DeviceUsages.QUERY_COLOR, 0x00, DeviceUsages.CROP_ENCODER);

            var feedback = this.GetShortMessage(DeviceUsages.CROP_ENCODER);

            return $"{feedback.Value}.{feedback.Code}";
        }

        /// <summary>
        /// ZalbevanCt devices first try the EEPROM serial and use it only when SerialNumber16.IsSet
        /// accepts it. Otherwise, and for all other types, a four-byte serial is built from two
        /// short replies.
        /// </summary>
        public Byte[] GetSerialNumber()
        {
            if (DeviceType.ZalbevanCt == this.Type)
            {
                try
                {
                    var buffer = this.ReadEeprom(DeviceUsages.SerialNumber, SerialNumber16.Length);

                    if (SerialNumber16.IsSet(buffer))
                    {
                        return buffer;
                    }
                }
                catch (Exception ex)
                {
                    Tracer.Trace(ex, "Failed to rad EEPROM based serial number");
                }
            }

            this.SendShortMessage(DeviceUsages.QUERY_STATUS, DeviceUsages.QUERY_COLOR, 0x0a, DeviceUsages.CROP_ENCODER, DeviceUsages.COLOUR_WHEEL_ENCODER);

            var feedback = this.GetShortMessage(DeviceUsages.CROP_ENCODER);
            // Example: a crop reply with Value 0x12 and Code 0x34 gives low 0x1234. A wheel reply
            // with Value 0x00 and Code 0x56 then gives 0x00561234, and BitConverter returns those
            // four bytes in the platform's byte order.
            var low = (feedback.Value << 8) | feedback.Code;

            var button = this.GetShortMessage(DeviceUsages.COLOUR_WHEEL_ENCODER);

            return BitConverter.GetBytes((((button.Value << 8) | button.Code) << 16) | low);
        }

        #region Serial Number

        /// <summary>
        /// Requires exactly SerialNumber16.Length bytes and writes them at
        /// DeviceUsages.SerialNumber. It then rereads the serial, so SerialNumber and
        /// SerialNumberString reflect what the device returns.
        /// </summary>
        public void SetSerialNumber(Byte[] serialNumber)
        {
            if (serialNumber.Length != SerialNumber16.Length)
            {
                throw new ArgumentException();
            }

            this.WriteEeprom(DeviceUsages.SerialNumber, serialNumber);

            this.UpdateSerialNumber();
        }

        /// <summary>
        /// Formats by length. SerialNumber16.Length bytes go through SerialNumber16 with the
        /// subtype, and four bytes round-trip to a decimal UInt32, so 0x00561234 shows as 5640756.
        /// Any other length gives an empty string.
        /// </summary>
        private void UpdateSerialNumber()
        {
            this.SerialNumber = this.GetSerialNumber();

            if (SerialNumber16.Length == this.SerialNumber.Length)
            {
                this.SerialNumberString = SerialNumber16.ToString(this.SerialNumber, this.SubType);
            }
            else if (4 == this.SerialNumber.Length)
            {
                var numericValue = BitConverter.ToUInt32(this.SerialNumber, 0);

                this.SerialNumberString = $"{numericValue}";
            }
            else
            {
                this.SerialNumberString = "";
            }
        }

        #endregion

        #region LED

        /// <summary>
        /// Backlight changes are refused on the Zalbevan1 type, so there Open's backlight-off step
        /// only traces a warning. No reply is awaited.
        /// </summary>
        public void SwitchLed(Zalbevan1Led led, Boolean state)
        {
            if (DeviceType.Zalbevan1 == this.Type && Zalbevan1Led.Backlight == led)
            {
                Tracer.Warning("SwitchLed: LED state isn't supported on this device type");
                return;
            }

            this.SendShortMessage(DeviceUsages.QUERY_STATUS, (Byte)led, (Byte)(state ? DeviceUsages.On : DeviceUsages.Off));
        }

        #endregion

        #region Reboot

        public void RebootToFlashMode()
        {
            this.SendShortMessage(DeviceUsages.QUERY_STATUS, DeviceUsages.QUERY_REBOOT, DeviceUsages.On);
        }

        #endregion

        #region Color Mode

        public void SetColorMode(Zalbevan1ColorMode mode)
        {
            this.SendShortMessage(DeviceUsages.QUERY_STATUS, DeviceUsages.QUERY_COLOR, (Byte)mode);
        }

        #endregion

        #region Sleep

        public void SetSleepTimeout(Byte timeout)
        {
            this.SendShortMessage(DeviceUsages.QUERY_STATUS, DeviceUsages.QUERY_SET_SLEEP_TIMER, timeout);
        }

        /// <summary>
        /// Waits for a reply with status QUERY_STATUS and returns its Value byte.
        /// </summary>
        public Byte GetSleepTimeout()
        {
            this.SendShortMessage(DeviceUsages.QUERY_STATUS, DeviceUsages.QUERY_GET_SLEEP_TIMER, 0, DeviceUsages.QUERY_STATUS);

            return this.GetShortMessage(DeviceUsages.QUERY_STATUS).Value;
        }

        public void SleepNow()
        {
            this.SendShortMessage(DeviceUsages.QUERY_STATUS, DeviceUsages.QUERY_SLEEP, 0x00);
        }

        #endregion

        #region Communication Speed

        /// <summary>
        /// Both speed settings reuse QUERY_COLOR with different arguments and await no reply.
        /// </summary>
        public void SetDoubleSpeed()
        {
            this.SendShortMessage(DeviceUsages.QUERY_STATUS, DeviceUsages.QUERY_COLOR, 5);
        }

        public void SetNormalSpeed()
        {
            this.SendShortMessage(DeviceUsages.QUERY_STATUS, DeviceUsages.QUERY_COLOR, 20);
        }

        #endregion

        #region EEPROM functions

        /// <summary>
        /// Used as a hexadecimal digit table to encode each request value as two ASCII characters.
        /// </summary>
        private const String _Base64Alphabets = "0123456789ABCDEF";

        /// <summary>
        /// Frames a request as 0x55, then two uppercase hex characters per value, then 0xea. Only
        /// the low byte of each value is encoded. Example: {4, 20, 0x23, 0x01} becomes 0x55 '0' '4'
        /// '1' '4' '2' '3' '0' '1' 0xea, which is ten bytes and matches the stream's initial
        /// capacity.
        /// </summary>
        private Byte[] EncodeLongMessage(Int32[] request)
        {
            Byte[] result;

            using (var stream = new MemoryStream(2 + (request.Length * 2)))
            {
                stream.WriteByte(0x55);

                for (var i = 0; i < request.Length; ++i)
                {
                    var value = request[i];

                    stream.WriteByte((Byte)_Base64Alphabets[(value >> 4) & 0x0f]);
                    stream.WriteByte((Byte)_Base64Alphabets[value & 0x0f]);
                }

                stream.WriteByte(0xea);

                result = stream.ToArray();
            }

            return result;
        }

        /// <summary>
        /// Reverses EncodeLongMessage. It checks the 0x55 and 0xea frame bytes and turns each
        /// character pair after the first byte into one byte, accepting upper- and lowercase hex. A
        /// non-hex character throws. A ten-byte packet yields (10 - 2) / 2 = 4 bytes.
        /// </summary>
        private Byte[] DecodeLongMessage(Byte[] data)
        {
            if (data.Length < 3 || data[0] != 0x55)
            {
                throw new InvalidOperationException("Invalid EEPROM response");
            }

            if (data[data.Length - 1] != 0xea)
            {
                throw new InvalidOperationException("Invalid EEPROM response");
            }

            Int32 DecodeHexDigit(Byte value)
            {
                if (value >= 0x30 && value <= 0x39)
                {
                    return value - 0x30;
                }
                else if (value >= 0x41 && value <= 0x46)
                {
                    return value - 0x41 + 0x0a;
                }
                else if (value >= 0x61 && value <= 0x66)
                {
                    return value - 0x61 + 0x0a;
                }

                throw new InvalidOperationException($"Invalid charackter {value}");
            }

            var dataLength = (data.Length - 2) / 2;

            using (var resultStream = new MemoryStream(dataLength))
            {
                var index = 1;

                for (var i = 0; i < dataLength; ++i)
                {
                    var value = DecodeHexDigit(data[index]) << 4;

                    index += 1;
                    value += DecodeHexDigit(data[index]);
                    index += 1;

                    resultStream.WriteByte((Byte)value);
                }

                return resultStream.ToArray();
            }
        }

        /// <summary>
        /// rxMessageLength is the decoded reply length. The raw packet must be twice that plus the
        /// two frame bytes, so 4 decoded bytes means 10 raw bytes.
        /// </summary>
        private Byte[] SendZalbevanLongMessage(Int32 rxMessageLength, params Int32[] requestAndData)
        {
            var encodedData = this.EncodeLongMessage(requestAndData);
            var rxData = this.SendLongMessage(encodedData, rxMessageLength * 2 + 2);

            return this.DecodeLongMessage(rxData);
        }

        /// <summary>
        /// Checks only a prefix: the reply must be at least as long as expected and start with
        /// those bytes. Later bytes are not checked.
        /// </summary>
        private void ExpectBytes(Byte[] data, params Byte[] expected)
        {
            if (data.Length < expected.Length)
            {
                throw new InvalidOperationException($"Bytes received {data.Length}, expected {expected.Length}");
            }

            for (var i = 0; i < expected.Length; i++)
            {
                if (data[i] != expected[i])
                {
                    throw new InvalidOperationException($"Byte {i}: received {data[i]}, expected {expected[i]}");
                }
            }
        }

        /// <summary>
        /// Sends request {2, 5} and expects a three-byte reply beginning 0x03, 0xba.
        /// </summary>
        public void EraseEeprom()
        {
            var response = this.SendZalbevanLongMessage(3, 2, 5);

            this.ExpectBytes(response, 0x03, 0xba);// length, event,
        }

        /// <summary>
        /// Addresses go low byte first, so 0x0123 is sent as 0x23, 0x01, and bits above 16 are
        /// dropped. The four-byte reply must start 0x04, 0xb6. Byte 2 is not checked, and byte 3 is
        /// the value read.
        /// </summary>
        public Byte ReadEeprom(Int32 address)
        {
            var response = this.SendZalbevanLongMessage(4, 4, 20, address & 0xff, (address >> 8) & 0xff);

            this.ExpectBytes(response, 0x04, 0xb6);// length, event,

            return response[3];
        }

        /// <summary>
        /// Same address encoding as the single-byte read, with the data byte appended. The
        /// three-byte reply must start 0x03, 0xa6.
        /// </summary>
        public void WriteEeprom(Int32 address, Byte data)
        {
            var response = this.SendZalbevanLongMessage(3, 5, 21, address & 0xff, (address >> 8) & 0xff, data);

            this.ExpectBytes(response, 0x03, 0xa6);// length, event,
        }

        /// <summary>
        /// Reads four bytes and reverses them before conversion, so on a little-endian platform the
        /// first EEPROM byte is the most significant. Bytes 00 00 01 02 give 0x00000102, which is
        /// 258. WriteEeprom32 applies the same reversal, so the two round-trip.
        /// </summary>
        public UInt32 ReadEeprom32(Int32 address)
        {
            var data = this.ReadEeprom(address, 4);
            Array.Reverse(data, 0, 4);

            return BitConverter.ToUInt32(data, 0);
        }

        public void WriteEeprom32(Int32 address, UInt32 value)
        {
            var data = BitConverter.GetBytes(value);

            Array.Reverse(data, 0, 4);

            this.WriteEeprom(address, data);
        }

        /// <summary>
        /// The reply holds 3 + length bytes: a length byte equal to 3 + length, event 235, one
        /// unchecked byte, then the data copied from index 3. Example: length 4 expects 7 decoded
        /// and 16 raw bytes. length is sent as one value, so only its low byte reaches the device.
        /// </summary>
        public Byte[] ReadEeprom(Int32 startAddress, Int32 length)
        {
            var response = this.SendZalbevanLongMessage(3 + length, 5, 16, startAddress & 0xff, (startAddress >> 8) & 0xff, length);
            var result = new Byte[length];

            this.ExpectBytes(response, (Byte)(3 + length), 235);// length, event,
            Array.Copy(response, 3, result, 0, length);

            return result;
        }

        /// <summary>
        /// The first request value is 5 plus the data length, and the data bytes follow the address
        /// and count. The four-byte reply must start 4, 179.
        /// </summary>
        public void WriteEeprom(Int32 address, Byte[] value)
        {
            var request = new List<Int32> { 5 + value.Length, 157, address & 0xff, (address >> 8) & 0xff, value.Length };

            request.AddRange(Array.ConvertAll(value, a => (Int32)a));

            var response = this.SendZalbevanLongMessage(4, request.ToArray());

            this.ExpectBytes(response, 4, 179);// length, event,
        }

        #endregion

        #region IDisposable

        private Boolean IsDisposed;

        /// <summary>
        /// Close runs only when disposing. Event subscribers are dropped either way, and IsDisposed
        /// makes later calls do nothing.
        /// </summary>
        protected virtual void Dispose(Boolean disposing)
        {
            if (!this.IsDisposed)
            {
                if (disposing)
                {
                    this.Close();
                }

                this.ButtonEvent = null;

                this.EncoderEvent = null;

                this.IsDisposed = true;
            }
        }

        public void Dispose()
        {
            this.Dispose(disposing: true);
        }

        #endregion

        /// <summary>
        /// Holds the three bytes of a short reply: the status, then the code and value bytes in
        /// packet order.
        /// </summary>
        private class ShortMessage
        {
            public Byte Status;
            public Byte Code;
            public Byte Value;
        }
    }
}
