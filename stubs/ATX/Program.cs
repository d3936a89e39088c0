// Stand-in of ATX.exe: starts the stand-in of ATX's server (endpoint list, document store, data endpoint).
using System;
using System.Configuration;
using System.IO;
using System.Threading;

namespace Atx
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            string exeDir = AppDomain.CurrentDomain.BaseDirectory;
            // The default port comes from ATX's config; --port overrides it.
            int port = int.Parse(ConfigurationManager.AppSettings["ServerPort"] ?? "60698");
            string dataDir = Path.Combine(exeDir, "Data");
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--port")
                    port = int.Parse(args[i + 1]);
                else if (args[i] == "--data")
                    dataDir = Path.GetFullPath(args[i + 1]);
                else
                {
                    Console.Error.WriteLine("usage: ATX.exe [--port 60698] [--data DIR]");
                    return 1;
                }
            }
            if (args.Length % 2 != 0)
            {
                Console.Error.WriteLine("usage: ATX.exe [--port 60698] [--data DIR]");
                return 1;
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
