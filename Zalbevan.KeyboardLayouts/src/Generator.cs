/*
 * Writes one scan-code table per keyboard layout from files saved by the downloader. GenerateAll
 * reads layout IDs from the registry, and IDs with display names from the saved main page. It then
 * writes tables for registry layouts in registry order, followed by tables for page layouts absent
 * from the registry. For each layout, WriteTable reads the saved version and processing.xml, and
 * TryGetTable maps virtual key codes to scan codes. The shared Writer receives every table between
 * one header and one footer.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Text.RegularExpressions;

namespace Zalbevan
{
    internal class Generator
    {
        /// <summary>
        /// Counts the tables written in the current run. It is reset at the start of GenerateAll
        /// and shared by both write passes, so the first message reports registry layouts and the
        /// second reports the total.
        /// </summary>
        private Int32 _layoutsWritten;

        public void GenerateAll()
        {
            //
            // Get available keyboard layouts
            //

            _layoutsWritten = 0;
            String[] keyboardLayoutIds;

            // Each subkey name under this registry key is taken as a layout ID to look up in the
            // parsed main page.
            using (var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Keyboard Layouts"))
            {
                keyboardLayoutIds = key.GetSubKeyNames();
                Console.WriteLine($"{keyboardLayoutIds.Length} keyboard layouts available");
            }

            //
            // Parse main page for keyboard layout IDs and display names
            //

            var html = File.ReadAllText(Common.DefaultFilePath);

            if (!Common.TryParseMainPage(html, out var sourceMatches))
            {
                return;
            }

            Console.WriteLine($"{sourceMatches.Count} keyboard layouts found");

            var keyboardLayouts = new DictionaryNoCase<String>();

            for (var i = 0; i < sourceMatches.Count; i++)
            {
                var match = sourceMatches[i];
                var id = match.Groups[1].Value;
                var displayName = match.Groups[2].Value;
    
                keyboardLayouts[id] = displayName;
            }

            Console.WriteLine($"{keyboardLayouts.Count} keyboard layouts parsed");

            //
            // Write scan code and virtual key code tables to file
            //

            using (var writer = new Writer())
            {
                writer.WriteHeader();

                foreach (var keyboardLayoutId in keyboardLayoutIds)
                {
                    // A registry layout absent from the main page, or a layout whose table fails
                    // to parse, ends generation at once, before the footer is written.
                    if (!keyboardLayouts.TryGetValue(keyboardLayoutId, out var displayName))
                    {
                        Console.WriteLine("Keyboard layout not found: 0x" + keyboardLayoutId);
                        return;
                    }

                    if (!this.WriteTable(writer, keyboardLayoutId, displayName))
                    {
                        return;
                    }
                }

                Console.WriteLine($"{_layoutsWritten} available keyboard layouts written");

                // In the second pass, layouts listed on the page but not in the registry are
                // written in the order the dictionary enumerates them.
                foreach (var pair in keyboardLayouts)
                {
                    if (!keyboardLayoutIds.ContainsNoCase(pair.Key))
                    {
                        if (!this.WriteTable(writer, pair.Key, pair.Value))
                        {
                            return;
                        }
                    }
                }

                writer.WriteFooter();
            }

            Console.WriteLine($"{_layoutsWritten} total keyboard layouts written");
        }

        private Boolean WriteTable(Writer writer, String keyboardLayoutId, String keyboardLayoutDisplayName)
        {
            var html = IoHelpers.ReadTextFile(Common.GetDefaultFilePath(keyboardLayoutId));

            var keyboardLayoutVersion = Common.GetKeyboardLayoutVersion(html);

            Console.WriteLine($"    0x{keyboardLayoutId} - '{keyboardLayoutDisplayName}' - {keyboardLayoutVersion}");

            // The variable is reused and now holds the layout's processing.xml, whose PK elements
            // give the key mapping.
            html = IoHelpers.ReadTextFile(Common.GetFilePath(keyboardLayoutId, "processing.xml"));

            if (!this.TryGetTable(html, out var vkcToSc))
            {
                return false;
            }

            writer.WriteOneTable(keyboardLayoutId, keyboardLayoutDisplayName, keyboardLayoutVersion, vkcToSc);

            _layoutsWritten++;
            return true;
        }

        private Boolean TryGetTable(String html, out UInt16[] vkcToSc)
        {
            // The array is indexed by the numeric value of the virtual key code, and entries with
            // no PK element stay 0.
            vkcToSc = new UInt16[256];

            // <PK VK="VK_RETURN" SC="1c"/>
            var matchesPk = Regex.Matches(html, "<PK VK=\"(.+)\" +SC=\"([0-9A-Fa-f]+)\"");

            for (var i = 0; i < matchesPk.Count; i++)
            {
                var groups = matchesPk[i].Groups;

                if (!Enum.TryParse<VirtualKeyCodes>(groups[1].Value, out var vkc) ||
                    !StringExtensions.TryParseHex(groups[2].Value, out var scanCode))
                {
                    Console.WriteLine($"Cannot parse '{groups[0].Value}'");
                    return false;
                }

                // Only the first PK element for a virtual key is kept: for <PK VK="VK_RETURN"
                // SC="1c"/>, slot VK_RETURN becomes 0x1c unless it is already nonzero.
                if (vkcToSc[(Int32)vkc] == 0)
                {
                    vkcToSc[(Int32)vkc] = (UInt16)scanCode;
                }
            }

            //
            // Modifier keys
            //

            vkcToSc[(Int32)VirtualKeyCodes.VK_SHIFT] = 0x002a;
            // These fixed values overwrite whatever the PK elements gave for VK_SHIFT, VK_CONTROL
            // and VK_MENU.
            vkcToSc[(Int32)VirtualKeyCodes.VK_CONTROL] = 0x001d;
            vkcToSc[(Int32)VirtualKeyCodes.VK_MENU] = 0x0038;

            //
            // Numeric keypad
            //

            Int32[] keyPadScanCodes =
            {
                0x052, 0x04f, 0x050, 0x051, 0x04b,
                0x04c, 0x04d, 0x047, 0x048, 0x049
            };

            // Slot VK_NUMPAD0 + i gets keyPadScanCodes[i], so i = 0 sets 0x52 and i = 7 sets 0x47;
            // these values override the parsed ones.
            for (var i = 0; i <= 9; i++)
            {
                vkcToSc[i + (Int32)VirtualKeyCodes.VK_NUMPAD0] = (UInt16)keyPadScanCodes[i];
            }

            vkcToSc[(Int32)VirtualKeyCodes.VK_DECIMAL] = 0x0053;

            return true;
        }
    }
}
