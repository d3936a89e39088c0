/*
 * Tests the HTTP server mode end to end by starting the bridge executable under mono as a child
 * process and sending it real requests on a free local port. Serve launches the process with extra
 * environment variables and blocks until the listening line appears, keeping every earlier output
 * line for the tests to inspect; Dispose kills it. Send returns the response even for error
 * statuses, so tests assert codes and bodies directly.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace AtxBridge.Tests
{
    /// <summary>`serve` as a client runs it: the exe as a process, requests with a bearer token.</summary>
    [Collection("server")]
    public class ApiTests
    {
        /// <summary>
        /// Passed through HttpApi.TokenEnvVar in the first test, which then expects no printed
        /// token line and accepts this value; the second test's short value is instead replaced by
        /// a printed 64-character token.
        /// </summary>
        private const string Token = "0123456789abcdef0123456789abcdef-test";
        private readonly AtxServer _server;

        public ApiTests(AtxServer server) { _server = server; }

        private sealed class Serve : IDisposable
        {
            public readonly Process Process;
            /// <summary>
            /// Chosen before the process starts; serve receives it on its command line and Send
            /// addresses every request to it on 127.0.0.1.
            /// </summary>
            public readonly int Port = Repo.FreePort();
            public readonly List<string> Lines = new List<string>();

            /// <summary>
            /// Blocks until serve reports that it is listening, so a test's first request never
            /// races the startup.
            /// </summary>
            public Serve(AtxServer server, Dictionary<string, string> env)
            {
                var psi = new ProcessStartInfo("mono", "\"" + Repo.BridgeExe + "\" serve " + Port + " --atx \"" + Repo.AtxDir + "\" --endpoints " + server.Endpoints)
                { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
                foreach (var kv in env) psi.EnvironmentVariables[kv.Key] = kv.Value;
                Process = Process.Start(psi);
                string line;
                // Reading stops at the listening line, so only output printed before it, such as a
                // generated token, lands in Lines; if standard output closes first, serve failed
                // to start and its error output goes into the exception.
                while ((line = Process.StandardOutput.ReadLine()) != null)
                {
                    Lines.Add(line);
                    if (line.StartsWith("AtxBridge API listening on")) return;
                }
                throw new InvalidOperationException("serve did not start: " + Process.StandardError.ReadToEnd());
            }

            /// <summary>
            /// A process that has already exited, as in the engine-unsafe test, is not killed, and
            /// any failure while killing is swallowed so disposal cannot hide the test's own
            /// failure.
            /// </summary>
            public void Dispose() { try { if (!Process.HasExited) Process.Kill(); } catch { } }
        }

        private static HttpWebResponse Send(Serve s, string method, string path, string token, string body = null, Action<HttpWebRequest> extra = null)
        {
            var req = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + s.Port + path);
            req.Method = method;
            req.Timeout = 60000;
            if (token != null) req.Headers["Authorization"] = "Bearer " + token;
            // Runs before the body is written, letting a test set headers such as Origin or Host.
            extra?.Invoke(req);
            if (body != null)
            {
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                req.ContentType = "application/json";
                using (var rs = req.GetRequestStream()) rs.Write(bytes, 0, bytes.Length);
            }
            // HttpWebRequest throws WebException for 4xx and 5xx; the filter hands back the
            // attached response, while failures with no response, such as a refused connection or
            // the 60-second timeout, still throw.
            try { return (HttpWebResponse)req.GetResponse(); }
            catch (WebException ex) when (ex.Response != null) { return (HttpWebResponse)ex.Response; }
        }

        private static string Text(HttpWebResponse r) { using (var sr = new StreamReader(r.GetResponseStream())) return sr.ReadToEnd(); }

        [Fact]
        public void TokenOriginAndHostRulesThenRoutes()
        {
            using (var s = new Serve(_server, new Dictionary<string, string> { { HttpApi.TokenEnvVar, Token } }))
            {
                Assert.DoesNotContain(s.Lines, l => l.Contains("API token"));
                Assert.Equal(401, (int)Send(s, "GET", "/info", null).StatusCode);
                Assert.Equal(401, (int)Send(s, "GET", "/info", "wrong-token-0123456789abcdef0123456789").StatusCode);
                // The correct token is still refused once an Origin header is present.
                var origin = Send(s, "GET", "/info", Token, null, r => r.Headers["Origin"] = "http://evil.example");
                Assert.Equal(401, (int)origin.StatusCode);
                Assert.Contains("browser requests", Text(origin));
                // A Host header naming another host must not succeed; any non-200 status passes.
                Assert.NotEqual(200, (int)Send(s, "GET", "/info", Token, null, r => r.Host = "evil.example:" + s.Port).StatusCode);

                var info = Send(s, "GET", "/info", Token);
                Assert.Equal(200, (int)info.StatusCode);
                Assert.Equal(2022, (int)JObject.Parse(Text(info))["taxYear"]);
                var cells = Send(s, "GET", "/forms/_1040/cells?filter=Wag", Token);
                Assert.Equal(200, (int)cells.StatusCode);
                Assert.Contains(JArray.Parse(Text(cells)), c => (string)c["name"] == "Wages");
                Assert.Equal(404, (int)Send(s, "GET", "/nothing", Token).StatusCode);
                // An id that is not a GUID surfaces as a 500 whose body names the FormatException.
                var bad = Send(s, "GET", "/returns/not-a-guid/state", Token);
                Assert.Equal(500, (int)bad.StatusCode);
                Assert.Contains("FormatException", Text(bad));
            }
        }

        [Fact]
        public void AHungRenderAnswersEngineUnsafeAndTheProcessExits75()
        {
            var env = new Dictionary<string, string> { { HttpApi.TokenEnvVar, "short" }, { "ATXBRIDGE_FAULT", "render-hang" }, { "ATXBRIDGE_RENDER_TIMEOUT_SEC", "2" } };
            using (var s = new Serve(_server, env))
            {
                // The short token is not used; serve prints a generated one as the last
                // space-separated word of this line.
                string line = s.Lines.Find(l => l.StartsWith("AtxBridge API token"));
                Assert.NotNull(line);
                string token = line.Substring(line.LastIndexOf(' ') + 1);
                Assert.Equal(64, token.Length);
                var r = Send(s, "GET", "/forms/_1040/sheets/Page1/render", token);
                Assert.Equal(503, (int)r.StatusCode);
                Assert.Equal("engine_unsafe", (string)JObject.Parse(Text(r))["error"]);
                // The server exits on its own after answering 503; the 20-second wait bounds the
                // test if it does not.
                Assert.True(s.Process.WaitForExit(20000));
                Assert.Equal(HttpApi.ExitEngineUnsafe, s.Process.ExitCode);
            }
        }
    }
}
