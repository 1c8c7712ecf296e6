/*
 * Tests the Chrome side of the host. Frames read from an input stream reach MessageReceived and
 * are written back through the batcher. A broken frame stops the reading, and an empty message is
 * never written. The tests also check the MessageBatcher's size and delay triggers. The streams
 * are MemoryStreams. Each test polls with Frames.WaitUntilAsync, except where a fixed wait has to
 * show that nothing more arrives.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;
using ZalbevanShared;

namespace Zalbevan.Service.UnitTests
{
    public class NativeMessagingPipelineTests
    {
        /// <summary>
        /// Two different requests, so the round trip can tell them apart in whatever order they
        /// come back.
        /// </summary>
        private const string First = "{\"action\":\"first\",\"data\":{\"n\":1}}";
        private const string Second = "{\"action\":\"second\",\"data\":{\"list\":[1,2]}}";

        /// <summary>
        /// Joined as ChromeNativeMessaging.Start joins it: Chrome's frames go to the client and
        /// come back to Chrome through the batcher.
        /// </summary>
        [Fact]
        public async Task ChromeFramesTravelThroughTheClientBackToChrome()
        {
            using var input = new MemoryStream(Frames.Build(First, Second));
            using var output = new MemoryStream();
            using var client = new GarlanixLocalClient();
            using var handler = new AsyncNativeMessagingHandler(client, input, output, 100, 10, 20);
            var forwardingHandler = new ProtocolForwardingHandler(client);
            // Passing each frame to ProtocolForwardingHandler is what sends it on to the client
            // and back to the output.
            handler.MessageReceived += message =>
            {
                forwardingHandler.HandleMessage(message);
                return Task.CompletedTask;
            };

            handler.Start();
            // Both frames are in place once the output reaches their combined framed length, 4
            // plus the body for each.
            await Frames.WaitUntilAsync(() => output.Length >= Frames.Build(First, Second).Length);
            await handler.StopAsync();

            var written = Frames.Read(output.ToArray()).Select(JToken.Parse).ToList();
            Assert.Equal(2, written.Count);
            foreach (var sent in new[] { First, Second })
            {
                // Checked with Contains rather than by position, because the test does not assert
                // the order of the output.
                Assert.Contains(written, token => JToken.DeepEquals(token, JToken.Parse(sent)));
            }
        }

        /// <summary>
        /// Each case puts a malformed frame between two good ones: a zero or negative length, a
        /// length just over 1 MiB (1048577), or a body that is not whole JSON. Only First may
        /// arrive, and Second, which follows the broken frame, must not.
        /// </summary>
        [Theory]
        [InlineData(0, "")]
        [InlineData(-1, "")]
        [InlineData(1024 * 1024 + 1, "")]
        [InlineData(1, "{")]
        [InlineData(7, "{\"a\":[}")]
        public async Task ABrokenFrameStopsTheReading(int length, string body)
        {
            // The length goes in the machine's byte order, as in Frames.Build. The body is exactly
            // length bytes; {"a":[} is 7.
            var broken = BitConverter.GetBytes(length).Concat(Encoding.UTF8.GetBytes(body));
            using var input = new MemoryStream(Frames.Build(First).Concat(broken).Concat(Frames.Build(Second)).ToArray());
            // A null client is enough here, since the test checks only the reading.
            using var handler = new AsyncNativeMessagingHandler(null, input, new MemoryStream(), 100, 10, 20);
            var received = new ConcurrentQueue<string>();
            handler.MessageReceived += message =>
            {
                received.Enqueue(Encoding.UTF8.GetString(message));
                return Task.CompletedTask;
            };

            handler.Start();
            await Frames.WaitUntilAsync(() => !received.IsEmpty);
            // A reader that went on would deliver the next frame at once.
            await Task.Delay(300);
            await handler.StopAsync();

            Assert.Equal(new[] { First }, received);
        }

        [Fact]
        public async Task AnEmptyMessageIsNotWritten()
        {
            using var output = new MemoryStream();
            using var handler = new AsyncNativeMessagingHandler(null, new MemoryStream(), output, 100, 10, 20);

            // A zero-length message must leave no frame, not even a 4-byte zero length. The assert
            // compares the whole output with a single frame of First.
            await handler.SendMessageAsync(new byte[0]);
            await handler.SendMessageAsync(Encoding.UTF8.GetBytes(First));
            await Frames.WaitUntilAsync(() => output.Length >= Frames.Build(First).Length);

            Assert.Equal(Frames.Build(First), output.ToArray());
        }

        [Fact]
        public async Task TheBatcherKeepsTheOrderAndHandsOnFullBatchesAtOnce()
        {
            // The delay is far longer than the test, so only full batches can be handed on.
            using var batcher = new MessageBatcher(3, TimeSpan.FromMinutes(10), 100);
            var batches = new ConcurrentQueue<IReadOnlyList<BatchedMessage>>();
            batcher.BatchReady += batch =>
            {
                batches.Enqueue(batch);
                return Task.CompletedTask;
            };

            // Six messages with a batch size of 3 make two full batches, and the bytes 0 to 5 show
            // the order across both.
            for (var i = 0; i < 6; i++)
            {
                await batcher.AddMessageAsync(new[] { (byte)i }, MessagePriority.Normal, CancellationToken.None);
            }
            await Frames.WaitUntilAsync(() => batches.Count == 2);

            Assert.All(batches, batch => Assert.Equal(3, batch.Count));
            Assert.Equal(new byte[] { 0, 1, 2, 3, 4, 5 }, batches.SelectMany(batch => batch).Select(message => message.Data[0]));
        }

        [Fact]
        public async Task TheBatcherHandsOnALoneMessageAfterTheDelay()
        {
            // A batch size of 10 is never reached with one message, so only the 300 ms delay can
            // hand it on.
            using var batcher = new MessageBatcher(10, TimeSpan.FromMilliseconds(300), 100);
            var delivered = new TaskCompletionSource<IReadOnlyList<BatchedMessage>>();
            batcher.BatchReady += batch =>
            {
                delivered.TrySetResult(batch);
                return Task.CompletedTask;
            };

            var stopwatch = Stopwatch.StartNew();
            await batcher.AddMessageAsync(new byte[] { 42 }, MessagePriority.Normal, CancellationToken.None);
            var batch = await delivered.Task.WaitAsync(TimeSpan.FromSeconds(30));

            // The 250 ms lower bound leaves room for timer imprecision around the 300 ms delay.
            Assert.True(stopwatch.Elapsed >= TimeSpan.FromMilliseconds(250));
            Assert.Equal(42, Assert.Single(batch).Data[0]);
        }
    }
}
