/*
 * Immutable carrier for one key event: its key code, modifier flags, typed characters with and
 * without modifiers, and the active macOS keyboard layout's identifier and name, all set once in
 * the constructor.
 */
namespace BeldaZo.Native
{
    using System;

    public class NativeServiceKeyEventArgs : EventArgs
    {
        public Int32 KeyCode { get; }
        public Int32 ModifierFlags { get; }
        public String Characters { get; }
        public String CharactersWithoutModifiers { get; }

        public String KeyboardLayoutId { get; }

        public String KeyboardLayoutName { get; }

        /// <summary>
        /// Each argument is stored exactly as given, with no null or range checks.
        /// </summary>
        public NativeServiceKeyEventArgs(Int32 keyCode, Int32 modifierFlags, 
                                         String characters, String charactersWithoutModifiers,
                                         String keyboardLayoutId, 
                                         String keyboardLayoutName)
        {
            this.KeyCode = keyCode;
            this.ModifierFlags = modifierFlags;
            this.Characters = characters;
            this.CharactersWithoutModifiers = charactersWithoutModifiers;

            // Macos layout
            this.KeyboardLayoutId = keyboardLayoutId;
            this.KeyboardLayoutName = keyboardLayoutName;
        }
    }
}
