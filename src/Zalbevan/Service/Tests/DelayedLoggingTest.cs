/*
 * Runs a manual check of delayed logging start-up by writing tagged messages before and after
 * calling InitializeLogging, once and then twice more, and leaves the verdict to whoever reads the
 * log afterwards. Nothing is asserted, and the returned flag only reports whether an exception
 * escaped.
 */
using System;
using System.Threading.Tasks;
using static Log;

namespace Zalbevan.Service.Tests
{
    public static class DelayedLoggingTest
    {
        /// <summary>
        /// The body contains no await, so it runs synchronously and the caller receives a task that
        /// has already completed.
        /// </summary>
        public static async Task<Boolean> RunTestAsync()
        {
            try
            {
                Trace("🧪 === DelayedLoggingTest: Testing 3-second logging initialization ===");

                // Test 1: Verify logging starts in NULL mode
                Trace("🧪 Test 1: Initial logging state");
                Trace("🧪 Logging starts in NULL mode until the 3-second timer completes");
                Error("🧪 This message should NOT appear (NULL mode)");
                // Error is called both with a plain message and with an exception plus a message,
                // so both overloads are exercised while output is expected to be held back.
                Error(new Exception("🧪 Test exception"), "🧪 This exception should NOT appear (NULL mode)");
                Trace("🧪 This message should NOT appear (NULL mode)");
                Trace("🧪 Expected: No log messages above until 3 seconds pass");

                // Test 2: Early initialization while the timer is still pending
                InitializeLogging();
                // InitializeLogging is called just before this line, so the messages that follow
                // show whether an early initialization took effect or was ignored.
                Trace("🧪 Test 2: InitializeLogging called before the timer completed");
                Trace("🧪 Early initialization should be ignored while the timer is pending");
                Trace("🧪 The messages below should NOT appear either");
                Error("🧪 ERROR TEST: This error message should NOT appear yet");
                Trace("🧪 TRACE TEST: This trace message should NOT appear yet");

                // Test 3: Repeated initialization
                Trace("🧪 Test 3: Repeated InitializeLogging calls");
                // Two more back-to-back calls. This step passes only by not throwing, since any
                // exception drops to the catch and turns the result into false.
                InitializeLogging();
                InitializeLogging();
                Trace("🧪 Repeated initialization completed without exception");

                Trace("🧪 The delayed logging timer is started by Service + Launcher");
                Trace("🧪 Once the timer completes, logging leaves NULL mode");
                Trace("🧪 Expected after 3 seconds: error messages appear");
                Trace("🧪 Expected after 3 seconds: trace messages appear");
                Trace("🧪 Expected after 3 seconds: debug and info messages appear");
                Trace("🧪 Check the log output after the timer to verify");
                Trace("🧪 SUCCESS: DelayedLoggingTest completed");

                // Reached whenever no call above threw, whatever was or wasn't actually written to
                // the log.
                return true;
            }
            catch (Exception ex)
            {
                // The exception is reported through the same logger the test exercises and then
                // becomes a false result instead of being rethrown.
                Error(ex, "🧪 CRITICAL: Exception in DelayedLoggingTest");
                return false;
            }
        }
    }
}
