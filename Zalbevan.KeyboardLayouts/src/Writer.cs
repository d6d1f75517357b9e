/*
 * Generates a C# source file holding a partial class whose dictionary maps each keyboard layout id
 * to a 256-entry array of scan codes indexed by virtual key code. Call WriteHeader first: it
 * creates the file and leaves the dictionary initializer open. Then call WriteOneTable once per
 * layout, and finally WriteFooter, which closes the braces and releases the stream. The
 * StreamWriter field is the only state the three calls share.
 */
namespace Zalbevan
{
    using System;
    using System.IO;
    using System.Runtime.InteropServices;
    using Microsoft.Win32;

    // Writes the output file

    internal class Writer : IDisposable
    {
        /// <summary>
        /// Null before WriteHeader and after WriteFooter or Dispose; WriteOneTable and WriteFooter
        /// assume it is open.
        /// </summary>
        private StreamWriter _writer;

        public void Dispose()
        {
            this._writer?.Dispose();
            this._writer = null;
        }

        public void WriteHeader()
        {
            var outputFirstPath = Path.Combine(Common.OutputDirectoryPath, "VirtualKeyCodesConverter.Tables.cs");
            // Any earlier output is deleted so the new file starts empty.
            IoHelpers.DeleteFile(outputFirstPath);

            this._writer = new StreamWriter(outputFirstPath);

            // These registry values only label the generated header; when a value is absent, the
            // default given here is printed instead.
            var major = (Int32)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CurrentMajorVersionNumber", 0);
            var minor = (Int32)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CurrentMinorVersionNumber", 0);
            var build = (String)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CurrentBuildNumber", "0");
            var revision = (Int32)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "UBR", 0);

            this._writer.WriteLine($"// Generated {DateTime.UtcNow.ToString("s")} UTC on {RuntimeInformation.OSDescription.Trim()} ({major}.{minor}.{build}.{revision})");
            this._writer.WriteLine();
            this._writer.WriteLine("namespace Zalbevan");
            this._writer.WriteLine("{");
            this._writer.WriteLine("    using System;");
            this._writer.WriteLine("    using System.Collections.Generic;");
            this._writer.WriteLine();
            this._writer.WriteLine("    partial class VirtualKeyCodesConverter");
            this._writer.WriteLine("    {");
            this._writer.WriteLine("        // These tables define conversion from virtual key codes to scan codes for all known keyboard layouts");
            this._writer.WriteLine();
            // The initializer is left open on purpose so that WriteOneTable entries land inside
            // it.
            this._writer.WriteLine("        private static readonly Dictionary<Int32, UInt16[]> _tables = new Dictionary<Int32, UInt16[]>()");
            this._writer.WriteLine("        {");
        }

        public void WriteFooter()
        {
            this._writer.WriteLine();
            this._writer.WriteLine("        };");
            this._writer.WriteLine("    }");
            this._writer.WriteLine("}");
            // Disposing flushes the file, and clearing the field makes a later Dispose call do
            // nothing.
            this._writer.Dispose();
            this._writer = null;
        }

        public void WriteOneTable(String keyboardLayoutId, String keyboardLayoutDisplayName, String keyboardLayoutVersion, UInt16[] scanCodes)
        {
            // Uppercasing keeps the hex ids uniform in both the comment and the key literal.
            keyboardLayoutId = keyboardLayoutId.ToUpperInvariant();

            this._writer.WriteLine();
            this._writer.WriteLine($"            // 0x{keyboardLayoutId} - '{keyboardLayoutDisplayName}' - '{keyboardLayoutVersion}'");
            this._writer.WriteLine();
            this._writer.WriteLine("            {");
            this._writer.WriteLine("                0x" + keyboardLayoutId + ",");
            this._writer.WriteLine("                new UInt16[TableSize]");
            this._writer.Write("                {  //            0       1       2       3       4       5       6       7       8       9       A       B       C       D       E       F");

            // The scanCodes array must hold at least 256 entries, or indexing throws.
            for (var i = 0u; i < 256; i++)
            {
                var scanCode = scanCodes[i];

                // ExtraKeys detection
                {
                    // An extended key whose code has only a low byte gets 0xE0 as its high byte;
                    // for example 0x0048 becomes 0xE048.
                    if ((((VirtualKeyCode)i).IsExtendedKey() == true) && (scanCode & 0xFF00) == 0 && (scanCode & 0x00FF) != 0)
                    {
                        scanCode |= 0xE000;
                    }
                }

                if ((i % 16) == 0)
                {
                    this._writer.WriteLine();
                    this._writer.Write($"                   /* 0x{((i / 16) * 16):X02} */");
                }

                this._writer.Write($" 0x{scanCode:X04},");
            }

            this._writer.WriteLine();
            this._writer.WriteLine("                }");
            this._writer.WriteLine("            },");
        }
    }
}
