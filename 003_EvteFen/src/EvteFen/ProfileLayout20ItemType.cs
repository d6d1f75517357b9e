namespace EvteFen
{
    /// <summary>
    /// Each value is one distinct bit, but without [Flags] a combined value prints as a plain
    /// number.
    /// </summary>
    public enum ProfileLayout20ItemType
    {
        None = 0,
        TouchPage = 1,
        EncoderPage = 2,
        WheelPage = 4,
        Workspace = 8,
        RoundPage = 0x10,
        SquarePage = 0x20,
        ActionImage = 0x40,
        Profile = 0x80,
    }
}
