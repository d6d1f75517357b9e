/*
 * Extension methods for strings, string collections, arrays and byte arrays that compare
 * ordinally, either ignoring case (NoCase) or exactly (Exactly). Most of them return false, -1, an
 * empty string or null for null input instead of throwing. The collection helpers are built on the
 * single-string EqualsNoCase: ContainsNoCase underlies AddUniqueNoCase, which AddRangeUniqueNoCase
 * repeats for each new value. The rest shape text for display and logs, parse or format
 * hexadecimal, validate arguments, and hash text or bytes with the same multiply-and-add loop.
 */
namespace Zalbevan
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Text;

    // Also compiled by link into 002 (net48): depends on no other shared type.

    /// <summary>String helpers; "NoCase" compares ordinally, ignoring case.</summary>
    public static class StringExtensions
    {
        /// <summary>
        /// The invariant culture, used by TryParseHex and FirstCharToUpper so that results do not
        /// depend on the machine's locale.
        /// </summary>
        public static CultureInfo CultureInfo => CultureInfo.InvariantCulture;

        /// <summary>
        /// Two nulls are equal, and null never equals a non-null string.
        /// </summary>
        public static Boolean EqualsNoCase(this String value, String other) => String.Equals(value, other, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Upper-cases both characters with invariant rules before comparing, so 'a' equals 'A'.
        /// </summary>
        public static Boolean EqualsNoCase(this Char value, Char other) => Char.ToUpperInvariant(value) == Char.ToUpperInvariant(other);

        public static Boolean IsNullOrEmpty(this String value) => String.IsNullOrEmpty(value);

        /// <summary>
        /// Follows String.Compare: null sorts before any string, and only the sign of the result is
        /// meaningful.
        /// </summary>
        public static Int32 CompareToNoCase(this String value, String other) => String.Compare(value, other, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// A null value or a null prefix gives false instead of an exception.
        /// </summary>
        public static Boolean StartsWithNoCase(this String value, String prefix) => value != null && prefix != null && value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);

        public static Boolean EndsWithNoCase(this String value, String suffix) => value != null && suffix != null && value.EndsWith(suffix, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Returns -1 when either side is null. An empty part is found at index 0 of any non-null
        /// value.
        /// </summary>
        public static Int32 IndexOfNoCase(this String value, String part) => value == null || part == null ? -1 : value.IndexOf(part, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Because an empty part is found at 0, every non-null value contains "", while a null
        /// value contains nothing.
        /// </summary>
        public static Boolean ContainsNoCase(this String value, String part) => value.IndexOfNoCase(part) >= 0;

        /// <summary>
        /// A null sequence gives false; null items are compared like any other, so a null item
        /// matches a null value.
        /// </summary>
        public static Boolean ContainsNoCase(this IEnumerable<String> values, String value) => values != null && values.Any(v => v.EqualsNoCase(value));

        /// <summary>Index of the first item equal to the value ignoring case, or -1.</summary>
        public static Int32 IndexOfNoCase(this IEnumerable<String> values, String value)
        {
            // The index counts items as they are enumerated, so it is only meaningful for an
            // ordered sequence.
            if (values != null)
            {
                var index = 0;
                foreach (var item in values)
                {
                    if (item.EqualsNoCase(value))
                    {
                        return index;
                    }

                    index++;
                }
            }

            return -1;
        }

        /// <summary>Removes every item equal to the value ignoring case; returns how many were removed.</summary>
        public static Int32 RemoveNoCase(this ICollection<String> values, String value)
        {
            if (values == null)
            {
                return 0;
            }

            // A List uses RemoveAll, which removes every match in one pass and returns the count
            // directly.
            if (values is List<String> list)
            {
                return list.RemoveAll(v => v.EqualsNoCase(value));
            }

            // The matches are copied to an array first, so the collection is not changed while it
            // is being enumerated. Each copied item is then removed once through the collection's
            // own Remove.
            var found = values.Where(v => v.EqualsNoCase(value)).ToArray();
            foreach (var item in found)
            {
                values.Remove(item);
            }

            return found.Length;
        }

        /// <summary>
        /// Returns false without adding when any spelling of the value is already present. For
        /// example, adding "HOME" to ["Home"] keeps ["Home"] and returns false.
        /// </summary>
        public static Boolean AddUniqueNoCase(this ICollection<String> values, String value)
        {
            if (values.ContainsNoCase(value))
            {
                return false;
            }

            values.Add(value);
            return true;
        }

        /// <summary>
        /// Each value is checked against the collection as it grows, so duplicates within newValues
        /// are dropped too. A null newValues does nothing.
        /// </summary>
        public static void AddRangeUniqueNoCase(this ICollection<String> values, IEnumerable<String> newValues)
        {
            if (newValues != null)
            {
                foreach (var value in newValues)
                {
                    values.AddUniqueNoCase(value);
                }
            }
        }

        /// <summary>
        /// Null or empty text, or an empty oldValue, is returned unchanged, since an empty search
        /// would match forever.
        /// </summary>
        public static String ReplaceNoCase(this String value, String oldValue, String newValue)
        {
            if (String.IsNullOrEmpty(value) || String.IsNullOrEmpty(oldValue))
            {
                return value;
            }

            var result = new StringBuilder();
            var start = 0;
            Int32 index;
            // The search resumes after each match, so a newValue that contains oldValue is not
            // replaced again. For example, "aXbx" with "x" to "-": a match at 1 appends "a-", a
            // match at 3 appends "b-", and the end appends "", giving "a-b-".
            while ((index = value.IndexOf(oldValue, start, StringComparison.OrdinalIgnoreCase)) >= 0)
            {
                result.Append(value, start, index - start).Append(newValue);
                start = index + oldValue.Length;
            }

            // A null newValue appends nothing, so the matches are removed.
            return result.Append(value, start, value.Length - start).ToString();
        }

        /// <summary>Parses hexadecimal digits, with or without a leading "0x".</summary>
        public static Boolean TryParseHex(String text, out Int32 value)
        {
            // Trims first, so " 0x1F " becomes "1F" and parses to 31. Null stays null and makes
            // TryParse return false.
            text = text?.Trim();
            if (text != null && text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            {
                text = text.Substring(2);
            }

            // AllowHexSpecifier takes no sign, so "-1" fails. Eight digits set the sign bit:
            // "FFFFFFFF" gives -1.
            return Int32.TryParse(text, NumberStyles.AllowHexSpecifier, CultureInfo, out value);
        }

        /// <summary>
        /// Returns the value so the check can be used inline in an assignment.
        /// </summary>
        public static String CheckNullOrEmptyArgument(this String value, String argumentName)
        {
            if (value == null)
            {
                throw new ArgumentNullException(argumentName);
            }

            if (value.Length == 0)
            {
                throw new ArgumentException("Argument is empty", argumentName);
            }

            return value;
        }

        /// <summary>
        /// Like the string check, but only null is refused.
        /// </summary>
        public static T CheckNullArgument<T>(this T value, String argumentName)
            where T : class
            => value ?? throw new ArgumentNullException(argumentName);

        /// <summary>
        /// Ordinal and case-sensitive, the counterparts of the NoCase methods above.
        /// </summary>
        public static Boolean EqualsExactly(this String value, String other) => String.Equals(value, other, StringComparison.Ordinal);

        public static Boolean StartsWithExactly(this String value, String prefix) => value != null && prefix != null && value.StartsWith(prefix, StringComparison.Ordinal);

        public static Boolean EndsWithExactly(this String value, String suffix) => value != null && suffix != null && value.EndsWith(suffix, StringComparison.Ordinal);

        /// <summary>
        /// Null or empty text or oldValue returns the value unchanged. String.Replace is ordinal
        /// here, and a null newValue removes the matches.
        /// </summary>
        public static String ReplaceExactly(this String value, String oldValue, String newValue)
            => String.IsNullOrEmpty(value) || String.IsNullOrEmpty(oldValue) ? value : value.Replace(oldValue, newValue);

        /// <summary>Splits at the separators (a comma if none is given), trimming the parts; null or empty text gives no parts.</summary>
        public static String[] SplitCsv(this String value, params Char[] separators)
            => String.IsNullOrEmpty(value)
                ? new String[0]
                : value.Split(separators == null || separators.Length == 0 ? new[] { ',' } : separators).Select(part => part.Trim()).ToArray();

        /// <summary>Splits at the first separator only: one part if there is none, else two.</summary>
        public static String[] SplitByFirst(this String value, Char separator)
        {
            // A null value throws. "a=b=c" split at '=' gives ["a", "b=c"].
            var index = value.IndexOf(separator);
            return index < 0 ? new[] { value } : new[] { value.Substring(0, index), value.Substring(index + 1) };
        }

        /// <summary>Each line break (CR LF, CR or LF) becomes one space.</summary>
        public static String ReplaceNewLineWithSpaces(this String value)
            => value?.Replace("\r\n", " ").Replace('\r', ' ').Replace('\n', ' ');

        /// <summary>
        /// Every control character except CR and LF is replaced, tab included. For example, "a\tb"
        /// with "?" gives "a?b", and a null replacement drops the character.
        /// </summary>
        public static String RemoveNonPrintableCharacters(this String value, String replacement)
        {
            if (value == null)
            {
                return null;
            }

            var result = new StringBuilder(value.Length);
            foreach (var c in value)
            {
                if (Char.IsControl(c) && c != '\r' && c != '\n')
                {
                    result.Append(replacement);
                }
                else
                {
                    result.Append(c);
                }
            }

            return result.ToString();
        }

        /// <summary>
        /// Only the first character changes, using invariant rules; the rest is kept as it is.
        /// </summary>
        public static String FirstCharToUpper(this String value)
            => String.IsNullOrEmpty(value) ? value : Char.ToUpper(value[0], CultureInfo) + value.Substring(1);

        /// <summary>
        /// Null stays null instead of throwing.
        /// </summary>
        public static String ToLowerSafe(this String value) => value?.ToLowerInvariant();

        /// <summary>The part of the text that exists from startIndex on, at most length characters.</summary>
        public static String SubstringSafe(this String value, Int32 startIndex, Int32 length)
        {
            // A start at or past the end gives "".
            if (value == null || startIndex >= value.Length)
            {
                return "";
            }

            // A negative start is moved to 0 without shortening the length, so "abcdef" with -2
            // and 3 gives "abc". "abcdef" with 4 and 10 gives "ef". A negative length makes
            // Substring throw.
            startIndex = Math.Max(0, startIndex);
            return value.Substring(startIndex, Math.Min(length, value.Length - startIndex));
        }

        /// <summary>True for a usable file name: not empty, no characters that this machine's file system refuses (the
        /// service's own folder names such as "*DefaultMac" are valid here), not "." or "..".</summary>
        public static Boolean IsSafeFileName(this String value)
            => !String.IsNullOrWhiteSpace(value) && value != "." && value != ".." && value.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) < 0;

        /// <summary>The first characters for logs, with "..." when there are more.</summary>
        public static String GetExtract(this String value, Int32 maxLength = 100)
            => value == null ? "" : value.Length <= maxLength ? value : value.Substring(0, maxLength) + "...";

        /// <summary>
        /// Adds each character code, then multiplies by a fixed constant, wrapping modulo 2^64 in
        /// the default unchecked context. The hash is case-sensitive and throws for null.
        /// </summary>
        public static UInt64 GetKnuthHash(this String value)
        {
            var hash = 3074457345618258791UL;
            foreach (var c in value)
            {
                hash += c;
                hash *= 3074457345618258799UL;
            }

            return hash;
        }

        /// <summary>A name for people from an identifier: "MyCoolPlugin" and "my_cool-plugin" give "My Cool Plugin" and "my cool plugin".</summary>
        public static String MakeDisplayName(this String value)
        {
            // Null or empty text is returned as it is.
            if (String.IsNullOrEmpty(value))
            {
                return value;
            }

            var result = new StringBuilder(value.Length + 8);
            for (var i = 0; i < value.Length; i++)
            {
                var c = value[i];
                // Underscores and hyphens become spaces.
                if (c == '_' || c == '-')
                {
                    c = ' ';
                }
                else if (i > 0 && Char.IsUpper(c) && (Char.IsLower(value[i - 1]) || Char.IsDigit(value[i - 1])))
                {
                    // A space goes in before an upper-case letter that follows a lower-case letter
                    // or a digit. "Mp3Player" gives "Mp3 Player", but runs of capitals stay
                    // together, so "XMLFile" stays "XMLFile".
                    result.Append(' ');
                }

                result.Append(c);
            }

            // Splitting and joining on single spaces collapses runs and trims the ends, so "a__b"
            // gives "a b" and "_x" gives "x".
            return String.Join(" ", result.ToString().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
        }

        /// <summary>
        /// Parses ignoring case, then rejects values that are not named members. For example, "42"
        /// parses but fails IsDefined, as does a combination of flags that no single member equals.
        /// </summary>
        public static Boolean TryGetEnumValue<T>(this String value, out T result)
            where T : struct
            => Enum.TryParse(value, true, out result) && Enum.IsDefined(typeof(T), result);
    }

    public static class ArrayExtensions
    {
        /// <summary>
        /// Overwrites every element in place; a null array throws.
        /// </summary>
        public static void Fill<T>(this T[] array, T value)
        {
            for (var i = 0; i < array.Length; i++)
            {
                array[i] = value;
            }
        }

        /// <summary>
        /// The array counterpart of CheckNullOrEmptyArgument for strings, returning the array for
        /// inline use.
        /// </summary>
        public static T[] CheckNullOrEmptyArgument<T>(this T[] array, String argumentName)
        {
            if (array == null)
            {
                throw new ArgumentNullException(argumentName);
            }

            if (array.Length == 0)
            {
                throw new ArgumentException("Array is empty", argumentName);
            }

            return array;
        }

        /// <summary>Both hold the same strings (ignoring case), in any order.</summary>
        public static Boolean SequenceEqualInAnyOrderNoCase(this IEnumerable<String> first, IEnumerable<String> second)
        {
            // Two null sequences are equal; a single null is not.
            if (first == null || second == null)
            {
                return first == null && second == null;
            }

            // Upper-cases and sorts both sides, so duplicates count: ["a","a","b"] and
            // ["a","b","b"] differ. Null items stay null and are compared like any other item.
            var firstSorted = first.Select(s => s?.ToUpperInvariant()).OrderBy(s => s, StringComparer.Ordinal);
            var secondSorted = second.Select(s => s?.ToUpperInvariant()).OrderBy(s => s, StringComparer.Ordinal);
            return firstSorted.SequenceEqual(secondSorted);
        }
    }

    public static class ByteArrayExtensions
    {
        /// <summary>
        /// Two upper-case digits per byte: {0x0A, 0xFF} gives "0A FF". An empty array gives "".
        /// </summary>
        public static String ToHexString(this Byte[] bytes, String separator = " ")
        {
            if (bytes == null)
            {
                return null;
            }

            return String.Join(separator, bytes.Select(b => b.ToString("X2", CultureInfo.InvariantCulture)));
        }

        /// <summary>
        /// Null stays null instead of throwing.
        /// </summary>
        public static String ToBase64String(this Byte[] bytes) => bytes == null ? null : Convert.ToBase64String(bytes);

        /// <summary>A new array: these bytes followed by the others.</summary>
        public static Byte[] Append(this Byte[] bytes, params Byte[][] others) => others.Aggregate((IEnumerable<Byte>)bytes, (all, next) => all.Concat(next)).ToArray();

        /// <summary>
        /// Any null, even both, gives false.
        /// </summary>
        public static Boolean IsEqualTo(this Byte[] bytes, Byte[] other) => bytes != null && other != null && bytes.SequenceEqual(other);

        /// <summary>The first count bytes equal other's count bytes from otherOffset on.</summary>
        public static Boolean IsEqualTo(this Byte[] bytes, Byte[] other, Int32 otherOffset, Int32 count)
            => bytes != null && other != null && bytes.Length >= count && other.Length >= otherOffset + count
                && bytes.Take(count).SequenceEqual(other.Skip(otherOffset).Take(count));

        /// <summary>Reads 4 bytes, most significant first.</summary>
        public static Boolean TryGetBigEndianUInt32(this Byte[] bytes, Int32 offset, out UInt32 value)
        {
            // The out value is 0 whenever the method returns false.
            value = 0;
            if (bytes == null || offset < 0 || bytes.Length < offset + 4)
            {
                return false;
            }

            // Bytes 00 00 01 02 give 258.
            value = ((UInt32)bytes[offset] << 24) | ((UInt32)bytes[offset + 1] << 16) | ((UInt32)bytes[offset + 2] << 8) | bytes[offset + 3];
            return true;
        }

        /// <summary>The first bytes in hexadecimal for logs, with "..." when there are more.</summary>
        public static String GetExtract(this Byte[] bytes, Int32 maxCount = 100)
            => bytes == null ? "" : bytes.Take(maxCount).ToArray().ToHexString() + (bytes.Length > maxCount ? " ..." : "");

        /// <summary>
        /// Uses the same constants as the string hash. For ASCII text, its UTF-8 bytes equal its
        /// character codes, so both give the same hash.
        /// </summary>
        public static UInt64 GetKnuthHash(this Byte[] bytes)
        {
            var hash = 3074457345618258791UL;
            foreach (var b in bytes)
            {
                hash += b;
                hash *= 3074457345618258799UL;
            }

            return hash;
        }

        /// <summary>A copy of count bytes from the offset on (all the rest when count is left out).</summary>
        public static Byte[] SubArray(this Byte[] bytes, Int32 offset, Int32 count = -1)
        {
            // A negative count means everything from the offset to the end; for example, 10 bytes
            // from offset 4 gives 6. A range outside the array makes Array.Copy throw.
            if (count < 0)
            {
                count = bytes.Length - offset;
            }

            var result = new Byte[count];
            Array.Copy(bytes, offset, result, 0, count);
            return result;
        }
    }
}
