//
// HttpApi.cs — the localhost JSON API for the desktop app.
//
// Binds 127.0.0.1 only: this is a desktop tool, and making it reachable off-host would hand
// the fiscal store to the network. The port is handed to Run.
//
// The API is a CAPABILITY surface: anything that can reach it does what the platform user can,
// including POST /import (a real data write) and /export-file (which writes a file).
//
// So EVERY request must carry a bearer token, checked before routing. The token comes from the
// ATXBRIDGE_TOKEN environment variable or is generated at startup and printed as one line, so a
// developer can still drive the endpoints by hand. Everything else is refused:
//   - any request carrying an Origin header (GET and POST) — that is how a browser announces
//     itself;
//   - any request without the token;
//   - any request whose Host header is not this listener's own address.
// The token travels in a header, never the URL.
//
// Requests are handled one at a time under a single lock.
//
// Endpoints:
//   GET  /info
//   GET  /returns                // recently edited returns
//   GET  /masters                // every master name
//   GET  /forms/{form}/cells?filter=...
//   GET  /forms/{form}/sheets/{sheet}/layout?returnId={guid}[&images=1][&record=N][&redact=1]
//   GET  /forms/{form}/sheets/{sheet}/render?returnId={guid}&values=0|1&redact=1[&record=N]
//                                                          // the sheet rendered as a PDF.
//                                                          //   &values=0 draws no stored number.
//                                                          //   X-AtxBridge-Render carries the
//                                                          //   render diagnostics.
//   GET  /forms/{form}/sheets      // the form's sheet names
//   GET  /forms/{form}/tables      // the form's tables
//   POST /preview
//   POST /verify
//   POST /import
//   POST /export-file?out=PATH
//   GET  /returns/{guid}/check-return   // check a STORED return, no write
//   GET  /returns/{guid}/relationships[?expectEtag=&expectPayload=]
//   GET  /returns/{guid}/state
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AtxBridge
{
    public sealed class HttpApi
    {
        /// <summary>Environment variable the desktop app uses to hand the adapter its token.</summary>
        public const string TokenEnvVar = "ATXBRIDGE_TOKEN";

        // ---- Engine-unsafety lifecycle ----------------------------------------------------
        //
        // Once the engine has been taken down its in-process state can never be trusted again.
        // Two rules follow, both driven by ReturnBuilder.EngineUnsafe:
        //   1. While unsafe, EVERY route — reads included — is refused with a typed
        //      'engine_unsafe' (503), BEFORE any fiscal work begins.
        //   2. The first such response schedules a process exit with ExitEngineUnsafe, because
        //      no in-process state can recover.

        /// <summary>The exit status that means "engine unsafe: respawn."</summary>
        public const int ExitEngineUnsafe = 75; // EX_TEMPFAIL: transient, retry.

        private static int _exiting;

        private readonly object _gate = new object();
        private readonly AtxHost _host;
        private readonly ReturnBuilder _builder;
        private readonly string _token;
        private int _port;

        public HttpApi(AtxHost host)
        {
            _host = host;
            _builder = new ReturnBuilder(host);

            _token = Environment.GetEnvironmentVariable(TokenEnvVar);
            // A token that is blank, or shorter than 32 characters after trimming, is replaced
            // rather than used. The generated one is 32 random bytes written as 64 lowercase hex
            // characters.
            if (string.IsNullOrWhiteSpace(_token) || _token.Trim().Length < 32)
            {
                // No usable token handed to us: generate one and say so on stdout.
                var bytes = new byte[32];
                using (var rng = RandomNumberGenerator.Create())
                    rng.GetBytes(bytes);
                _token = string.Concat(bytes.Select(b => b.ToString("x2")));
                Console.WriteLine("AtxBridge API token (send as 'Authorization: Bearer <token>'): " + _token);
            }
            // The environment value is checked after a trim, so the stored copy is trimmed too;
            // otherwise a padded value would pass the length check here and then never match the
            // trimmed header.
            _token = _token.Trim();
        }

        /// <summary>
        /// Refuse any request a browser could have sent, and any request without the token.
        /// </summary>
        private string Authorize(HttpListenerRequest req)
        {
            // A browser attaches Origin to a cross-origin request (GET or POST). Refused outright.
            if (!string.IsNullOrEmpty(req.Headers["Origin"]))
                return "browser requests are not accepted";

            // DNS rebinding defence: the Host header must be exactly this listener's own address.
            var host = (req.Headers["Host"] ?? "").Trim().ToLowerInvariant();
            if (host != "127.0.0.1:" + _port && host != "localhost:" + _port)
                return "unexpected Host header";

            var auth = req.Headers["Authorization"] ?? "";
            const string prefix = "Bearer ";
            if (!auth.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                return "missing bearer token";

            // The token is trimmed at both ends, and so is the value stored in the constructor, so
            // stray whitespace around either one never causes a mismatch.
            if (!FixedTimeEquals(auth.Substring(prefix.Length).Trim(), _token))
                return "invalid token";

            return null;
        }

        /// <summary>Constant-time comparison, so the token cannot be probed one byte at a time.</summary>
        private static bool FixedTimeEquals(string a, string b)
        {
            var ab = Encoding.UTF8.GetBytes(a ?? "");
            var bb = Encoding.UTF8.GetBytes(b ?? "");
            // Seeding diff with the length difference makes unequal lengths fail even when the
            // shorter input is a prefix of the longer one, while the loop still runs over the full
            // longer length, so the time spent does not depend on where the first mismatch falls.
            var diff = ab.Length ^ bb.Length;
            for (var i = 0; i < Math.Max(ab.Length, bb.Length); i++)
            {
                // Past the end of the shorter array a zero stands in; the length term already
                // decides that case, so this only keeps the loop uniform.
                var x = i < ab.Length ? ab[i] : 0;
                var y = i < bb.Length ? bb[i] : 0;
                diff |= x ^ y;
            }
            return diff == 0;
        }

        public void Run(int port, CancellationToken token)
        {
            _port = port;
            var listener = new HttpListener();
            var prefix = "http://127.0.0.1:" + port + "/";
            listener.Prefixes.Add(prefix);
            listener.Start();
            Console.WriteLine("AtxBridge API listening on " + prefix);

            // Stopping the listener is the only thing that unblocks GetContext; checking the token
            // in the loop condition alone would leave the loop waiting for one more request.
            token.Register(() => { try { listener.Stop(); } catch { } });

            while (!token.IsCancellationRequested)
            {
                HttpListenerContext ctx;
                try
                {
                    // GetContext throws once the cancellation callback has stopped the listener,
                    // and that exception is what ends the loop. Any other failure from GetContext
                    // ends it too.
                    ctx = listener.GetContext();
                }
                catch
                {
                    break;
                }
                // Each request is handed to the thread pool so the accept loop keeps running; the
                // one-at-a-time rule comes from the lock in Handle, not from this loop.
                ThreadPool.QueueUserWorkItem(_ => Handle(ctx));
            }
        }

        private void Handle(HttpListenerContext ctx)
        {
            object body;
            var status = 200;
            try
            {
                var path = ctx.Request.Url.AbsolutePath.TrimEnd('/');
                var method = ctx.Request.HttpMethod;

                // Authorization runs outside the lock, so a refused request never waits behind
                // fiscal work.
                var denied = Authorize(ctx.Request);
                if (denied != null)
                {
                    status = 401;
                    body = new { error = "unauthorized: " + denied };
                }
                else
                {
                    lock (_gate)
                    {
                        // This check sits inside the lock, so the unsafe state is seen before any
                        // route touches the engine, including routes that only read.
                        if (ReturnBuilder.EngineUnsafe)
                        {
                            // Route-agnostic by design (even /info and /returns): once the engine
                            // has been taken down its fiscal objects can never be trusted again.
                            status = 503;
                            body = new { error = "engine_unsafe", detail = ReturnBuilder.EngineUnsafeReason, retryAfterRestart = true };
                        }
                        else if (method == "GET" && path == "/info")
                        {
                            body = Program.InfoObject(_host);
                        }
                        else if (method == "GET" && path == "/returns")
                        {
                            // The candidate returnIds for the /relationships reader below.
                            body = Program.ReturnsObject(_host);
                        }
                        else if (method == "GET" && path == "/masters")
                        {
                            body = _host.ListMasterNames().ToList();
                        }
                        else if (method == "GET" && path.StartsWith("/forms/") && path.EndsWith("/cells"))
                        {
                            // The form name is whatever lies between "/forms/" and "/cells",
                            // percent-decoded. A path shaped like "/forms/x/sheets/y/cells" still
                            // lands here with a form name that contains "/sheets/", because this
                            // branch is tested before the sheet routes.
                            var form = Uri.UnescapeDataString(path.Substring("/forms/".Length, path.Length - "/forms/".Length - "/cells".Length));
                            var filter = ctx.Request.QueryString["filter"];
                            body = _builder.DescribeForm(form, filter);
                        }
                        else if (method == "GET" && path.StartsWith("/forms/") && path.EndsWith("/render") && path.Contains("/sheets/"))
                        {
                            // The sheet rendered as a PDF.
                            var rest = path.Substring("/forms/".Length, path.Length - "/forms/".Length - "/render".Length);
                            // The first "/sheets/" splits the form from the sheet, so a form name
                            // may not contain that text unescaped; the sheet part may.
                            var si = rest.IndexOf("/sheets/", StringComparison.Ordinal);
                            var form = Uri.UnescapeDataString(rest.Substring(0, si));
                            var sheet = Uri.UnescapeDataString(rest.Substring(si + "/sheets/".Length));
                            var returnId = ctx.Request.QueryString["returnId"];
                            var format = (ctx.Request.QueryString["format"] ?? "pdf").ToLowerInvariant();
                            if (format != "pdf")
                            {
                                status = 400;
                                body = new { error = "format must be pdf (rasterise in the app)" };
                            }
                            else
                            {
                                JObject diag;
                                // Only the exact value "0" turns values off; an absent parameter
                                // or any other value keeps them on.
                                var values = ctx.Request.QueryString["values"] != "0";
                                var record = RecordParam(ctx);
                                var redact = ctx.Request.QueryString["redact"] == "1";
                                var pdf = _builder.RenderSheetPdf(form, sheet, string.IsNullOrWhiteSpace(returnId) ? null : returnId, values, record, redact, out diag);
                                // The render diagnostics travel in the same response, as a header.
                                if (diag != null) ctx.Response.AddHeader("X-AtxBridge-Render", diag.ToString(Newtonsoft.Json.Formatting.None));
                                body = new BinaryPayload("application/pdf", pdf);
                            }
                        }
                        else if (method == "GET" && path.StartsWith("/forms/") && path.EndsWith("/layout") && path.Contains("/sheets/"))
                        {
                            // A sheet's layout; `images=1` adds the embedded images.
                            var rest = path.Substring("/forms/".Length, path.Length - "/forms/".Length - "/layout".Length);
                            var si = rest.IndexOf("/sheets/", StringComparison.Ordinal);
                            var form = Uri.UnescapeDataString(rest.Substring(0, si));
                            var sheet = Uri.UnescapeDataString(rest.Substring(si + "/sheets/".Length));
                            var returnId = ctx.Request.QueryString["returnId"];
                            var images = ctx.Request.QueryString["images"] == "1";
                            var layout = _builder.DescribeLayout(form, sheet, string.IsNullOrWhiteSpace(returnId) ? null : returnId, images, RecordParam(ctx));
                            // Redaction over this layout, in the same response.
                            if (ctx.Request.QueryString["redact"] == "1")
                                layout["redacted"] = ImportChecks.RedactLayout(layout);
                            body = layout;
                        }
                        else if (method == "GET" && path.StartsWith("/forms/") && path.EndsWith("/sheets"))
                        {
                            var form = Uri.UnescapeDataString(path.Substring("/forms/".Length, path.Length - "/forms/".Length - "/sheets".Length));
                            body = _builder.LayoutSheets(form);
                        }
                        else if (method == "GET" && path.StartsWith("/forms/") && path.EndsWith("/tables"))
                        {
                            var form = Uri.UnescapeDataString(path.Substring("/forms/".Length, path.Length - "/forms/".Length - "/tables".Length));
                            body = _builder.DescribeTables(form);
                        }
                        else if (method == "GET" && path.StartsWith("/returns/") && path.EndsWith("/check-return"))
                        {
                            // Check a STORED return — no write.
                            var id = path.Substring("/returns/".Length, path.Length - "/returns/".Length - "/check-return".Length);
                            // Guid.Parse throws on a malformed id. That exception reaches the
                            // general catch and becomes a 500 response, not a 400. Re-formatting
                            // the id also normalises it to the lowercase, hyphenated form before
                            // it is passed on.
                            body = _builder.CheckStored(Guid.Parse(id).ToString());
                        }
                        else if (method == "GET" && path.StartsWith("/returns/") && path.EndsWith("/relationships"))
                        {
                            // The chosen return's own relationships.
                            var id = path.Substring("/returns/".Length, path.Length - "/returns/".Length - "/relationships".Length);
                            body = new RelationshipReader(_host).Read(
                                Guid.Parse(id).ToString(),
                                ctx.Request.QueryString["expectEtag"],
                                ctx.Request.QueryString["expectPayload"]);
                        }
                        else if (method == "GET" && path.StartsWith("/returns/") && path.EndsWith("/state"))
                        {
                            var id = path.Substring("/returns/".Length, path.Length - "/returns/".Length - "/state".Length);
                            body = _host.GetReturnState(Guid.Parse(id));
                        }
                        else if (method == "POST" && path == "/preview")
                        {
                            var spec = JsonConvert.DeserializeObject<ImportSpec>(ReadBody(ctx));
                            body = _builder.Preview(spec);
                        }
                        else if (method == "POST" && path == "/verify")
                        {
                            var spec = JsonConvert.DeserializeObject<ImportSpec>(ReadBody(ctx));
                            body = _builder.VerifyStored(spec);
                        }
                        else if (method == "POST" && path == "/import")
                        {
                            var spec = JsonConvert.DeserializeObject<ImportSpec>(ReadBody(ctx));
                            var res = _builder.Import(spec);
                            // A 409 is returned only when the import failed with a typed refusal;
                            // any other failure still answers 200 with Ok false in the body.
                            if (!res.Ok && res.Refusal != null) status = 409;
                            body = res;
                        }
                        else if (method == "POST" && path == "/export-file")
                        {
                            var spec = JsonConvert.DeserializeObject<ImportSpec>(ReadBody(ctx));
                            var outPath = ctx.Request.QueryString["out"];
                            var res = new ImportResult();
                            // Build runs before the completeness check, so formset exists and must
                            // always be closed by the finally below, whether or not the file is
                            // written.
                            var formset = _builder.Build(spec, res);
                            try
                            {
                                // Refused BEFORE the file is written: an incomplete return must not
                                // exist on disk.
                                if (ImportChecks.RefuseIncompleteExport(res))
                                {
                                    status = 409;
                                }
                                else
                                {
                                    // With no out parameter, the file goes to the temp directory
                                    // and is named after the return plus the year's export
                                    // extension.
                                    res.OutputFile = ExportPackage.Write(_host, formset, outPath ?? Path.Combine(Path.GetTempPath(), res.Name + _host.Year.ExportExtension));
                                    res.Ok = true;
                                }
                            }
                            finally { try { formset.Close(); } catch { } }
                            body = res;
                        }
                        else
                        {
                            status = 404;
                            body = new { error = "unknown route " + method + " " + path };
                        }
                    }
                }
            }
            catch (EngineUnsafeException eu)
            {
                // The engine became unsafe while this request was running: answer with the typed
                // refusal rather than an infrastructure error.
                status = 503;
                body = new { error = "engine_unsafe", detail = eu.Message, retryAfterRestart = true };
            }
            catch (Exception ex)
            {
                status = 500;
                // The full exception text, including the stack trace, is sent back in the response
                // body.
                body = new { error = ex.GetType().Name + ": " + ex.Message, stack = ex.ToString() };
            }

            // The render route returns BYTES rather than a JSON envelope.
            var bin = body as BinaryPayload;
            // A JSON null body serialises as the text "null". A binary body is sent as it is, so a
            // BinaryPayload built with null bytes writes an empty body.
            var buf = bin != null ? bin.Bytes : Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(body, Newtonsoft.Json.Formatting.Indented));
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = bin != null ? bin.ContentType : "application/json; charset=utf-8";
            if (bin != null) ctx.Response.AddHeader("Cache-Control", "no-store");
            ctx.Response.ContentLength64 = buf.Length;
            // A client that hangs up mid-write must not stop the response from being closed or the
            // unsafe check below from running.
            try { ctx.Response.OutputStream.Write(buf, 0, buf.Length); } catch { }
            try { ctx.Response.Close(); } catch { }

            // This check runs after the response has been written and closed, so the 503 refusal
            // that triggered it reaches the client first.
            if (ReturnBuilder.EngineUnsafe) ScheduleExit();
        }

        /// <summary>
        /// Schedule a process exit, at most once. The delay lets the refusal response flush
        /// first; the hard kill is a backstop in case the process stays alive past
        /// Environment.Exit.
        /// </summary>
        private static void ScheduleExit()
        {
            // Only the first caller to swap the flag from 0 to 1 goes on; every later unsafe
            // response returns here, so at most one exit thread is ever started.
            if (Interlocked.Exchange(ref _exiting, 1) == 1) return;
            var t = new Thread(() =>
            {
                // The 500 ms pause gives the response that was just closed time to leave the
                // socket before the process goes away.
                Thread.Sleep(500);
                Console.Error.WriteLine("AtxBridge: " + ReturnBuilder.EngineUnsafeReason
                    + "; exiting with code " + ExitEngineUnsafe + " for a restart");
                var backstop = new Thread(() =>
                {
                    // The backstop fires 5 s after Environment.Exit begins. It is a background
                    // thread, so it never holds the process open if the exit completes normally.
                    Thread.Sleep(5000);
                    try { System.Diagnostics.Process.GetCurrentProcess().Kill(); } catch { }
                }) { IsBackground = true };
                backstop.Start();
                // Exit code 75 is the one the host treats as "respawn".
                Environment.Exit(ExitEngineUnsafe);
            }) { IsBackground = true };
            t.Start();
        }

        /// <summary>The ?record=N query parameter: 0 / absent = the blank designed sheet.</summary>
        private static int RecordParam(HttpListenerContext ctx)
        {
            int record;
            // A missing, non-numeric, zero or negative value, or a number too large for an int,
            // all fall back to 0, the blank designed sheet.
            return int.TryParse(ctx.Request.QueryString["record"], out record) && record > 0 ? record : 0;
        }

        private static string ReadBody(HttpListenerContext ctx)
        {
            // The body is read in the charset the request declares, with UTF-8 used when none is
            // given. Its size is not limited.
            using (var sr = new StreamReader(ctx.Request.InputStream, ctx.Request.ContentEncoding ?? Encoding.UTF8))
                return sr.ReadToEnd();
        }
    }

    /// <summary>
    /// Pre-rendered bytes returned as they are, bypassing the JSON envelope Handle() writes.
    /// </summary>
    internal sealed class BinaryPayload
    {
        public readonly string ContentType;
        public readonly byte[] Bytes;
        public BinaryPayload(string contentType, byte[] bytes)
        {
            ContentType = contentType;
            // A null byte array becomes an empty one, so Handle can always read Bytes.Length.
            Bytes = bytes ?? new byte[0];
        }
    }
}
