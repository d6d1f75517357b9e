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
        EncoderPressTouch = 0x100,
        EncoderRotatePressTouch = 0x200,
        TouchAdjustment = 0x400,
        Led = 0x800,
        Adjustments = 0x1000,
        Commands = 0x2000,
        Folders = 0x4000,
        Plugin = 0x8000,
        Actions = 0x10000,
        WheelButton = ActionImage, // an action's icon or image changed (ApplicationProfiles): the action-image bit that the device states read
    }
}
