/*
 * Holds shared, read-only arrays of control codes for a device's buttons and encoders.
 */
namespace EvteFen.Devices.Zalbevan1Devices
{
    public class Zalbevan1DeviceControls
    {
        public static readonly DeviceControlCode[] ButtonControlCodes;
        public static readonly DeviceControlCode[] EncoderControlCodes;

        public Zalbevan1DeviceControls()
        {
        }
    }
}
