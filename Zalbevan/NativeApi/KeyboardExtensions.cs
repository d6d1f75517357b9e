namespace Zalbevan
{
    using System;

    /// <summary>
    /// Names and conversions of keys and modifier keys, as the user sees them.
    /// </summary>
    public static partial class KeyboardExtensions
    {
        /// <summary>
        /// The key that types the character (on the US layout) with the modifiers; a character that
        /// needs Shift there (an upper-case letter, "!", "?" ...) adds Shift. VirtualKeyCode.None when
        /// no key types it.
        /// </summary>
        public static KeyboardKey GetKeyboardKey(Char c, ModifierKey modifierKeys)
        {
            if (Char.IsLetter(c) && c < 0x80)
            {
                if (Char.IsUpper(c))
                {
                    modifierKeys |= ModifierKey.Shift;
                }

                return new KeyboardKey(VirtualKeyCode.A + (Char.ToUpperInvariant(c) - 'A'), modifierKeys);
            }

            if (c >= '0' && c <= '9')
            {
                return new KeyboardKey(VirtualKeyCode.Zero + (c - '0'), modifierKeys);
            }

            const String Unshifted = " `-=[]\\;',./\t\r";
            const String Shifted = "~_+{}|:\"<>?";
            const String ShiftedDigits = ")!@#$%^&*(";

            var digit = ShiftedDigits.IndexOf(c);
            if (digit >= 0)
            {
                return new KeyboardKey(VirtualKeyCode.Zero + digit, modifierKeys | ModifierKey.Shift);
            }

            var keys = new[]
            {
                VirtualKeyCode.Space, VirtualKeyCode.Oemtilde, VirtualKeyCode.OemMinus, VirtualKeyCode.Oemplus, VirtualKeyCode.OemOpenBrackets,
                VirtualKeyCode.OemCloseBrackets, VirtualKeyCode.OemBackslash, VirtualKeyCode.Oem1, VirtualKeyCode.OemQuotes, VirtualKeyCode.Oemcomma,
                VirtualKeyCode.OemPeriod, VirtualKeyCode.OemQuestion, VirtualKeyCode.Tab, VirtualKeyCode.Return
            };

            var index = Unshifted.IndexOf(c);
            if (index >= 0)
            {
                return new KeyboardKey(keys[index], modifierKeys);
            }

            index = Shifted.IndexOf(c);
            if (index >= 0)
            {
                return new KeyboardKey(keys[index + 1], modifierKeys | ModifierKey.Shift);
            }

            return new KeyboardKey(VirtualKeyCode.None, modifierKeys);
        }

        /// <summary>The modifier keys' names joined by "+", e.g. "Ctrl+Shift" (on macOS "Ctrl+Option+Shift+Command").</summary>
        public static String GetDisplayName(this ModifierKey modifierKeys)
        {
            var names = new System.Collections.Generic.List<String>();
            if ((modifierKeys & (ModifierKey.Control | ModifierKey.RightControl)) != 0)
            {
                names.Add("Ctrl");
            }

            if ((modifierKeys & (ModifierKey.Alt | ModifierKey.RightAlt)) != 0)
            {
                names.Add(Helpers.IsMacintosh() ? "Option" : "Alt");
            }

            if (modifierKeys.HasFlag(ModifierKey.Shift))
            {
                names.Add("Shift");
            }

            if (modifierKeys.HasFlag(ModifierKey.Win))
            {
                names.Add(Helpers.IsMacintosh() ? "Command" : "Win");
            }

            return String.Join(Common.Plus, names);
        }

        /// <summary>The shortcut's name, e.g. "Ctrl+Shift+A", "F5", "Command+Return".</summary>
        public static String GetDisplayName(this KeyboardKey keyboardKey)
        {
            var key = keyboardKey.VirtualKeyCode;
            String keyName;
            if (key >= VirtualKeyCode.Zero && key <= VirtualKeyCode.Nine)
            {
                keyName = ((Char)('0' + (key - VirtualKeyCode.Zero))).ToString();
            }
            else
            {
                keyName = key == VirtualKeyCode.None ? "" : key.ToString();
            }

            var modifiers = keyboardKey.ModifierKey.GetDisplayName();
            return modifiers.Length == 0 ? keyName : keyName.Length == 0 ? modifiers : modifiers + Common.Plus + keyName;
        }
    }

    /// <summary>Characters shared by the names the program builds.</summary>
    public static class Common
    {
        /// <summary>Joins the keys of a shortcut's name.</summary>
        public const String Plus = "+";
    }
}
