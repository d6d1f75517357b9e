namespace Zalbevan
{
    using System;

    /// <summary>
    /// What a redraw of a touch console covers. The renderer tests the parts it draws
    /// (TouchButtons, Encoders, Wheel, LedUpdate, LedFunctionUpdate); the other values name what
    /// changed and include the parts that show it.
    /// </summary>
    [Flags]
    public enum DrawFlagSet
    {
        None = 0,
        Nothing = None,

        // Parts the renderer draws.
        TouchButtons = 1 << 0,
        Encoders = 1 << 1,
        Wheel = 1 << 2,
        LedUpdate = 1 << 3,
        LedFunctionUpdate = 1 << 4,

        // What changed.
        Title = (1 << 5) | TouchButtons,
        Ribbons = (1 << 6) | TouchButtons | Encoders | LedFunctionUpdate,
        TouchPage = (1 << 7) | TouchButtons | LedUpdate,
        EncoderPage = (1 << 8) | Encoders,
        WheelPage = (1 << 9) | Wheel,
        ChangePage = 1 << 10,
        Screenshot = 1 << 11,

        Buttons = TouchButtons | LedUpdate,
        All = TouchButtons | Encoders | Wheel | LedUpdate | Title,
    }
}
