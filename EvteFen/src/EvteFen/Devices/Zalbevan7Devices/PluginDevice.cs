namespace EvteFen.Devices.Zalbevan7Devices
{
    using System;

    /// <summary>
    /// The keys a Zalbevan70 shows plugin actions on.
    /// </summary>
    public static class PluginDevice
    {
        /// <summary>The last action key (the display buttons are 0 to this one).</summary>
        public const Int32 ActionKeyCount = (Int32)Zalbevan70DeviceControl.LastDisplayButton;
    }
}
