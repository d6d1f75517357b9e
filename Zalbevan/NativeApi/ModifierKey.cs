namespace Zalbevan
{
    using System;

    /// <summary>
    /// Modifier keys held with a key. Win, Meta and Command name the same key (the macOS Command
    /// key), as do Alt and Option; AltGr is Control with Alt.
    /// </summary>
    [Flags]
    public enum ModifierKey : Int32
    {
        None = 0x00,
        Shift = 0x01,
        Control = 0x02,
        Alt = 0x04,
        Win = 0x08,
        RightControl = 0x10,
        RightAlt = 0x20,

        Option = Alt,
        Meta = Win,
        Command = Win,
        AltGr = Control | Alt
    }

    public enum MouseButton
    {
        Left,
        Right,
        Middle,

        LeftButton = Left,
        RightButton = Right,
        MiddleButton = Middle
    }
}
