/*
 * Keyboard-event enums: modifier bit masks, flag ordinals, event-source state IDs, the library's
 * own modifier list and key press kinds.
 */
namespace BeldaZo.Native
{
    /// <summary>
    /// Each value is a single bit, so masks combine with OR, for example NX_SHIFTMASK |
    /// NX_COMMANDMASK is 131072 + 1048576 = 1179648.
    /// </summary>
    public enum kCGEventFlagMask : long
    {

        NX_ALPHASHIFTMASK = 65536L,
        NX_SHIFTMASK = 131072L,
        NX_CONTROLMASK = 262144L,
        NX_ALTERNATEMASK = 524288L,
        NX_COMMANDMASK = 1048576L,
        NX_NUMERICPADMASK = 2097152L,
        NX_HELPMASK = 4194304L,
        NX_SECONDARYFNMASK = 8388608L,
        NX_NONCOALSESCEDMASK = 256L,
        NX_DEVICELSHIFTKEYMASK = 2L,
        NX_DEVICERSHIFTKEYMASK = 4L,
        NX_DEVICELCTLKEYMASK = 1L,
        NX_DEVICERCTLKEYMASK = 8192L,
        NX_DEVICELALTKEYMASK = 32L,
        NX_DEVICERALTKEYMASK = 64L,
        NX_DEVICELCMDKEYMASK = 8L,
        NX_DEVICERCMDKEYMASK = 16L
    }

    /// <summary>
    /// The values run from 0 to 8 in steps of one rather than as distinct bits, so OR-ing members
    /// does not form a set.
    /// </summary>
    public enum CGEventFlags : long
    {

        kCGEventFlagMaskAlphaShift = 0L,
        kCGEventFlagMaskShift = 1L,
        kCGEventFlagMaskControl = 2L,
        kCGEventFlagMaskAlternate = 3L,
        kCGEventFlagMaskCommand = 4L,
        kCGEventFlagMaskHelp = 5L,
        kCGEventFlagMaskSecondaryFn = 6L,
        kCGEventFlagMaskNumericPad = 7L,
        kCGEventFlagMaskNonCoalesced = 8L
    }

    public enum CGEventSourceStateID : int
    {

        /// <summary>
        /// This is the only negative value here.
        /// </summary>
        kCGEventSourceStatePrivate = -1,
        kCGEventSourceStateCombinedSessionState = 0,
        kCGEventSourceStateHIDSystemState = 1
    }

    public enum LibModifier : int
    {

        Shift = 0,
        Ctrl = 1,
        Option = 2,
        Command = 3
    }

    public enum PressType : int
    {

        None = 0,
        HoldDown = 1,
        HoldUp = 2,
        PushRelease = 3,
        /// <summary>
        /// These aliases share values with earlier members, so a switch cannot list both KeyPress
        /// and Tap as separate cases.
        /// </summary>
        KeyDown = HoldDown,
        KeyUp = HoldUp,
        KeyPress = PushRelease,
        Tap = PushRelease
    }
}
