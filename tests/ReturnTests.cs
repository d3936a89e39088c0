/*
 * Drives the form-describing commands and the import, preview, state, verify and export-file
 * commands through the Cli helper, checking their JSON and exit codes against the sample returns.
 * NewReturn imports the new-return sample and requires a saved_readback_ok result; Update loads
 * the update sample, points it at that return, fills its baseline from the state command and
 * applies the test's change last. Import asserts the expected exit code, 0 for success and 3 for a
 * refusal, and Readback picks a value from the result's readback list by form and cell.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace AtxBridge.Tests
{
    /// <summary>The jobs that describe forms and build, save, read back and export returns.</summary>
    [Collection("server")]
    public class ReturnTests
    {
        private readonly AtxServer _server;

        public ReturnTests(AtxServer server) { _server = server; }

        /// <summary>
        /// Each call parses the file afresh, so a test may alter its copy freely.
        /// </summary>
        private static JObject Sample(string name) { return JObject.Parse(File.ReadAllText(Repo.Samples(name))); }

        private JObject Import(JObject spec, int expectedCode = 0)
        {
            var r = Cli.On(_server, "import", Cli.Spec(spec.ToString()));
            // On a mismatch the command's output and error text become the failure message.
            Assert.True(expectedCode == r.Code, r.Out + r.Err);
            return (JObject)r.Json;
        }

        private string NewReturn()
        {
            var r = Import(Sample("new-return.json"));
            Assert.Equal("saved_readback_ok", (string)r["resultState"]);
            return (string)r["returnId"];
        }

        private JObject Update(string id, Action<JObject> change)
        {
            var spec = Sample("update-return.json");
            spec["returnId"] = id;
            var st = Cli.On(_server, "state", id).Json;
            // Copying the current etag, savedCount and payloadEtag makes an unchanged update
            // acceptable; the change runs afterwards and may replace or remove any of them.
            spec["baseline"] = new JObject { ["etag"] = st["etag"], ["savedCount"] = st["savedCount"], ["payloadEtag"] = st["payloadEtag"] };
            change(spec);
            return spec;
        }

        private static string Readback(JObject result, string form, string cell)
        {
            // First throws when the result has no readback for that form and cell.
            return (string)result["readback"].First(x => (string)x["form"] == form && (string)x["cell"] == cell)["value"];
        }

        [Fact]
        public void CellsListsAMastersCellsByAliasAndFilter()
        {
            // 1040 is accepted as an alias; Wag filters by name or formula, case-insensitively, as
            // the Assert.All on their concatenation checks.
            var cells = (JArray)Cli.On(_server, "cells", "1040", "Wag").Json;
            var wages = cells.Single(c => (string)c["name"] == "Wages");
            Assert.True((bool)wages["hasFormula"]);
            Assert.Equal("Page1", (string)wages["sheet"]);
            Assert.All(cells, c => Assert.True(((string)c["name"] + c["formula"]).IndexOf("wag", StringComparison.OrdinalIgnoreCase) >= 0));

            // An unknown master exits with code 2 and suggests similar master names on standard
            // error.
            var unknown = Cli.On(_server, "cells", "1040E");
            Assert.Equal(2, unknown.Code);
            Assert.Contains("Similar masters: ", unknown.Err);
            Assert.Contains("1040_E1", unknown.Err);
        }

        [Fact]
        public void TablesListsTheTitleGridsArrayAndTheDetailArrays()
        {
            var tables = (JArray)Cli.On(_server, "tables", "W2WKST").Json;
            var grid = tables.First();
            Assert.Equal("arrDetail", (string)grid["array"]);
            Assert.Equal("Input", (string)grid["sheet"]);
            Assert.Contains("arrFedWages", grid["columns"].ToObject<string[]>());
            // After the title grids come the detail arrays, titled (detail array).
            Assert.Contains(tables, t => (string)t["title"] == "(detail array)");
        }

        [Fact]
        public void PreviewCalculatesFromTheW2WagesAndChainsThen()
        {
            var r = Cli.On(_server, "preview", Repo.Samples("new-return.json"));
            Assert.Equal(0, r.Code);
            var p = (JObject)r.Json;
            Assert.True((bool)p["complete"]);
            Assert.Equal("preview", (string)p["resultState"]);
            // Readback values are strings; 70000 is the same wages total the range and layout
            // tests see.
            Assert.Equal("70000", Readback(p, "_1040:1", "AGI"));
            Assert.Equal("6846", Readback(p, "_1040:1", "TaxBeforeCreds"));
            Assert.Equal("1154", Readback(p, "_1040:1", "TaxOver"));

            // The then step in preview-then.json yields a second result whose AGI differs from the
            // first.
            var chained = (JObject)Cli.On(_server, "preview", Repo.Samples("preview-then.json")).Json;
            Assert.True((bool)chained["then"]["ok"]);
            Assert.NotEqual(Readback(chained, "_1040:1", "AGI"), Readback((JObject)chained["then"], "_1040:1", "AGI"));
            Assert.NotNull(chained["checkReturn"]);
        }

        [Fact]
        public void ImportSavesANewReturnThatReturnsAndStateShow()
        {
            string id = NewReturn();
            // Single also fails if the return is listed twice.
            var listed = ((JArray)Cli.On(_server, "returns").Json).Single(x => (string)x["returnId"] == id);
            Assert.Equal("Sample, Pat", (string)listed["name"]);
            Assert.Equal(new[] { "MAININFO:1", "_1040:1", "W2WKST:1" }, listed["forms"].ToObject<string[]>());
            var st = Cli.On(_server, "state", id).Json;
            // A first save gives savedCount 1 and fills the etag, lastModified and payloadEtag
            // that an update's baseline repeats.
            Assert.Equal(1, (int)st["savedCount"]);
            Assert.False(string.IsNullOrEmpty((string)st["etag"]));
            Assert.False(string.IsNullOrEmpty((string)st["lastModified"]));
            Assert.False(string.IsNullOrEmpty((string)st["payloadEtag"]));
            // FormatId gives a nine-digit TaxpayerSSN the 3-2-4 dashed shape.
            Assert.Equal("123-45-6789", ImportChecks.FormatId("TaxpayerSSN", "123456789"));
        }

        [Fact]
        public void AnUpdateWithItsBaselineSavesAndSavedCountRises()
        {
            string id = NewReturn();
            var r = Import(Update(id, s => { }));
            Assert.Equal("saved_readback_ok", (string)r["resultState"]);
            // Each accepted save raises savedCount by one: 1 after NewReturn, 2 here.
            Assert.Equal(2, (int)r["baselineAfter"]["savedCount"]);
            Assert.Equal("72500", Readback(r, "_1040:1", "Wages"));
        }

        [Fact]
        public void UpdatesAreRefusedWithTheirReasonAndNothingIsSaved()
        {
            string id = NewReturn();
            // Each case applies one change to a valid update and expects exit code 3 with the
            // named refusal.
            Func<Action<JObject>, string> refusal = change => (string)Import(Update(id, change), 3)["refusal"];
            Assert.Equal("baseline_required", refusal(s => s.Remove("baseline")));
            // An etag or payloadEtag differing from the saved one is a mismatch; a missing
            // baseline is its own refusal.
            Assert.Equal("baseline_mismatch", refusal(s => s["baseline"]["etag"] = "01000000-0000-0001-0000-000000000000"));
            Assert.Equal("baseline_mismatch", refusal(s => s["baseline"]["payloadEtag"] = "AAAAAAAAAAAAAAAAAAAAAA=="));
            Assert.Equal("missing", refusal(s => s["returnId"] = Guid.NewGuid().ToString()));
            Assert.Equal("name_mismatch", refusal(s => s["expectName"] = "Other, Name"));
            // A different tax year and no tax year give the same refusal.
            Assert.Equal("tax_year", refusal(s => s["taxYear"] = "2023"));
            Assert.Equal("tax_year", refusal(s => s.Remove("taxYear")));
            // A cell the master lacks makes the write incomplete, so nothing is saved.
            Assert.Equal("incomplete_write", refusal(s => s["forms"][0]["cells"]["NoSuchCell"] = 1));
            // The lock document is written last and stays in place, so the earlier cases are
            // refused for their own reasons; with it, even an unchanged update is refused as
            // locked.
            _server.PutDocument("Locks/" + id, "{}");
            Assert.Equal("locked", refusal(s => { }));
            // savedCount is still 1 after all the refusals, so none of them saved anything.
            Assert.Equal(1, (int)Cli.On(_server, "state", id).Json["savedCount"]);
        }

        [Fact]
        public void TablesAppendReplaceAndACellClear()
        {
            string id = NewReturn();
            var appended = Import(Update(id, s =>
            {
                s["forms"] = JArray.Parse("[{\"master\":\"W2WKST\",\"tables\":{\"arrDetail\":[{\"arrEmployerName\":\"Third Co\",\"arrFedWages\":1000}]}}," +
                                          "{\"master\":\"MAININFO\",\"cells\":{\"FName\":{\"$clear\":true}}}]");
            }));
            // The row is added to the two sample rows, giving three, and the wages rise by its
            // 1000 to 71000.
            Assert.Equal(3, (int)appended["tableRows"]["W2WKST:1:arrDetail"]);
            Assert.Equal("71000", Readback(appended, "_1040:1", "Wages"));
            var clear = appended["cells"].Single(c => (string)c["cell"] == "FName");
            // The clear is reported per cell, and FName holds no entered value afterwards.
            Assert.True((bool)clear["clear"]);
            Assert.Equal("none", (string)clear["enteredAfter"]);

            // The unchanged update sample leaves two rows and 72500 wages, so its table content
            // replaces the three rows instead of adding to them.
            var replaced = Import(Update(id, s => { }));
            Assert.Equal(2, (int)replaced["tableRows"]["W2WKST:1:arrDetail"]);
            Assert.Equal("72500", Readback(replaced, "_1040:1", "Wages"));
        }

        [Fact]
        public void EnteredListsTheCellsThatHoldAnEnteredValue()
        {
            string id = NewReturn();
            var all = (JArray)Cli.On(_server, "entered", id).Json;
            Assert.Contains(all, c => (string)c["form"] == "MAININFO" && (string)c["name"] == "FName" && (string)c["entered"] == "Pat");
            // A master argument restricts the list to that form's cells.
            var w2 = (JArray)Cli.On(_server, "entered", id, "W2WKST").Json;
            Assert.NotEmpty(w2);
            Assert.All(w2, c => Assert.Equal("W2WKST", (string)c["form"]));
            Assert.Contains(w2, c => (string)c["entered"] == "Harbor Freight Lines LLC");
        }

        [Fact]
        public void RangeReadsASheetWithoutAndWithAReturn()
        {
            // Without a return the range shows formulas and blank inputs, so the SUM over
            // arrDetail.arrFedWages is 0.
            var blank = (JArray)Cli.On(_server, "range", "W2WKST", "Input", "A1:D10").Json;
            var wages = blank.Single(c => (string)c["name"] == "Wages");
            Assert.Equal("=SUM(arrDetail.arrFedWages)", (string)wages["formula"]);
            Assert.Equal("0", (string)wages["value"]);
            string id = NewReturn();
            // The address reported for Wages is reused as a one-cell range on the saved return,
            // where the sum is 70000.
            var saved = (JArray)Cli.On(_server, "range", "W2WKST", "Input", (string)wages["address"], id).Json;
            Assert.Equal("70000", (string)saved.Single()["value"]);
        }

        [Fact]
        public void VerifyPassesOnTheSavedReturnAndNamesWhatDiffers()
        {
            string id = NewReturn();
            var spec = Sample("new-return.json");
            spec["returnId"] = id;
            // verify compares the spec with the saved return named by returnId; the unchanged
            // sample must match.
            var ok = Cli.On(_server, "verify", Cli.Spec(spec.ToString())).Json;
            Assert.True((bool)ok["ok"], ok.ToString());
            // Changing one cell makes verify fail and name that cell with the written and the
            // saved value.
            spec["forms"][0]["cells"]["FName"] = "Chris";
            var differs = Cli.On(_server, "verify", Cli.Spec(spec.ToString())).Json;
            Assert.False((bool)differs["ok"]);
            Assert.Contains("FName: wrote 'Chris', saved return holds 'Pat'", (string)differs["problems"][0]);
        }

        [Fact]
        public void ExportFileWritesTheEncryptedPackageAndRefusesAnIncompleteSpec()
        {
            string outBase = Path.Combine(Repo.TempDir(), "pat");
            var r = Cli.On(_server, "export-file", Repo.Samples("new-return.json"), outBase);
            Assert.Equal(0, r.Code);
            // The package name is the given base with .atx22Export appended.
            Assert.Equal(outBase + ".atx22Export", (string)r.Json["outputFile"]);
            using (var zip = ZipFile.OpenRead(outBase + ".atx22Export"))
            {
                // The package is a zip of exactly these two entries in this order, each read back
                // through Decrypt.
                Assert.Equal(new[] { "container.meta", "Default.FormsetData" }, zip.Entries.Select(e => e.FullName).ToArray());
                string data = Decrypt(zip.GetEntry("Default.FormsetData"));
                Assert.Contains("Harbor Freight Lines LLC", data);
                Assert.Contains("Sample, Pat", Decrypt(zip.GetEntry("container.meta")));
            }

            var spec = Sample("new-return.json");
            spec["forms"][0]["cells"]["NoSuchCell"] = 1;
            string refusedBase = Path.Combine(Repo.TempDir(), "torn");
            // An unknown cell refuses the export with exit code 3, and no package file is left
            // behind.
            var refused = Cli.On(_server, "export-file", Cli.Spec(spec.ToString()), refusedBase);
            Assert.Equal(3, refused.Code);
            Assert.Equal("incomplete_write", (string)refused.Json["refusal"]);
            Assert.False(File.Exists(refusedBase + ".atx22Export"));
        }

        // The package is encrypted with ATX's own cipher: decrypt it through the ATX folder's assembly.
        private static string Decrypt(ZipArchiveEntry entry)
        {
            // The cipher takes a byte array, so the entry is first copied into memory.
            var ms = new MemoryStream();
            using (var s = entry.Open()) s.CopyTo(ms);
            // The key provider and cipher come from Sfs.Core.dll in the ATX folder, loaded and
            // created by reflection.
            var core = Assembly.LoadFrom(Path.Combine(Repo.AtxDir, "Sfs.Core.dll"));
            object keys = Activator.CreateInstance(core.GetType("Sfs.Core.Security.ApplicationKeyProvider"));
            object op = Activator.CreateInstance(core.GetType("Sfs.Core.Storage.CipherOperation"), keys, false);
            // Execute returns the decrypted bytes, which are read as UTF-8 text.
            var plain = (byte[])op.GetType().GetMethod("Execute").Invoke(op, new object[] { ms.ToArray() });
            return Encoding.UTF8.GetString(plain);
        }
    }
}
