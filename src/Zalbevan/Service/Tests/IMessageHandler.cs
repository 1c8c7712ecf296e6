namespace Zalbevan.Service.Tests
{
    /// <summary>
    /// Takes one message read from Chrome.
    /// </summary>
    public interface IMessageHandler
    {
        void HandleMessage(byte[] message);
    }
}
