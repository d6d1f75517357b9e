/*
 * User, MachineUser and Machine alias Profile (1), Device (2) and Model (3); GetDataLevel falls
 * back to Profile.
 */
#nullable enable


namespace EvteFen.Devices.Zalbevan3Devices
{
    // Block message handler data level
    public enum BlockMessageHandlerDataLevel
    {
        None,
        Profile,
        Device,
        Model,
        User = Profile,
        MachineUser = Device,
        Machine = Model,
    }

}
