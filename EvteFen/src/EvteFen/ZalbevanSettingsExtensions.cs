/*
 * Picks the device type to treat as last seen. It reads the stored value from
 * ZalbevanSettings.Instance and returns it unless it belongs to the original family with no such
 * device attached to EvteFen1, in which case it falls back to the types the other device managers
 * report.
 */
namespace EvteFen
{
    using EvteFen = global::Zalbevan.EvteFen;
    public static class ZalbevanSettingsExtensions
    {
        public static DeviceType GetLastSeenDevice(this ZalbevanSettings zalbevanSettings, EvteFen evteFen)
        {
            var lastSeenDevice = ZalbevanSettings.Instance.GetLastSeenDevice();

            // Types outside the original family skip every device check and are returned as
            // stored.
            if (lastSeenDevice.IsZalbevanOriginalFamily())
            {
                if (evteFen.EvteFen1.DeviceManager.HasDevices(lastSeenDevice))
                {
                    return lastSeenDevice;
                }
                else
                {
                    // EvteFen2 is checked before Zalbevan7, and the first type that isn't Unknown
                    // wins. If neither reports one, Unknown is returned.
                    var currentDeviceType = evteFen.EvteFen2.DeviceManager.GetDeviceTypes();
                    if (currentDeviceType != DeviceType.Unknown)
                    {
                        return currentDeviceType;
                    }
                    
                    var zalbevan7DeviceType = evteFen.Zalbevan7DeviceManager.GetDeviceTypes();
                    if (zalbevan7DeviceType != DeviceType.Unknown)
                    {
                        return zalbevan7DeviceType;
                    }
                    
                    return DeviceType.Unknown;
                }
            }

            return lastSeenDevice;
        }
    }
}
