using System;
using System.Diagnostics;
using System.Threading;

namespace Zalbevan.Service
{
    /// <summary>
    /// Ends the host once the Chrome that launched it is gone. Only a host started while Chrome
    /// runs is watched; one started from a terminal with no Chrome running is never ended.
    /// </summary>
    public sealed class SimpleChromeChecker : IDisposable
    {
        private const int CheckIntervalMs = 5000;
        private readonly Timer timer;

        public SimpleChromeChecker()
        {
            if (IsChromeRunning())
            {
                this.timer = new Timer(this.CheckChrome, null, CheckIntervalMs, CheckIntervalMs);
            }
        }

        public void Stop()
        {
            this.timer?.Change(Timeout.Infinite, Timeout.Infinite);
        }

        public void Dispose()
        {
            this.timer?.Dispose();
        }

        private void CheckChrome(object state)
        {
            if (!IsChromeRunning())
            {
                Log.Error("Chrome is no longer running - ending the host");
                Environment.Exit(0);
            }
        }

        private static bool IsChromeRunning()
        {
            var processes = Process.GetProcessesByName("chrome");
            foreach (var process in processes)
            {
                process.Dispose();
            }
            return processes.Length > 0;
        }
    }
}
