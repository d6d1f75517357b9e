using System;

namespace BeldaZo.Native
{
    /// <summary>
    /// Immutable key-event data; every value is fixed at construction.
    /// </summary>
    public class NativeServiceKeyEventArgs : EventArgs
    {
        #region Private Fields

        private readonly Int32 KeyCodeValue;

        private readonly Int32 ModifierFlagsValue;

        private readonly String CharactersValue;

        private readonly String CharactersWithoutModifiersValue;

        private readonly String KeyboardLayoutIdValue;

        private readonly String KeyboardLayoutNameValue;

        #endregion

        #region Properties

        public Int32 KeyCode => this.KeyCodeValue;

        /// <summary>
        /// Stored exactly as supplied; no bit layout is interpreted here.
        /// </summary>
        public Int32 ModifierFlags => this.ModifierFlagsValue;

        public String Characters => this.CharactersValue;

        /// <summary>
        /// Kept alongside Characters so a consumer can compare output with and without modifiers.
        /// </summary>
        public String CharactersWithoutModifiers => this.CharactersWithoutModifiersValue;

        public String KeyboardLayoutId => this.KeyboardLayoutIdValue;

        public String KeyboardLayoutName => this.KeyboardLayoutNameValue;

        #endregion

        #region Constructors

        /// <summary>
        /// Values are stored as given, with no validation; strings may be null or empty.
        /// </summary>
        public NativeServiceKeyEventArgs(Int32 keyCode,
                                         Int32 modifierFlags,
                                         String characters,
                                         String charactersWithoutModifiers,
                                         String keyboardLayoutId,
                                         String keyboardLayoutName)
        {
            this.KeyCodeValue = keyCode;
            this.ModifierFlagsValue = modifierFlags;
            this.CharactersValue = characters;
            this.CharactersWithoutModifiersValue = charactersWithoutModifiers;
            this.KeyboardLayoutIdValue = keyboardLayoutId;
            this.KeyboardLayoutNameValue = keyboardLayoutName;
        }

        #endregion
    }
}
