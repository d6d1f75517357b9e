/*
 * Event-argument types carry device events. DeviceEventArgs holds a timestamp, device type and
 * device id, DeviceControlEventArgs adds a control id, and each concrete subclass adds its own
 * payload such as button state, encoder clicks, touch position, brightness, MIDI bytes or raw
 * data. Every field is readonly, so an instance does not change after construction. Many classes
 * also have a constructor that copies the three base values from an existing DeviceEventArgs,
 * which lets a decoder build one generic event and then derive specific events from it that share
 * its time and device.
 */
namespace EvteFen.Devices
{
    using System;

    public abstract class DeviceEventArgs : EventArgs
    {
        /// <summary>
        /// Ticks supplied by the caller, or DateTime.Now.Ticks when the caller's value fails the
        /// constructor's threshold test.
        /// </summary>
        private readonly long _timeStamp;

        private readonly DeviceType _deviceType;

        private readonly string _deviceId;

        public long TimeStamp
        {
            get { return this._timeStamp; }
        }

        public DeviceType DeviceType
        {
            get { return this._deviceType; }
        }

        public string DeviceId
        {
            get { return this._deviceId; }
        }

        public DeviceEventArgs(long timeStamp, DeviceType deviceType, string deviceId)
        {
            // A timestamp not greater than EmbeddedData.GetInt(0) is replaced by the current local
            // time in ticks. The copy constructor sends an already stored TimeStamp back through
            // this test as well.
            this._timeStamp = timeStamp > EmbeddedData.GetInt(0) ? timeStamp : DateTime.Now.Ticks;
            this._deviceType = deviceType;
            this._deviceId = deviceId;
        }

        /// <summary>
        /// Copies time, type and id from another event through the public constructor. deviceEvent
        /// must not be null, because its properties are read before this body runs.
        /// </summary>
        protected DeviceEventArgs(DeviceEventArgs deviceEvent)
            : this(deviceEvent.TimeStamp, deviceEvent.DeviceType, deviceEvent.DeviceId)
        {
        }
    }

    /// <summary>
    /// Base for events tied to one control on a device. ControlId tells which control, and the
    /// derived-from-event constructors take it alongside the copied base values.
    /// </summary>
    public abstract class DeviceControlEventArgs : DeviceEventArgs
    {
        private readonly int _controlId;

        public int ControlId
        {
            get { return this._controlId; }
        }

        public DeviceControlEventArgs(long timeStamp, DeviceType deviceType, string deviceId, int controlId)
            : base(timeStamp, deviceType, deviceId)
        {
            this._controlId = controlId;
        }

        /// <summary>
        /// Takes time, type and id from an existing event, so several control events decoded from
        /// one report share its timestamp.
        /// </summary>
        public DeviceControlEventArgs(DeviceEventArgs deviceEvent, int controlId)
            : this(deviceEvent.TimeStamp, deviceEvent.DeviceType, deviceEvent.DeviceId, controlId)
        {
        }
    }

    public class DeviceBrightnessChangedEventArgs : DeviceEventArgs
    {
        private readonly int _brightness;

        public int Brightness
        {
            get { return this._brightness; }
        }

        public DeviceBrightnessChangedEventArgs(long timeStamp, DeviceType deviceType, string deviceId, int brightness)
            : base(timeStamp, deviceType, deviceId)
        {
            this._brightness = brightness;
        }
    }

    public class DeviceButtonEventArgs : DeviceControlEventArgs
    {
        /// <summary>
        /// The raw button event kind; ButtonEventArgsExtensions classifies it as press, long press,
        /// repeat, release and so on.
        /// </summary>
        private readonly DeviceButtonEventType _eventType;

        private readonly int _pressDuration;

        public DeviceButtonEventType EventType
        {
            get { return this._eventType; }
        }

        public int PressDuration
        {
            get { return this._pressDuration; }
        }

        public DeviceButtonEventArgs(long timeStamp, DeviceType deviceType, string deviceId, int controlId, DeviceButtonEventType eventType, int pressDuration)
            : base(timeStamp, deviceType, deviceId, controlId)
        {
            this._eventType = eventType;
            this._pressDuration = pressDuration;
        }

        /// <summary>
        /// Same values as the full constructor, but time, type and id are read from deviceEvent,
        /// which must not be null.
        /// </summary>
        public DeviceButtonEventArgs(DeviceEventArgs deviceEvent, int controlId, DeviceButtonEventType eventType, int pressDuration)
            : this(deviceEvent.TimeStamp, deviceEvent.DeviceType, deviceEvent.DeviceId, controlId, eventType, pressDuration)
        {
        }
    }

    public class DeviceConnectedEventArgs : DeviceEventArgs
    {
        public DeviceConnectedEventArgs(long timeStamp, DeviceType deviceType, string deviceId)
            : base(timeStamp, deviceType, deviceId)
        {
        }
    }

    public class DeviceDfuTimeoutEventArgs : DeviceEventArgs
    {
        public DeviceDfuTimeoutEventArgs(long timeStamp, DeviceType deviceType, string deviceId)
            : base(timeStamp, deviceType, deviceId)
        {
        }
    }

    public class DeviceDisconnectedEventArgs : DeviceEventArgs
    {
        public DeviceDisconnectedEventArgs(long timeStamp, DeviceType deviceType, string deviceId)
            : base(timeStamp, deviceType, deviceId)
        {
        }
    }

    public partial class DeviceDiscoveryEventArgs : DeviceEventArgs
    {
        /// <summary>
        /// Whether the device appeared or went away; the remaining fields describe how it was found
        /// and what adapter and connection data go with it.
        /// </summary>
        private readonly bool _isDiscovered;

        private readonly DeviceDiscoveryMediaType _mediaType;

        private readonly Type _discoveryType;

        private readonly Type _adapterType;

        /// <summary>
        /// Typed as object, so readers must cast it to whatever the discovery source stored.
        /// </summary>
        private readonly object _connectionData;

        public bool IsDiscovered
        {
            get { return this._isDiscovered; }
        }

        public DeviceDiscoveryMediaType MediaType
        {
            get { return this._mediaType; }
        }

        public Type DiscoveryType
        {
            get { return this._discoveryType; }
        }

        public Type AdapterType
        {
            get { return this._adapterType; }
        }

        public object ConnectionData
        {
            get { return this._connectionData; }
        }
    }

    public class DeviceEncoderEventArgs : DeviceControlEventArgs
    {
        private readonly int _clicks;

        public int Clicks
        {
            get { return this._clicks; }
        }

        public DeviceEncoderEventArgs(long timeStamp, DeviceType deviceType, string deviceId, int controlId, int clicks)
            : base(timeStamp, deviceType, deviceId, controlId)
        {
            this._clicks = clicks;
        }

        /// <summary>
        /// Derives an encoder event from an existing event; clicks is stored as given, with no sign
        /// or range check here.
        /// </summary>
        public DeviceEncoderEventArgs(DeviceEventArgs deviceEvent, int controlId, int clicks)
            : this(deviceEvent.TimeStamp, deviceEvent.DeviceType, deviceEvent.DeviceId, controlId, clicks)
        {
        }
    }

    public class DeviceErrorEventArgs : DeviceEventArgs
    {
        private readonly string _errorMessage;

        public string ErrorMessage
        {
            get { return this._errorMessage; }
        }

        /// <summary>
        /// Internal, so error events can be created only inside this assembly.
        /// </summary>
        internal DeviceErrorEventArgs(long timeStamp, DeviceType deviceType, string deviceId, string errorMessage)
            : base(timeStamp, deviceType, deviceId)
        {
            this._errorMessage = errorMessage;
        }
    }

    public class DeviceKeepAliveTimeoutEventArgs : DeviceEventArgs
    {
        public DeviceKeepAliveTimeoutEventArgs(long timeStamp, DeviceType deviceType, string deviceId)
            : base(timeStamp, deviceType, deviceId)
        {
        }
    }

    public abstract class DeviceMidiEventArgs : DeviceEventArgs
    {
        /// <summary>
        /// The only constructor copies from another event, so every MIDI event inherits time, type
        /// and id from an event built earlier.
        /// </summary>
        public DeviceMidiEventArgs(DeviceEventArgs deviceEvent)
            : base(deviceEvent)
        {
        }
    }

    public class ZalbevanDeviceMidiShortEventArgs : DeviceMidiEventArgs
    {
        private readonly byte _header;

        private readonly byte _status;

        private readonly byte _data1;

        private readonly byte _data2;

        public byte Header
        {
            get { return this._header; }
        }

        public byte Status
        {
            get { return this._status; }
        }

        public byte Data1
        {
            get { return this._data1; }
        }

        public byte Data2
        {
            get { return this._data2; }
        }

        /// <summary>
        /// Internal and built only from an existing event; the four bytes are stored exactly as
        /// passed, with no validation.
        /// </summary>
        internal ZalbevanDeviceMidiShortEventArgs(DeviceEventArgs deviceEvent, byte header, byte status, byte data1, byte data2)
            : base(deviceEvent)
        {
            this._header = header;
            this._status = status;
            this._data1 = data1;
            this._data2 = data2;
        }
    }

    public class DeviceRawDataEventArgs : DeviceEventArgs
    {
        /// <summary>
        /// The array reference is stored as passed, not copied, so changes the caller makes to it
        /// show through Data.
        /// </summary>
        private readonly byte[] _data;

        public byte[] Data
        {
            get { return this._data; }
        }

        public DeviceRawDataEventArgs(long timeStamp, DeviceType deviceType, string deviceId, byte[] data)
            : base(timeStamp, deviceType, deviceId)
        {
            this._data = data;
        }

        public int GetInt(int highByte, int lowByte)
        {
            // Joins two entries of Data into one integer. The byte at index highByte is shifted
            // left by EmbeddedData.GetInt(17) bits and then ORed with the byte at index lowByte,
            // since << binds tighter than |. Both arguments are indexes into Data, so an index
            // outside the array throws IndexOutOfRangeException.
            return this.Data[highByte] << EmbeddedData.GetInt(17) | this.Data[lowByte];
        }
    }

    public class DeviceTouchEventArgs : DeviceControlEventArgs
    {
        private readonly DeviceTouchEventType _eventType;

        /// <summary>
        /// Which finger this event belongs to, for touch surfaces that report more than one
        /// contact.
        /// </summary>
        private readonly int _fingerNumber;

        private readonly int _x;

        private readonly int _y;

        /// <summary>
        /// Movement since the previous touch report, kept alongside the absolute X and Y.
        /// </summary>
        private readonly int _deltaX;

        private readonly int _deltaY;

        public DeviceTouchEventType EventType
        {
            get { return this._eventType; }
        }

        public int FingerNumber
        {
            get { return this._fingerNumber; }
        }

        public int X
        {
            get { return this._x; }
        }

        public int Y
        {
            get { return this._y; }
        }

        public int DeltaX
        {
            get { return this._deltaX; }
        }

        public int DeltaY
        {
            get { return this._deltaY; }
        }

        public DeviceTouchEventArgs(long timeStamp, DeviceType deviceType, string deviceId, int controlId, DeviceTouchEventType eventType, int fingerNumber, int x, int y, int deltaX, int deltaY)
            : base(timeStamp, deviceType, deviceId, controlId)
        {
            this._eventType = eventType;
            this._fingerNumber = fingerNumber;
            this._x = x;
            this._y = y;
            this._deltaX = deltaX;
            this._deltaY = deltaY;
        }

        /// <summary>
        /// Builds a touch event from an existing one; the six touch values are passed on unchanged.
        /// </summary>
        public DeviceTouchEventArgs(DeviceEventArgs deviceEvent, int controlId, DeviceTouchEventType eventType, int fingerNumber, int x, int y, int deltaX, int deltaY)
            : this(deviceEvent.TimeStamp, deviceEvent.DeviceType, deviceEvent.DeviceId, controlId, eventType, fingerNumber, x, y, deltaX, deltaY)
        {
        }
    }

    public class DeviceTraceEventArgs : DeviceEventArgs
    {
        private readonly string _message;

        public string Message
        {
            get { return this._message; }
        }

        /// <summary>
        /// Attaches a text message to the time, type and id copied from deviceEvent.
        /// </summary>
        public DeviceTraceEventArgs(DeviceEventArgs deviceEvent, string message)
            : base(deviceEvent)
        {
            this._message = message;
        }
    }
}
