namespace Zalbevan
{
    using System;
    using System.Globalization;

    /// <summary>
    /// Keys and modifier keys read back from text: property names of the keyboard key editor and
    /// key parameters of stored actions (a key code, a key name, or modifiers+key as
    /// <see cref="KeyboardKey.ToString"/> writes it).
    /// </summary>
    public static partial class KeyboardExtensions
    {
        /// <summary>
        /// A key by its name (any case) or its code (decimal or 0x hex); "None" is no key.
        /// </summary>
        public static Boolean TryParseVirtualKeyCode(String text, out VirtualKeyCode virtualKeyCode)
        {
            virtualKeyCode = VirtualKeyCode.None;
            if (String.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            text = text.Trim();
            Int32 code;
            if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                ? Int32.TryParse(text.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out code)
                : Int32.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out code))
            {
                virtualKeyCode = (VirtualKeyCode)code;
                return code > 0;
            }

            return Enum.TryParse(text, true, out virtualKeyCode) && Enum.IsDefined(virtualKeyCode) && virtualKeyCode != VirtualKeyCode.None;
        }

        /// <summary>
        /// One or more modifier keys by name (any case, comma separated); numbers and "None" are not
        /// modifier names.
        /// </summary>
        public static Boolean TryParseModifierKey(String text, out ModifierKey modifierKey)
        {
            modifierKey = ModifierKey.None;
            if (String.IsNullOrWhiteSpace(text) || Char.IsDigit(text.Trim()[0]) || text.Trim()[0] == '-')
            {
                return false;
            }

            return Enum.TryParse(text, true, out modifierKey) && modifierKey != ModifierKey.None;
        }

        /// <summary>
        /// A key with its modifiers: "Key" or "Modifiers+Key".
        /// </summary>
        public static Boolean TryParseKeyboardKey(String text, out KeyboardKey keyboardKey)
        {
            keyboardKey = default;
            if (String.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            var modifierKey = ModifierKey.None;
            var separator = text.LastIndexOf('+');
            if (separator > 0 && !TryParseModifierKey(text.Substring(0, separator), out modifierKey))
            {
                return false;
            }

            if (!TryParseVirtualKeyCode(text.Substring(separator + 1), out var virtualKeyCode))
            {
                return false;
            }

            keyboardKey = new KeyboardKey(virtualKeyCode, modifierKey);
            return true;
        }

        /// <summary>
        /// The modifier a key stands for when the key itself is a modifier key (either side).
        /// </summary>
        public static Boolean TryConvertVirtualKeyCodeToModifierKey(VirtualKeyCode virtualKeyCode, out ModifierKey modifierKey)
        {
            switch (virtualKeyCode)
            {
                case VirtualKeyCode.Shift:
                case VirtualKeyCode.LeftShift:
                case VirtualKeyCode.RightShift:
                    modifierKey = ModifierKey.Shift;
                    return true;

                case VirtualKeyCode.Control:
                case VirtualKeyCode.LeftControl:
                    modifierKey = ModifierKey.Control;
                    return true;

                case VirtualKeyCode.RightControl:
                    modifierKey = ModifierKey.RightControl;
                    return true;

                case VirtualKeyCode.Alt:
                case VirtualKeyCode.LeftAlt:
                    modifierKey = ModifierKey.Alt;
                    return true;

                case VirtualKeyCode.RightMenu:
                    modifierKey = ModifierKey.RightAlt;
                    return true;

                case VirtualKeyCode.LeftWindows:
                case VirtualKeyCode.RightWindows:
                    modifierKey = ModifierKey.Win;
                    return true;

                default:
                    modifierKey = ModifierKey.None;
                    return false;
            }
        }
    }
}
