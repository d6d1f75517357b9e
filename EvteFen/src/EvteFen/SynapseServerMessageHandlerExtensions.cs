/*
 * Maps a request's pid parameter to a device type. A missing or empty pid defaults to Zalbevan3, a
 * known pid maps through SynapseServerMessageHandler.GetDeviceTypeForPid, and an unknown pid
 * throws ZalbevanException with InvalidOperation.
 */
namespace EvteFen
{
    using System;

    public static class SynapseServerMessageHandlerExtensions
    {
        public static DeviceType GetSynapseDeviceType(this DuplexWebSocketRequest request)
        {
            String pid = request.GetParameterString("pid", null);

            if (pid.IsNullOrEmpty())
            {
                // no device type: Zalbevan3
                return DeviceType.Zalbevan3;
            }

            var deviceType = SynapseServerMessageHandler.GetDeviceTypeForPid(pid);

            if (deviceType == null)
            {
                throw new ZalbevanException($"Unrecognised Device Type: {pid}", ZalbevanErrorCodes.InvalidOperation, null);
            }

            return deviceType.Value;
        }
    }
}
