/*
 * Extension methods that read required named parameters from a duplex web socket message: a device
 * id string, plus integer control id, click count and brightness.
 */
namespace EvteFen.Devices.Zalbevan7Devices;

using System;

public static class ExtendedDevicesMessageHandlerExtensions
{
    public static String GetDeviceId(this DuplexWebSocketMessageBase webSocketMessage)
    {
        return webSocketMessage.GetRequiredParameterString("deviceId");
    }

    public static Int32 GetControlId(this DuplexWebSocketMessageBase webSocketMessage)
    {
        // Turns the received one-based value into a zero-based index, so a controlId of 1 becomes
        // 0.
        return webSocketMessage.GetRequiredParameterInt32("controlId") - 1;
    }

    public static Int32 GetClicks(this DuplexWebSocketMessageBase webSocketMessage)
    {
        return webSocketMessage.GetRequiredParameterInt32("clicks");
    }

    public static Int32 GetBrightness(this DuplexWebSocketMessageBase webSocketMessage)
    {
        return webSocketMessage.GetRequiredParameterInt32("brightness");
    }
}
