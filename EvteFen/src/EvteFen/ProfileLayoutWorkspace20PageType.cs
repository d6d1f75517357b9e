/*
 * Workspace page types whose values are single bits 1, 2 and 4, each with a Page-suffixed alias.
 */
namespace EvteFen
{
    public enum ProfileLayoutWorkspace20PageType
    {
        None = 0,
        Touch = 1,
        Encoder = 2,
        Wheel = 4,
        TouchPage = Touch,
        EncoderPage = Encoder,
        WheelPage = Wheel,
    }
}
