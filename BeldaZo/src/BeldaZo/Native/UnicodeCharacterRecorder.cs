/*
 * Records single characters from native macOS key events. After the key code is mapped to a
 * Windows virtual key, Win with period or minus raises the continue or pause marker. Otherwise the
 * event's first character is raised through CharacterRecorded when it is printable and its raw key
 * code is in an accepted set. Events that pass neither test are only traced.
 */
namespace BeldaZo.Native
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using Zalbevan;

    public sealed class UnicodeCharacterRecorder : InputRecorderBase
    {
        private readonly NativeMethodsMac _nativeMethods;

        /// <summary>
        /// Both markers are control characters, so they can never match typed text, which the
        /// Char.IsControl check below rejects.
        /// </summary>
        private const Char PauseCharacter = '\u000F';
        private const Char ContinueCharacter = '\u000E';

        public event EventHandler<NativeKeyboardUnicodeCharacterEventArgs> CharacterRecorded;

        public event EventHandler<EventArgs> CharacterRecordingCanceled;

        public UnicodeCharacterRecorder(NativeServiceMessageHandler nativeServiceMessageHandler, NativeMethodsMac nativeMethods) : base(nativeServiceMessageHandler)
        {
            this._nativeMethods = nativeMethods;
        }

        protected override void OnKeyEventReceived(Object sender, NativeServiceKeyEventArgs e)
        {
            // Checks the raw macOS key code rather than the converted virtual key, so this filter
            // still works when the virtual key conversion fails.
            Boolean IsValidCharacterProducingKey(Int32 kc) =>
                kc switch
                {
                    6 => true,
                    9 => true,
                    8 => true,
                    25 => true,
                    26 => true,
                    27 => true,
                    28 => true,
                    29 => true,
                    30 => true,
                    31 => true,
                    32 => true,
                    34 => true,
                    35 => true,
                    36 => true,
                    38 => true,
                    40 => true,
                    42 => true,
                    43 => true,
                    44 => true,
                    45 => true,
                    46 => true,
                    47 => true,
                    48 => true,
                    49 => true,
                    50 => true,
                    51 => true,
                    52 => true,
                    53 => true,
                    54 => true,
                    55 => true,
                    _ => false
                };

            // The result of the layout conversion is ignored. If the scan-code conversion then
            // fails, the marker checks are skipped but the text path below still runs.
            VirtualKeyCodesConverter.TryConvertMacLayoutIdToWinLayoutId(e.KeyboardLayoutId, out var keyboardLayoutId);
            if (VirtualKeyCodesConverter.TryConvertScanCodeToVirtualKeyCode((UInt32)e.KeyCode, keyboardLayoutId, out var virtualKeyCode))
            {
                var modifiers = ParseModifierFlags(e.ModifierFlags);

                // Period gives the continue marker only with Win held; plain period goes on to the
                // text path.
                if (virtualKeyCode == VirtualKeyCode.OemPeriod && modifiers.HasFlag(ModifierKey.Win))
                {
                    this.CharacterRecorded?.Invoke(this, new NativeKeyboardUnicodeCharacterEventArgs(ContinueCharacter));
                    return;
                }

                // Minus with Win gives the pause marker and ends handling, while plain minus falls
                // through to the text path.
                if (virtualKeyCode == VirtualKeyCode.OemMinus && modifiers.HasFlag(ModifierKey.Win))
                {
                    this.CharacterRecorded?.Invoke(this, new NativeKeyboardUnicodeCharacterEventArgs(PauseCharacter));
                    return;
                }
            }

            // Empty strings and strings that start with a control character are rejected before
            // indexing, so Characters[0] is never read on an empty string, and only that first
            // char is raised.
            if (!(String.IsNullOrEmpty(e.Characters) || Char.IsControl(e.Characters[0])) && IsValidCharacterProducingKey(e.KeyCode))
            {
                this.CharacterRecorded?.Invoke(this, new NativeKeyboardUnicodeCharacterEventArgs(e.Characters[0]));
            }
            else
            {
                // Reached for empty or control-character output and for key codes not in the
                // accepted set; nothing is raised.
                Tracer.Trace($"This is a special character (keycode) that cannot be represented by UTF-16. Character identifier not implemented.");
            }
        }
    }
}
