namespace Zalbevan
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Text;

    /// <summary>
    /// Keeps a text file from being read or edited by hand (not from a determined reader): the UTF-8 text is
    /// mixed with a byte stream made from the numeric key, behind a short header. The same key reads it back.
    /// </summary>
    public static class SimpleEncryption
    {
        private static readonly Byte[] Header = Encoding.ASCII.GetBytes("ZSE1");

        public static void WriteToFile(String text, String filePath, UInt32 key)
        {
            var data = Encoding.UTF8.GetBytes(text ?? "");
            Mix(data, key);
            IoHelpers.EnsureFileDirectoryExists(filePath);
            File.WriteAllBytes(filePath, Header.Concat(data).ToArray());
        }

        /// <summary>The text of a file written by WriteToFile with the same key; throws if the file is not one.</summary>
        public static String ReadStringFromFile(String filePath, UInt32 key)
        {
            var bytes = File.ReadAllBytes(filePath);
            if (bytes.Length < Header.Length || !bytes.Take(Header.Length).SequenceEqual(Header))
            {
                throw new InvalidDataException($"'{filePath}' is not a file written by {nameof(SimpleEncryption)}");
            }

            var data = bytes.Skip(Header.Length).ToArray();
            Mix(data, key);
            return Encoding.UTF8.GetString(data);
        }

        // XOR with an xorshift32 stream seeded by the key (0 would stay 0, so it gets a fixed seed).
        private static void Mix(Byte[] data, UInt32 key)
        {
            var state = key == 0 ? 0x9E3779B9u : key;
            for (var i = 0; i < data.Length; i++)
            {
                state ^= state << 13;
                state ^= state >> 17;
                state ^= state << 5;
                data[i] ^= (Byte)state;
            }
        }
    }

    public static class TimeoutConstants
    {
        /// <summary>How long a helper program may take to report its start (the user may be asked for rights first).</summary>
        public static readonly TimeSpan ServiceStartTimeout = TimeSpan.FromSeconds(60);
    }
}
