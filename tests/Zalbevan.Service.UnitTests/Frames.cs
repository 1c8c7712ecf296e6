/*
 * Test helpers for Chrome's framing, where each message is a 4-byte length in the machine's byte
 * order followed by that many UTF-8 bytes. Build and Read undo each other for well-formed frames.
 * WaitUntilAsync polls the condition every 20 ms.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace Zalbevan.Service.UnitTests
{
    /// <summary>
    /// Builds and reads Chrome's length-prefixed frames, and waits for a handler's output.
    /// </summary>
    internal static class Frames
    {
        public static byte[] Build(params string[] messages)
        {
            var stream = new MemoryStream();
            foreach (var message in messages)
            {
                var body = Encoding.UTF8.GetBytes(message);
                // For "{}" this writes 02 00 00 00 on a little-endian machine, followed by the two
                // body bytes.
                stream.Write(BitConverter.GetBytes(body.Length));
                stream.Write(body);
            }
            return stream.ToArray();
        }

        public static List<string> Read(byte[] data)
        {
            var messages = new List<string>();
            // The loop stops when fewer than 4 bytes remain, so a trailing partial length is
            // ignored. A length that runs past the end makes GetString throw.
            for (var offset = 0; offset + 4 <= data.Length;)
            {
                var length = BitConverter.ToInt32(data, offset);
                messages.Add(Encoding.UTF8.GetString(data, offset + 4, length));
                offset += 4 + length;
            }
            return messages;
        }

        /// <summary>
        /// Waits until the condition holds; the generous limit only ends a test that is broken.
        /// </summary>
        public static async Task WaitUntilAsync(Func<bool> condition)
        {
            var stopwatch = Stopwatch.StartNew();
            while (!condition())
            {
                // Throwing fails the calling test instead of letting it hang.
                if (stopwatch.Elapsed > TimeSpan.FromSeconds(30))
                {
                    throw new TimeoutException("The condition did not hold within 30 seconds");
                }
                await Task.Delay(20);
            }
        }
    }
}
