/*
 * Control is 1 and Controls aliases it, while Profile is set apart at 128.
 */
#nullable enable


namespace EvteFen.Devices.Zalbevan3Devices
{
    // Profile layout 3.0 item types
    public enum ProfileLayout30ItemType
    {
        None,
        Control,
        Profile = 128,
        Controls = Control,
    }
}
