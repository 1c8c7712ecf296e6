/*
 * Bridges a stream of length-prefixed JSON frames with a local client, in both directions. A read
 * loop parses frames of a 4-byte length and a UTF-8 body into a bounded channel. A single
 * processing loop drains that channel and awaits each MessageReceived subscriber in turn. Outgoing
 * data, from SendMessageAsync or forwarded from the client's MessageReceived event, goes through a
 * MessageBatcher whose BatchReady callback writes each item, framed the same way, under a one-slot
 * semaphore. Start launches the loops, StopAsync cancels the shared token source and waits up to
 * ten seconds, and Dispose cancels and releases everything without waiting.
 */
using System;
using System.Text; 
using System.Threading; 
using System.Threading.Tasks; 
using System.Threading.Channels; 
using System.IO; 
using System.Runtime.CompilerServices; 
using System.Runtime.InteropServices; 
using ZalbevanShared; 
using System.Collections.Generic; 
using System.Linq; 

namespace Zalbevan.Service
{
    public partial class AsyncNativeMessagingHandler : IDisposable
    {
        /// <summary>
        /// 1024 * 1024 = 1,048,576 bytes, the largest body accepted when reading and when writing.
        /// </summary>
        private const Int32 MaxMessageSize = 1024 * 1024;
        private const Int32 DefaultMaxQueueSize = 1000;
        private const Int32 DefaultBatchSize = 10;
        private const Int32 DefaultBatchDelayMs = 50;
        /// <summary>
        /// Evaluated once per process; it decides whether disconnection-type errors end reading
        /// quietly and how SafeDispose logs.
        /// </summary>
        private static readonly Boolean IsMacOS = RuntimeInformation.IsOSPlatform(OSPlatform.OSX);
        private readonly Stream inputStream;
        private readonly Stream outputStream;
        private readonly MessageBatcher messageBatcher;
        private readonly GarlanixLocalClient client;
        /// <summary>
        /// Initial and maximum count of 1, so only one batch writes at a time and frames from two
        /// batches never interleave on outputStream.
        /// </summary>
        private readonly SemaphoreSlim writeLock;
        /// <summary>
        /// One token shared by the read, processing and monitor loops, batch writes and
        /// client-forwarded sends; StopAsync and Dispose cancel it.
        /// </summary>
        private readonly CancellationTokenSource cancellationTokenSource;
        /// <summary>
        /// Buffer between the read loop, its only writer, and the processing loop, its only reader.
        /// </summary>
        private readonly Channel<Byte[]> channel;
        private readonly ChannelWriter<Byte[]> channelWriter;
        private readonly ChannelReader<Byte[]> channelReader;
        private Task readTask;
        private Task processTask;
        private Task writeTask;
        private readonly DateTime startTime;
        /// <summary>
        /// Volatile because Start, StopAsync, Dispose and the background loops read these flags
        /// from different threads without a lock.
        /// </summary>
        private volatile Boolean isDisposed = false;
        private volatile Boolean isStarted = false;

        /// <summary>
        /// Each subscriber is awaited before the next one runs, in subscription order, for every
        /// incoming message.
        /// </summary>
        public event Func<Byte[], Task> MessageReceived;

        public event Action ChromeDisconnected;

        /// <summary>
        /// Set to false only by FireChromeDisconnectedEvent and back to true by Start; reads and
        /// writes go through connectionLock.
        /// </summary>
        private volatile Boolean isChromeConnected = true;
        private readonly Object connectionLock = new();

        /// <summary>
        /// With the defaults, up to 1000 incoming messages wait in the channel, and the batcher
        /// gets batches of 10 with a 50 ms delay and the same queue limit. client may be null.
        /// </summary>
        public AsyncNativeMessagingHandler(GarlanixLocalClient client, Stream inputStream, Stream outputStream, Int32 maxQueueSize = DefaultMaxQueueSize, Int32 batchSize = DefaultBatchSize, Int32 batchDelayMs = DefaultBatchDelayMs)
        {
            this.startTime = DateTime.UtcNow;
            this.inputStream = inputStream ?? throw new ArgumentNullException(nameof(inputStream));
            this.outputStream = outputStream ?? throw new ArgumentNullException(nameof(outputStream));
            this.messageBatcher = new MessageBatcher(batchSize, TimeSpan.FromMilliseconds(batchDelayMs), maxQueueSize);
            // Subscribed before any message can be queued, so no batch becomes ready without a
            // writer.
            this.messageBatcher.BatchReady += this.OnBatchReadyAsync;
            this.writeLock = new SemaphoreSlim(1, 1);
            this.cancellationTokenSource = new CancellationTokenSource();
            // With DropOldest a full channel discards its oldest unread message instead of
            // waiting, so a slow consumer never stalls reading; for example, the 1001st unread
            // message pushes out the first. AllowSynchronousContinuations false keeps the reader's
            // continuation off the writer's thread.
            var channelOptions = new BoundedChannelOptions(maxQueueSize) { FullMode = BoundedChannelFullMode.DropOldest, SingleReader = true, SingleWriter = true, AllowSynchronousContinuations = false };
            this.channel = Channel.CreateBounded<Byte[]>(channelOptions);
            this.channelWriter = this.channel.Writer;
            this.channelReader = this.channel.Reader;
            this.client = client;
            if(client != null)
            {
                // Without a client nothing is forwarded, and only SendMessageAsync feeds the
                // batcher.
                client.MessageReceived += this.OnClientMessageReceived;
            }
        }

        /// <summary>
        /// Calling this again while started does nothing. Calling it after Dispose throws. The
        /// loops take the class's own token source.
        /// </summary>
        public void Start(CancellationToken cancellationToken = default(CancellationToken))
        {
            if(this.isDisposed)
            {
                throw new ObjectDisposedException(nameof(AsyncNativeMessagingHandler));
            }
            if(this.isStarted)
            {
                return;
            }
            // Set before the loops start, so a second Start made meanwhile returns at once.
            this.isStarted = true;
            lock(this.connectionLock)
            {
                this.isChromeConnected = true;
            }
            this.readTask = this.ReadMessagesAsync(this.cancellationTokenSource.Token);
            this.processTask = this.ProcessIncomingMessagesAsync(this.cancellationTokenSource.Token);
            // Writes happen in the batcher callback, so this entry only gives StopAsync's WhenAll
            // a finished task.
            this.writeTask = Task.CompletedTask;
            // Not stored, so StopAsync does not wait for it; it ends when the shared token is
            // cancelled.
            Task.Run(() => this.MonitorPerformanceAsync(this.cancellationTokenSource.Token), this.cancellationTokenSource.Token);
        }

        /// <summary>
        /// Returns at once if not started or already disposed. Cancelling first ends both loops,
        /// and completing the writer lets the processing loop's ReadAllAsync finish.
        /// </summary>
        public async Task StopAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            if(!this.isStarted)
            {
                return;
            }
            if(this.isDisposed)
            {
                return;
            }
            this.isStarted = false;
            this.cancellationTokenSource.Cancel();
            this.channelWriter.TryComplete();
            try
            {
                // A timeout after ten seconds is swallowed. Cancelling the caller's token ends the
                // wait with an exception that the general catch logs.
                await Task.WhenAll(new[] { this.readTask, this.processTask, this.writeTask }.Where(t => t != null)).WaitAsync(TimeSpan.FromSeconds(10), cancellationToken);
            }
            catch(TimeoutException)
            {
            }
            catch(Exception ex)
            {
                Log.Error(ex, "##### {:s}:{:d} #####");
            }
        }

        /// <summary>
        /// Only queues the message at Normal priority. The returned task completes when the batcher
        /// accepts the message, not when it has been written.
        /// </summary>
        public async Task SendMessageAsync(Byte[] message, CancellationToken cancellationToken = default(CancellationToken))
        {
            if(this.isDisposed)
            {
                throw new ObjectDisposedException(nameof(AsyncNativeMessagingHandler));
            }
            if(message == null)
            {
                throw new ArgumentNullException(nameof(message));
            }
            await this.messageBatcher.AddMessageAsync(message, MessagePriority.Normal, cancellationToken);
        }

        /// <summary>
        /// Moves each parsed frame from the input into the channel.
        /// </summary>
        private async Task ReadMessagesAsync(CancellationToken cancellationToken)
        {
            try
            {
                try
                {
                    await foreach(var message in this.ReadMessageStreamAsync(cancellationToken))
                    {
                        // False once the channel is completed by StopAsync, Dispose or the finally
                        // below, which ends the loop.
                        if(!await this.channelWriter.WaitToWriteAsync(cancellationToken))
                        {
                            break;
                        }
                        await this.channelWriter.WriteAsync(message, cancellationToken);
                    }
                }
                catch(OperationCanceledException)
                {
                }
                catch(Exception ex)
                {
                    Log.Error(ex, "##### {:s}:{:d} #####");
                }
            }
            finally
            {
                // Always completes the channel when reading stops for any reason, so the
                // processing loop drains what remains and ends too.
                this.channelWriter.TryComplete();
            }
        }

        /// <summary>
        /// Turns the input into a sequence of frame bodies. A null from ReadSingleMessageAsync ends
        /// the sequence, so a rejected frame stops reading just as end of input does.
        /// </summary>
        private async IAsyncEnumerable<Byte[]> ReadMessageStreamAsync([EnumeratorCancellation] CancellationToken cancellationToken = default(CancellationToken))
        {
            while(!cancellationToken.IsCancellationRequested)
            {
                Byte[] message = null;
                Exception error = null;
                try
                {
                    message = await this.ReadSingleMessageAsync(cancellationToken);
                    if(message == null)
                    {
                        break;
                    }
                }
                catch(OperationCanceledException)
                {
                    break;
                }
                catch(Exception ex)
                {
                    error = ex;
                }
                if(error != null)
                {
                    // On macOS a disconnection-type error is treated as the peer going away: the
                    // event fires and reading stops instead of retrying.
                    if(IsMacOS && IsDisconnectionException(error))
                    {
                        Log.Error("##### {:s}:{:d} #####");
                        this.FireChromeDisconnectedEvent();
                        break;
                    }
                    Log.Error(error, "##### {:s}:{:d} #####");
                    try
                    {
                        // Otherwise waits for the interval ConstantData supplies, then tries the
                        // next frame.
                        await Task.Delay(ConstantData.GetInt32(37), cancellationToken);
                    }
                    catch(OperationCanceledException)
                    {
                        break;
                    }
                }
                if(message != null)
                {
                    // Yielded outside the try block because C# does not allow yield return inside
                    // a try that has a catch clause.
                    yield return message;
                }
            }
        }

        /// <summary>
        /// Returns the body of one frame, or null for end of input, any rejected frame or any
        /// exception, which are logged rather than thrown.
        /// </summary>
        private async Task<Byte[]> ReadSingleMessageAsync(CancellationToken cancellationToken)
        {
            var header = new Byte[4];
            try
            {
                if(!await this.TryReadBytesAsync(this.inputStream, header, 4, cancellationToken))
                {
                    return null;
                }
                // BitConverter uses the machine's byte order; on a little-endian host the header
                // bytes 0A 00 00 00 give a length of 10.
                var length = BitConverter.ToInt32(header, 0);
                if(length <= 0)
                {
                    Log.Error("##### {:s}:{:d} #####" + length + "##### {:s}:{:d} #####");
                    // Discards some input and returns null, which also ends the read loop.
                    await this.AttemptStreamRecoveryAsync(cancellationToken);
                    return null;
                }
                if(length > MaxMessageSize)
                {
                    Log.Error("##### {:s}:{:d} #####" + length + "##### {:s}:{:d} #####" + MaxMessageSize + "##### {:s}:{:d} #####");
                    await this.AttemptStreamRecoveryAsync(cancellationToken);
                    return null;
                }
                // A body of 2 bytes is the smallest kept here, for example {} or "".
                if(length < 2)
                {
                    Log.Error("##### {:s}:{:d} #####" + length + "##### {:s}:{:d} #####");
                    await this.AttemptStreamRecoveryAsync(cancellationToken);
                    return null;
                }
                var body = new Byte[length];
                // A body shorter than its header claims means the input ended mid-frame.
                if(!await this.TryReadBytesAsync(this.inputStream, body, length, cancellationToken))
                {
                    Log.Error("##### {:s}:{:d} #####" + length + "##### {:s}:{:d} #####");
                    return null;
                }
                try
                {
                    // The default UTF8 encoding replaces invalid byte sequences with U+FFFD
                    // instead of throwing.
                    var text = Encoding.UTF8.GetString(body);
                    if(String.IsNullOrEmpty(text))
                    {
                        Log.Error("##### {:s}:{:d} #####");
                        return null;
                    }
                    if(!IsValidJsonStructure(text))
                    {
                        // Logs at most the first 100 characters of the rejected text.
                        Log.Error("##### {:s}:{:d} #####" + text.Substring(0, Math.Min(100, text.Length)) + "##### {:s}:{:d} #####");
                        return null;
                    }
                }
                catch(Exception ex)
                {
                    Log.Error(ex, "##### {:s}:{:d} #####" + length + "##### {:s}:{:d} #####");
                    return null;
                }
                return body;
            }
            catch(Exception ex)
            {
                Log.Error(ex, "##### {:s}:{:d} #####");
                return null;
            }
        }

        /// <summary>
        /// False when the stream ends before count bytes are in the buffer.
        /// </summary>
        private async Task<Boolean> TryReadBytesAsync(Stream stream, Byte[] buffer, Int32 count, CancellationToken cancellationToken)
        {
            // With throwOnEndOfStream false, a read ending early returns fewer bytes than count
            // instead of throwing, and the comparison turns that into false.
            return await stream.ReadAtLeastAsync(buffer.AsMemory(0, count), count, false, cancellationToken) == count;
        }

        /// <summary>
        /// Makes one read of up to a buffer sized by ConstantData and discards those bytes, then
        /// pauses 100 ms. Errors, cancellation included, are logged and not rethrown.
        /// </summary>
        private async Task AttemptStreamRecoveryAsync(CancellationToken cancellationToken)
        {
            try
            {
                Log.Error("##### {:s}:{:d} #####");
                var buffer = new Byte[ConstantData.GetInt32(64)];
                var bytesRead = await this.inputStream.ReadAsync(buffer, cancellationToken);
                Log.Error("##### {:s}:{:d} #####" + bytesRead + "##### {:s}:{:d} #####");
                await Task.Delay(100, cancellationToken);
            }
            catch(Exception ex)
            {
                Log.Error(ex, "##### {:s}:{:d} #####");
            }
        }

        /// <summary>
        /// Checks only the outer shape and bracket balance, not full JSON grammar. For example,
        /// {"a":"}"} passes because the brace inside the string is skipped. {"a":[} fails because
        /// one bracket is left open.
        /// </summary>
        private static Boolean IsValidJsonStructure(String json)
        {
            if(String.IsNullOrWhiteSpace(json))
            {
                return false;
            }
            var trimmed = json.Trim();
            // && binds tighter than ||, so the text must open and close with the same pair:
            // braces, brackets or double quotes.
            if(!(trimmed.StartsWith('{') && trimmed.EndsWith('}') || trimmed.StartsWith('[') && trimmed.EndsWith(']') || trimmed.StartsWith('"') && trimmed.EndsWith('"')))
            {
                return false;
            }
            var braceDepth = 0;
            var bracketDepth = 0;
            var inString = false;
            var escaped = false;
            for(var index = 0; index < trimmed.Length; index++)
            {
                var character = trimmed[index];
                // The character after a backslash is skipped, so an escaped quote does not toggle
                // inString. Backslashes count even outside strings.
                if(escaped)
                {
                    escaped = false;
                    continue;
                }
                if(character == '\\')
                {
                    escaped = true;
                }
                else if(character == '"')
                {
                    inString = !inString;
                }
                else if(!inString)
                {
                    switch(character)
                    {
                        case '{':
                            braceDepth++;
                            break;
                        case '}':
                            braceDepth--;
                            break;
                        case '[':
                            bracketDepth++;
                            break;
                        case ']':
                            bracketDepth--;
                            break;
                    }
                    // A closer with no opener ends the check at once. For {}}{ the brace depth
                    // goes 1, 0, -1 and the method returns false.
                    if(braceDepth < 0 || bracketDepth < 0)
                    {
                        return false;
                    }
                }
            }
            // Every opener must be closed and no string left open; for example, [{] ends with a
            // brace depth of 1 and fails.
            return braceDepth == 0 && bracketDepth == 0 && !inString;
        }

        /// <summary>
        /// Raises ChromeDisconnected at most once until Start resets the flag. Handlers run while
        /// connectionLock is held, and their exceptions are logged.
        /// </summary>
        private void FireChromeDisconnectedEvent()
        {
            lock(this.connectionLock)
            {
                if(this.isChromeConnected)
                {
                    this.isChromeConnected = false;
                    try
                    {
                        this.ChromeDisconnected?.Invoke();
                    }
                    catch(Exception ex)
                    {
                        Log.Error(ex, "##### {:s}:{:d} #####");
                    }
                }
            }
        }

        /// <summary>
        /// Ends when the channel is completed and drained, or when the shared token is cancelled.
        /// </summary>
        private async Task ProcessIncomingMessagesAsync(CancellationToken cancellationToken)
        {
            try
            {
                await foreach(var message in this.channelReader.ReadAllAsync(cancellationToken))
                {
                    // The event field is read again for each message, so subscriptions added or
                    // removed take effect from the next message.
                    if(this.MessageReceived != null)
                    {
                        try
                        {
                            // A subscriber that throws skips the remaining subscribers for this
                            // message only; the loop goes on with the next one.
                            foreach(Func<Byte[], Task> subscriber in this.MessageReceived.GetInvocationList())
                            {
                                await subscriber(message);
                            }
                        }
                        catch(Exception ex)
                        {
                            Log.Error(ex, "##### {:s}:{:d} #####");
                        }
                    }
                }
            }
            catch(OperationCanceledException)
            {
            }
            catch(Exception ex)
            {
                Log.Error(ex, "##### {:s}:{:d} #####");
            }
        }

        private async Task OnBatchReadyAsync(IReadOnlyList<BatchedMessage> batch)
        {
            // Acquired outside the try, so a cancellation here propagates to the caller without
            // reaching Release for a slot that was never taken.
            await this.writeLock.WaitAsync(this.cancellationTokenSource.Token);
            try
            {
                foreach(var item in batch)
                {
                    await this.WriteMessageDirectAsync(item.Data, this.cancellationTokenSource.Token);
                }
            }
            catch(Exception ex)
            {
                Log.Error(ex, "##### {:s}:{:d} #####");
            }
            finally
            {
                this.writeLock.Release();
            }
        }

        /// <summary>
        /// Drops null, empty, oversized and disposed-state messages with a log entry, then writes
        /// the 4-byte length in machine byte order and the body as one buffer. For example, a
        /// 5-byte body becomes 9 bytes that start 05 00 00 00 on a little-endian host. All
        /// exceptions are logged, so one bad write does not stop the rest of a batch.
        /// </summary>
        private async Task WriteMessageDirectAsync(Byte[] message, CancellationToken cancellationToken)
        {
            if(this.isDisposed || message == null)
            {
                return;
            }
            try
            {
                if(message.Length == 0)
                {
                    Log.Error("##### {:s}:{:d} #####");
                    return;
                }
                if(message.Length > MaxMessageSize)
                {
                    Log.Error("##### {:s}:{:d} #####" + message.Length + "##### {:s}:{:d} #####");
                    return;
                }
                try
                {
                    if(String.IsNullOrEmpty(Encoding.UTF8.GetString(message)))
                    {
                        Log.Error("##### {:s}:{:d} #####");
                        return;
                    }
                }
                catch(Exception ex)
                {
                    Log.Error(ex, "##### {:s}:{:d} #####");
                    return;
                }
                var lengthBytes = BitConverter.GetBytes(message.Length);
                var buffer = new Byte[4 + message.Length];
                Array.Copy(lengthBytes, 0, buffer, 0, 4);
                Array.Copy(message, 0, buffer, 4, message.Length);
                await this.outputStream.WriteAsync(new ReadOnlyMemory<Byte>(buffer), cancellationToken);
                await this.outputStream.FlushAsync(cancellationToken);
                if(this.outputStream is FileStream fileStream)
                {
                    await fileStream.FlushAsync(cancellationToken);
                }
            }
            catch(Exception ex)
            {
                Log.Error(ex, "##### {:s}:{:d} #####");
            }
        }

        /// <summary>
        /// Forwards a client message into the outgoing batcher under the shared token, logging any
        /// failure.
        /// </summary>
        private async Task OnClientMessageReceivedAsync(Object sender, MessageReceivedEventArgs e)
        {
            try
            {
                if(this.isDisposed || e?.Message == null)
                {
                    return;
                }
                await this.SendMessageAsync(e.Message, this.cancellationTokenSource.Token);
            }
            catch(Exception ex)
            {
                Log.Error(ex, "##### {:s}:{:d} #####");
            }
        }

        /// <summary>
        /// Offloads the async work so the client's synchronous event call returns at once. Each
        /// message gets its own Task.Run, so two messages raised back to back may reach the batcher
        /// in either order.
        /// </summary>
        private void OnClientMessageReceived(Object sender, MessageReceivedEventArgs e)
        {
            Task.Run(async () =>
            {
                try
                {
                    await this.OnClientMessageReceivedAsync(sender, e);
                }
                catch(Exception ex)
                {
                    Log.Error(ex, "##### {:s}:{:d} #####");
                }
            });
        }

        /// <summary>
        /// Wakes at an interval from ConstantData until the shared token is cancelled; cancellation
        /// ends it without logging.
        /// </summary>
        private async Task MonitorPerformanceAsync(CancellationToken cancellationToken)
        {
            try
            {
                while(!cancellationToken.IsCancellationRequested)
                {
                    await Task.Delay(TimeSpan.FromSeconds(ConstantData.GetDouble(4)), cancellationToken);
                }
            }
            catch(OperationCanceledException)
            {
            }
            catch(Exception ex)
            {
                Log.Error(ex, "##### {:s}:{:d} #####");
            }
        }

        /// <summary>
        /// Read under connectionLock, so a caller on another thread waits while
        /// FireChromeDisconnectedEvent is changing the flag and running handlers.
        /// </summary>
        public Boolean IsChromeConnected
        {
            get
            {
                lock(this.connectionLock)
                {
                    return this.isChromeConnected;
                }
            }
        }

        /// <summary>
        /// Runs only once. It unsubscribes from the client first so no new forwards start, and
        /// cancels before disposing the token source, since Cancel on a disposed source throws. It
        /// does not wait for the loops to finish.
        /// </summary>
        public void Dispose()
        {
            if(this.isDisposed)
            {
                return;
            }
            this.isDisposed = true;
            if(this.client != null)
            {
                this.client.MessageReceived -= this.OnClientMessageReceived;
            }
            this.cancellationTokenSource.Cancel();
            this.channelWriter.TryComplete();
            SafeDispose(this.messageBatcher, nameof(this.messageBatcher));
            SafeDispose(this.writeLock, nameof(this.writeLock));
            SafeDispose(this.cancellationTokenSource, nameof(this.cancellationTokenSource));
        }

        /// <summary>
        /// Logs instead of throwing, so one failing Dispose does not prevent the following ones.
        /// </summary>
        private static void SafeDispose(IDisposable disposable, String name)
        {
            try
            {
                if(disposable != null)
                {
                    disposable.Dispose();
                }
            }
            catch(Exception ex)
            {
                if(IsMacOS && IsDisconnectionException(ex))
                {
                    Log.Error("##### {:s}:{:d} #####" + name + "##### {:s}:{:d} #####");
                }
                else
                {
                    Log.Error(ex, "##### {:s}:{:d} #####" + name);
                }
            }
        }

        /// <summary>
        /// Matches by exception type, then recursively through the inner exception chain, then by
        /// known error text in the message. For example, an exception whose inner exception is an
        /// IOException counts, and so does a plain exception whose message contains "Broken pipe",
        /// because the match ignores case.
        /// </summary>
        private static Boolean IsDisconnectionException(Exception exception)
        {
            if(exception == null)
            {
                return false;
            }
            if(exception is IOException || exception is System.Net.Sockets.SocketException || exception is ObjectDisposedException || exception is InvalidOperationException || exception is OperationCanceledException)
            {
                return true;
            }
            if(exception.InnerException != null && IsDisconnectionException(exception.InnerException))
            {
                return true;
            }
            return exception.Message.Contains("broken pipe", StringComparison.OrdinalIgnoreCase) || exception.Message.Contains("EPIPE", StringComparison.OrdinalIgnoreCase) || exception.Message.Contains("EOF", StringComparison.OrdinalIgnoreCase) || exception.Message.Contains("EIO", StringComparison.OrdinalIgnoreCase) || exception.Message.Contains("ECONNRESET", StringComparison.OrdinalIgnoreCase) || exception.Message.Contains("end of file", StringComparison.OrdinalIgnoreCase);
        }
    }
}
