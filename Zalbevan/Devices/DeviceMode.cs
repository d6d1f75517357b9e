namespace Zalbevan
{
    /// <summary>
    /// The mode a device state is in: Normal runs the profile, Wizard is the hardware test wizard,
    /// Sync draws what the configuration window shows, Application is set while an application
    /// takes the device.
    /// </summary>
    public enum DeviceMode
    {
        None = 0,
        Normal,
        Wizard,
        Sync,
        Application,
        ScreenSaver,
        Static,
        Software,
        Native,
    }
}
