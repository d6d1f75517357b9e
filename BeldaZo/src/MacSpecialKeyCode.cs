/// <summary>
/// Maps named special keys to ushort key codes, each used once, so casting a listed code yields
/// exactly one name, while an unlisted code casts without error but matches no name.
/// </summary>
internal enum MacSpecialKeyCode : ushort
{

    IsoSection = 10,
    Return = 36,
    Tab = 48,
    Space = 49,
    Delete = 51,
    Escape = 53,
    Command = 55,
    Shift = 56,
    CapsLock = 57,
    Option = 58,
    Control = 59,
    RightCommand = 54,
    RightShift = 60,
    RightOption = 61,
    RightControl = 62,
    Function = 63,
    F17 = 64,
    VolumeUp = 72,
    VolumeDown = 73,
    Mute = 74,
    F18 = 79,
    F19 = 80,
    F20 = 90,
    F5 = 96,
    F6 = 97,
    F7 = 98,
    F3 = 99,
    F8 = 100,
    F9 = 101,
    F11 = 103,
    F13 = 105,
    F16 = 106,
    F14 = 107,
    F10 = 109,
    F12 = 111,
    F15 = 113,
    Help = 114,
    Home = 115,
    PageUp = 116,
    ForwardDelete = 117,
    F4 = 118,
    End = 119,
    F2 = 120,
    PageDown = 121,
    F1 = 122,
    LeftArrow = 123,
    RightArrow = 124,
    DownArrow = 125,
    UpArrow = 126
}

/// <summary>
/// A mutable value type holding two ints, so each copy changes independently and a default instance
/// has both fields zero.
/// </summary>
internal struct IntPair
{
    public int First;
    public int Second;
}
