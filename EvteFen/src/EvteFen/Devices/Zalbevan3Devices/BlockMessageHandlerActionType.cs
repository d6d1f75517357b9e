/*
 * Press and Rotate are aliases sharing the values 1 and 2 with PressAction and RotateAction.
 */
#nullable enable


namespace EvteFen.Devices.Zalbevan3Devices
{
    // Block message handler action type
    public enum BlockMessageHandlerActionType
    {
        None,
        PressAction,
        RotateAction,
        Press = PressAction,
        Rotate = RotateAction,
    }
}
