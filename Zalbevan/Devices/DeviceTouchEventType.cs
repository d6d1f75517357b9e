namespace Zalbevan
{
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
}
