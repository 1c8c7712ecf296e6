/*
 * Passes every message it receives straight to the GarlanixLocalClient given at construction,
 * through that client's SendMessage.
 */
using Zalbevan.Service.Tests;

namespace Zalbevan.Service
{
    public sealed class ProtocolForwardingHandler : IMessageHandler
    {
        private readonly GarlanixLocalClient _client;

        public ProtocolForwardingHandler(GarlanixLocalClient client)
        {
            this._client = client;
        }

        public void HandleMessage(byte[] message)
        {
            this._client.SendMessage(message);
        }
    }
}
