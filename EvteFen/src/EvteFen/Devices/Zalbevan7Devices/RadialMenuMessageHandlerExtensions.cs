/*
 * Extension methods that read named parameters from a ZalbevanMessageRequest. Each looks up its
 * parameter name in StringResources by a numeric id, then calls the matching GetRequiredParameter
 * getter for a string, Int32 or enum result.
 */
using System;

namespace EvteFen.Devices.Zalbevan7Devices
{
    public static class RadialMenuMessageHandlerExtensions
    {
        public static String GetActionName(this ZalbevanMessageRequest request) => request.GetRequiredParameterString(StringResources.GetString(95563));

        /// <summary>
        /// The generic getter converts the parameter to DeviceControlActionType instead of
        /// returning raw text.
        /// </summary>
        public static DeviceControlActionType GetActionType(this ZalbevanMessageRequest request) => request.GetRequiredParameterEnum<DeviceControlActionType>(StringResources.GetString(93132));

        /// <summary>
        /// Clicks and the control id are read as Int32. The device id, model and event type are
        /// read as strings.
        /// </summary>
        public static Int32 GetClicks(this ZalbevanMessageRequest request) => request.GetRequiredParameterInt32(StringResources.GetString(93145));

        public static Int32 GetControlId(this ZalbevanMessageRequest request) => request.GetRequiredParameterInt32(StringResources.GetString(93138));

        public static String GetDeviceId(this ZalbevanMessageRequest request) => request.GetRequiredParameterString(StringResources.GetString(93096));

        public static String GetDeviceModel(this ZalbevanMessageRequest request) => request.GetRequiredParameterString(StringResources.GetString(92903));

        public static String GetEventType(this ZalbevanMessageRequest request) => request.GetRequiredParameterString(StringResources.GetString(92915));
    }
}
