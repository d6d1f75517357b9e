/// <summary>
/// Returns strings read once from an embedded resource, whose name ec(0) builds by XORing each
/// character of a fixed literal with 127 and with the argument. On first use, the nested table
/// reads that stream after m.ge as back-to-back BinaryReader strings. It keys each string by its
/// start offset plus 81, XORed with 38639, so the string at offset 0 gets key 38590. eb looks up a
/// key and throws KeyNotFoundException for any value not produced this way.
/// </summary>
internal sealed class d {
    public static string eb(int a) {
        return d.Table.Instance.Get(a);
    }
    public static string ec(int a) {
        char[] n = "\u0014;-'5".ToCharArray();
        int o = n.Length;
        while ((o = o - 1) >= 0) {
            n[o] = (char)(n[o] ^ 127 ^ a);
        }
        return new string(n);
    }
    private sealed class Table {
        private static readonly d.NameDecoder nameDecoder;
        public static readonly d.Table Instance;
        private System.Collections.Generic.Dictionary<int, string> strings;
        static Table() {
            nameDecoder = new d.NameDecoder(d.ec);
            Instance = new d.Table();
        }

        private Table() {
            System.IO.Stream n = m.ge(System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(nameDecoder.Invoke(0)));
            long o = n.Length;
            System.IO.BinaryReader p = new System.IO.BinaryReader(n);
            this.strings = new System.Collections.Generic.Dictionary<int, string>();
            while (n.Position < o) {
                this.strings.Add(((int)n.Position + 81) ^ 38639, p.ReadString());
            }
        }

        public string Get(int key) {
            return this.strings[key];
        }
    }

    private delegate string NameDecoder(int key);
}
