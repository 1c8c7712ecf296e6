using System;
using System.Threading;

/// <summary>
/// The host's log. It starts muted (NULL mode); the first InitializeLogging starts a one-shot
/// 3-second timer, and once it fires each call writes one line to standard error, because
/// standard output carries Chrome's frames.
/// </summary>
public static class Log
{
    private static readonly object SyncRoot = new object();
    private static Timer delayTimer;
    private static volatile bool isEnabled;

    public static void InitializeLogging()
    {
        lock (SyncRoot)
        {
            if (delayTimer == null)
            {
                delayTimer = new Timer(_ => isEnabled = true, null, TimeSpan.FromSeconds(3), Timeout.InfiniteTimeSpan);
            }
        }
    }

    public static void Trace(string message)
    {
        Write("TRACE", message);
    }

    public static void Error(string message)
    {
        Write("ERROR", message);
    }

    public static void Error(Exception exception, string message)
    {
        Write("ERROR", message + " " + exception);
    }

    private static void Write(string level, string message)
    {
        if (isEnabled)
        {
            Console.Error.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + level + " " + message);
        }
    }
}
