/*
 * Runs the host's self-test modes through ChromeNativeMessaging.Start with test flags, each
 * expected to return 0, and runs the serialization integrity suites. The logging test redirects
 * standard error. It checks that a probe line appears only after about the 3-second logging delay,
 * that "NULL mode" never shows, and that an error carries its exception text.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Xunit;
using Zalbevan.Service.Tests;

namespace Zalbevan.Service.UnitTests
{
    public class SelfTestModeTests
    {
        [Fact]
        public async Task CrossPlatformModeOpensTheConsoleStreamsAndPasses()
        {
            Assert.Equal(0, await ChromeNativeMessaging.Start(new[] { "--test-cross-platform" }));
        }

        [Fact]
        public async Task TypeSafetyModeBuildsSendsAndPasses()
        {
            Assert.Equal(0, await ChromeNativeMessaging.Start(new[] { "--test-type-safety" }));
        }

        [Fact]
        public async Task SerializationIntegritySuitesAllPass()
        {
            Assert.True(await DataSerializationIntegrityTests.RunAllTests());
        }

        /// <summary>
        /// The only test that starts the logging timer.
        /// </summary>
        [Fact]
        public async Task LoggingStaysMutedUntilTheDelayTimerFires()
        {
            var captured = new StringWriter();
            // A synchronized wrapper, because log lines may be written from threads other than the
            // test's own.
            var writer = TextWriter.Synchronized(captured);
            var original = Console.Error;
            Console.SetError(writer);
            try
            {
                var stopwatch = Stopwatch.StartNew();
                Assert.Equal(0, await ChromeNativeMessaging.Start(new[] { "--test-delayed-logging" }));

                await Frames.WaitUntilAsync(() =>
                {
                    // Each poll logs a probe, which shows up only once the timer has turned
                    // logging on.
                    Log.Trace("probe trace");
                    lock (writer)
                    {
                        return captured.ToString().Contains("TRACE probe trace");
                    }
                });
                Log.Error(new InvalidOperationException("probe failure"), "probe error");

                string text;
                lock (writer)
                {
                    text = captured.ToString();
                }
                // At least 2.5 s must pass before the probe appears, close to the 3-second delay
                // in Log.InitializeLogging.
                Assert.True(stopwatch.Elapsed >= TimeSpan.FromSeconds(2.5));
                Assert.DoesNotContain("NULL mode", text);
                // Error with an exception writes the message, a space and the exception's
                // ToString, which begins with its type name and message.
                Assert.Contains("ERROR probe error System.InvalidOperationException: probe failure", text);
            }
            finally
            {
                // Restores standard error even when an assert fails, so later tests write to the
                // real stream.
                Console.SetError(original);
            }
        }
    }
}
