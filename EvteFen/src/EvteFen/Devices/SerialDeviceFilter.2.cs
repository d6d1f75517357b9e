/*
 * Decides from a serial device id string whether that device is supported. It uses
 * case-insensitive substring tests against strings from StringResources, applied in a fixed order
 * so that the first test to match decides the result.
 */
namespace EvteFen.Devices
{
    public static class SerialDeviceFilter
    {
        /// <summary>
        /// Vendor and product ids in the text form found in device ids, with their numeric forms:
        /// 0x1532 is 5426, 0x0D06 is 3334 and 0x0D09 is 3337.
        /// </summary>
        private const string ZalbevanVidText = "VID_2EC2";

        internal const string IxtelinVidText = "VID_1532";

        internal const string Pid0D06Text = "PID_0D06";

        internal const string Pid0D09Text = "PID_0D09";

        internal const int IxtelinVendorId = 5426;

        internal const int Pid0D06Value = 3334;

        internal const int Pid0D09Value = 3337;

        public static bool IsSupportedSerialDevice(string deviceId)
        {
            // This test runs first, so a matching id is decided here no matter what the later
            // tests would say.
            if (deviceId.ContainsNoCase(StringResources.GetString2(93788)))
            {
                return EmbeddedData.GetInt(1) != 0;
            }

            // An id lacking this substring is decided by EmbeddedData.GetInt(0) alone. Only ids
            // that contain it reach the last two tests.
            if (!deviceId.ContainsNoCase(StringResources.GetString2(91376)))
            {
                return EmbeddedData.GetInt(0) != 0;
            }

            if (deviceId.ContainsNoCase(StringResources.GetString2(91559)))
            {
                return EmbeddedData.GetInt(1) != 0;
            }

            return deviceId.ContainsNoCase(StringResources.GetString2(91264));
        }
    }
}
