using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Zalbevan.Service.Tests;
using Newtonsoft.Json;
using Zalbevan;


namespace Zalbevan.Service 
{
    // Chrome native messaging
    public class ChromeNativeMessaging
    {
        private static readonly bool _isMacOS = RuntimeInformation.IsOSPlatform(OSPlatform.OSX);

        public static async Task<int> Start(string[] args)
        {
            // Track handler creation to ensure proper disposal
            GarlanixLocalClient localClient = null;
            AsyncNativeMessagingHandler handler = null;
            SimpleChromeChecker chromeChecker = null;

            try
            {
                try
                {
                    // Completion source for main loop
                    TaskCompletionSource<bool> completion;

                    // Create Garlanix disconnect monitor first (static, no async)
                    chromeChecker = new SimpleChromeChecker();

                    // Simple global handler for any type initialization exceptions
                    AppDomain.CurrentDomain.FirstChanceException += (sender, eventArgs) =>
                    {
                        // The check runs on every first-chance exception in the process, so it
                        // must stay cheap and must not throw.
                        if (eventArgs.Exception is TypeInitializationException typeInitEx)
                        {
                            // This is a critical hidden exception that needs investigation
                            Log.Error($"HIDDEN TypeInitializationException in {typeInitEx.TypeName}: {typeInitEx.InnerException?.Message}");
                            Log.Error($"Stack trace: {typeInitEx.InnerException?.StackTrace}");
                        }
                    };

                    // Check if we're running a monitored test
                    if (args.Length > 0 && args[0].Equals("--test-garlanix-disconnect", StringComparison.OrdinalIgnoreCase))
                    {
                        bool testPassed = await GarlanixServiceDisconnectionTest.RunTestAsync();
                        // The exit code is 0 when the test passes and 1 when it fails.
                        return testPassed ? 0 : 1;
                    }
                    
                    if (args.Length > 0 && args[0].Equals("--test-cross-platform", StringComparison.OrdinalIgnoreCase))
                    {
                        bool testPassed = await CrossPlatformCompatibilityTest.RunTestAsync();
                        return testPassed ? 0 : 1;
                    }
                    
                    if (args.Length > 0 && args[0].Equals("--test-type-initialization", StringComparison.OrdinalIgnoreCase))
                    {
                        bool testPassed = await TypeInitializationExceptionTest.RunTestAsync();
                        return testPassed ? 0 : 1;
                    }
                    
                    if (args.Length > 0 && args[0].Equals("--test-plugin-communication", StringComparison.OrdinalIgnoreCase))
                    {
                        bool testPassed = await PluginCommunicationTest.RunTestAsync();
                        return testPassed ? 0 : 1;
                    }
                    
                    if (args.Length > 0 && args[0].Equals("--test-type-safety", StringComparison.OrdinalIgnoreCase))
                    {
                        bool testPassed = await TypeInitializationExceptionSafetyTest.RunTestAsync();
                        return testPassed ? 0 : 1;
                    }
                    
                    if (args.Length > 0 && args[0].Equals("--test-delayed-logging", StringComparison.OrdinalIgnoreCase))
                    {
                        bool testPassed = await DelayedLoggingTest.RunTestAsync();
                        return testPassed ? 0 : 1;
                    }

                    // Configure input/output streams now that we know we're in native messaging mode
                    using (var inputStream = ConsoleStreamManager.ConfigureInputStream())
                    using (var outputStream = ConsoleStreamManager.ConfigureOutputStream())
                    {
                        // Create connections in isolated contexts to prevent type initialization errors
                        localClient = new GarlanixLocalClient();
                        completion = new TaskCompletionSource<bool>();

                        // Subscribe to Garlanix service disconnect event
                        localClient.GarlanixServiceDisconnected += (s, e) =>
                        {
                            Log.Error("Garlanix Actions Service disconnected - initiating shutdown");
                            // The handler runs on the thread pool so the client's event is not
                            // blocked by shutdown. The closure reads handler when the event fires,
                            // so a disconnect that arrives before the handler is assigned passes
                            // null, which PerformGracefulShutdownAsync skips.
                            _ = Task.Run(async () => await HandleGarlanixServiceDisconnectionAsync(localClient, handler, chromeChecker));
                        };

                        // Connect to Garlanix Actions Service
                        if (localClient.Connect(StringResolver.GetString(39419)))
                        {
                            Log.InitializeLogging();
                            Log.Trace(StringResolver.GetString(39410));
                        }

                        handler = new AsyncNativeMessagingHandler(
                            localClient, 
                            inputStream, 
                            outputStream,
                            ConstantData.GetInt32(37),
                            ConstantData.GetInt32(43),
                            ConstantData.GetInt32(39));
                        var forwardingHandler = new ProtocolForwardingHandler(localClient);
                        handler.MessageReceived += message =>
                        {
                            forwardingHandler.HandleMessage(message);
                            return Task.CompletedTask;
                        };

                        // Subscribe to completion event
                        handler.ChromeDisconnected += () =>
                        {
                            // TrySetResult is used because both this event and Ctrl+C can complete
                            // the same source, and a second SetResult would throw.
                            completion.TrySetResult(true);
                            // Both the main loop and the delayed exit run after completion. The
                            // main loop returns and runs cleanup in the finally block, while the
                            // delayed Environment.Exit ends the process anyway if that cleanup is
                            // still running once the delay ends.
                            _ = Task.Run(async () =>
                            {
                                await Task.Delay(ConstantData.GetInt32(37));
                                Environment.Exit(0);
                            });
                        };

                        // Handle cancellation
                        Console.CancelKeyPress += (sender, e) => {
                            // Keeping e.Cancel false lets the default Ctrl+C termination go ahead.
                            // The completion is set as well in case the main loop gets to unwind
                            // first.
                            e.Cancel = false;
                            completion.TrySetResult(true);
                        };

                        // Start the native messaging handler
                        handler.Start();
                        
                        // Wait for handler to complete disconnection from Chrome
                        await completion.Task;
                        // The streams are disposed when this using block exits, before the finally
                        // block disposes the handler.
                        return 0;
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(ex, StringResolver.GetString(39212));
                    return 1;
                }
            }
            finally
            {
                // Simple cleanup: disconnect from Garlanix Actions Service and dispose handler and checker
                await PerformGracefulCleanupAsync(handler, chromeChecker, localClient);
            }
        }

        /// <summary>
        /// Handles Garlanix Actions Service disconnection
        /// Performs graceful shutdown with fallback to forced termination
        /// </summary>
        private static async Task HandleGarlanixServiceDisconnectionAsync(GarlanixLocalClient garlanixClient, AsyncNativeMessagingHandler handler, SimpleChromeChecker chromeChecker)
        {
            try
            {
                try
                {
                    Log.Error(StringResolver.GetString(37535));

                    // Set up timeout for graceful shutdown
                    var shutdownTask = PerformGracefulShutdownAsync(handler, chromeChecker, garlanixClient);
                    // The timeout is raced against the shutdown rather than awaited with it, so a
                    // StopAsync that hangs cannot hold off the forced termination in the finally
                    // block.
                    var timeoutTask = Task.Delay(TimeSpan.FromSeconds(ConstantData.GetDouble(0)));

                    // Wait for graceful shutdown with timeout
                    await Task.WhenAny(shutdownTask, timeoutTask);
                }
                catch (Exception ex)
                {
                    Log.Error(ex, StringResolver.GetString(37600));
                }
            }
            finally
            {
                // Force termination with crash suppression
                await ForceTerminationWithCrashSuppressionAsync();
            }
        }
        
        /// <summary>
        /// Performs graceful shutdown with timeout
        /// </summary>
        private static async Task PerformGracefulShutdownAsync(AsyncNativeMessagingHandler handler, SimpleChromeChecker chromeChecker, GarlanixLocalClient localClient)
        {
            try
            {
                if (handler != null)
                {
                    // CancellationToken.None is passed, so any limit on the time this takes comes
                    // from the caller's timeout.
                    await handler.StopAsync(CancellationToken.None);
                }
            }
            catch (Exception ex)
            {
                // Expected during Chrome disconnection - only log unexpected errors on non-Mac
                if (!_isMacOS || !IsKnownDisconnectionException(ex))
                {
                    Log.Error(ex, "Error disposing handler during shutdown");
                }
            }
            
            if (chromeChecker != null)
            {
                try
                {
                    // The checker is only stopped here, not disposed, and the local client is left
                    // alone, because the process is terminated right after this.
                    chromeChecker.Stop();
                }
                catch (Exception cleanupEx)
                {
                    Log.Error(cleanupEx, "Error disposing chrome checker during shutdown");
                }
            }
        }
        
        /// <summary>
        /// Performs consolidated graceful cleanup - single point for all cleanup logic
        /// </summary>
        private static async Task PerformGracefulCleanupAsync(AsyncNativeMessagingHandler handler, SimpleChromeChecker chromeChecker, GarlanixLocalClient localClient)
        {
            // Clean up handler - this will wake up any blocked operations
            await SafeDisposeAsync(handler, "handler");

            SafeDispose(chromeChecker, "chromeChecker");
            SafeDispose(localClient, "localClient");
        }

        /// <summary>
        /// Safely disposes async disposable objects with proper error handling
        /// </summary>
        private static async Task SafeDisposeAsync(IDisposable disposable, string objectName)
        {
            // Null is allowed because Start may fail before the handler is created.
            if (disposable == null) return;
            
            try
            {
                // The handler is stopped before it is disposed so that its pending reads and
                // writes are released first.
                if (disposable is AsyncNativeMessagingHandler asyncHandler)
                {
                    await asyncHandler.StopAsync(CancellationToken.None);
                }
                
                // Dispose is skipped when StopAsync throws; the catch below only logs.
                disposable.Dispose();
            }
            catch (Exception ex)
            {
                // Expected during Chrome disconnection - only log unexpected errors on non-Mac
                if (!_isMacOS || !IsKnownDisconnectionException(ex))
                {
                    Log.Error(ex, $"Error disposing {objectName}");
                }
            }
        }

        /// <summary>
        /// Safely disposes an object with proper error handling
        /// </summary>
        private static void SafeDispose(IDisposable disposable, string objectName)
        {
            if (disposable == null) return;
            
            try
            {
                // Special handling for SimpleChromeChecker to stop it
                if (disposable is SimpleChromeChecker chromeChecker)
                {
                    chromeChecker.Stop();
                }
                
                disposable.Dispose();
            }
            catch (Exception ex)
            {
                // Expected during Chrome disconnection - only log unexpected errors on non-Mac
                if (!_isMacOS || !IsKnownDisconnectionException(ex))
                {
                    Log.Error(ex, $"Error disposing {objectName}");
                }
            }
        }

        /// <summary>
        /// Checks if an exception is a known disconnection exception that should be filtered
        /// </summary>
        private static bool IsKnownDisconnectionException(Exception ex)
        {
            // This null check also ends the recursion through InnerException.
            if (ex == null) return false;
            
            // Check for specific known disconnection patterns (case-insensitive)
            if (ex is IOException &&
                (ex.Message.Contains("EPIPE", StringComparison.OrdinalIgnoreCase) ||
                 ex.Message.Contains("Pipe is broken", StringComparison.OrdinalIgnoreCase) ||
                 ex.Message.Contains("pipe is closing", StringComparison.OrdinalIgnoreCase) ||
                 ex.Message.Contains("recvmsg", StringComparison.OrdinalIgnoreCase) ||
                 ex.Message.Contains("Sender closed without proper shutdown", StringComparison.OrdinalIgnoreCase)))
                return true;
                
            if (ex is InvalidOperationException &&
                ex.Message.Contains("expecting more", StringComparison.OrdinalIgnoreCase))
                return true;
                
            if (ex is ObjectDisposedException ||
                ex is OperationCanceledException ||
                ex is System.Net.Sockets.SocketException)
                return true;
                
            // Check inner exceptions too
            if (ex.InnerException != null)
                return IsKnownDisconnectionException(ex.InnerException);
                
            return false;
        }

        /// <summary>
        /// Forces process termination with crash suppression (for stubborn processes)
        /// </summary>
        private static async Task ForceTerminationWithCrashSuppressionAsync()
        {
            try
            {
                // Wait since the message was already sent
                await Task.Delay(ConstantData.GetInt32(40));
                
                if (_isMacOS)
                {
                    await TerminateWithMacOSCrashSuppressionAsync();
                }
                else
                {
                    // Outside macOS, Environment.Exit is called directly, so the lines after it
                    // normally do not run.
                    Environment.Exit(0);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, StringResolver.GetString(37575));
                
                // Final fallback
                await FallbackTerminationAsync();
            }
        }
        
        /// <summary>
        /// macOS-specific termination with crash suppression
        /// </summary>
        private static async Task TerminateWithMacOSCrashSuppressionAsync()
        {
            try
            {
                // Exit on a background task so that a hanging exit can fall back to termination
                var exitTask = Task.Run(() =>
                {
                    try
                    {
                        Environment.Exit(0);
                    }
                    catch
                    {
                    }
                });
                var timeoutTask = Task.Delay(ConstantData.GetInt32(37));

                // Task.Run completes even when Environment.Exit blocks, so reaching the timeout
                // first means the exit is stuck, and only then is the process killed; if the exit
                // goes through, the process ends before the wait returns.
                if (await Task.WhenAny(exitTask, timeoutTask) == timeoutTask)
                {
                    await FallbackTerminationAsync();
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "macOS termination error, continuing with normal flow");
                await FallbackTerminationAsync();
            }
        }
        
        /// <summary>
        /// Final fallback termination method
        /// </summary>
        private static async Task FallbackTerminationAsync()
        {
            try
            {
                try
                {
                    // Try clean process termination without crashes first
                    Process.GetCurrentProcess().Kill();
                    return;
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Clean process termination failed, using graceful exit");
                }

                try
                {
                    // This short delay lets the failure log entry be written before FailFast,
                    // which skips finally blocks and finalizers.
                    await Task.Delay(ConstantData.GetInt32(39));
                    
                    // FailFast is reached only when Kill throws. It ends the process without
                    // running cleanup.
                    Environment.FailFast(StringResolver.GetString(37767));
                }
                catch (Exception finalEx)
                {
                    Log.Error(finalEx, "Final fallback exit also failed");
                }
            }
            catch (Exception outerEx)
            {
                // This is the last catch. If logging fails here too, the method returns and the
                // process may keep running.
                Log.Error(outerEx, StringResolver.GetString(37665));
            }
        }
    }
}
