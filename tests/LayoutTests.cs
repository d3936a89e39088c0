/*
 * Runs the layout and render commands on the sample return's forms and checks the JSON layouts and
 * PDF files they produce. NewReturn imports the new-return sample for a return id, and Cell picks
 * a layout cell by the name of the value bound to it. Cases cover listing sheets, a sheet without
 * and with a return's values, every sheet at once, one record of a record sheet, redaction on
 * screen and to a file, and the blank, redacted and record variants of the PDF.
 */
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace AtxBridge.Tests
{
    /// <summary>`layout` and `render` on the stand-in presentation, layout engine and PDF writer.</summary>
    [Collection("server")]
    public class LayoutTests
    {
        private readonly AtxServer _server;

        public LayoutTests(AtxServer server) { _server = server; }

        private string NewReturn()
        {
            // The import's exit code is not checked; only the returnId of its JSON is used.
            return (string)Cli.On(_server, "import", Repo.Samples("new-return.json")).Json["returnId"];
        }

        private static JObject Cell(JToken layout, string name)
        {
            // Unbound cells are passed over; First throws when no bound cell has the name, failing
            // the test.
            return (JObject)layout["cells"].First(c => c["bound"] != null && (string)c["bound"]["name"] == name);
        }

        [Fact]
        public void LayoutListsTheSheetsAndLaysOutASheetWithTheReturnsValues()
        {
            // With only a master, layout returns the list of sheet names.
            Assert.Equal(new[] { "Page1" }, Cli.On(_server, "layout", "_1040").Json.ToObject<string[]>());
            var blank = Cli.On(_server, "layout", "_1040", "Page1").Json;
            Assert.Equal("evaluated", (string)blank["visibility"]);
            // Without a return the bound Wages cell displays nothing, though visibility is still
            // evaluated.
            Assert.True(string.IsNullOrEmpty((string)Cell(blank, "Wages")["bound"]["display"]));

            var lj = Cli.On(_server, "layout", "_1040", "Page1", NewReturn()).Json;
            var wages = Cell(lj, "Wages");
            // With the return, the 70000 wages display with a thousands separator.
            Assert.Equal("70,000", (string)wages["bound"]["display"]);
            Assert.NotNull(wages["rect"]);
            Assert.NotNull(wages["textRect"]);
            Assert.Contains(lj["rows"], r => (string)r["hiddenBy"] == "rule");
            Assert.Contains(lj["graphics"], g => (string)g["type"] == "line");
            Assert.NotEmpty(lj["borders"]["bottom"]);
            Assert.Contains(lj["cells"], c => (string)c["align"] == "CenterAcrossCells" && c["across"] != null);
            Assert.Equal("SocialSecurityNumber", (string)Cell(lj, "TPSSN")["private"]);
        }

        [Fact]
        public void LayoutOfEverySheetARecordTheReflectCellAndRedaction()
        {
            string id = NewReturn();
            // The * sheet gives an array with one layout per sheet, in sheet order.
            var all = (JArray)Cli.On(_server, "layout", "W2WKST", "*", id, "--images").Json;
            Assert.Equal(new[] { "Input", "Record" }, all.Select(s => (string)s["sheet"]).ToArray());
            var records = Cell(all[0], "W2Count")["bound"]["records"];
            Assert.Equal(2, (int)records["count"]);

            // --record=2 selects the second record, whose employer name appears among the bound
            // values.
            var second = Cli.On(_server, "layout", "W2WKST", "Record", id, "--record=2").Json;
            Assert.Equal(2, (int)second["record"]["selected"]);
            Assert.Contains(second["cells"], c => c["bound"] != null && (string)c["bound"]["display"] == "Lakeside Grocers Inc");

            string outFile = Path.Combine(Repo.TempDir(), "layout.json");
            // --out writes the layout to the file on a single line and prints only an ok result.
            var written = Cli.On(_server, "layout", "_1040", "Page1", id, "--redact", "--out=" + outFile);
            Assert.True((bool)written.Json["ok"]);
            string compact = File.ReadAllText(outFile);
            Assert.DoesNotContain("\n", compact);
            Assert.DoesNotContain("412-58-3391", compact);
            // Redaction keeps only the last four digits, in the dashed shape.
            Assert.Contains("***-**-3391", compact);
            string allFile = Path.Combine(Repo.TempDir(), "all.json");
            Cli.On(_server, "layout", "W2WKST", "*", id, "--redact", "--out=" + allFile);
            string redactedW2 = File.ReadAllText(allFile);
            Assert.DoesNotContain("271234567", redactedW2);
            Assert.DoesNotContain("364455667", redactedW2);
        }

        [Fact]
        public void RenderWritesAPdfWithTheValuesBlankRecordAndRedacted()
        {
            string id = NewReturn();
            string dir = Repo.TempDir();
            // Builds the arguments as master, sheet, output path, then the rest, and returns the
            // PDF read as ASCII; for example {_1040, Page1, id, --blank} becomes render _1040
            // Page1 <dir>/page.pdf id --blank. Every call overwrites the same page.pdf.
            System.Func<string[], string> render = args =>
            {
                string pdf = Path.Combine(dir, "page.pdf");
                var r = Cli.On(_server, new[] { "render" }.Concat(args.Take(2)).Concat(new[] { pdf }).Concat(args.Skip(2)).ToArray());
                Assert.True(r.Code == 0, r.Err);
                string text = Encoding.ASCII.GetString(File.ReadAllBytes(pdf));
                Assert.StartsWith("%PDF-", text);
                return text;
            };
            string full = render(new[] { "_1040", "Page1", id });
            // These Tj checks match only because the label and value strings appear as literal
            // text in the PDF content.
            Assert.Contains("(Adjusted gross income) Tj", full);
            Assert.Contains("(70,000) Tj", full);
            Assert.Contains("(412-58-3391) Tj", full);
            // --blank keeps labels such as Total income but drops the return's values.
            string blank = render(new[] { "_1040", "Page1", id, "--blank" });
            Assert.Contains("(Total income) Tj", blank);
            Assert.DoesNotContain("(70,000) Tj", blank);
            string redacted = render(new[] { "_1040", "Page1", id, "--redact" });
            Assert.DoesNotContain("412-58-3391", redacted);
            Assert.Contains("(***-**-3391) Tj", redacted);
            Assert.Contains("(Lakeside Grocers Inc) Tj", render(new[] { "W2WKST", "Record", id, "--record=2" }));

            // An unknown sheet ends with exit code 2 and the sheet named on standard error.
            var unknown = Cli.On(_server, "render", "_1040", "Nope", Path.Combine(dir, "x.pdf"), id);
            Assert.Equal(2, unknown.Code);
            Assert.Contains("sheet 'Nope' not found", unknown.Err);
        }
    }
}
