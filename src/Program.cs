using System.Threading.Tasks;

namespace Zalbevan.Service
{
    internal static class Program
    {
        /// <summary>
        /// The launcher: starts the delayed logging timer, then hands over to the service.
        /// </summary>
        private static async Task<int> Main(string[] args)
        {
            Log.InitializeLogging();
            return await ChromeNativeMessaging.Start(args);
        }
    }
}
