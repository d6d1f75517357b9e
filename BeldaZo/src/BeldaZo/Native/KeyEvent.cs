namespace BeldaZo.Native
{
    using System;
    using System.Threading;

    using Zalbevan;

    /// <summary>
    /// One keystroke for NativeMethodsMac to post: the key as a macOS key code with the modifier
    /// flags, pressed, released or both (a press, with the settings' delay between down and up).
    /// </summary>
    public sealed class KeyEvent : IDisposable
    {
        private readonly VirtualKeyCode _virtualKeyCode;

        private readonly ModifierKey _modifierKeys;

        private readonly PressType _pressType;

        private readonly KeyboardShortcutSettings _keyboardShortcutSettings;

        private IntPtr _keyDownEvent;

        private IntPtr _keyUpEvent;

        public KeyEvent(VirtualKeyCode virtualKeyCode, ModifierKey modifierKeys)
            : this(virtualKeyCode, modifierKeys, 0, PressType.KeyPress, new KeyboardShortcutSettings())
        {
        }

        public KeyEvent(VirtualKeyCode virtualKeyCode, ModifierKey modifierKeys, Int32 keyboardLayoutId, PressType pressType, KeyboardShortcutSettings keyboardShortcutSettings)
        {
            this._virtualKeyCode = virtualKeyCode;
            this._modifierKeys = modifierKeys;
            this.KeyboardLayoutId = keyboardLayoutId;
            this._pressType = pressType;
            this._keyboardShortcutSettings = keyboardShortcutSettings ?? new KeyboardShortcutSettings();
        }

        public VirtualKeyCode VirtualKeyCode => this._virtualKeyCode;

        public ModifierKey ModifierKeys => this._modifierKeys;

        public Int32 KeyboardLayoutId { get; }

        /// <summary>
        /// Posts the key down and/or up events to the HID event tap. Both carry the modifier flags,
        /// so the modifiers count as held for this key only.
        /// </summary>
        public void Post()
        {
            var keyCode = NativeMac.MapWinKeyToMac(this._virtualKeyCode);
            var flags = NativeMac.MapWinModKeysToMacMask(this._modifierKeys) | NativeMac.GetExtendedModifierAttributes(this._virtualKeyCode);

            if (this._pressType != PressType.KeyUp)
            {
                this._keyDownEvent = NativeMac.CGEventCreateKeyboardEvent(IntPtr.Zero, keyCode, true);
                NativeMac.CGEventSetFlags(this._keyDownEvent, flags);
                NativeMac.CGEventPost(CGEventTapLocation.HID, this._keyDownEvent);
            }

            if (this._pressType == PressType.KeyDown)
            {
                return;
            }

            if (this._pressType == PressType.KeyPress)
            {
                if (!this._keyboardShortcutSettings.SendKeyUpEvent)
                {
                    return;
                }

                if (this._keyboardShortcutSettings.DelayBetweenKeyDownAndUp > 0)
                {
                    Thread.Sleep(this._keyboardShortcutSettings.DelayBetweenKeyDownAndUp);
                }
            }

            this._keyUpEvent = NativeMac.CGEventCreateKeyboardEvent(IntPtr.Zero, keyCode, false);
            NativeMac.CGEventSetFlags(this._keyUpEvent, flags);
            NativeMac.CGEventPost(CGEventTapLocation.HID, this._keyUpEvent);
        }

        public void Dispose()
        {
            NativeMac.CFReleaseWithCheck(this._keyDownEvent);
            NativeMac.CFReleaseWithCheck(this._keyUpEvent);
            this._keyDownEvent = IntPtr.Zero;
            this._keyUpEvent = IntPtr.Zero;
        }

        public override String ToString() => $"{this._pressType} {this._modifierKeys}+{this._virtualKeyCode}";
    }
}
