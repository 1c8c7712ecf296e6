// Stand-in for the obfuscator's resource reader `ap`, which the obfuscator adds to the published
// build and which is not part of this source. It decodes nothing: the hidden string and constant
// tables (StringResolver, ConstantData) stay hidden, so every read of them ends here.
using System;
using System.IO;

internal static class ap
{
    public static Stream gs(Stream stream)
    {
        throw new NotSupportedException("The hidden string and constant tables are not part of this source.");
    }
}
