namespace Zalbevan
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Security.Cryptography;
    using System.Text;
    using Newtonsoft.Json;

    /// <summary>
    /// Data protected for the current user: AES-GCM with the user's key, a random key kept in the data directory
    /// (readable by the user only), and the caller's entropy bound in as associated data, so that data protected
    /// with one entropy does not open with another. Layout: nonce (12 bytes), tag (16 bytes), cipher text.
    /// </summary>
    public static class ProtectedDataHelper
    {
        public const String KeyFileName = "ProtectedData.key";

        private const Int32 KeySize = 32;

        private const Int32 NonceSize = 12;

        private const Int32 TagSize = 16;

        private static readonly Object KeyLock = new Object();

        public static Byte[] Protect(Byte[] data, Byte[] entropy)
        {
            var nonce = RandomNumberGenerator.GetBytes(NonceSize);
            var tag = new Byte[TagSize];
            var cipherText = new Byte[data.Length];
            using (var aes = new AesGcm(GetUserKey(), TagSize))
            {
                aes.Encrypt(nonce, data, cipherText, tag, entropy);
            }

            return nonce.Concat(tag).Concat(cipherText).ToArray();
        }

        /// <summary>The data; throws CryptographicException if it was changed or protected with another key or entropy.</summary>
        public static Byte[] Unprotect(Byte[] protectedData, Byte[] entropy)
        {
            if (protectedData == null || protectedData.Length < NonceSize + TagSize)
            {
                throw new CryptographicException("The protected data is too short");
            }

            var data = new Byte[protectedData.Length - NonceSize - TagSize];
            using (var aes = new AesGcm(GetUserKey(), TagSize))
            {
                aes.Decrypt(protectedData.AsSpan(0, NonceSize), protectedData.AsSpan(NonceSize + TagSize), protectedData.AsSpan(NonceSize, TagSize), data, entropy);
            }

            return data;
        }

        /// <summary>Writes the object as protected JSON.</summary>
        public static Boolean WriteToFile<T>(T value, String filePath, Byte[] entropy)
        {
            try
            {
                var json = JsonConvert.SerializeObject(value);
                return IoHelpers.WriteBinaryFile(filePath, Protect(Encoding.UTF8.GetBytes(json), entropy));
            }
            catch (Exception ex) when (ex is JsonException || ex is CryptographicException)
            {
                Tracer.Warning(ex, $"Cannot write protected file '{filePath}'");
                return false;
            }
        }

        /// <summary>Reads an object written by WriteToFile; default if the file is missing or cannot be opened.</summary>
        public static T ReadFromFile<T>(String filePath, Byte[] entropy)
        {
            try
            {
                if (File.Exists(filePath))
                {
                    return JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(Unprotect(File.ReadAllBytes(filePath), entropy)));
                }
            }
            catch (Exception ex) when (ex is JsonException || ex is CryptographicException || ex is IOException)
            {
                Tracer.Warning(ex, $"Cannot read protected file '{filePath}'");
            }

            return default;
        }

        private static Byte[] GetUserKey()
        {
            lock (KeyLock)
            {
                var keyFilePath = Path.Combine(Helpers.GetZalbevanDataDirectory(), KeyFileName);
                if (File.Exists(keyFilePath))
                {
                    var key = File.ReadAllBytes(keyFilePath);
                    if (key.Length == KeySize)
                    {
                        return key;
                    }

                    Tracer.Warning($"Key file '{keyFilePath}' is not valid; data protected with it cannot be read any more");
                }

                var newKey = RandomNumberGenerator.GetBytes(KeySize);
                using (var stream = new FileStream(keyFilePath, FileMode.Create, FileAccess.Write))
                {
                    if (!OperatingSystem.IsWindows())
                    {
                        File.SetUnixFileMode(keyFilePath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
                    }

                    stream.Write(newKey, 0, newKey.Length);
                }

                return newKey;
            }
        }
    }

    /// <summary>A no-case dictionary kept in a protected file (see ProtectedDataHelper), saved at each change.</summary>
    public class ProtectedDictionaryNoCase<T>
    {
        private readonly String _filePath;

        private readonly Byte[] _entropy;

        private DictionaryNoCase<T> _values = new DictionaryNoCase<T>();

        public ProtectedDictionaryNoCase(String filePath, Byte[] entropy)
        {
            this._filePath = filePath;
            this._entropy = entropy;
        }

        /// <summary>Reads the values from the file (none if it is missing or cannot be opened).</summary>
        public void Load()
        {
            var values = ProtectedDataHelper.ReadFromFile<Dictionary<String, T>>(this._filePath, this._entropy);
            lock (this)
            {
                this._values = values == null ? new DictionaryNoCase<T>() : new DictionaryNoCase<T>(values);
            }
        }

        public Boolean TryGetValue(String key, out T value)
        {
            lock (this)
            {
                return this._values.TryGetValueSafe(key, out value);
            }
        }

        public String[] GetKeys()
        {
            lock (this)
            {
                return this._values.Keys.ToArray();
            }
        }

        public Boolean SetValue(String key, T value)
        {
            lock (this)
            {
                this._values[key] = value;
                return this.Save();
            }
        }

        public Boolean RemoveValue(String key)
        {
            lock (this)
            {
                return this._values.Remove(key) && this.Save();
            }
        }

        private Boolean Save() => ProtectedDataHelper.WriteToFile(this._values, this._filePath, this._entropy);
    }
}
