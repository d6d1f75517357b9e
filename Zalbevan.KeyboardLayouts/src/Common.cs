using System;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;

namespace Zalbevan
{
    internal static class Common
    {
        private const String DefaultFileName = "default.html";

        public static String OutputDirectoryPath { get; }

        public static String RootDirectoryPath { get; }

        public static String DefaultFilePath { get; }

        static Common()
        {
            // For an assembly in folder D, the paths become D/ScanCodesAndVirtualKeyCodes,
            // D/ScanCodesAndVirtualKeyCodes/kbdlayout.info and that folder's default.html.
            OutputDirectoryPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "ScanCodesAndVirtualKeyCodes");
            RootDirectoryPath =  Path.Combine(OutputDirectoryPath, "kbdlayout.info");
            DefaultFilePath = Path.Combine(RootDirectoryPath, DefaultFileName);
        }

        public static String GetDefaultFilePath(String keyboardLayoutId)
        {
            return GetFilePath(keyboardLayoutId, DefaultFileName);
        }

        public static String GetFilePath(String keyboardLayoutId, String fileName)
        {
            return Path.Combine(RootDirectoryPath, keyboardLayoutId, fileName);
        }

        /// <summary>
        /// Searches only between the first occurrence of startText and the first of endText; if endText
        /// comes before the end of startText, the length is negative and Substring throws.
        /// </summary>
        public static Boolean TryGetSubstringMatches(String text, String startText, String endText, String pattern, out MatchCollection matches)
        {
            Int32 startIndex = text.IndexOf(startText);
            Int32 endIndex = text.IndexOf(endText);

            if (startIndex < 0 || endIndex < 0)
            {
                matches = null;
                return false;
            }

            // Skipping past startText keeps the marker itself out of the searched text: for text
            // "AxxB" with start "A" and end "B", startIndex goes from 0 to 1 and the substring is
            // "xx".
            startIndex += startText.Length;
            text = text.Substring(startIndex, endIndex - startIndex);
            matches = Regex.Matches(text, pattern);
            return true;
        }

        public static Boolean TryParseMainPage(String html, out MatchCollection matches)
        {
            // Group 1 captures the hexadecimal layout ID from the link and group 2 its display
            // name; callers read them by those indexes.
            if (Common.TryGetSubstringMatches(html, "By KLID or layout name", "By driver file name or description", "<a href=\"/([0-9A-Fa-f]+)/\">(.+)</a>", out matches))
            {
                return true;
            }

            Console.WriteLine("Cannot parse main page");
            matches = null;
            return false;
        }

        public static String GetKeyboardLayoutVersion(String html)
        {
            // When no version item is found, the failed match yields an empty string, not null.
            return Regex.Match(html, "<li class=\"this\">(\\d+\\.\\d+\\.\\d+\\.\\d+)</li>").Groups[1].Value;
        }
    }
}
