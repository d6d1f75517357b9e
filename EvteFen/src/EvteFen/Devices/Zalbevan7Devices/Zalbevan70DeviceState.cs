/*
 * Device states: Error is -1, most states run 160 to 168, Idle and LowPower are 210 and 211, and
 * ApplicationMode equals Streaming.
 */
namespace EvteFen.Devices.Zalbevan7Devices
{
    public enum Zalbevan70DeviceState
    {
        Error = -1,
        None = 0,
        Streaming = 160,
        Standby = 161,
        StandbyBright = 162,
        Splash = 163,
        SplashBright = 164,
        OnboardingBright = 165,
        Dfu = 166,
        Idle = 210,
        LowPower = 211,
        ApplicationMode = Streaming,
        DFU_PINGED_CRADLE_MODE = 167,
        StandbyUnknown = 168,
    }
}
