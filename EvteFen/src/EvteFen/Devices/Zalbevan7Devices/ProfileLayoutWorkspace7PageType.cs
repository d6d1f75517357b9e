/*
 * Page types of workspaces for this family; most extra names are Press (1) or Rotate (2), so a
 * Grid page and a Touch page compare equal, while FaceActions has its own value, 4.
 */
namespace EvteFen.Devices.Zalbevan7Devices
{
    public enum ProfileLayoutWorkspace7PageType
    {
        None = 0,
        Press = 1,
        Rotate = 2,
        Folder = 3,

        // Other names the extended family's code uses for the page types.
        Touch = Press,
        Main = Press,
        Workspace = Press,
        PressActions = Press,
        FaceActions = 4,
        Encoder = Rotate,
        RotateActions = Rotate,
        Radial = Rotate,
        DisplayPage = Press,
        Grid = Press,
        LandscapeKeyAndControls = Press,
        Newpage = Press,
        EncoderPage = Rotate,
        RotaryEncoder = Rotate,
    }
}
