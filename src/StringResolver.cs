/*
 * Maps integer keys to strings loaded once from an embedded resource. On first use the table reads
 * length-prefixed strings until the stream ends and keys each one by its stream position.
 * GetString looks the key up and throws KeyNotFoundException when the key is unknown.
 */
using System.Collections.Generic;
using System.Reflection;
using System.IO;

#pragma warning disable 1591

internal sealed class StringResolver
{
    public static string GetString(int key)
    {
        return StringTable.Instance.Lookup(key);
    }

    public static string XorDecode(int key)
    {
        char[] chars = "çÃÇð".ToCharArray();
        int index = chars.Length;
        while (--index >= 0)
        {
            // Each char is XORed with 137 and with the key. The constructor passes 0, so only the
            // 137 mask takes effect there.
            chars[index] = (char)(chars[index] ^ 137 ^ key);
        }

        return new string(chars);
    }

    private sealed class StringTable
    {
        private static readonly ResolveDelegate Resolve = XorDecode;
        public static readonly StringTable Instance = new StringTable();
        private Dictionary<int, string> dictionary;

        private StringTable()
        {
            var asm = System.Reflection.Assembly.GetExecutingAssembly();
            Stream stream = ap.gs(asm.GetManifestResourceStream(Resolve.Invoke(0)));
            // Reading Length requires a seekable stream. The loop below stops once Position
            // reaches this value.
            var length = stream.Length;
            var reader = new BinaryReader(stream);
            this.dictionary = new Dictionary<int, string>();

            while (stream.Position < length)
            {
                // The key is the offset before the read, plus 4, XORed with 38844. For example, a
                // string starting at position 0 gets 4 ^ 38844 = 38840. Offsets only grow, so Add
                // never sees a duplicate key.
                this.dictionary.Add(((int)stream.Position + 4) ^ 38844, reader.ReadString());
            }
        }

        public string Lookup(int key) { return this.dictionary[key]; }
    }

    private delegate string ResolveDelegate(int key);
}
