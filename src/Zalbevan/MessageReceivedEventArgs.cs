using System;

namespace Zalbevan
{
    /// <summary>
    /// Carries one message, as UTF-8 JSON bytes.
    /// </summary>
    public class MessageReceivedEventArgs : EventArgs
    {
        public MessageReceivedEventArgs(byte[] message)
        {
            this.Message = message;
        }

        public byte[] Message { get; }
    }
}
