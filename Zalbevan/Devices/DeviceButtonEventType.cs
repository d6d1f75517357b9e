namespace Zalbevan
{
    using System;

    /// <summary>
    /// What a button of a device did. Devices report Press/Release (some Down/Up or
    /// Pressed/Released), then Repeat while held, LongPress after the long-press time, TimedOut when
    /// a hold ends without a release, and Click for a press and release reported at once.
    /// </summary>
    public enum DeviceButtonEventType
    {
        None = 0,
        Press,
        Release,
        Repeat,
        LongPress,
        Click,
        TimedOut,
        Down,
        Up,
        Pressed,
        Released,
    }

    public static class DeviceButtonEventExtensions
    {
        public static Boolean IsPress(this DeviceButtonEventType eventType)
            => eventType == DeviceButtonEventType.Press || eventType == DeviceButtonEventType.Down || eventType == DeviceButtonEventType.Pressed;

        public static Boolean IsRelease(this DeviceButtonEventType eventType)
            => eventType == DeviceButtonEventType.Release || eventType == DeviceButtonEventType.Up || eventType == DeviceButtonEventType.Released;

        public static Boolean IsRepeatPress(this DeviceButtonEventType eventType) => eventType == DeviceButtonEventType.Repeat;

        public static Boolean IsLongPress(this DeviceButtonEventType eventType) => eventType == DeviceButtonEventType.LongPress;

        /// <summary>True while the button is held down after this event.</summary>
        public static Boolean IsButtonPressed(this DeviceButtonEventType eventType)
            => eventType.IsPress() || eventType.IsRepeatPress() || eventType.IsLongPress();

        /// <summary>True when the event moved the button between up and down.</summary>
        public static Boolean DidButtonStateChange(this DeviceButtonEventType eventType) => eventType.IsPress() || eventType.IsRelease();
    }
}
