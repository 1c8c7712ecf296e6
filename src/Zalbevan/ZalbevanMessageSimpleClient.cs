/*
 * Connects to the service over a local named pipe and reads its requests on a background task
 * until the pipe closes. Connect opens the pipe within a time limit, swaps it into the shared pipe
 * field and starts ReadRequestsAsync. That task parses each line into a ZalbevanMessageRequest,
 * passes it to TryPreProcessRequest and drops the response. The pipe field decides who disposes
 * the stream: Disconnect clears it first, so the end of the reading loop raises
 * OnClientDisconnected only when the pipe was closed from the service's side.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Zalbevan
{
    /// <summary>
    /// Client side of the local pipe to the Garlanix Actions Service. The service sends one JSON
    /// request a line; each is handed to TryPreProcessRequest.
    /// </summary>
    public abstract class ZalbevanMessageSimpleClient : IDisposable
    {
        private static readonly AnyObjectJsonSerializerSettings Settings = new AnyObjectJsonSerializerSettings();
        private NamedPipeClientStream pipe;
        private volatile bool isConnected;

        public bool IsConnected => this.isConnected;

        /// <summary>
        /// Returns false when no service answers within GarlanixServiceTime.TimeOutSeconds.
        /// </summary>
        public bool Connect(string serverName, string clientName)
        {
            var stream = new NamedPipeClientStream(".", serverName, PipeDirection.InOut, PipeOptions.Asynchronous);
            try
            {
                // 5 seconds times 1000 gives a 5000 ms wait for a server on this machine, named by
                // ".".
                stream.Connect((int)(GarlanixServiceTime.TimeOutSeconds * 1000));
            }
            catch (Exception ex) when (ex is TimeoutException || ex is IOException)
            {
                Tracer.Trace("No service answered on " + serverName + ": " + ex.Message);
                stream.Dispose();
                return false;
            }

            // A pipe left from an earlier Connect is disposed here. Its reading task then finds
            // that the field no longer holds its stream, and it ends without raising
            // OnClientDisconnected.
            Interlocked.Exchange(ref this.pipe, stream)?.Dispose();
            this.isConnected = true;
            // The task is not awaited, so Connect returns at once while reading goes on in the
            // background.
            _ = Task.Run(() => this.ReadRequestsAsync(stream, clientName));
            return true;
        }

        /// <summary>
        /// Closes the pipe without raising OnClientDisconnected.
        /// </summary>
        public void Disconnect()
        {
            // The field is cleared before disposal, so the reading task's CompareExchange fails
            // and no disconnection is raised.
            this.isConnected = false;
            Interlocked.Exchange(ref this.pipe, null)?.Dispose();
        }

        public virtual void Dispose()
        {
            this.Disconnect();
        }

        protected virtual void OnClientDisconnected(string clientId)
        {
            Tracer.Trace("Client " + clientId + " disconnected from the service");
        }

        /// <summary>
        /// This version handles nothing. The reading loop ignores both the returned flag and the
        /// response.
        /// </summary>
        protected virtual bool TryPreProcessRequest(ZalbevanMessageRequest request, out object response)
        {
            response = null;
            return false;
        }

        private async Task ReadRequestsAsync(NamedPipeClientStream stream, string clientName)
        {
            try
            {
                // leaveOpen keeps the stream alive after the reader is disposed, so only the
                // finally block or Disconnect closes it.
                using var reader = new StreamReader(stream, Encoding.UTF8, false, 4096, leaveOpen: true);
                string line;
                // A null from ReadLineAsync means the service closed its end, and the loop then
                // exits normally into the finally block.
                while ((line = await reader.ReadLineAsync()) != null)
                {
                    ZalbevanMessageRequest request;
                    try
                    {
                        // A line such as "not a request" throws JsonException and is skipped. The
                        // JSON literal null deserializes to null and is passed over by the check
                        // below.
                        request = JsonConvert.DeserializeObject<ZalbevanMessageRequest>(line, Settings);
                    }
                    catch (JsonException ex)
                    {
                        Log.Error(ex, "Skipped a service request that is not a JSON object");
                        continue;
                    }
                    if (request != null)
                    {
                        this.TryPreProcessRequest(request, out _);
                    }
                }
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException)
            {
                // Disposing the stream from Disconnect or from another Connect ends a pending read
                // with one of these exceptions.
                Tracer.Trace("Service pipe closed: " + ex.Message);
            }
            finally
            {
                // Only a pipe that the client did not close itself counts as a disconnection.
                if (Interlocked.CompareExchange(ref this.pipe, null, stream) == stream)
                {
                    this.isConnected = false;
                    stream.Dispose();
                    this.OnClientDisconnected(clientName);
                }
            }
        }
    }
}
