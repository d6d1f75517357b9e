/*
 * Immutable event payloads for device notifications, rooted at DeviceEventArgs, which holds the
 * timestamp, device type and device id. Control events add a control id, and button, encoder and
 * touch events add their own readings on top of that. Several types also offer a constructor that
 * takes an existing DeviceEventArgs and copies its three common fields, so a generic event can
 * become a specific one without being re-stamped. All state sits in readonly fields set by
 * constructors and exposed through get-only properties.
 */
using System;

namespace EvteFen.Devices
{
	/// <summary>
	/// Brightness is stored exactly as given, with no range check.
	/// </summary>
	public class DeviceBrightnessChangedEventArgs : DeviceEventArgs
	{
		private readonly Int32 brightness;

		public Int32 Brightness => this.brightness;

		public DeviceBrightnessChangedEventArgs(
		Int64 timeStamp,
		DeviceType deviceType,
		String deviceId,
		Int32 brightness)
		: base(timeStamp, deviceType, deviceId)
		{
			this.brightness = brightness;
		}
	}

	/// <summary>
	/// PressDuration is -1 when the event is built through the five-argument constructor without a
	/// duration.
	/// </summary>
	public class DeviceButtonEventArgs : DeviceControlEventArgs
	{
		private readonly DeviceButtonEventType eventType;

		private readonly Int32 pressDuration;

		public DeviceButtonEventType EventType => this.eventType;

		public Int32 PressDuration => this.pressDuration;

		/// <summary>
		/// The console family's names of the button event types.
		/// </summary>
		public static class ButtonEventType
		{
			/// <summary>
			/// These are aliases, so ButtonEventType.ButtonPress and DeviceButtonEventType.Press
			/// are the same value and compare equal.
			/// </summary>
			public const DeviceButtonEventType ButtonPress = DeviceButtonEventType.Press;

			public const DeviceButtonEventType ButtonRelease = DeviceButtonEventType.Release;
		}

		public DeviceButtonEventArgs(
		Int64 timeStamp,
		DeviceType deviceType,
		String deviceId,
		Int32 controlId,
		DeviceButtonEventType eventType,
		Int32 pressDuration)
		: base(timeStamp, deviceType, deviceId, controlId)
		{
			this.eventType = eventType;
			this.pressDuration = pressDuration;
		}

		/// <summary>
		/// An event whose press duration is not known (-1).
		/// </summary>
		public DeviceButtonEventArgs(Int64 timeStamp, DeviceType deviceType, String deviceId, Int32 controlId, DeviceButtonEventType eventType)
		: this(timeStamp, deviceType, deviceId, controlId, eventType, -1)
		{
		}

		/// <summary>
		/// Copies TimeStamp, DeviceType and DeviceId from an existing event. That timestamp is
		/// already positive, so the base constructor keeps it instead of taking the current time.
		/// </summary>
		public DeviceButtonEventArgs(
		DeviceEventArgs deviceEvent,
		Int32 controlId,
		DeviceButtonEventType eventType,
		Int32 pressDuration)
		: this(deviceEvent.TimeStamp, deviceEvent.DeviceType, deviceEvent.DeviceId, controlId, eventType, pressDuration)
		{
		}
	}

	/// <summary>
	/// Carries only the common fields; connect, disconnect, DFU-timeout and keep-alive-timeout
	/// events all have this shape and differ only by type.
	/// </summary>
	public class DeviceConnectedEventArgs : DeviceEventArgs
	{
		public DeviceConnectedEventArgs(Int64 timeStamp, DeviceType deviceType, String deviceId)
		: base(timeStamp, deviceType, deviceId)
		{
		}
	}

	/// <summary>
	/// Abstract base for events from a single control on a device; ControlId is stored unchecked.
	/// </summary>
	public abstract class DeviceControlEventArgs : DeviceEventArgs
	{
		private readonly Int32 controlId;

		public Int32 ControlId => this.controlId;

		public DeviceControlEventArgs(Int64 timeStamp, DeviceType deviceType, String deviceId, Int32 controlId)
		: base(timeStamp, deviceType, deviceId)
		{
			this.controlId = controlId;
		}

		public DeviceControlEventArgs(DeviceEventArgs deviceEvent, Int32 controlId)
		: this(deviceEvent.TimeStamp, deviceEvent.DeviceType, deviceEvent.DeviceId, controlId)
		{
		}
	}

	public class DeviceDfuTimeoutEventArgs : DeviceEventArgs
	{
		public DeviceDfuTimeoutEventArgs(Int64 timeStamp, DeviceType deviceType, String deviceId)
		: base(timeStamp, deviceType, deviceId)
		{
		}
	}

	public class DeviceDisconnectedEventArgs : DeviceEventArgs
	{
		public DeviceDisconnectedEventArgs(Int64 timeStamp, DeviceType deviceType, String deviceId)
		: base(timeStamp, deviceType, deviceId)
		{
		}
	}

	public partial class DeviceDiscoveryEventArgs : DeviceEventArgs
	{
		/// <summary>
		/// Readonly fields can be assigned only in this class's constructors or initializers, so a
		/// discovery event cannot change after it is created.
		/// </summary>
		private readonly Boolean isDiscovered;

		private readonly DeviceDiscoveryMediaType mediaType;

		private readonly Type discoveryType;

		private readonly Type adapterType;

		/// <summary>
		/// Typed Object, so callers must cast it; nothing in this class fixes its concrete type.
		/// </summary>
		private readonly Object connectionData;

		public Boolean IsDiscovered => this.isDiscovered;

		public DeviceDiscoveryMediaType MediaType => this.mediaType;

		public Type DiscoveryType => this.discoveryType;

		public Type AdapterType => this.adapterType;

		public Object ConnectionData => this.connectionData;
	}

	public class DeviceEncoderEventArgs : DeviceControlEventArgs
	{
		/// <summary>
		/// Clicks is a signed Int32 stored with no sign or range check.
		/// </summary>
		private readonly Int32 clicks;

		public Int32 Clicks => this.clicks;

		public DeviceEncoderEventArgs(
		Int64 timeStamp,
		DeviceType deviceType,
		String deviceId,
		Int32 controlId,
		Int32 clicks)
		: base(timeStamp, deviceType, deviceId, controlId)
		{
			this.clicks = clicks;
		}

		public DeviceEncoderEventArgs(DeviceEventArgs deviceEvent, Int32 controlId, Int32 clicks)
		: this(deviceEvent.TimeStamp, deviceEvent.DeviceType, deviceEvent.DeviceId, controlId, clicks)
		{
		}
	}

	public class DeviceErrorEventArgs : DeviceEventArgs
	{
		private readonly String errorMessage;

		public String ErrorMessage => this.errorMessage;

		/// <summary>
		/// The constructor is internal: only this assembly can create error events, while other
		/// code can still read ErrorMessage.
		/// </summary>
		internal DeviceErrorEventArgs(Int64 timeStamp, DeviceType deviceType, String deviceId, String errorMessage)
		: base(timeStamp, deviceType, deviceId)
		{
			this.errorMessage = errorMessage;
		}
	}

	public abstract class DeviceEventArgs : EventArgs
	{
		private readonly Int64 timeStamp;

		private readonly DeviceType deviceType;

		private readonly String deviceId;

		public Int64 TimeStamp => this.timeStamp;

		public DeviceType DeviceType => this.deviceType;

		public String DeviceId => this.deviceId;

		public DeviceEventArgs(Int64 timeStamp, DeviceType deviceType, String deviceId)
		{
			// A zero or negative timestamp is treated as missing and replaced with
			// DateTime.Now.Ticks, which is local time in 100 ns units. For example, 0 or -1
			// becomes the current tick count, while 5 stays 5, so every stored timestamp is
			// positive.
			this.timeStamp = ((timeStamp > 0L) ? timeStamp : DateTime.Now.Ticks);
			this.deviceType = deviceType;
			this.deviceId = deviceId;
		}

		/// <summary>
		/// Copy constructor for derived types. It routes through the public constructor, so the
		/// timestamp rule still applies and keeps the already positive copied value unchanged.
		/// </summary>
		protected DeviceEventArgs(DeviceEventArgs deviceEvent)
		: this(deviceEvent.TimeStamp, deviceEvent.DeviceType, deviceEvent.DeviceId)
		{
		}
	}

	public class DeviceKeepAliveTimeoutEventArgs : DeviceEventArgs
	{
		public DeviceKeepAliveTimeoutEventArgs(Int64 timeStamp, DeviceType deviceType, String deviceId)
		: base(timeStamp, deviceType, deviceId)
		{
		}
	}

	/// <summary>
	/// Abstract root for MIDI events; its only constructor copies an existing device event, so
	/// every MIDI event is built from one.
	/// </summary>
	public abstract class DeviceMidiEventArgs : DeviceEventArgs
	{
		public DeviceMidiEventArgs(DeviceEventArgs deviceEvent)
		: base(deviceEvent)
		{
		}
	}

	public class ZalbevanDeviceMidiShortEventArgs : DeviceMidiEventArgs
	{
		private readonly Byte header;

		private readonly Byte status;

		private readonly Byte data1;

		private readonly Byte data2;

		public Byte Header => this.header;

		public Byte Status => this.status;

		public Byte Data1 => this.data1;

		public Byte Data2 => this.data2;

		/// <summary>
		/// Stores the four bytes exactly as given; nothing here checks how status and data bytes
		/// relate.
		/// </summary>
		internal ZalbevanDeviceMidiShortEventArgs(DeviceEventArgs deviceEvent, Byte header, Byte status, Byte data1, Byte data2)
		: base(deviceEvent)
		{
			this.header = header;
			this.status = status;
			this.data1 = data1;
			this.data2 = data2;
		}
	}

	public class DeviceRawDataEventArgs : DeviceEventArgs
	{
		/// <summary>
		/// Holds the caller's array reference, not a copy, so later changes to that array show
		/// through Data.
		/// </summary>
		private readonly Byte[] data;

		public Byte[] Data => this.data;

		public DeviceRawDataEventArgs(Int64 timeStamp, DeviceType deviceType, String deviceId, Byte[] data)
		: base(timeStamp, deviceType, deviceId)
		{
			this.data = data;
		}

		/// <summary>
		/// Combines two bytes high-first: Data[highByte] shifted left 8 bits, OR Data[lowByte].
		/// Bytes are unsigned, so the result is 0 to 65535. For example, with Data = {0x01, 0x2C},
		/// GetInt(0, 1) = 256 + 44 = 300. An index outside Data throws IndexOutOfRangeException.
		/// </summary>
		public Int32 GetInt(Int32 highByte, Int32 lowByte) => this.Data[highByte] << 8 | this.Data[lowByte];
	}

	/// <summary>
	/// Touch event for one finger on a control, holding absolute X/Y and DeltaX/DeltaY, all stored
	/// as given.
	/// </summary>
	public class DeviceTouchEventArgs : DeviceControlEventArgs
	{
		private readonly DeviceTouchEventType eventType;

		private readonly Int32 fingerNumber;

		private readonly Int32 x;

		private readonly Int32 y;

		private readonly Int32 deltaX;

		private readonly Int32 deltaY;

		public DeviceTouchEventType EventType => this.eventType;

		public Int32 FingerNumber => this.fingerNumber;

		public Int32 X => this.x;

		public Int32 Y => this.y;

		public Int32 DeltaX => this.deltaX;

		public Int32 DeltaY => this.deltaY;

		public DeviceTouchEventArgs(
		Int64 timeStamp,
		DeviceType deviceType,
		String deviceId,
		Int32 controlId,
		DeviceTouchEventType eventType,
		Int32 fingerNumber,
		Int32 x,
		Int32 y,
		Int32 deltaX,
		Int32 deltaY)
		: base(timeStamp, deviceType, deviceId, controlId)
		{
			this.eventType = eventType;
			this.fingerNumber = fingerNumber;
			this.x = x;
			this.y = y;
			this.deltaX = deltaX;
			this.deltaY = deltaY;
		}

		public DeviceTouchEventArgs(
		DeviceEventArgs deviceEvent,
		Int32 controlId,
		DeviceTouchEventType eventType,
		Int32 fingerNumber,
		Int32 x,
		Int32 y,
		Int32 deltaX,
		Int32 deltaY)
		: this(deviceEvent.TimeStamp, deviceEvent.DeviceType, deviceEvent.DeviceId, controlId, eventType, fingerNumber, x, y, deltaX, deltaY)
		{
		}
	}

	/// <summary>
	/// Message attached to a device, built only by copying an existing event's common fields.
	/// </summary>
	public class DeviceTraceEventArgs : DeviceEventArgs
	{
		private readonly String message;

		public String Message => this.message;

		public DeviceTraceEventArgs(DeviceEventArgs deviceEvent, String message)
		: base(deviceEvent)
		{
			this.message = message;
		}
	}
}
