// Stand-in for the Landarex server, for trying and testing the agent on loopback.
// Console front end: LandarexServer.exe [port]
using System;
using System.Globalization;
using System.Net.Sockets;
using System.Threading;

namespace IXVEVO.Landarex.ServerStandIn
{
    /// <summary>Runs a ServerStandIn and feeds it command lines from standard input.</summary>
    internal static class Program
    {
        private const int DefaultPort = 8085;
        private static readonly object ConsoleLock = new object();

        private static int Main(string[] args)
        {
            int port = DefaultPort;
            if (args.Length > 1 || (args.Length == 1 && (!int.TryParse(args[0], NumberStyles.None, CultureInfo.InvariantCulture, out port) || port < 1 || port > 65535)))
            {
                Console.Error.WriteLine("Usage: LandarexServer.exe [port]   (port 1 to 65535, default " + DefaultPort + ")");
                return 2;
            }

            var server = new ServerStandIn(port);
            server.Output += Print;
            try
            {
                server.Start();
            }
            catch (SocketException ex)
            {
                Console.Error.WriteLine($"Cannot listen on 127.0.0.1:{port}: {ex.Message}");
                return 1;
            }

            Print($"Listening on ws://127.0.0.1:{port}{ServerStandIn.ListenerPath}");
            Print(ServerStandIn.HelpText);

            var stopping = false;
            var printer = new Thread(() =>
            {
                while (!Volatile.Read(ref stopping))
                {
                    if (server.TryTake(TimeSpan.FromMilliseconds(200), out var header, out var payload))
                    {
                        Print("Received " + ServerStandIn.Describe(header, payload));
                    }
                }
            }) { IsBackground = true, Name = "LandarexServer printer" };
            printer.Start();

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                var command = line.Trim();
                if (command.Equals("quit", StringComparison.OrdinalIgnoreCase))
                {
                    break;
                }

                if (command.Length > 0)
                {
                    server.Execute(command);
                }
            }

            // Let what already arrived be printed before the links close.
            Thread.Sleep(300);
            Volatile.Write(ref stopping, true);
            printer.Join(1000);
            server.Stop();
            Print("Stopped");
            return 0;
        }

        private static void Print(string text)
        {
            lock (ConsoleLock)
            {
                Console.WriteLine(text);
            }
        }
    }
}
