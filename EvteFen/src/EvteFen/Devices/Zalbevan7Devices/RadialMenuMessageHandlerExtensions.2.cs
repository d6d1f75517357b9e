/*
 * Gives a ZalbevanMessageRequest typed accessors, one per required parameter, for radial menu
 * message handling. Each accessor looks up its parameter key in StringResources by a fixed numeric
 * id, then passes that key to the request's matching required-parameter reader, so the value comes
 * back as a string, an int or a DeviceControlActionType.
 */
namespace EvteFen.Devices.Zalbevan7Devices
{
    static public class RadialMenuMessageHandlerExtensions
    {
        public static string GetActionName(this ZalbevanMessageRequest request)
        {
            // The key is looked up again on every call, not stored.
            return request.GetRequiredParameterString(StringResources.Lookup(76562));
        }

        public static DeviceControlActionType GetActionType(this ZalbevanMessageRequest request)
        {
            // The generic reader turns the parameter into a DeviceControlActionType value.
            return request.GetRequiredParameterEnum<DeviceControlActionType>(StringResources.Lookup(76365));
        }

        /// <summary>
        /// Clicks and the control id below are read as 32-bit integers.
        /// </summary>
        public static int GetClicks(this ZalbevanMessageRequest request)
        {
            return request.GetRequiredParameterInt32(StringResources.Lookup(76387));
        }

        public static int GetControlId(this ZalbevanMessageRequest request)
        {
            return request.GetRequiredParameterInt32(StringResources.Lookup(76842));
        }

        public static string GetDeviceId(this ZalbevanMessageRequest request)
        {
            return request.GetRequiredParameterString(StringResources.Lookup(74020));
        }

        public static string GetDeviceModel(this ZalbevanMessageRequest request)
        {
            return request.GetRequiredParameterString(StringResources.Lookup(74181));
        }

        public static string GetEventType(this ZalbevanMessageRequest request)
        {
            return request.GetRequiredParameterString(StringResources.Lookup(74201));
        }
    }
}
