/*
 * One priority level, Normal, which MessageBatcher records on every queued message.
 */
namespace Zalbevan.Service
{
    public enum MessagePriority
    {
        Normal
    }
}
