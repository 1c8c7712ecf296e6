/*
 * Drives a manual, log-verified check of how a GarlanixLocalClient copes when its service goes
 * away. It subscribes to the client's disconnection event, tries to connect, waits a minute so the
 * service can be restarted by hand, and then sends UTF-8 JSON test payloads. A second payload is
 * sent whether or not the connection succeeded. The summary lines tell the reader what to look for
 * in the log, and false is returned only when an exception escapes the outer block.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using static Log;

namespace Zalbevan.Service.Tests
{
    public static class GarlanixServiceDisconnectionTest
    {
        /// <summary>
        /// Send failures are caught and logged in their own blocks, so they never make the result
        /// false. Only errors outside those blocks, such as from constructing, connecting or
        /// disposing the client, reach the outer catch.
        /// </summary>
        public static async Task<Boolean> RunTestAsync()
        {
            Trace("=== GarlanixServiceDisconnectionTest: Testing Garlanix Service disconnection handling ===");

            try
            {
                // Create a client to test disconnection handling
                var client = new GarlanixLocalClient();
                
                // Subscribe to disconnection event
                client.GarlanixServiceDisconnected += (sender, e) =>
                {
                    // Whether a disconnect happened is judged from the log output.
                    Trace("Garlanix Service disconnection event fired!");
                };
                
                // Try to connect
                Trace("Connecting to Garlanix Service...");
                // A false return does not end the test. It only skips the one-minute wait and the
                // first send.
                if (client.Connect("ChromeNativeMessagingLib_Test"))
                {
                    Trace("Connected to Garlanix Service.");
                    Trace("Restart Garlanix Service now to test disconnection handling.");
                    
                    // Wait for potential service restart and periodic test messages
                    Trace("Waiting 60 seconds to test periodic message queuing...");
                    // 60000 ms gives the 60-second window for restarting the service by hand. The
                    // await yields the thread instead of blocking it.
                    await Task.Delay(60000);
                    
                    // Send a test message
                    try
                    {
                        // The payload is a small JSON object encoded as UTF-8 bytes, which is the
                        // form SendMessage takes here.
                        Byte[] testData = Encoding.UTF8.GetBytes("{\"test\":\"Hello from Chrome\"}");
                        client.SendMessage(testData);
                    }
                    catch (Exception ex)
                    {
                        Trace($"Error sending test message: {ex.Message}");
                    }
                }
                else
                {
                    // Reached when Connect returns false. Execution falls through to the second
                    // send, so the behaviour with no connection at all still gets logged.
                    Trace("Failed to connect to Garlanix Service for disconnection test.");
                    Trace("Continuing to test message queuing without a connection...");
                }
                
                // Send another test message to see if we can still communicate (will be queued if disconnected)
                Trace("Sending another test message...");
                try 
                {
                    Byte[] testData2 = Encoding.UTF8.GetBytes("{\"test\":\"Second message after disconnection test\"}");
                    // Sent on both the connected and the unconnected path, so it exercises
                    // SendMessage either after the restart window or without ever having
                    // connected.
                    client.SendMessage(testData2);
                }
                catch (Exception ex)
                {
                    Trace($"Error sending second test message: {ex.Message}");
                }
                // Logged even if the send above threw, because that exception was swallowed in its
                // own catch.
                Trace("Second test message sent (may be queued if service is disconnected)");
                
                Trace("=== Disconnection Test Summary ===");
                Trace("Expected behavior when Garlanix Service disconnects:");
                Trace("  - The disconnection event fires");
                Trace("  - Outgoing messages are queued instead of dropped");
                Trace("  - Periodic test messages continue to be queued");
                Trace("Expected behavior when Garlanix Service reconnects:");
                Trace("  - Queued messages are delivered in order");
                Trace("  - Normal communication resumes");
                // Dispose runs after both sends and before the verification notes, so those notes
                // are written once the client has been released.
                client.Dispose();
                Trace("Client disposed.");
                Trace("=== Verification steps ===");
                Trace("1. Check logs for the disconnection event message");
                Trace("2. Check logs for queue statistics");
                Trace("3. Check logs for periodic message evidence");
                Trace("4. Check that queued messages were delivered after reconnection");
                Trace("5. Check that no exceptions were logged during the test");
                Trace("Test completed. Check logs for queue statistics and periodic message evidence.");
                Trace("=== GarlanixServiceDisconnectionTest finished ===");
                return true;
            }
            catch (Exception ex)
            {
                Error(ex, "Exception in GarlanixServiceDisconnectionTest");
                return false;
            }
        }
    }
}
