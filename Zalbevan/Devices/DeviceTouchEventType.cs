namespace Zalbevan
{
    using System;

    /// <summary>
    /// What a finger did on a device's touch screen or touch strip.
    /// </summary>
    public enum DeviceTouchEventType
    {
        None = 0,
        Touch,
        TouchDown,
        Down,
        Move,
        Up,
        TouchUp,
        TouchOnly,
        Tap,
        DoubleTap,
        TouchDouble,
        LongPress,
        TouchLongPress,
        TouchMulti,
        Swipe,
        SwipeHorizontal,
        SwipeVertical,
        VerticalSwipe,
        Slide,
        FlickLeft,
        FlickRight,
        FlickUp,
        FlickDown,
    }

    public static class DeviceTouchEventTypeExtensions
    {
        /// <summary>True when the finger went down on the screen.</summary>
        public static Boolean IsPress(this DeviceTouchEventType eventType)
            => eventType == DeviceTouchEventType.Touch || eventType == DeviceTouchEventType.TouchDown || eventType == DeviceTouchEventType.Down;

        /// <summary>True when the finger left the screen.</summary>
        public static Boolean IsTouchUp(this DeviceTouchEventType eventType) => eventType == DeviceTouchEventType.Up || eventType == DeviceTouchEventType.TouchUp;

        public static Boolean IsLongPress(this DeviceTouchEventType eventType) => eventType == DeviceTouchEventType.LongPress || eventType == DeviceTouchEventType.TouchLongPress;
    }
}
