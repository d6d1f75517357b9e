/*
 * Reads numeric constants and typed arrays out of encoded binary data. The four typed index
 * getters read from one shared ArrayStore instance. That instance is built once by the static
 * initializer: it opens a manifest resource whose name comes from DecodeString, passes the stream
 * through StreamDecoder.Decode, and fills four arrays. DeserializeArray handles a caller-supplied
 * buffer instead, running it through the same decoder and then ReadArray.
 */
using System;
using System.IO;
using System.Reflection;

internal class EmbeddedData
{
    /// <summary>
    /// Throws NullReferenceException if the stored count for this array was zero or negative,
    /// because Load then leaves the array null.
    /// </summary>
    public static Int32 GetIntValue(Int32 index) => ArrayStore.Instance.IntValues[index];
    public static Int64 GetLongValue(Int32 index) => ArrayStore.Instance.LongValues[index];
    public static Single GetFloatValue(Int32 index) => ArrayStore.Instance.FloatValues[index];
    public static Double GetDoubleValue(Int32 index) => ArrayStore.Instance.DoubleValues[index];
    public static Array DeserializeArray(Byte[] data) {
        // The using block disposes the decoded stream once ReadArray has read the array.
        using (var stream = StreamDecoder.Decode(new MemoryStream(data))) {
            return ArrayStore.ReadArray(stream);
        }
    }

    public static String DecodeString() {
        var chars = "êáêÉÌ".ToCharArray();
        var index = chars.Length;
        // Each character is XORed with the same key, walking from the last character to the first.
        while (--index >= 0) {
            chars[index] ^= '\x85';
        }
        return new(chars);
    }

    private delegate String StringProvider();

    private sealed class ArrayStore
    {
        /// <summary>
        /// This must stay declared before Instance, because the Instance initializer calls
        /// resourceName() and would find it null otherwise.
        /// </summary>
        private static readonly StringProvider resourceName = new StringProvider(DecodeString);
        public static readonly ArrayStore Instance = new();
        internal Int32[] IntValues;
        internal Int64[] LongValues;
        internal Single[] FloatValues;
        internal Double[] DoubleValues;
        private ArrayStore() {
            var stream = StreamDecoder.Decode(Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName()));
            Load(stream);
        }

        private void Load(Stream stream) {
            Int32 count;
            var reader = new BinaryReader(stream);
            // Each stored count is XORed with its own key, and each section is read in this fixed
            // order. For example, a stored word equal to 1038842196 XOR 3 gives a count of 3, and
            // the next three values fill indices 2, 1 and 0.
            count = reader.ReadInt32() ^ 1038842196;
            if (count > 0) {
                IntValues = new Int32[count];
                // Elements are filled from the last index down, so the stream holds them in
                // reverse order.
                for (count -= 1; count >= 0; --count) {
                    IntValues[count] = reader.ReadInt32() ^ 1066338118;
                }
            }
            count = reader.ReadInt32() ^ 848903999;
            if (count > 0) {
                LongValues = new Int64[count];
                for (count -= 1; count >= 0; --count) {
                    // The key is a positive 64-bit constant below 2^32, so only the low 32 bits of
                    // each long are flipped.
                    LongValues[count] = reader.ReadInt64() ^ 699713199L;
                }
            }
            count = reader.ReadInt32() ^ 507183789;
            if (count > 0) {
                FloatValues = new Single[count];
                for (count -= 1; count >= 0; --count) {
                    // Float and double values are read as stored, with no XOR.
                    FloatValues[count] = reader.ReadSingle();
                }
            }
            count = reader.ReadInt32() ^ 657935789;
            if (count > 0) {
                DoubleValues = new Double[count];
                for (count -= 1; count >= 0; --count) {
                    DoubleValues[count] = reader.ReadDouble();
                }
            }
        }

        internal static Array ReadArray(Stream stream) {
            Int32 count;
            String typeName;
            Byte kind;
            Byte[] bytes;
            var reader = new BinaryReader(stream);
            count = reader.ReadInt32() ^ 1123025016;
            typeName = reader.ReadString();
            kind = reader.ReadByte();
            // Kind 1 returns raw bytes and kind 2 returns characters. Any other kind builds an
            // array of the named type; Type.GetType throws if that type can't be resolved.
            if (kind != 1) {
                if (kind == 2) {
                    return reader.ReadChars(count);
                }

                var array = Array.CreateInstance(Type.GetType(typeName, true), count);
                ReadValues(kind, array, count, reader);
                return array;
            }

            bytes = new Byte[count];
            reader.Read(bytes, 0, count);
            return bytes;
        }

        private static void ReadValues(Byte kind, Array array, Int32 count, BinaryReader reader) {
            for (var index = 0; index < count; index++) {
                Object value;
                // An unknown kind throws on the first element. With a count of zero the loop never
                // runs, so no exception is thrown.
                switch (kind) {
                    default:
                        throw new InvalidOperationException();
                    case 3:
                        value = reader.ReadBoolean();
                        break;
                    case 4:
                        value = reader.ReadDouble();
                        break;
                    case 5:
                        value = reader.ReadInt16();
                        break;
                    case 6:
                        value = reader.ReadInt32();
                        break;
                    case 7:
                        value = reader.ReadInt64();
                        break;
                    case 8:
                        value = reader.ReadSByte();
                        break;
                    case 9:
                        value = reader.ReadSingle();
                        break;
                    case 10:
                        value = reader.ReadUInt16();
                        break;
                    case 11:
                        value = reader.ReadUInt32();
                        break;
                    case 12:
                        value = reader.ReadUInt64();
                        break;
                    case 13:
                        value = reader.ReadDecimal();
                        break;
                }
                array.SetValue(value, index);
            }
        }
    }
}
