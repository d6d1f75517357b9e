// Stand-in for macOS's iconutil command-line tool ("iconutil -c iconset <file.icns> -o <folder.iconset>"), which
// NSTask's stand-in runs in place of the tool: it writes the PNG images of an .icns file into the iconset folder
// under iconutil's names (icon_128x128.png, icon_16x16@2x.png ...).
namespace MacFrameworks
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Text;

    public static class IconUtil
    {
        // The icns element types that hold PNG data, and their iconset names.
        private static readonly Dictionary<String, String> PngElementNames = new Dictionary<String, String>
        {
            ["icp4"] = "icon_16x16", ["icp5"] = "icon_32x32", ["icp6"] = "icon_64x64",
            ["ic07"] = "icon_128x128", ["ic08"] = "icon_256x256", ["ic09"] = "icon_512x512",
            ["ic10"] = "icon_512x512@2x", ["ic11"] = "icon_16x16@2x", ["ic12"] = "icon_32x32@2x",
            ["ic13"] = "icon_128x128@2x", ["ic14"] = "icon_256x256@2x"
        };

        private static readonly Byte[] PngSignature = { 0x89, 0x50, 0x4E, 0x47 };

        /// <summary>Runs the command's words; the exit code, with the tool's error text.</summary>
        public static Int32 Run(IList<String> words, out String error)
        {
            error = "";
            // The stub takes its source only from the word right after "-c iconset" and fails
            // without "-o"; the real iconutil treats "-o" as optional and then names the output
            // after the input file.
            var source = words.Count > 3 && words[1] == "-c" && words[2] == "iconset" ? words[3] : null;
            var outputIndex = words.IndexOf("-o");
            if (source == null || outputIndex < 0 || outputIndex + 1 >= words.Count)
            {
                error = "Usage: iconutil -c iconset <file.icns> -o <folder.iconset>\n";
                return 1;
            }

            Byte[] bytes;
            try
            {
                bytes = File.ReadAllBytes(source);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                error = $"{source}: {ex.Message}\n";
                return 1;
            }

            if (bytes.Length < 8 || Encoding.ASCII.GetString(bytes, 0, 4) != "icns")
            {
                error = $"{source}: Invalid Icon.\n";
                return 1;
            }

            var folder = words[outputIndex + 1];
            Directory.CreateDirectory(folder);
            for (var offset = 8; offset + 8 <= bytes.Length;)
            {
                var type = Encoding.ASCII.GetString(bytes, offset, 4);
                var length = (bytes[offset + 4] << 24) | (bytes[offset + 5] << 16) | (bytes[offset + 6] << 8) | bytes[offset + 7];
                if (length < 8 || offset + length > bytes.Length)
                {
                    break;
                }

                if (PngElementNames.TryGetValue(type, out var name) && length > 12 && bytes.AsSpan(offset + 8, 4).SequenceEqual(PngSignature))
                {
                    File.WriteAllBytes(Path.Combine(folder, name + ".png"), bytes.AsSpan(offset + 8, length - 8).ToArray());
                }

                offset += length;
            }

            return 0;
        }

        /// <summary>The words of a shell command line: blanks separate them, single quotes keep text as it is.</summary>
        public static List<String> SplitShellWords(String commandLine)
        {
            var words = new List<String>();
            var word = new StringBuilder();
            var inWord = false;
            for (var i = 0; i < commandLine.Length; i++)
            {
                var c = commandLine[i];
                if (c == '\'')
                {
                    var end = commandLine.IndexOf('\'', i + 1);
                    end = end < 0 ? commandLine.Length : end;
                    word.Append(commandLine, i + 1, end - i - 1);
                    i = end;
                    inWord = true;
                }
                else if (c == '\\' && i + 1 < commandLine.Length)
                {
                    word.Append(commandLine[++i]);
                    inWord = true;
                }
                else if (Char.IsWhiteSpace(c))
                {
                    if (inWord)
                    {
                        words.Add(word.ToString());
                        word.Clear();
                        inWord = false;
                    }
                }
                else
                {
                    // Double quotes fall to this branch and stay in the word, unlike bash, which
                    // removes them and keeps the quoted text, blanks included, as one word.
                    word.Append(c);
                    inWord = true;
                }
            }

            if (inWord)
            {
                words.Add(word.ToString());
            }

            return words;
        }
    }
}
