/// <summary>
/// Serves numeric constants and arrays decoded from binary streams that first pass through m.ge. On
/// first use the nested table reads the embedded resource named by ek as four sections in the order
/// int, long, float, double. Each section is an Int32 count, unmasked by its own XOR key, followed
/// by that many values stored from the last index down; int and long values are XOR-unmasked too,
/// and a count of zero or less leaves that array null. ej reads a masked length, a type name and a
/// kind byte: kind 1 yields bytes, 2 chars, and 3 to 13 a filled array of the named type, while any
/// other kind throws InvalidOperationException.
/// </summary>
internal class e {
    public static int ef(int a) {
        return e.Table.Instance.ints[a];
    }

    public static long eg(int a) {
        return e.Table.Instance.longs[a];
    }

    public static float eh(int a) {
        return e.Table.Instance.floats[a];
    }

    public static double ei(int a) {
        return e.Table.Instance.doubles[a];
    }

    public static System.Array ej(byte[] a) {
        using (System.IO.Stream n = m.ge(new System.IO.MemoryStream(a))) {
            return e.Table.ReadArray(n);
        }
    }

    public static string ek() {
        char[] n = "\u001C\u0013:!".ToCharArray();
        int o = n.Length;
        while ((o = o - 1) >= 0) {
            n[o] = (char)(n[o] ^ 0x58);
        }

        return new string(n);
    }

    private sealed class Table {
        private static readonly e.NameProvider resourceName;
        public static readonly e.Table Instance;
        internal int[] ints;
        internal long[] longs;
        internal float[] floats;
        internal double[] doubles;
        static Table() {
            resourceName = new e.NameProvider(global::e.ek);
            Instance = new e.Table();
        }

        private Table() {
            System.IO.Stream n = m.ge(System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName.Invoke()));
            Load(n);
        }

        private void Load(System.IO.Stream a) {
            System.IO.BinaryReader n = new System.IO.BinaryReader(a);
            int o = n.ReadInt32() ^ 0x1AC7B7F8;
            if (o > 0) {
                this.ints = new int[o];
                while ((o = o - 1) >= 0) {
                    this.ints[o] = n.ReadInt32() ^ 0xC7108E0;
                }
            }

            o = n.ReadInt32() ^ 0x14B9EC84;
            if (o > 0) {
                this.longs = new long[o];
                while ((o = o - 1) >= 0) {
                    this.longs[o] = n.ReadInt64() ^ 0x5B911517L;
                }
            }

            o = n.ReadInt32() ^ 0x479D6888;
            if (o > 0) {
                this.floats = new float[o];
                while ((o = o - 1) >= 0) {
                    this.floats[o] = n.ReadSingle();
                }
            }

            o = n.ReadInt32() ^ 0x1FD5B01;
            if (o > 0) {
                this.doubles = new double[o];
                while ((o = o - 1) >= 0) {
                    this.doubles[o] = n.ReadDouble();
                }
            }
        }

        internal static System.Array ReadArray(System.IO.Stream a) {
            System.IO.BinaryReader n = new System.IO.BinaryReader(a);
            int o = n.ReadInt32() ^ 1385689738;
            string p = n.ReadString();
            byte q = n.ReadByte();
            if (q == 1) {
                byte[] s = new byte[o];
                n.Read(s, 0, o);
                return s;
            }

            if (q == 2) {
                return n.ReadChars(o);
            }

            System.Array r = System.Array.CreateInstance(System.Type.GetType(p, true), o);
            FillArray(q, r, o, n);
            return r;
        }

        private static void FillArray(byte kind, System.Array array, int count, System.IO.BinaryReader reader) {
            for (int n = 0; n < count; n++) {
                object o;
                switch (kind) {
                    case 3:
                        o = reader.ReadBoolean();
                        break;
                    case 4:
                        o = reader.ReadDouble();
                        break;
                    case 5:
                        o = reader.ReadInt16();
                        break;
                    case 6:
                        o = reader.ReadInt32();
                        break;
                    case 7:
                        o = reader.ReadInt64();
                        break;
                    case 8:
                        o = reader.ReadSByte();
                        break;
                    case 9:
                        o = reader.ReadSingle();
                        break;
                    case 10:
                        o = reader.ReadUInt16();
                        break;
                    case 11:
                        o = reader.ReadUInt32();
                        break;
                    case 12:
                        o = reader.ReadUInt64();
                        break;
                    case 13:
                        o = reader.ReadDecimal();
                        break;
                    default:
                        throw new System.InvalidOperationException();
                }

                array.SetValue(o, n);
            }
        }
    }

    private delegate string NameProvider();
}
