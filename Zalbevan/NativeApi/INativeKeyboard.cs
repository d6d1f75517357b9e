namespace Zalbevan
{
    using System;

    /// <summary>
    /// Keyboard input of the service's action editor: recording a shortcut or a character the user
    /// types, the active keyboard layout, and sending keys.
    /// </summary>
    public interface INativeKeyboard
    {
        /// <summary>Raised while recording whenever the held modifier keys change.</summary>
        event EventHandler<NativeKeyboardShortcutEventArgs> KeyboardShortcutModified;

        event EventHandler<NativeKeyboardShortcutEventArgs> KeyboardShortcutRecorded;

        event EventHandler<EventArgs> KeyboardShortcutCanceled;

        event EventHandler<NativeKeyboardUnicodeCharacterEventArgs> UnicodeCharacterRecorded;

        event EventHandler<EventArgs> UnicodeCharacterRecordingCanceled;

        Boolean StartKeyboardShortcutRecording();

        Boolean StopKeyboardShortcutRecording();

        Boolean StartUnicodeCharacterRecording();

        Boolean StopUnicodeCharacterRecording();

        Int32 GetActiveKeyboardLayout();

        Boolean SendKeyboardShortcut(VirtualKeyCode virtualKeyCode, ModifierKey modifierKeys, Int32 keyboardLayoutId);

        Boolean SendKeyboardShortcut(VirtualKeyCode virtualKeyCode, ModifierKey modifierKeys, Int32 keyboardLayoutId, KeyboardShortcutSettings keyboardShortcutSettings);

        Boolean SendKeyboardShortcuts(KeyboardKey[] keyboardKeys, Int32 count, Int32 keyboardLayoutId, KeyboardShortcutSettings keyboardShortcutSettings);

        Boolean SendKeyboardEvent(VirtualKeyCode virtualKeyCode, ModifierKey modifierKeys, Int32 keyboardLayoutId, Boolean isPressed);
    }

    public class NativeKeyboardShortcutEventArgs : EventArgs
    {
        public NativeKeyboardShortcutEventArgs(KeyboardKey keyboardKey, UInt32 keyboardLayoutId, String nativeData, String displayName)
        {
            this.KeyboardKey = keyboardKey;
            this.KeyboardLayoutId = keyboardLayoutId;
            this.NativeData = nativeData;
            this.DisplayName = displayName;
        }

        public KeyboardKey KeyboardKey { get; }

        public UInt32 KeyboardLayoutId { get; }

        /// <summary>The platform's own description of the keystroke, equal for equal keystrokes.</summary>
        public String NativeData { get; }

        /// <summary>Null when the key's own display name is to be used.</summary>
        public String DisplayName { get; }
    }

    public class NativeKeyboardUnicodeCharacterEventArgs : EventArgs
    {
        public NativeKeyboardUnicodeCharacterEventArgs(Char unicodeChar) => this.UnicodeChar = unicodeChar;

        public Char UnicodeChar { get; }
    }
}
