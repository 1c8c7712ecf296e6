// Stand-in for the Garlanix Actions Service, a separate program that is not part of this source.
// It waits for the host on the service pipe, sends each line read from its standard input to the
// host as one request, and closes the connection and exits when its standard input ends.
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using Zalbevan;

internal static class Program
{
    private static int Main()
    {
        using var server = new NamedPipeServerStream(ServiceStrings.MessageServerName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        Console.WriteLine("Garlanix Actions Service stand-in: waiting for the host on pipe " + ServiceStrings.MessageServerName);
        server.WaitForConnection();
        Console.WriteLine("Host connected. Each line typed here is sent as one request; end the input (Ctrl+D) to disconnect.");
        try
        {
            using var writer = new StreamWriter(server, new UTF8Encoding(false)) { AutoFlush = true };
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                writer.WriteLine(line);
            }
        }
        catch (IOException ex)
        {
            Console.WriteLine("The host closed the connection: " + ex.Message);
            return 1;
        }
        Console.WriteLine("Input ended, connection closed.");
        return 0;
    }
}
