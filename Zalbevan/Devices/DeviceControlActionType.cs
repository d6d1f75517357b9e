namespace Zalbevan
{
    /// <summary>
    /// Which of a control's actions is meant. Profile layout controls hold one property per action
    /// and name it after a value of this enum (PressAction, FnPressAction, RotateAction ...).
    /// </summary>
    public enum DeviceControlActionType
    {
        None = 0,

        // Property names of the profile layout controls.
        PressAction,
        FnPressAction,
        RotateAction,
        FnRotateAction,
        TouchButtonPressAction,
        EncoderPressAction,
        EncoderRotateAction,

        // Button actions.
        Press,
        PressDown,
        PressUp,
        PressRelease,
        PressButton,
        PressFn,
        FnPress,
        FnPressDown,
        FnPressUp,
        HoldStart,
        FnHoldStart,
        LongPress,
        Button,
        TouchButtonClick,
        Touch,
        ExecuteCommand,

        // Encoder actions.
        Rotate,
        RotateFn,
        FnRotate,
        RotateClockwise,
        RotationNotched,
        KnobTurn,
        EncoderRotate,
        EncoderAdjustment,
        SetAdjustment,
        ApplyAdjustment,
        ScrollLeft,
        ScrollRight,
        FnScrollLeft,
        FnScrollRight,
        PressOrRotate,

        // Images of the action on the device.
        Bitmap60,
        Bitmap90,
    }
}
