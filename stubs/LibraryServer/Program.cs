// Stand-in for the Calrerix library server, used only to build, test and try the add-in here:
// LibraryServer.exe --port P --token T --data DIR, until Ctrl+C.
using System;
using System.IO;
using System.Threading;

namespace Lintel.LibraryServer
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            int port = 0;
            string token = null, data = Path.Combine(Path.GetTempPath(), "lintel-library");
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--port") port = int.Parse(args[i + 1]);
                else if (args[i] == "--token") token = args[i + 1];
                else if (args[i] == "--data") data = args[i + 1];
            }
            if (port <= 0 || string.IsNullOrEmpty(token))
            {
                Console.Error.WriteLine("usage: LibraryServer --port P --token T [--data DIR]");
                return 2;
            }

            using (var server = new LibraryStandIn(port, token, data))
            using (var stop = new ManualResetEventSlim())
            {
                Console.CancelKeyPress += (_, e) =>
                {
                    e.Cancel = true;
                    stop.Set();
                };
                server.Start();
                Console.WriteLine($"Library server stand-in on {server.BaseUrl}/, data in {Path.GetFullPath(data)}");
                stop.Wait();
            }
            return 0;
        }
    }
}
