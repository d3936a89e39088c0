/*
 * Command-line front end: it fixes the output culture and encoding, splits options from positional
 * arguments, and dispatches commands that print JSON. version, detect, init-config and selftest
 * are answered before the assembly resolver is needed. Every other command first passes a year
 * gate: a year other than CompiledTaxYear is allowed only with --allow-year-mismatch and a
 * read-only command. Run then creates an AtxHost, connects it, and routes the command to the host,
 * a ReturnBuilder, or another helper. Exit codes are 0 for success, 1 for usage, 2 for errors, and
 * 3 when an operation reports not-ok or a refusal.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AtxBridge
{
    public static class Program
    {
        /// <summary>
        /// Printed when no command is given and for any unknown command, both with exit code 1.
        /// </summary>
        private const string Usage =
            "AtxBridge <command> [options]\n" +
            "  info                              show ATX install + server endpoints\n" +
            "  returns                           list returns on the ATX server\n" +
            "  masters                           list form master names\n" +
            "  cells <master> [filter]           list cell (field) names of a form master, e.g. cells _1040 WH\n" +
            "  tables <master>                   list data grids (multi-row tables) and their columns\n" +
            "  range <master> <sheet> <A1:B2> [returnId]   read-only: every cell (named or not) in a sheet range, with formula + value\n" +
            "  layout <master[:instance]> [sheet|*] [returnId] [--images] [--record=n] [--out=file.json] [--redact]   read-only (--out writes compact UTF-8; --redact masks every private value: IDs to last 4, other private values to ***) page geometry of a sheet from ATX's presentation data (no sheet = list sheets)\n" +
            "  render <master[:instance]> <sheet> <out.pdf> [returnId] [--blank] [--record=n]   read-only: draw one sheet with ATX's own print renderer (values from the return; --blank = form only)\n" +
            "  entered <returnId> [master]       read-only: all cells of a stored return holding an entered value (what was typed/imported)\n" +
            "  check-return <returnId>           read-only: ATX's own Check Return (errors / warnings / information) on a stored return\n" +
            "  state <returnId>                  live descriptor state: etag / lastModified / savedCount / name / locked (the baseline)\n" +
            "  relationships <returnId> [--expect-etag E] [--expect-payload P]   read-only: Schedule E properties and 4562 assets of the saved return by ATX native ids, with their links (refusal missing / version_changed / state_unreadable)\n" +
            "  preview <spec.json>               run the import in memory only (ATX recalculates, values read back, nothing saved)\n" +
            "  import <spec.json>                create or update a return from JSON (see samples/); updates need baseline or allowUnverifiedBaseline\n" +
            "  export-file <spec.json> <out>     write an .atxNNExport package (NN = two-digit year) instead of writing to the server\n" +
            "  serve [port]                      local JSON API, default port 8765\n" +
            "  version                           connector version and features (no ATX needed)\n" +
            "  detect                            find this year's ATX (or --year's) and its build without loading it (no ATX needed)\n" +
            "  init-config [out]                 write AtxBridge.exe.config from this PC's ATX.exe.config (default: next to the exe)\n" +
            "options: --atx \"<ATX install dir>\"  --endpoints \"http://localhost:60698/admin/endpoints\"  --year yyyy (setup commands; serving another year than the exe was built for needs --allow-year-mismatch, read-only experiments only)\"";

        // The ATX tax year this build was compiled against.
        private const int CompiledTaxYear = 2022;

        // Commands that write nothing; the only ones allowed with --allow-year-mismatch.
        internal static readonly string[] ReadOnlyCommands = new string[]
        {
            "help", "info", "returns", "masters", "cells", "tables", "range", "layout", "render",
            "entered", "check-return", "state", "preview", "relationships"
        };

        /// <summary>
        /// Returns the process exit code.
        /// </summary>
        public static int Main(string[] args)
        {
            // Stable wire culture: decimal display values (e.g. 5958.6) must serialize as "5958.6"
            // on every machine, never as a locale-digit spelling like "٥٩٥٨٫٦" that JSON clients parse as text.
            try
            {
                // Both the culture and the UI culture are pinned, so formatting never follows
                // the machine's locale.
                var wire = System.Globalization.CultureInfo.GetCultureInfo("en-US");
                // The Default* settings cover threads created later, and the CurrentThread
                // settings cover the thread already running Main.
                System.Globalization.CultureInfo.DefaultThreadCurrentCulture = wire;
                System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = wire;
                System.Threading.Thread.CurrentThread.CurrentCulture = wire;
                System.Threading.Thread.CurrentThread.CurrentUICulture = wire;
            }
            catch { }
            // UTF-8 without BOM, so the first JSON line on stdout starts with '{' rather than a
            // byte-order mark.
            try
            {
                // Stable wire encoding: non-ASCII text (spec JSON lines may carry IFs/headings with U+2019 or
                // U+00A0) survives cross-machine transfer and any US-ASCII download-decoding client.
                Console.OutputEncoding = new System.Text.UTF8Encoding(false);
            }
            catch { /* redirected or headless host */ }
            // Options may appear anywhere. A value option consumes the next argument, and a
            // trailing "--atx" with no value falls through to positional. Command flags such as
            // --images stay positional and are filtered later by Run.
            string atxDir = null, endpoints = null, yearArg = null;
            bool allowYearMismatch = false;
            var positional = new List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--atx" && i + 1 < args.Length) atxDir = args[++i];
                else if (args[i] == "--endpoints" && i + 1 < args.Length) endpoints = args[++i];
                else if (args[i] == "--year" && i + 1 < args.Length) yearArg = args[++i];
                else if (args[i] == "--allow-year-mismatch") allowYearMismatch = true;
                else positional.Add(args[i]);
            }
            // With no command, the usage text is printed and the exit code is 1.
            if (positional.Count == 0)
            {
                Console.WriteLine(Usage);
                return 1;
            }

            AtxYear year;
            try
            {
                // Parsed with InvariantCulture. A non-number, overflow, or exception from the
                // AtxYear constructor all become the same message with exit code 1, for example
                // "--year abc".
                year = yearArg == null ? AtxYear.Compiled : new AtxYear(int.Parse(yearArg, System.Globalization.CultureInfo.InvariantCulture));
            }
            catch (Exception)
            {
                Console.Error.WriteLine("ERROR: --year must be a four-digit tax year, e.g. --year 2023");
                return 1;
            }

            // Answered without ATX or Newtonsoft on purpose: these are the commands a user runs before anything else works,
            // and they must not come up with an opaque "Newtonsoft.Json not found".
            string verb = positional[0].ToLowerInvariant();
            // These early commands serialize with MiniJson rather than Newtonsoft, so they run
            // before any install lookup.
            if (verb == "version")
            {
                Console.WriteLine(MiniJson.Serialize(Features.VersionObject()));
                return 0;
            }
            if (verb == "detect")
            {
                Console.WriteLine(MiniJson.Serialize(Features.DetectObject(atxDir, year)));
                return 0;
            }
            if (verb == "init-config")
            {
                try
                {
                    string configOut = positional.Count > 1 ? positional[1] : null;
                    // FindAtxDir throws when no matching install exists. The exception is printed
                    // as {ok=false, error} with exit code 2.
                    Console.WriteLine(MiniJson.Serialize(BridgeConfig.Write(AtxAssemblies.FindAtxDir(atxDir, year), configOut)));
                    return 0;
                }
                catch (Exception ex)
                {
                    Console.WriteLine(MiniJson.Serialize(new { ok = false, error = ex.Message }));
                    return 2;
                }
            }
            // The self-test runs even when the resolver cannot be installed; only a note goes to
            // stderr.
            if (verb == "selftest")
            {
                // Before importing any ATX type, so the pins are checked against whatever ATX this year-specific copy was compiled against.
                try { AtxAssemblies.InstallAssemblyResolver(atxDir, year); }
                catch (Exception ex) { Console.Error.WriteLine("note: ATX folder not found (" + ex.Message + "); Newtonsoft.Json must sit next to AtxBridge.exe"); }
                return RunSelfTest();
            }

            // Example: "--year 2023 state <id> --allow-year-mismatch" proceeds with a warning. The
            // same command with import exits 2, and without the flag every command exits 2.
            if (year.TaxYear != CompiledTaxYear)
            {
                if (!allowYearMismatch)
                {
                    Console.Error.WriteLine("ERROR: this AtxBridge.exe is compiled against ATX " + CompiledTaxYear +
                        " and cannot serve ATX " + year + ". Build it against that year's install (build-nosdk.cmd \"" + year.DefaultInstallDir +
                        "\"), or pass --allow-year-mismatch for a read-only experiment.");
                    return 2;
                }
                // Only commands that write nothing may cross the year: an import against next year's assemblies would still
                // seed next year's caches, which the compiled-year standards build would then accept as yours.
                if (Array.IndexOf(ReadOnlyCommands, verb) < 0)
                {
                    // The refusal lists the allowed commands and the compiled year, and the exit
                    // code is 2.
                    Console.Error.WriteLine("ERROR: --allow-year-mismatch permits read-only commands only (" + string.Join(", ", ReadOnlyCommands) +
                        "); '" + positional[0] + "' could write to ATX " + year + " with assemblies compiled for ATX " + CompiledTaxYear + ". Build the exe for that year instead.");
                    return 2;
                }
                Console.Error.WriteLine("WARNING: compiled against ATX " + CompiledTaxYear + ", serving ATX " + year + " (--allow-year-mismatch): read-only experiments only.");
            }

            int code;
            try
            {
                // The resolver must be in place before Run is compiled, and Run is NoInlining so
                // its ATX type references are resolved only after this line.
                string dir = AtxAssemblies.InstallAssemblyResolver(atxDir, year);
                code = Run(dir, endpoints, year, positional.ToArray());
            }
            catch (Exception ex)
            {
                // The full exception text, including the stack trace, goes to stderr.
                // ArgumentException from Require and FormatException from Guid.Parse end up here
                // too.
                Console.Error.WriteLine("ERROR: " + ex);
                code = 2;
            }
            return code;
        }

        // Kept out of Run so the self-test types load only when that command is used.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int RunSelfTest()
        {
            // SelfTest is referenced only here, so its types load only when this method runs.
            return SelfTest.Run();
        }

        /// <summary>
        /// Kept separate and not inlined so that the ATX types it uses are resolved after Main
        /// installs the assembly resolver.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int Run(string atxDir, string endpoints, AtxYear year, string[] a)
        {
            // The command is lower-cased, so "State" and "state" dispatch the same way.
            string cmd = a[0].ToLowerInvariant();
            // The using block disposes the host on every return path, including after serve stops.
            using (AtxHost host = new AtxHost(atxDir, year))
            {
                // "help" skips Connect and has no case of its own, so it reaches default and
                // prints the usage text without any server call.
                if (cmd != "help") host.Connect(endpoints);
                // The builder is created for every command, even ones that never use it.
                ReturnBuilder builder = new ReturnBuilder(host);

                switch (cmd)
                {
                    case "info":
                        Print(InfoObject(host));
                        return 0;
                    case "returns":
                        Print(ReturnsObject(host));
                        return 0;
                    case "masters":
                        Print(host.ListMasterNames().ToList());
                        return 0;
                    case "cells":
                        Require(a, 2, "cells <master> [filter]");
                        Print(builder.DescribeForm(a[1], a.Length > 2 ? a[2] : null));
                        return 0;
                    case "state":
                        Require(a, 2, "state <returnId>");
                        // A malformed id makes Guid.Parse throw; Main catches it and exits 2.
                        Print(host.GetReturnState(Guid.Parse(a[1])));
                        return 0;
                    case "relationships":
                    {
                        Require(a, 2, "relationships <returnId> [--expect-etag E] [--expect-payload P]");
                        string expectEtag = OptionArg(a, "--expect-etag");
                        string expectPayload = OptionArg(a, "--expect-payload");
                        // Both expectations are optional and null when absent. A non-null Refusal
                        // gives exit code 3, and the result is still printed.
                        RelationshipResult rel = new RelationshipReader(host).Read(a[1], expectEtag, expectPayload);
                        Print(rel);
                        return rel.Refusal == null ? 0 : 3;
                    }
                    case "preview":
                    {
                        Require(a, 2, "preview <spec.json>");
                        // The spec file is read whole and deserialized with Newtonsoft's defaults.
                        ImportSpec spec = JsonConvert.DeserializeObject<ImportSpec>(File.ReadAllText(a[1]));
                        ImportResult pv = builder.Preview(spec);
                        Print(pv);
                        // The preview result is printed whether or not it succeeded; Ok decides
                        // between exit 0 and exit 3.
                        return pv.Ok ? 0 : 3;
                    }
                    case "range":
                        Require(a, 4, "range <master> <sheet> <A1:B2> [returnId]");
                        Print(builder.DescribeRange(a[1], a[2], a[3], a.Length > 4 ? a[4] : null));
                        return 0;
                    case "layout":
                    {
                        // --images asks ATX for images and vectors as well.
                        bool withImages = a.Any(x => x == "--images");
                        // --redact adds a "redacted" entry built by ImportChecks.RedactLayout.
                        bool redact = a.Any(x => x == "--redact");
                        // 0 when --record is absent or invalid; see RecordArg.
                        int record = RecordArg(a);
                        // --out writes the compact JSON as UTF-8 without BOM to a file and prints only its path.
                        string outFile = a.Where(x => x.StartsWith("--out=")).Select(x => x.Substring("--out=".Length)).FirstOrDefault();
                        // Flags are removed before operands are counted. For example "layout _1040
                        // * R1 --images --out=x.json" leaves [layout, _1040, *, R1].
                        string[] operands = a.Where(x => x != "--images" && x != "--redact" && !x.StartsWith("--record=") && !x.StartsWith("--out=")).ToArray();
                        Require(operands, 2, "layout <master> [sheet|*] [returnId] [--images] [--redact]");
                        // With only the master given, the sheet names are listed instead of
                        // layouts.
                        if (operands.Length == 2) { Print(builder.LayoutSheets(operands[1])); return 0; }
                        // The return id is optional; null describes the layout without a stored
                        // return.
                        string layoutId = operands.Length > 3 ? operands[3] : null;
                        // "*" asks for every sheet; any other operand names one sheet.
                        if (operands[2] != "*")
                        {
                            JObject lj = builder.DescribeLayout(operands[1], operands[2], layoutId, withImages, record);
                            // RedactLayout masks the layout in place; "redacted" holds how many
                            // values it masked.
                            if (redact) lj["redacted"] = ImportChecks.RedactLayout(lj);
                            if (outFile != null)
                            {
                                // Compact JSON, UTF-8 without BOM. Only {ok, out} is printed, with
                                // the full path of the written file.
                                File.WriteAllText(outFile, lj.ToString(Formatting.None), new System.Text.UTF8Encoding(false));
                                Print(new { ok = true, @out = Path.GetFullPath(outFile) });
                            }
                            else Print(lj);
                            return 0;
                        }
                        // Whole form: one object per sheet.
                        var allOut = new JArray();
                        // Each sheet listed by LayoutSheets is described with the same return id,
                        // image and record options, and redacted one by one.
                        foreach (string sheetName in builder.LayoutSheets(operands[1]))
                        {
                            JObject lj = builder.DescribeLayout(operands[1], sheetName, layoutId, withImages, record);
                            if (redact) lj["redacted"] = ImportChecks.RedactLayout(lj);
                            allOut.Add(lj);
                        }
                        if (outFile != null)
                        {
                            File.WriteAllText(outFile, allOut.ToString(Formatting.None), new System.Text.UTF8Encoding(false));
                            Print(new { ok = true, @out = Path.GetFullPath(outFile) });
                        }
                        else Print(allOut);
                        return 0;
                    }
                    case "render":
                    {
                        // --blank draws the form without the return's values.
                        bool blank = a.Any(x => x == "--blank");
                        bool redact = a.Any(x => x == "--redact");
                        int record = RecordArg(a);
                        // Unlike layout, --redact is passed on to the renderer rather than applied
                        // to the result afterwards.
                        string[] operands = a.Where(x => x != "--blank" && x != "--redact" && !x.StartsWith("--record=")).ToArray();
                        Require(operands, 4, "render <master> <sheet> <out.pdf> [returnId] [--blank] [--redact] [--record=n]");
                        JObject renderLayout;
                        // !blank selects values from the return. When no returnId is given,
                        // operands[4] is absent and null is passed. renderLayout comes back through
                        // the out parameter so the printed result can include the layout used for
                        // the drawing.
                        byte[] pdf = builder.RenderSheetPdf(operands[1], operands[2], operands.Length > 4 ? operands[4] : null, !blank, record, redact, out renderLayout);
                        // Writes the PDF bytes to the named file, replacing any existing file.
                        File.WriteAllBytes(operands[3], pdf);
                        Print(new { ok = true, pdf = Path.GetFullPath(operands[3]), bytes = pdf.Length, layout = renderLayout });
                        return 0;
                    }
                    case "check-return":
                    {
                        Require(a, 2, "check-return <returnId>   (read-only: ATX's own Check Return on a stored return)");
                        // Exit code 3 when the check result is not Ok; the result is printed
                        // either way.
                        CheckReturnResult cr = builder.CheckStored(a[1]);
                        Print(cr);
                        return cr.Ok ? 0 : 3;
                    }
                    case "entered":
                        Require(a, 2, "entered <returnId> [master]");
                        Print(builder.DumpEntered(a[1], a.Length > 2 ? a[2] : null));
                        return 0;
                    case "verify":
                        // Compares a stored return with the spec and always exits 0, whatever the
                        // comparison shows.
                        Require(a, 2, "verify <spec.json>   (read-only: compare a stored return with the spec, as after an import)");
                        Print(builder.VerifyStored(JsonConvert.DeserializeObject<ImportSpec>(File.ReadAllText(a[1]))));
                        return 0;
                    case "tables":
                        Require(a, 2, "tables <master>");
                        Print(builder.DescribeTables(a[1]));
                        return 0;
                    case "import":
                    {
                        Require(a, 2, "import <spec.json>");
                        ImportSpec spec = JsonConvert.DeserializeObject<ImportSpec>(File.ReadAllText(a[1]));
                        // Exit code 3 when the import reports not-ok; the result is printed either
                        // way.
                        ImportResult r = builder.Import(spec);
                        Print(r);
                        return r.Ok ? 0 : 3;
                    }
                    case "export-file":
                    {
                        Require(a, 3, "export-file <spec.json> <out" + host.Year.ExportExtension + ">");
                        ImportSpec spec = JsonConvert.DeserializeObject<ImportSpec>(File.ReadAllText(a[1]));
                        // An incomplete build is refused: exit code 3 and no package.
                        var res = new ImportResult();
                        // Build records its problems in res. The finally block closes the formset
                        // whether the export is refused, written, or throws.
                        var formset = builder.Build(spec, res);
                        try
                        {
                            // When this returns true, no package is written and Ok stays false,
                            // which gives exit code 3.
                            if (!ImportChecks.RefuseIncompleteExport(res))
                            {
                                res.OutputFile = ExportPackage.Write(host, formset, a[2]);
                                res.Ok = true;
                            }
                        }
                        finally
                        {
                            // Errors from Close are ignored so they cannot hide the result or an
                            // exception already in flight.
                            try { formset.Close(); } catch { }
                        }
                        Print(res);
                        return res.Ok ? 0 : 3;
                    }
                    case "serve":
                    {
                        // A non-numeric port makes int.Parse throw, which Main turns into exit
                        // code 2.
                        int port = a.Length > 1 ? int.Parse(a[1]) : 8765;
                        var cts = new System.Threading.CancellationTokenSource();
                        // Ctrl+C cancels the token instead of ending the process, so Run can
                        // return and the host is disposed.
                        Console.CancelKeyPress += (s, e) => { e.Cancel = true; cts.Cancel(); };
                        new HttpApi(host).Run(port, cts.Token);
                        return 0;
                    }
                    default:
                        Console.WriteLine(Usage);
                        return 1;
                }
            }
        }

        // ------------------------------------------------------------------ commands

        // Serializable body of the `info` command.
        public static object InfoObject(AtxHost host)
        {
            // standardsBuild shows ManifestError when it is set, and otherwise "ok: Sfs.mft v"
            // followed by the manifest server's local version. It reads ManifestServer, which
            // Connect creates.
            return new
            {
                atxDir = host.AtxDir,
                networkPath = host.NetworkPath,
                ravenEndpoint = host.RavenEndpoint,
                webServerEndpoint = host.WebServerEndpoint,
                dataEndpoint = host.DataEndpoint,
                encryptionEnabled = host.EncryptionEnabled,
                cacheRoot = host.CacheRoot,
                taxYear = host.TaxYear,
                bridgeBuiltForYear = CompiledTaxYear,
                atxVersion = AtxVersion(host.AtxDir),
                // The ATX forms standard's loaded build, from the Sfs.mft manifest.
                standardsBuild = host.ManifestError ?? "ok: Sfs.mft v" + host.ManifestServer.FormMasterMetadataLocalVersion(),
                bridgeVersion = Features.ConnectorVersion,
                features = Features.All,
                diagnostics = host.LastDataRequestError // null = the last data request loaded cleanly
            };
        }

        // Product version of ATX.exe beside the resolved install. Informational only -- never consulted for compatibility.
        public static string AtxVersion(string atxDir)
        {
            // Returns null for an empty folder, a missing ATX.exe, or any exception while reading
            // the version.
            try
            {
                if (String.IsNullOrEmpty(atxDir)) return null;
                string exe = Path.Combine(atxDir, "ATX.exe");
                if (!File.Exists(exe)) return null;
                var info = FileVersionInfo.GetVersionInfo(exe);
                // FileVersion is used when present, and ProductVersion only when FileVersion is
                // empty.
                return String.IsNullOrEmpty(info.FileVersion) ? info.ProductVersion : info.FileVersion;
            }
            catch { return null; }
        }

        public static object ReturnsObject(AtxHost host)
        {
            // IsReturnLocked runs once per descriptor, so each listed return costs one extra Raven
            // load.
            return host.ListReturns().Select(d => new
            {
                returnId = d.Id.Id.ToString(),
                name = d.Name,
                type = d.Type,
                forms = d.Forms.ToList(),
                locked = host.IsReturnLocked(d.Id.Id),
            }).ToList();
        }

        // ------------------------------------------------------------------ argument helpers

        // Value of a "--name value" option, or null when absent (or the name is the trailing argument).
        private static string OptionArg(string[] a, string name)
        {
            // ["relationships", "id", "--expect-etag", "E1"] gives "E1"; with "--expect-etag" as
            // the last argument the result is null.
            int i = Array.IndexOf(a, name);
            return i >= 0 && i + 1 < a.Length ? a[i + 1] : null;
        }

        // --record=n: which StoredRecord's cells win when one has several (0 when absent or not a positive number).
        // Shared by `layout` and `render`.
        private static int RecordArg(string[] a)
        {
            // Only the first --record= token counts: "--record=2" gives 2, while "--record=0",
            // "--record=-1" and "--record=x" give 0.
            string token = a.FirstOrDefault(x => x.StartsWith("--record="));
            int record;
            return token != null && int.TryParse(token.Substring("--record=".Length), out record) && record > 0 ? record : 0;
        }

        // ------------------------------------------------------------------ output

        private static void Require(string[] a, int n, string usage)
        {
            // Thrown as ArgumentException, which Main prints with exit code 2. The message carries
            // the usage text.
            if (a.Length < n) throw new ArgumentException("usage: AtxBridge " + usage);
        }

        private static void Print(object o)
        {
            // Indented Newtonsoft output; numbers follow the culture that Main fixed.
            Console.WriteLine(JsonConvert.SerializeObject(o, Formatting.Indented));
        }
    }
}
