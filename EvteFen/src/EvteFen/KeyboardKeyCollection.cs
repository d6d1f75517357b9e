namespace EvteFen
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// A series of keyboard shortcuts as a virtual plugin's files write them: shortcuts separated by
    /// commas, each one its modifier keys and its key joined by '+', for example "Ctrl+Shift+S" or
    /// "Cmd+C, Cmd+V". Key names are those of <see cref="VirtualKeyCode"/>; a digit or a single
    /// letter is that key.
    /// </summary>
    public class KeyboardKeyCollection : List<KeyboardKey>
    {
        private static readonly Dictionary<String, ModifierKey> ModifierNames = new Dictionary<String, ModifierKey>(StringComparer.OrdinalIgnoreCase)
        {
            ["Shift"] = ModifierKey.Shift,
            ["Ctrl"] = ModifierKey.Control,
            ["Control"] = ModifierKey.Control,
            ["Alt"] = ModifierKey.Alt,
            ["Option"] = ModifierKey.Option,
            ["Opt"] = ModifierKey.Option,
            ["Win"] = ModifierKey.Win,
            ["Meta"] = ModifierKey.Meta,
            ["Cmd"] = ModifierKey.Command,
            ["Command"] = ModifierKey.Command,
            ["RCtrl"] = ModifierKey.RightControl,
            ["RAlt"] = ModifierKey.RightAlt,
            ["AltGr"] = ModifierKey.AltGr,
        };

        /// <summary>Whether the text is a series of shortcuts.</summary>
        public static Boolean IsValid(String text) => TryParse(text, out _);

        /// <summary>False when the text is empty or a part of it is not a shortcut.</summary>
        public static Boolean TryParse(String text, out KeyboardKeyCollection keyboardKeys)
        {
            keyboardKeys = null;
            if (String.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            var result = new KeyboardKeyCollection();
            foreach (var shortcut in text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                if (!TryParseShortcut(shortcut, out var keyboardKey))
                {
                    return false;
                }

                result.Add(keyboardKey);
            }

            keyboardKeys = result;
            return result.Count > 0;
        }

        private static Boolean TryParseShortcut(String shortcut, out KeyboardKey keyboardKey)
        {
            keyboardKey = default;

            // A lone "+" is the plus key, so the key is the last part, even an empty one after "+".
            var parts = shortcut.EndsWith("++", StringComparison.Ordinal)
                ? shortcut.Substring(0, shortcut.Length - 2).Split('+').Append("+").ToArray()
                : shortcut.Split('+');
            var modifiers = ModifierKey.None;
            foreach (var part in parts.Take(parts.Length - 1).Select(part => part.Trim()))
            {
                if (!ModifierNames.TryGetValue(part, out var modifier))
                {
                    return false;
                }

                modifiers |= modifier;
            }

            if (!TryParseKey(parts[parts.Length - 1].Trim(), out var virtualKeyCode))
            {
                return false;
            }

            keyboardKey = new KeyboardKey(virtualKeyCode, modifiers);
            return true;
        }

        private static Boolean TryParseKey(String name, out VirtualKeyCode virtualKeyCode)
        {
            virtualKeyCode = default;
            if (String.IsNullOrEmpty(name))
            {
                return false;
            }

            if (name.Length == 1 && Char.IsLetterOrDigit(name[0]))
            {
                virtualKeyCode = (VirtualKeyCode)Char.ToUpperInvariant(name[0]);
                return true;
            }

            return !Int32.TryParse(name, out _) && Enum.TryParse(name, true, out virtualKeyCode);
        }
    }
}
