namespace Zalbevan
{
    using System;

    /// <summary>
    /// Sends a plugin's key combinations with the plugin's keyboard settings, in the active
    /// keyboard layout.
    /// </summary>
    public class PluginKeyboardApi
    {
        private readonly INativeKeyboard _nativeKeyboard;

        private readonly KeyboardShortcutSettings _settings;

        public PluginKeyboardApi(INativeKeyboard nativeKeyboard, KeyboardShortcutSettings settings)
        {
            this._nativeKeyboard = nativeKeyboard;
            this._settings = settings ?? new KeyboardShortcutSettings();
        }

        /// <summary>
        /// Sends the keys in order, the whole sequence count times; false without a keyboard.
        /// </summary>
        public Boolean SendShortcut(KeyboardKey[] keyboardKeys, Int32 count)
        {
            if (this._nativeKeyboard == null || keyboardKeys == null || keyboardKeys.Length == 0 || count <= 0)
            {
                return false;
            }

            return this._nativeKeyboard.SendKeyboardShortcuts(keyboardKeys, count, this._nativeKeyboard.GetActiveKeyboardLayout(), this._settings);
        }
    }
}
