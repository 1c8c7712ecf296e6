namespace Zalbevan
{
    /// <summary>
    /// Names shared by the host and the Garlanix Actions Service.
    /// </summary>
    public static class ServiceStrings
    {
        /// <summary>
        /// The local pipe on which the service waits for the host.
        /// </summary>
        public const string MessageServerName = "GarlanixActionsService";
    }
}
