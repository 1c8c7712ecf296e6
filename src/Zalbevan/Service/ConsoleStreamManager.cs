using System;
using System.IO;

namespace Zalbevan.Service
{
    /// <summary>
    /// Chrome's standard input and output as raw streams, for the length-prefixed frames.
    /// </summary>
    public static class ConsoleStreamManager
    {
        public static Stream ConfigureInputStream()
        {
            return Console.OpenStandardInput();
        }

        public static Stream ConfigureOutputStream()
        {
            return Console.OpenStandardOutput();
        }
    }
}
