namespace Zalbevan
{
    using System;

    /// <summary>
    /// A button of a device as a plugin gets it: which control of which device, the modifier
    /// controls held at the time (bit flags; 1 for the secondary function on consoles), what the
    /// button did and how long it was held.
    /// </summary>
    public class DeviceButtonEvent2
    {
        public DeviceButtonEvent2(Int64 timeStamp, DeviceType deviceType, String deviceId, Int32 controlId, Int32 modifierIds, DeviceButtonEventType eventType, Int32 pressDuration)
        {
            this.TimeStamp = timeStamp;
            this.DeviceType = deviceType;
            this.DeviceId = deviceId;
            this.ControlId = controlId;
            this.ModifierIds = modifierIds;
            this.EventType = eventType;
            this.PressDuration = pressDuration;
        }

        public Int64 TimeStamp { get; }

        public DeviceType DeviceType { get; }

        public String DeviceId { get; }

        public Int32 ControlId { get; }

        public Int32 ModifierIds { get; }

        public DeviceButtonEventType EventType { get; }

        public Int32 PressDuration { get; }

        public Boolean IsPress() => this.EventType.IsPress();

        public Boolean IsRelease() => this.EventType.IsRelease();

        public Boolean IsRepeatPress() => this.EventType.IsRepeatPress();

        public Boolean IsLongPress() => this.EventType.IsLongPress();
    }

    /// <summary>
    /// A turn of a dial by a number of clicks (negative: counter-clockwise), with the modifier
    /// controls held at the time.
    /// </summary>
    public class DeviceEncoderEvent
    {
        public DeviceEncoderEvent(Int64 timeStamp, DeviceType deviceType, String deviceId, Int32 controlId, Int32 modifierIds, Int32 clicks)
        {
            this.TimeStamp = timeStamp;
            this.DeviceType = deviceType;
            this.DeviceId = deviceId;
            this.ControlId = controlId;
            this.ModifierIds = modifierIds;
            this.Clicks = clicks;
        }

        public Int64 TimeStamp { get; }

        public DeviceType DeviceType { get; }

        public String DeviceId { get; }

        public Int32 ControlId { get; }

        public Int32 ModifierIds { get; }

        public Int32 Clicks { get; }
    }

    /// <summary>
    /// A touch on a device's screen: the finger, where it is and how far it moved since the last
    /// report, with the modifier controls held at the time.
    /// </summary>
    public class DeviceTouchEvent
    {
        public DeviceTouchEvent(Int64 timeStamp, DeviceType deviceType, String deviceId, Int32 controlId, Int32 modifierIds, DeviceTouchEventType eventType, Int32 fingerNumber, Int32 x, Int32 y, Int32 deltaX, Int32 deltaY)
        {
            this.TimeStamp = timeStamp;
            this.DeviceType = deviceType;
            this.DeviceId = deviceId;
            this.ControlId = controlId;
            this.ModifierIds = modifierIds;
            this.EventType = eventType;
            this.FingerNumber = fingerNumber;
            this.X = x;
            this.Y = y;
            this.DeltaX = deltaX;
            this.DeltaY = deltaY;
        }

        public Int64 TimeStamp { get; }

        public DeviceType DeviceType { get; }

        public String DeviceId { get; }

        public Int32 ControlId { get; }

        public Int32 ModifierIds { get; }

        public DeviceTouchEventType EventType { get; }

        public Int32 FingerNumber { get; }

        public Int32 X { get; }

        public Int32 Y { get; }

        public Int32 DeltaX { get; }

        public Int32 DeltaY { get; }

        public Boolean IsPress() => this.EventType.IsPress();

        public Boolean IsTouchUp() => this.EventType.IsTouchUp();
    }
}
