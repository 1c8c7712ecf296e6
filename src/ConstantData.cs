/*
 * Serves numeric constants by index from four typed arrays that are filled once, on first use,
 * from an embedded resource stream. The nested table's static initializer gets the resource name
 * from a delegate and passes the manifest stream through ap.gs. It then reads the four arrays in a
 * fixed order: Int32, Int64, Single, Double. Each getter indexes its array directly, so an index
 * past the end throws IndexOutOfRangeException.
 */
using System.Reflection;
using System.IO;

#pragma warning disable 1591

internal class ConstantData
{
    public static int    GetInt32(int index)  { return ConstantTable.Instance.Int32Values[index]; }
    public static long   GetInt64(int index)  { return ConstantTable.Instance.Int64Values[index]; }
    public static float  GetSingle(int index) { return ConstantTable.Instance.SingleValues[index]; }
    public static double GetDouble(int index) { return ConstantTable.Instance.DoubleValues[index]; }

    /// <summary>
    /// Builds the resource name by XORing each char of a fixed literal with 153. It walks from the
    /// last char to the first, but each char is handled on its own, so the order does not change
    /// the result.
    /// </summary>
    public static string XorDecodeText()
    {
        char[] chars = "ñÞÍî".ToCharArray();
        int index = chars.Length;
        while (--index >= 0)
        {
            chars[index] = (char)(chars[index] ^ 153);
        }

        return new string(chars);
    }

    private sealed class ConstantTable
    {
        /// <summary>
        /// Decoder must stay above Instance because static field initializers run in textual order.
        /// If the two were swapped, Decoder would still be null when the constructor invokes it.
        /// </summary>
        private static readonly ConstantDecoder Decoder = XorDecodeText;
        public static readonly ConstantTable Instance = new ConstantTable();

        internal int[] Int32Values;

        internal long[] Int64Values;

        internal float[] SingleValues;

        internal double[] DoubleValues;

        private ConstantTable()
        {
            var assembly = System.Reflection.Assembly.GetExecutingAssembly();
            Stream stream = ap.gs(assembly.GetManifestResourceStream(Decoder.Invoke()));
            ReadTables(stream);
        }

        private void ReadTables(Stream s)
        {
            BinaryReader reader = new BinaryReader(s);

            // Each section starts with an Int32 count XORed with its own mask. A count of zero or
            // less leaves that array null, so every getter for it then throws
            // NullReferenceException.
            int count = reader.ReadInt32() ^ 916004912;
            if (count > 0)
            {
                Int32Values = new int[count];
                while (--count >= 0)
                {
                    // Arrays fill from the highest index down, so the first value read goes last.
                    // For example, with a count of 3 the values land in [2], then [1], then [0].
                    Int32Values[count] = reader.ReadInt32() ^ 1241742564;
                }
            }

            count = reader.ReadInt32() ^ 1167617348;
            if (count > 0)
            {
                Int64Values = new long[count];
                while (--count >= 0)
                {
                    // The int mask widens to a positive long, so only the low 32 bits of each
                    // value are flipped.
                    Int64Values[count] = reader.ReadInt64() ^ 2066027813;
                }
            }

            count = reader.ReadInt32() ^ 1221110286;
            if (count > 0)
            {
                SingleValues = new float[count];
                while (--count >= 0)
                {
                    // Single and Double values are stored without a mask, so they are read as is.
                    SingleValues[count] = reader.ReadSingle();
                }
            }

            count = reader.ReadInt32() ^ 913356693;
            if (count > 0)
            {
                DoubleValues = new double[count];
                while (--count >= 0)
                {
                    DoubleValues[count] = reader.ReadDouble();
                }
            }
        }
    }

    private delegate string ConstantDecoder();
}
