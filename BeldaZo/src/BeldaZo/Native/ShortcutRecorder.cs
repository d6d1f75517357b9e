/*
 * Turns native macOS key events into shortcut events by mapping each raw key code to a Windows
 * virtual key under the converted keyboard layout. Modifier keys update a latched modifier set,
 * and any other key is reported together with that set. To find which modifier changed, it
 * compares the event's modifier flags with the flags from the previous modifier event. It uses
 * per-modifier key-down timestamps so that a quick press and release toggles the modifier.
 * StartRecording resets the modifier state before base recording begins, so a new session starts
 * with no modifiers.
 */
namespace BeldaZo.Native
{
    using System;
    using System.Collections.Generic;
    using Zalbevan;

    public sealed class ShortcutRecorder : InputRecorderBase
    {
        /// <summary>
        /// Keyed by the single changed modifier, this holds the UtcNow ticks of its last key-down,
        /// or 0 after release.
        /// </summary>
        private readonly Dictionary<ModifierKey, Int64> _modifierPreviousStateExpiry = new Dictionary<ModifierKey, Int64>();

        /// <summary>
        /// Whether the modifier was already latched when its key went down, which decides whether a
        /// tap clears it or sets it.
        /// </summary>
        private readonly Dictionary<ModifierKey, Boolean> _modifierPreviousState = new Dictionary<ModifierKey, Boolean>();

        /// <summary>
        /// Raw flags from the previous modifier event, used only to work out which bit changed.
        /// </summary>
        private ModifierKey _previousModifierKeys;

        /// <summary>
        /// Latched modifier set sent with every event; because taps toggle it, it can differ from
        /// the keys physically held.
        /// </summary>
        private ModifierKey _modifierKeys;

        public event EventHandler<NativeKeyboardShortcutEventArgs> ModifierEventReceived;

        public event EventHandler<NativeKeyboardShortcutEventArgs> ShortcutEventReceived;

        public ShortcutRecorder(NativeServiceMessageHandler nativeServiceMessageHandler) : base(nativeServiceMessageHandler)
        {
        }

        public override void StartRecording()
        {
            this._previousModifierKeys = ModifierKey.None;
            this._modifierKeys = ModifierKey.None;

            base.StartRecording();
        }

        protected override void OnKeyEventReceived(Object sender, NativeServiceKeyEventArgs e)
        {
            var layoutId = e.KeyboardLayoutId;
            // On failure only a warning is logged, and the scan-code conversion still runs with
            // whatever id came back.
            if (!VirtualKeyCodesConverter.TryConvertMacLayoutIdToWinLayoutId(layoutId, out var keyboardLayoutId))
            {
                Tracer.Warning($"Error converting macOS keyboard layout with ID: {layoutId}, name: {e.KeyboardLayoutName} to a Windows layout");
            }

            if (!VirtualKeyCodesConverter.TryConvertScanCodeToVirtualKeyCode((UInt32)e.KeyCode, keyboardLayoutId, out var virtualKeyCode))
            {
                Tracer.Warning("Error converting key code");
                return;
            }

            if (virtualKeyCode.IsModifierKey())
            {
                var flags = ParseModifierFlags(e.ModifierFlags);

                // XOR keeps the bits that changed: previous Shift and now Shift|Control gives
                // delta Control, and since all delta bits are set in flags this is a key-down;
                // previous Shift|Control and now Shift gives delta Control as a release.
                var delta = this._previousModifierKeys ^ flags;
                var isKeyDown = (flags & delta) == delta;

                var startKeys = this._modifierKeys;
                var utcNowTicks = DateTimeOffset.UtcNow.Ticks;

                if (isKeyDown)
                {
                    // Remember when the modifier went down and whether it was already active.
                    this._modifierPreviousStateExpiry[delta] = utcNowTicks;
                    this._modifierPreviousState[delta] = (this._modifierKeys & delta) != 0;
                    this._modifierKeys |= delta;
                }
                else
                {
                    // 250ms, a release within this time is a "tap" that toggles the modifier.
                    if (this._modifierPreviousStateExpiry.TryGetValue(delta, out var keyDownTicks) && utcNowTicks - keyDownTicks < 2500000)
                    {
                        // The modifier was already active before the tap, so the tap turns it off.
                        if (this._modifierPreviousState[delta])
                        {
                            this._modifierKeys &= ~delta;
                        }
                        // The tap turns the modifier on.
                        else
                        {
                            this._modifierKeys |= delta;
                        }
                    }
                    else
                    {
                        // Held longer than a tap, releasing the key turns the modifier off.
                        this._modifierKeys &= ~delta;
                    }

                    // Resetting to 0 puts any release that has no fresh key-down far outside the
                    // tap window.
                    this._modifierPreviousStateExpiry[delta] = 0;
                    this._modifierPreviousState[delta] = false;
                }

                this._previousModifierKeys = flags;

                // Tapping Shift while it is off sets it on key-down and raises an event, and the
                // quick release keeps it on with no event. Tapping again leaves it set on
                // key-down, then the quick release clears it and raises an event.
                if (startKeys != this._modifierKeys)
                {
                    var name = this._modifierKeys.GetDisplayName();

                    // The event carries key code 0 and only the latched modifiers.
                    this.ModifierEventReceived?.Invoke(
                        this,
                        new NativeKeyboardShortcutEventArgs(
                            new KeyboardKey(0, this._modifierKeys),
                            (UInt32)keyboardLayoutId,
                            GetUniqueDataString(in e),
                            name
                        )
                    );
                }
            }
            else
            {
                // Printable input uses its unmodified characters uppercased, and anything else
                // uses the virtual key's display name; for example "a" with Control latched
                // becomes Control's display name, then Common.Plus, then "A".
                var name = String.IsNullOrWhiteSpace(e.CharactersWithoutModifiers) || Char.IsControl(e.CharactersWithoutModifiers[0])
                    ? new KeyboardKey(virtualKeyCode, ModifierKey.None).GetDisplayName()
                    : e.CharactersWithoutModifiers.ToUpper();

                if (this._modifierKeys != ModifierKey.None)
                {
                    name = $"{this._modifierKeys.GetDisplayName()}{Common.Plus}{name}";
                }

                this.ShortcutEventReceived?.Invoke(
                    this,
                    new NativeKeyboardShortcutEventArgs(
                        new KeyboardKey(virtualKeyCode, this._modifierKeys),
                        (UInt32)keyboardLayoutId,
                        GetUniqueDataString(in e),
                        name
                    )
                );
            }
        }

        /// <summary>
        /// Joins the raw key code, modifier flags, characters and layout id through
        /// CombinedString.GetString, prefixed with "macos".
        /// </summary>
        private static String GetUniqueDataString(in NativeServiceKeyEventArgs e) =>
            $"macos{CombinedString.GetString(new[] { e.KeyCode.ToString(), e.ModifierFlags.ToString(), e.Characters, e.KeyboardLayoutId.ToString() })}";
    }
}
