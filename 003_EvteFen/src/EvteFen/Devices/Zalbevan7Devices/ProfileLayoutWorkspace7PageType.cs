namespace EvteFen.Devices.Zalbevan7Devices
{
    public enum ProfileLayoutWorkspace7PageType
    {
        /// <summary>
        /// These are sequential values, not bits, so they cannot be combined.
        /// </summary>
        None = 0,
        Press = 1,
        Rotate = 2,
        Folder = 3,
    }
}
