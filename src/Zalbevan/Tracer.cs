namespace Zalbevan
{
    /// <summary>
    /// The link library's trace output, handed to the host's log.
    /// </summary>
    public static class Tracer
    {
        public static void Trace(string message)
        {
            Log.Trace(message);
        }
    }
}
