/*
 * Holds the value of a keyboard-key control in one of two modes fixed at construction: a single
 * character, or a key with modifiers plus a layout id. TryParse reads stored text back into a
 * value and ToString writes it, so the character, key and layout of a value survive a round trip
 * under the same behaviour. The Set methods change a value in place, refresh DisplayName and
 * report whether anything changed, and each acts only in its own mode.
 */
namespace Zalbevan
{
    using System;
    using System.Globalization;

    /// <summary>
    /// The value of a keyboard-key control, kept as text: "key:VirtualKeyCode:ModifierKey:Layout"
    /// for a key with modifiers (numbers), "char:Unicode" (hex) for a character; empty before
    /// anything is recorded.
    /// </summary>
    public class ActionEditorKeyboardKeyParameter
    {
        private const String KeyPrefix = "key:";

        private const String CharPrefix = "char:";

        /// <summary>
        /// Leaves the character, key and layout at their defaults, so IsEmpty is true; TryParse
        /// builds its empty result this way.
        /// </summary>
        public ActionEditorKeyboardKeyParameter(ActionEditorKeyboardKeyBehavior behavior)
        {
            this.Behavior = behavior;
        }

        public ActionEditorKeyboardKeyParameter(Char keyboardChar)
            : this(ActionEditorKeyboardKeyBehavior.KeyboardChar)
        {
            this.KeyboardChar = keyboardChar;
            this.DisplayName = keyboardChar.ToString();
        }

        public ActionEditorKeyboardKeyParameter(KeyboardKey keyboardKey, UInt32 keyboardLayoutId, String displayName, String nativeData)
            : this(ActionEditorKeyboardKeyBehavior.Key)
        {
            this.KeyboardKey = keyboardKey;
            this.KeyboardLayoutId = keyboardLayoutId;
            // A null or empty display name falls back to the key's own text.
            this.DisplayName = String.IsNullOrEmpty(displayName) ? keyboardKey.ToString() : displayName;
            this.NativeData = nativeData;
        }

        public ActionEditorKeyboardKeyBehavior Behavior { get; }

        public KeyboardKey KeyboardKey { get; private set; }

        public UInt32 KeyboardLayoutId { get; private set; }

        public Char KeyboardChar { get; private set; }

        public String DisplayName { get; private set; }

        public String NativeData { get; }

        /// <summary>
        /// Only the field of the active mode counts: a character value is empty at '\0', a key
        /// value when its virtual key code is the default, whatever its modifiers.
        /// </summary>
        public Boolean IsEmpty => this.Behavior == ActionEditorKeyboardKeyBehavior.KeyboardChar ? this.KeyboardChar == '\0' : this.KeyboardKey.VirtualKeyCode == default;

        /// <summary>
        /// Reads a stored value of a control with this behaviour; empty text gives an empty value.
        /// False for text of the other kind or malformed text.
        /// </summary>
        public static Boolean TryParse(String text, ActionEditorKeyboardKeyBehavior behavior, out ActionEditorKeyboardKeyParameter parameter)
        {
            parameter = null;
            if (String.IsNullOrEmpty(text))
            {
                parameter = new ActionEditorKeyboardKeyParameter(behavior);
                return true;
            }

            // The behaviour picks the expected format, so text of the other kind fails the prefix
            // check and returns false.
            if (behavior == ActionEditorKeyboardKeyBehavior.KeyboardChar)
            {
                // The hex code must be positive and fit a Char: "char:0041" gives 65, which is
                // 'A'; "char:0" and "char:10000" (65536) are rejected.
                if (!text.StartsWith(CharPrefix, StringComparison.Ordinal)
                    || !Int32.TryParse(text.Substring(CharPrefix.Length), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var code)
                    || code <= 0 || code > Char.MaxValue)
                {
                    return false;
                }

                parameter = new ActionEditorKeyboardKeyParameter((Char)code);
                return true;
            }

            // Split keeps empty fields, so exactly three numeric fields are needed:
            // "key:65:2:1033" gives code 65, modifiers 2 and layout 1033, while "key:65:2" or an
            // empty field fails.
            var parts = text.StartsWith(KeyPrefix, StringComparison.Ordinal) ? text.Substring(KeyPrefix.Length).Split(':') : null;
            if (parts == null || parts.Length != 3
                || !Int32.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var virtualKeyCode)
                || !Int32.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var modifierKey)
                || !UInt32.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out var layoutId))
            {
                return false;
            }

            var key = new KeyboardKey((VirtualKeyCode)virtualKeyCode, (ModifierKey)modifierKey);
            // The text stores neither a display name nor native data, so the name is rebuilt from
            // the key and native data stays null.
            parameter = new ActionEditorKeyboardKeyParameter(key, layoutId, key.ToString(), null);
            return true;
        }

        /// <summary>
        /// Sets the character; false when this is a key value or the character is the same.
        /// </summary>
        public Boolean SetKeyboardChar(Char keyboardChar)
        {
            // Setting the same character again also returns false, so true always means the value
            // changed.
            if (this.Behavior != ActionEditorKeyboardKeyBehavior.KeyboardChar || this.KeyboardChar == keyboardChar)
            {
                return false;
            }

            this.KeyboardChar = keyboardChar;
            this.DisplayName = keyboardChar.ToString();
            return true;
        }

        /// <summary>
        /// Sets the key, keeping the modifiers; false when nothing changes.
        /// </summary>
        public Boolean SetVirtualKeyCode(VirtualKeyCode virtualKeyCode, UInt32 keyboardLayoutId)
            => this.SetKey(new KeyboardKey(virtualKeyCode, this.KeyboardKey.ModifierKey), keyboardLayoutId);

        /// <summary>
        /// Adds or removes a modifier; false when nothing changes.
        /// </summary>
        public Boolean SetModifierKey(ModifierKey modifierKey, Boolean isSet, UInt32 keyboardLayoutId)
        {
            // Setting ORs the flag in and clearing masks it out: modifiers 2 with flag 1 set gives
            // 3, and clearing flag 1 gives 2 again.
            var modifiers = isSet ? this.KeyboardKey.ModifierKey | modifierKey : this.KeyboardKey.ModifierKey & ~modifierKey;
            return this.SetKey(new KeyboardKey(this.KeyboardKey.VirtualKeyCode, modifiers), keyboardLayoutId);
        }

        public override String ToString()
        {
            if (this.IsEmpty)
            {
                return "";
            }

            // Writes the character as at least four upper-case hex digits and the key fields as
            // decimal integers, the styles TryParse reads.
            return this.Behavior == ActionEditorKeyboardKeyBehavior.KeyboardChar
                ? $"{CharPrefix}{(Int32)this.KeyboardChar:X4}"
                : $"{KeyPrefix}{(Int32)this.KeyboardKey.VirtualKeyCode}:{(Int32)this.KeyboardKey.ModifierKey}:{this.KeyboardLayoutId}";
        }

        private Boolean SetKey(KeyboardKey keyboardKey, UInt32 keyboardLayoutId)
        {
            // A new layout id alone counts as a change even when the key is equal; character-mode
            // values are never changed here.
            if (this.Behavior != ActionEditorKeyboardKeyBehavior.Key || (this.KeyboardKey.Equals(keyboardKey) && this.KeyboardLayoutId == keyboardLayoutId))
            {
                return false;
            }

            this.KeyboardKey = keyboardKey;
            this.KeyboardLayoutId = keyboardLayoutId;
            this.DisplayName = keyboardKey.ToString();
            return true;
        }
    }
}
