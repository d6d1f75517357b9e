/*
 * Converts between hardware scan codes and virtual key codes for a given keyboard layout id, using
 * two lookup arrays shared by both conversion directions. Each public conversion first calls
 * CheckKeyboardLayout, which rebuilds both arrays from the layout's table only when the requested
 * id differs from the one last loaded. On Macintosh, each table entry is first translated into a
 * Mac key code. A separate helper maps Mac layout ids to Windows ids and confirms that a table
 * exists for the result.
 */
namespace Zalbevan
{
    using System;
    using System.Collections.Generic;

    public static partial class VirtualKeyCodesConverter
    {
        private const Int32    TableSize         = 256;
        public const  Int32    DefaultLayoutIdWin = 1033;
        public const  Int32    DefaultLayoutIdMac = 0;

        /// <summary>
        /// Id of the layout whose data currently fills both lookup arrays. CheckKeyboardLayout
        /// compares against it to skip rebuilding.
        /// </summary>
        private static Int32 _currentKeyboardLayoutId;

        private static readonly VirtualKeyCode[] _scanCodesToVirtualKeyCodes;
        private static readonly UInt32[]         _virtualKeyCodesToScanCodes;
        /// <summary>
        /// Marks virtual key codes with no scan code in the reverse array.
        /// </summary>
        private static readonly UInt32           _invalidScanCode;

        private static readonly Byte[] _scanCodesToKeyCodes00;
        private static readonly Byte[] _scanCodesToKeyCodesE0;

        private static readonly Dictionary<String, Int32>      _macLayoutIdToWinLayoutId;

        public static Boolean TryConvertScanCodeToVirtualKeyCode(UInt32 scanCode, Int32 keyboardLayoutId, out VirtualKeyCode virtualKeyCode)
        {
            if (CheckKeyboardLayout(keyboardLayoutId) && scanCode < _scanCodesToVirtualKeyCodes.Length)
            {
                virtualKeyCode = _scanCodesToVirtualKeyCodes[scanCode];
                // Cleared slots hold zero, so a scan code that no virtual key claimed reports
                // failure.
                return (Int32)virtualKeyCode is not 0;
            }

            Tracer.Warning($"Failed to convert scan code 0x{scanCode:X4} to virtual key codes, on layout 0x{keyboardLayoutId:X8}");
            virtualKeyCode = default;
            return false;
        }

        public static Boolean TryConvertVirtualKeyCodeToScanCode(VirtualKeyCode virtualKeyCode, Int32 keyboardLayoutId, out UInt32 scanCode)
        {
            Int32 keyCode = (Int32)virtualKeyCode;
            // Negative codes are rejected before they can be used as an index.
            if (CheckKeyboardLayout(keyboardLayoutId) && keyCode >= 0 && keyCode < _virtualKeyCodesToScanCodes.Length)
            {
                scanCode = _virtualKeyCodesToScanCodes[keyCode];
                return scanCode != _invalidScanCode;
            }

            Tracer.Warning($"Failed to convert virtual key code 0x{(Int32)virtualKeyCode:X2} to scan code, on layout 0x{keyboardLayoutId:X8}");
            scanCode = 0;
            return false;
        }

        private static Boolean CheckKeyboardLayout(Int32 keyboardLayoutId)
        {
            if (_currentKeyboardLayoutId == keyboardLayoutId)
            {
                return true;
            }

            // An unknown id falls back to the DefaultLayoutIdWin table. The requested id is still
            // recorded at the end, so later calls with that id reuse the fallback data.
            if (!_tables.TryGetValue(keyboardLayoutId, out var table) 
                && !_tables.TryGetValue(DefaultLayoutIdWin, out table))
            {
                Tracer.Error("Cannot load table for US keyboard layout");
                return false;
            }

            _scanCodesToVirtualKeyCodes.Fill(default);
            _virtualKeyCodesToScanCodes.Fill(_invalidScanCode);

            // When two virtual keys share a scan code, the higher virtual key code is written last
            // and wins in the scan-to-virtual array.
            for (Int32 virtualKeyCode = 0; virtualKeyCode < TableSize; virtualKeyCode++)
            {
                var scanCode = table[virtualKeyCode];

                if (Helpers.IsMacintosh())
                {
                    scanCode = ScanCodeToKeyCode(scanCode);
                }

                _scanCodesToVirtualKeyCodes[scanCode] = (VirtualKeyCode)virtualKeyCode;
                _virtualKeyCodesToScanCodes[virtualKeyCode] = scanCode;
            }

            _currentKeyboardLayoutId = keyboardLayoutId;

            return true;
        }

        private static UInt16 ScanCodeToKeyCode(UInt16 scanCode)
        {
            // The scan code is split into a prefix byte and a code byte. For example, 0xE01D gives
            // highByte 0xE0 and lowByte 0x1D, so it is looked up in the E0 table. Any prefix other
            // than 0x00, 0xE0 or 0xE1 yields 0xFF.
            var lowByte = (Byte)(scanCode & 0xFF);
            var highByte = (Byte)((scanCode >> 8) & 0xFF);
            var keyCode = highByte switch
            {
                0x00 => _scanCodesToKeyCodes00[lowByte],
                0xE0 => _scanCodesToKeyCodesE0[lowByte],
                0xE1 => (UInt16)0x71, // Special case for F15
                _    => (UInt16)0xFF
            };
            return keyCode;
        }
        public static Boolean TryConvertMacLayoutIdToWinLayoutId(String layoutIdMac, out int layoutIdWin)
        {
            layoutIdWin = VirtualKeyCodesConverter.DefaultLayoutIdWin;
            if (!_macLayoutIdToWinLayoutId.TryGetValue(layoutIdMac, out layoutIdWin))
            {
                Tracer.Warning($"Failed to convert Mac Layout ID {layoutIdMac} to Win Layout ID due to missing definition.");
                return false;
            }

            // When this fails, layoutIdWin still holds the mapped id even though no table can be
            // loaded for it.
            if (!_tables.ContainsKey(layoutIdWin))
            {
                // Mapping from Mac to Win layout ID was found, but layout data cannot be loaded from generated tables.
                Tracer.Warning($"Failed to retreive Win layout data from generated tables, by ID {layoutIdWin}.");
                return false;
            }

            // Found mapping from Mac Layout ID to Win Layout ID and retreived layout data from the generated tables.
            return true;
        }
    }
}
