/*
 * Kinds of profile layout item for this device family, valued 0, 4 and 8.
 */
namespace EvteFen.Devices.Zalbevan1Devices
{
    public enum ProfileLayout10ItemType
    {
        None = 0,
        Mode = 4,
        Workspace = 8
    }
}
