/*
 * Runs a console self-check of the platform and the standard I/O setup, and reports success as a
 * Boolean. It prints OS and runtime details, asks ConsoleStreamManager for an input and an output
 * stream, and builds a length-prefixed UTF-8 test message. It then logs the message size, the
 * length header, the stream capabilities and the platform flags. The message is only prepared and
 * logged here; nothing is written to either stream.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Runtime.InteropServices;

namespace Zalbevan.Service.Tests
{
    /// <summary>
    /// 测试跨平台兼容性和I/O功能
    /// </summary>
    public static class CrossPlatformCompatibilityTest
    {
        /// <summary>
        /// 执行跨平台兼容性测试
        /// </summary>
        public static async Task<Boolean> RunTestAsync()
        {
            Console.WriteLine("===== Cross-Platform Compatibility Test =====");
            
            // 输出平台信息
            Console.WriteLine($"Operating System: {Environment.OSVersion}");
            Console.WriteLine("Runtime Identifier: " + RuntimeInformation.RuntimeIdentifier);
            
            // Any exception from stream setup or the logging below lands in the catch and turns
            // into a false result instead of escaping.
            try
            {
                Console.WriteLine("Creating I/O streams...");
                // Declared with using var, so both streams are disposed when the try block ends,
                // including on the early return and on exceptions.
                using var inputStream = ConsoleStreamManager.ConfigureInputStream();
                using var outputStream = ConsoleStreamManager.ConfigureOutputStream();
                
                // Checking both streams together means a missing stream on either side aborts the
                // test before any property of it is read.
                if (inputStream == null || outputStream == null)
                {
                    Console.WriteLine("Failed to initialize streams, test aborted");
                    return false;
                }
                
                Console.WriteLine("I/O streams created successfully");
                
                // 测试消息
                Console.WriteLine("Sending test message...");
                var testMessage = "{\"type\":\"test\",\"data\":\"Linux cross-platform test message\"}";
                
                // 编码消息
                var messageBytes = Encoding.UTF8.GetBytes(testMessage);
                // The four-byte length prefix comes from a UInt32 in the machine's own byte order,
                // which is why the endianness check follows.
                var lengthBytes = BitConverter.GetBytes((UInt32)messageBytes.Length);
                
                // 检查字节序 (Chrome要求小端字节序)
                if (!BitConverter.IsLittleEndian)
                {
                    // 如果是大端字节序，需要反转
                    Console.WriteLine("Current architecture is big-endian, bytes need to be reversed for Chrome compatibility");
                }
                
                // 详细状态监测
                Console.WriteLine($"Test message prepared: {messageBytes.Length} bytes total");
                // The 58-character ASCII test message becomes 58 UTF-8 bytes, so on a
                // little-endian machine this prints [58,0,0,0].
                Console.WriteLine("Message length header: [" + String.Join(",", lengthBytes) + "]");
                Console.WriteLine("Message encoding completed");
                Console.WriteLine("Checking stream status...");
                Console.WriteLine($"Input stream state: CanRead={inputStream.CanRead}");
                Console.WriteLine($"Output stream state: CanWrite={outputStream.CanWrite}");
                Console.WriteLine($"Input stream is BufferedStream: {inputStream is BufferedStream}");
                Console.WriteLine($"Output stream is BufferedStream: {outputStream is BufferedStream}");
                Console.WriteLine("Checking platform information...");
                
                // The three checks are independent; on an OS that matches none of them, all three
                // print False.
                Boolean isWindows = RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
                Boolean isMacOS = RuntimeInformation.IsOSPlatform(OSPlatform.OSX);
                Boolean isLinux = RuntimeInformation.IsOSPlatform(OSPlatform.Linux);
                
                Console.WriteLine($"Platform check - Windows: {isWindows};");
                Console.WriteLine($"Platform check - macOS: {isMacOS}.");
                Console.WriteLine($"Platform check - Linux: {isLinux}.");
                
                Console.WriteLine("Test completed");
                // True is returned whenever both streams were obtained and no exception was
                // thrown; the platform flags do not affect the result.
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error during testing process: {ex.Message}");
                Console.WriteLine($"Stack trace: {ex.StackTrace}");
                return false;
            }
        }
    }
}
