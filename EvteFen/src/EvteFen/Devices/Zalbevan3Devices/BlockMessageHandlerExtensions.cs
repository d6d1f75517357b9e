#nullable enable

using System;

namespace EvteFen.Devices.Zalbevan3Devices
{
    // Extension methods.
    public static class BlockMessageHandlerExtensions
    {

        // DuplexWebSocketRequest extension methods.

        public static String GetActionName(this DuplexWebSocketRequest webSocketRequest)
        {
            // Return the action name from the parameters.
            return webSocketRequest.GetRequiredParameterString("actionName");
        }

        /// <summary>
        /// The action type is required, so a request without it fails here rather than defaulting
        /// to None.
        /// </summary>
        public static BlockMessageHandlerActionType GetActionType(this DuplexWebSocketRequest webSocketRequest)
        {
            // Return the action type from the parameters.
            return webSocketRequest.GetRequiredParameterEnum<BlockMessageHandlerActionType>("actionType");
        }

        public static String GetApplicationName(this DuplexWebSocketRequest webSocketRequest)
        {
            // Return the application name from the parameters.
            return webSocketRequest.GetRequiredParameterString("applicationName");
        }

        public static Int32 GetClicks(this DuplexWebSocketRequest webSocketRequest)
        {
            // Return the number of clicks from the parameters.
            return webSocketRequest.GetRequiredParameterInt32("clicks");
        }

        public static Int32 GetControlId(this DuplexWebSocketRequest webSocketRequest)
        {
            // Return the identifier from the parameters.
            return webSocketRequest.GetRequiredParameterInt32("controlId");
        }

        /// <summary>
        /// Unlike the other getters, the data level is optional; a missing value falls back to
        /// Profile rather than failing.
        /// </summary>
        public static BlockMessageHandlerDataLevel GetDataLevel(this DuplexWebSocketRequest webSocketRequest)
        {
            // Return the data level from the parameters.
            return webSocketRequest.GetParameterEnum<BlockMessageHandlerDataLevel>("dataLevel", BlockMessageHandlerDataLevel.Profile);
        }

        public static String GetDataType(this DuplexWebSocketRequest webSocketRequest)
        {
            // Return the data type from the parameters.
            return webSocketRequest.GetRequiredParameterString("dataType");
        }

        public static String GetDeviceId(this DuplexWebSocketRequest webSocketRequest)
        {
            // Return the device identifier from the parameters.
            return webSocketRequest.GetRequiredParameterString("deviceId");
        }

        public static String GetDeviceModel(this DuplexWebSocketRequest webSocketRequest)
        {
            // Return the device model from the parameters.
            return webSocketRequest.GetRequiredParameterString("deviceModel");
        }

        public static String GetEventType(this DuplexWebSocketRequest webSocketRequest)
        {
            // Return the event type from the parameters.
            return webSocketRequest.GetRequiredParameterString("eventType");
        }

        public static String GetProfileName(this DuplexWebSocketRequest webSocketRequest)
        {
            // Return the profile name from the parameters.
            return webSocketRequest.GetRequiredParameterString("profileName");
        }

        /// <summary>
        /// Parsed as a Boolean, so the request must carry a true or false value, not a number or
        /// text.
        /// </summary>
        public static Boolean GetTurnOn(this DuplexWebSocketRequest webSocketRequest)
        {
            // Return the flag that indicates whether to turn on from the parameters.
            return webSocketRequest.GetRequiredParameterBoolean("turnOn");
        }
    }
}
