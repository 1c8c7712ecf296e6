namespace Zalbevan
{
    /// <summary>
    /// Time limits, in seconds, for the link to the Garlanix Actions Service.
    /// </summary>
    public static class GarlanixServiceTime
    {
        /// <summary>
        /// How long Connect waits for the service, and how long processing one request may take.
        /// </summary>
        public const double TimeOutSeconds = 5;

        /// <summary>
        /// The pause that lets a closed transport clean up before a reconnection attempt.
        /// </summary>
        public const double CleanUpSeconds = 1;
    }
}
