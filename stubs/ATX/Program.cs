// Stand-in of ATX.exe: starts the stand-in of ATX's server (endpoint list, document store, data endpoint).
using System;
using System.IO;
using System.Threading;

namespace Atx
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            string exeDir = AppDomain.CurrentDomain.BaseDirectory;
            int port = 60698;
            string dataDir = Path.Combine(exeDir, "Data");
            for (int i = 0; i < args.Length; i += 2)
            {
                if (args[i] == "--port" && i + 1 < args.Length)
                    port = int.Parse(args[i + 1]);
                else if (args[i] == "--data" && i + 1 < args.Length)
                    dataDir = Path.GetFullPath(args[i + 1]);
                else
                {
                    Console.Error.WriteLine("usage: ATX.exe [--port 60698] [--data DIR]");
                    return 1;
                }
            }

            var server = new Server(port, dataDir, Path.Combine(exeDir, "Assets"));
            try
            {
                server.Start();
            }
            catch (System.ComponentModel.Win32Exception ex)
            {
                Console.Error.WriteLine("ATX stand-in server cannot listen on port " + port + ": " + ex.Message);
                return 1;
            }
            Console.WriteLine("ATX stand-in server listening on http://localhost:" + port + "/");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
