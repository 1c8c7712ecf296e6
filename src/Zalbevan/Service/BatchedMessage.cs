/*
 * Plain data holder for one message: its raw bytes, a priority, a timestamp and a size.
 */
using System;

namespace Zalbevan.Service
{
    public class BatchedMessage
    {
        public byte[] Data { get; set; }
        public MessagePriority Priority { get; set; }
        public DateTime Timestamp { get; set; }
        public Int32 Size { get; set; }
    }
}
