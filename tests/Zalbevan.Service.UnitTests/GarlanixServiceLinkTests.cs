/*
 * Tests the path from the service pipe to Chrome's output through GarlanixLocalClient and
 * AsyncNativeMessagingHandler, and how the client's SendMessage filters and publishes. The
 * end-to-end test plays the service with a NamedPipeServerStream and writes request lines. It then
 * checks the frame that reaches the output stream and the disconnection event raised once the
 * server closes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Zalbevan.Service.UnitTests
{
    /// <summary>
    /// The service pipe name is fixed, so every test that opens it stays in this class.
    /// </summary>
    public class GarlanixServiceLinkTests
    {
        [Fact]
        public async Task ServiceRequestsReachChromeAndAClosedServiceRaisesTheDisconnection()
        {
            const string request = "{\"action\":\"serviceRequest\",\"data\":{\"id\":7,\"tags\":[\"a\",null]}}";
            var server = new NamedPipeServerStream(ServiceStrings.MessageServerName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            // Started before Connect, so the client's 5-second connection wait finds a server
            // already listening.
            var accepted = server.WaitForConnectionAsync();
            using var output = new MemoryStream();
            using var client = new GarlanixLocalClient();
            var disconnected = new TaskCompletionSource();
            client.GarlanixServiceDisconnected += (sender, e) => disconnected.TrySetResult();

            Assert.True(client.Connect("UnitTest"));
            await accepted.WaitAsync(TimeSpan.FromSeconds(30));
            // The input stream is empty, so every frame in the output has to come from the service
            // pipe.
            using var handler = new AsyncNativeMessagingHandler(client, new MemoryStream(), output, 100, 10, 20);
            handler.Start();

            // A line that is not a request is skipped; the one after it still arrives.
            await server.WriteAsync(Encoding.UTF8.GetBytes("not a request\n" + request + "\n"));
            await server.FlushAsync();
            // Waits for at least one framed request: 4 length bytes plus the request body. The
            // skipped line adds nothing.
            await Frames.WaitUntilAsync(() => output.Length >= Frames.Build(request).Length);
            // Closing the server ends the client's read at end of stream. The test then waits for
            // GarlanixServiceDisconnected.
            server.Dispose();
            await disconnected.Task.WaitAsync(TimeSpan.FromSeconds(30));
            await handler.StopAsync();

            var written = Assert.Single(Frames.Read(output.ToArray()));
            // Compared as JSON trees, so member order and spacing in the written frame do not
            // matter.
            Assert.True(JToken.DeepEquals(JToken.Parse(request), JToken.Parse(written)));
            Assert.False(client.IsConnected);
        }

        /// <summary>
        /// A JSON object, or one held in an escaped JSON string, is published; other shapes are not.
        /// </summary>
        [Theory]
        [InlineData(null, null)]
        [InlineData("", null)]
        [InlineData("{ invalid json", null)]
        [InlineData("[1,2]", null)]
        [InlineData("{\"action\":\"x\",\"data\":{\"list\":[1,null],\"flag\":true}}", "{\"action\":\"x\",\"data\":{\"list\":[1,null],\"flag\":true}}")]
        [InlineData("\"{\\\"action\\\":\\\"x\\\"}\"", "{\"action\":\"x\"}")]
        public void SendMessagePublishesOnlyWholeJsonObjects(string text, string published)
        {
            using var client = new GarlanixLocalClient();
            var messages = new List<byte[]>();
            client.MessageReceived += (sender, e) => messages.Add(e.Message);

            // A null text passes a null array, so the null case checks that nothing is published.
            client.SendMessage(text == null ? null : Encoding.UTF8.GetBytes(text));

            Assert.Equal(published == null ? 0 : 1, messages.Count);
            if (published != null)
            {
                Assert.True(JToken.DeepEquals(JToken.Parse(published), JToken.Parse(Encoding.UTF8.GetString(messages[0]))));
            }
        }

        [Fact]
        public void ARequestWhoseListenerPassesTheTimeLimitIsPublishedOnce()
        {
            using var client = new GarlanixLocalClient();
            var calls = 0;
            client.MessageReceived += (sender, e) =>
            {
                if (Interlocked.Increment(ref calls) == 1)
                {
                    // Only the first call sleeps 0.5 s past the 5-second limit. A second call
                    // would mean the same request was published again.
                    Thread.Sleep(TimeSpan.FromSeconds(GarlanixServiceTime.TimeOutSeconds + 0.5));
                }
            };

            client.SendMessage(Encoding.UTF8.GetBytes("{\"action\":\"slow\"}"));

            Assert.Equal(1, calls);
        }
    }
}
