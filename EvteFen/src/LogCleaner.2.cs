/*
 * Cleans two log directories, each given an integer setting read from embedded data. A holder
 * struct passes a regex match by reference for parsing its numeric groups.
 */
using System;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

internal static partial class LogCleaner
{
    public static void Clean()
    {
        LogCleaner.CleanServiceLogDirectory(EmbeddedData.GetIntValue(180));
        LogCleaner.CleanDevioLogDirectory(EmbeddedData.GetIntValue(13));
    }

    private static Boolean TryGetMatchedInt32Value(Int32 matchGroupIndex, out Int32 value, ref RegexMatchHolder matchContext)
    {
        // Returns false for group text that is not numeric or is out of Int32 range.
        return Int32.TryParse(matchContext.regexMatch.Groups[matchGroupIndex].Value, out value);
    }

    [StructLayout(LayoutKind.Auto)]
    private struct RegexMatchHolder
    {
        public Match regexMatch;
    }
}
