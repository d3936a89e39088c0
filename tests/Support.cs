/*
 * Finds the repository and its build outputs, starts the ATX server once for the server tests, and
 * runs the bridge as a separate Mono process, capturing its exit code, stdout and stderr. Repo
 * walks up from the test binaries to the root; AtxServer picks a free port and a data directory,
 * starts ATX.exe and polls until it answers; Cli quotes and joins the arguments, and On adds the
 * server options. Test parallelization is turned off for the whole assembly, so no two tests ever
 * use the shared server at the same moment.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AtxBridge.Tests
{
    /// <summary>Where the build put the bridge and the stand-in ATX folder.</summary>
    public static class Repo
    {
        /// <summary>
        /// Computed once when the type is first used; every path below is built from it.
        /// </summary>
        public static readonly string Root = FindRoot();
        public static string AtxDir { get { return Path.Combine(Root, "out", "atx"); } }
        public static string BridgeExe { get { return Path.Combine(Root, "out", "bridge", "AtxBridge.exe"); } }
        public static string Samples(string name) { return Path.Combine(Root, "samples", name); }

        private static string FindRoot()
        {
            // Climbs until a directory holds src/AtxBridge.csproj; TrimEnd drops a trailing slash
            // so GetDirectoryName moves up a level, e.g. "/r/t/bin/" becomes "/r/t/bin" and then
            // "/r/t". With no such ancestor, dir becomes null and the loop ends in an exception.
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "src", "AtxBridge.csproj"))) dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            return dir;
        }

        public static string TempDir()
        {
            // The "N" format gives 32 hex digits with no hyphens, so each call makes a new
            // directory under atxbridge-tests; nothing here deletes them.
            string dir = Path.Combine(Path.GetTempPath(), "atxbridge-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static int FreePort()
        {
            // Port 0 makes the operating system choose an unused loopback port, and the listener
            // is stopped at once so the server can bind to it.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }
    }

    /// <summary>The stand-in ATX server, started once for the tests that need it, on a free port.</summary>
    public sealed class AtxServer : IDisposable
    {
        private readonly Process _process;

        public AtxServer()
        {
            Port = Repo.FreePort();
            DataDir = Repo.TempDir();
            // Runs ATX.exe under mono with the chosen port and data directory, with both paths
            // quoted so spaces survive.
            _process = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(Repo.AtxDir, "ATX.exe") + "\" --port " + Port + " --data \"" + DataDir + "\"")
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            // Tries at most 100 times with 100 ms pauses, about ten seconds, and returns on the
            // first successful download; only WebException leads to a retry.
            for (int i = 0; i < 100; i++)
            {
                try { using (var c = new WebClient()) c.DownloadString(Endpoints); return; }
                catch (WebException) { Thread.Sleep(100); }
            }
            // Throwing from the constructor makes every test in the server collection fail.
            throw new InvalidOperationException("the ATX stand-in server did not start");
        }

        public int Port { get; }
        public string DataDir { get; }
        public string Url { get { return "http://localhost:" + Port + "/"; } }
        public string Endpoints { get { return Url + "admin/endpoints"; } }

        /// <summary>Writes a document into the server's document store, as ATX does.</summary>
        public void PutDocument(string id, string json)
        {
            // The id, prefix included, is appended to raven/docs/ without escaping and sent as a
            // PUT body.
            using (var c = new WebClient()) c.UploadString(Url + "raven/docs/" + id, "PUT", json);
        }

        public void Dispose()
        {
            // Any error from Kill, such as when the process has already exited, is swallowed so
            // disposal cannot throw; the data directory stays on disk.
            try { _process.Kill(); } catch { }
        }
    }

    /// <summary>
    /// Ties the name "server" used by [Collection] to one AtxServer that lives for all of that
    /// collection's tests.
    /// </summary>
    [CollectionDefinition("server")]
    public sealed class ServerCollection : ICollectionFixture<AtxServer> { }

    public sealed class CliResult
    {
        public int Code;
        public string Out;
        public string Err;
        /// <summary>
        /// Parses Out again on every read and throws if stdout is not JSON, as with the usage text.
        /// </summary>
        public JToken Json { get { return JToken.Parse(Out); } }
    }

    /// <summary>Runs AtxBridge as the program does: the exe under Mono with the command's arguments.
    /// (In-process capture cannot work: Main sets Console.OutputEncoding, which makes Mono reopen stdout.)</summary>
    public static class Cli
    {
        public static CliResult Run(params string[] args)
        {
            // Puts the bridge path first and the arguments after it, each quoted, joined with
            // spaces into one command line.
            var psi = new ProcessStartInfo("mono", string.Join(" ", new[] { Repo.BridgeExe }.Concat(args).Select(Quote)))
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (var p = Process.Start(psi))
            {
                // stderr is read asynchronously while stdout is read to the end, so neither pipe
                // can fill and block the child; ExitCode is read only after WaitForExit.
                var err = p.StandardError.ReadToEndAsync();
                string stdout = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return new CliResult { Code = p.ExitCode, Out = stdout, Err = err.Result };
            }
        }

        /// <summary>
        /// Backslashes are doubled before quotes get escaped, so a"b becomes "a\"b"; the other
        /// order would double the backslash just added.
        /// </summary>
        private static string Quote(string arg) { return "\"" + arg.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\""; }

        /// <summary>A command against the server, with --atx and --endpoints.</summary>
        public static CliResult On(AtxServer server, params string[] args)
        {
            // The --atx and --endpoints options come after the command's own arguments.
            return Run(args.Concat(new[] { "--atx", Repo.AtxDir, "--endpoints", server.Endpoints }).ToArray());
        }

        /// <summary>A spec file written from JSON text.</summary>
        public static string Spec(string json)
        {
            // Each spec gets its own directory, so reusing the name spec.json never overwrites
            // another test's file.
            string path = Path.Combine(Repo.TempDir(), "spec.json");
            File.WriteAllText(path, json);
            return path;
        }
    }
}
