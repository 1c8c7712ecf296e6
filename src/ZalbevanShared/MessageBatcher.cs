/*
 * One background loop, started by the constructor, drains a bounded channel into batches. It
 * awaits the BatchReady handler for each batch before it reads further, so a slow handler holds
 * back later batches. Producers call AddMessageAsync, which waits while the channel is full.
 * Dispose cancels the loop and completes the writer, so messages still queued at that point may
 * never be published. Exceptions from the handler are logged, and the loop carries on.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Zalbevan.Service;

namespace ZalbevanShared
{
    /// <summary>
    /// Queues outgoing messages in arrival order and hands them to BatchReady in batches of up to
    /// batchSize: as soon as batchSize are waiting, or batchDelay after the first of a batch
    /// arrived. The next batch waits until the handler of the last one has finished.
    /// </summary>
    public sealed class MessageBatcher : IDisposable
    {
        private readonly int batchSize;
        private readonly TimeSpan batchDelay;
        private readonly Channel<BatchedMessage> queue;
        private readonly CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();

        public event Func<IReadOnlyList<BatchedMessage>, Task> BatchReady;

        /// <summary>
        /// The queue holds at most maxQueueSize messages; AddMessageAsync waits for room.
        /// </summary>
        public MessageBatcher(int batchSize, TimeSpan batchDelay, int maxQueueSize)
        {
            this.batchSize = batchSize;
            this.batchDelay = batchDelay;
            // SingleReader matches the one RunAsync loop. FullMode Wait makes writers wait for
            // room instead of dropping messages.
            this.queue = Channel.CreateBounded<BatchedMessage>(new BoundedChannelOptions(maxQueueSize) { FullMode = BoundedChannelFullMode.Wait, SingleReader = true });
            _ = Task.Run(() => this.RunAsync(this.cancellationTokenSource.Token));
        }

        public async Task AddMessageAsync(byte[] data, MessagePriority priority, CancellationToken cancellationToken)
        {
            // data must not be null, since its Length is read here.
            var message = new BatchedMessage { Data = data, Priority = priority, Timestamp = DateTime.UtcNow, Size = data.Length };
            await this.queue.Writer.WriteAsync(message, cancellationToken);
        }

        public void Dispose()
        {
            this.cancellationTokenSource.Cancel();
            this.queue.Writer.TryComplete();
        }

        private async Task RunAsync(CancellationToken cancellationToken)
        {
            var reader = this.queue.Reader;
            try
            {
                // Waits with no time limit for the first message of a batch. Cancellation from
                // Dispose ends the wait by throwing, which the outer catch absorbs.
                while (await reader.WaitToReadAsync(cancellationToken))
                {
                    var batch = new List<BatchedMessage>(this.batchSize);
                    // One linked source per batch: it is cancelled after batchDelay, or when the
                    // batcher is disposed.
                    using (var delay = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
                    {
                        // The delay starts once a first message is ready. With a 300 ms delay, a
                        // lone message is published about 300 ms after it was read.
                        delay.CancelAfter(this.batchDelay);
                        try
                        {
                            while (batch.Count < this.batchSize)
                            {
                                if (reader.TryRead(out var message))
                                {
                                    batch.Add(message);
                                }
                                else if (!await reader.WaitToReadAsync(delay.Token))
                                {
                                    break;
                                }
                            }
                        }
                        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                        {
                        }
                    }
                    // Reached on a full batch, on the delay running out or on a completed writer.
                    // The batch holds at least one message, because the single reader was told
                    // that data was waiting.
                    await this.PublishAsync(batch);
                }
            }
            catch (OperationCanceledException)
            {
            }
        }

        private async Task PublishAsync(IReadOnlyList<BatchedMessage> batch)
        {
            try
            {
                // Invoking a multicast Func awaits only the task returned by the last subscriber.
                if (this.BatchReady != null)
                {
                    await this.BatchReady(batch);
                }
            }
            catch (Exception ex)
            {
                // Catching here keeps a failing handler from ending the loop, so later batches are
                // still published.
                Log.Error(ex, "MessageBatcher: the batch handler failed");
            }
        }
    }
}
