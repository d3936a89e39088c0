/*
 * Runs check-return, relationships and a sync-mode table write through the Cli helper against the
 * shared server, using inline specs and the sample returns. Import runs the import command, fails
 * the test on a nonzero exit and returns the new return id the later commands take. The tests
 * compare counts, item fields, codes and exit codes, and check that preview with checkReturn set
 * reports exactly the items check-return gives for the saved return.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace AtxBridge.Tests
{
    /// <summary>`check-return`, `relationships` and the sync table mode, on the Schedule E and 4562 masters.</summary>
    [Collection("server")]
    public class CheckTests
    {
        // A return whose masters' rules find an error, a warning and information, with an id-shaped amount.
        private const string Findings = @"{ ""taxYear"": ""2022"", ""name"": ""Findings, Test"", ""forms"": [
            { ""master"": ""MAININFO"", ""cells"": { ""FName"": ""Test"", ""IDNum"": ""400123456"" } },
            { ""master"": ""1040_E1"", ""tables"": { ""arrDBProp"": [
                { ""arrUniqueID"": 1, ""arrActivityID"": ""1040_E1.1"", ""arrRents"": -123456789, ""arrBasis"": 1000 },
                { ""arrUniqueID"": 2, ""arrAddress"": ""1 Main St"", ""arrActivityID"": ""1040_E1.2"", ""arrRents"": 500, ""arrTotDeprDeplPct"": 250 } ] } } ] }";

        private readonly AtxServer _server;

        public CheckTests(AtxServer server) { _server = server; }

        private string Import(string specPath)
        {
            var r = Cli.On(_server, "import", specPath);
            Assert.True(r.Code == 0, r.Out + r.Err);
            return (string)r.Json["returnId"];
        }

        [Fact]
        public void CheckReturnReportsTheRulesFindingsMaskedAndCountedAndPreviewCarriesThem()
        {
            // Findings leaves LName off MAININFO and gives the first property a negative
            // nine-digit rents amount; the expected items include one for each.
            string id = Import(Cli.Spec(Findings));
            var r = Cli.On(_server, "check-return", id);
            Assert.Equal(0, r.Code);
            var cr = r.Json;
            // ok does not depend on the findings: it is true here alongside two errors.
            Assert.True((bool)cr["ok"]);
            Assert.Equal(2, (int)cr["errors"]);
            Assert.Equal(1, (int)cr["warningCount"]);
            Assert.Equal(1, (int)cr["information"]);
            var rents = cr["items"].Single(i => (string)i["level"] == "Warning");
            // Forms are named master:instance, and the warning points at the array cell arrDBProp
            // rather than a column.
            Assert.Equal("1040_E1:1", (string)rents["form"]);
            Assert.Equal("Page1", (string)rents["sheet"]);
            Assert.Equal("arrDBProp", (string)rents["cell"]);
            // The nine-digit amount appears in the message only masked down to its last four
            // digits.
            Assert.DoesNotContain("123456789", (string)rents["message"]);
            Assert.Contains("*****6789", (string)rents["message"]);
            Assert.Contains(cr["items"], i => (string)i["form"] == "MAININFO:1" && (string)i["cell"] == "LName");

            var spec = JObject.Parse(Findings);
            spec["checkReturn"] = true;
            // Preview computes the items from the unsaved spec; their JSON text must match
            // check-return's exactly, order included.
            var preview = Cli.On(_server, "preview", Cli.Spec(spec.ToString())).Json["checkReturn"];
            Assert.Equal(cr["items"].ToString(), preview["items"].ToString());

            // A sample return without findings still gives ok true and zero errors.
            var clean = Cli.On(_server, "check-return", Import(Repo.Samples("new-return.json"))).Json;
            Assert.True((bool)clean["ok"]);
            Assert.Equal(0, (int)clean["errors"]);
        }

        [Fact]
        public void RelationshipsLinkPropertiesAndAssetsAndRefuseAChangedOrMissingReturn()
        {
            string id = Import(Repo.Samples("schedule-e.json"));
            var rel = Cli.On(_server, "relationships", id);
            Assert.Equal(0, rel.Code);
            var props = rel.Json["properties"];
            Assert.Equal(2, props.Count());
            Assert.Equal(8000m, (decimal)props[0]["depreciation"]);
            // The second property's activity id has the master.row form also used in Findings.
            Assert.Equal("1040_E1.2", (string)props[1]["activityId"]);
            var assets = rel.Json["assets"];
            Assert.Equal(3, assets.Count());
            Assert.Equal(35000m, (decimal)assets[1]["cost"]);
            Assert.Equal("SL", (string)assets[1]["method"]);
            Assert.Equal(5m, (decimal)assets[1]["recoveryPeriod"]);
            Assert.Equal(7000m, (decimal)assets[1]["currentDepreciation"]);
            Assert.Equal("2022-06-01", (string)assets[1]["placedInService"]);
            var codes = rel.Json["diagnostics"].Select(d => (string)d["code"]).ToList();
            // The codes are compared as an ordered list, so a change in reporting order fails
            // this.
            Assert.Equal(new[] { "unassigned", "orphan_asset" }, codes);

            // This etag becomes stale once the following import changes FName.
            string oldEtag = (string)rel.Json["state"]["etag"];
            var update = new JObject
            {
                ["taxYear"] = "2022", ["returnId"] = id, ["baseline"] = new JObject { ["etag"] = oldEtag },
                ["forms"] = JArray.Parse("[{\"master\":\"MAININFO\",\"cells\":{\"FName\":\"Dee\"}}]"),
            };
            Assert.Equal(0, Cli.On(_server, "import", Cli.Spec(update.ToString())).Code);
            // With the stale etag as --expect-etag, relationships refuses with exit code 3 and
            // lists no properties.
            var changed = Cli.On(_server, "relationships", id, "--expect-etag", oldEtag);
            Assert.Equal(3, changed.Code);
            Assert.Equal("version_changed", (string)changed.Json["refusal"]);
            Assert.Empty(changed.Json["properties"]);

            // A random GUID names no return and gets the same exit code with the missing refusal.
            var missing = Cli.On(_server, "relationships", Guid.NewGuid().ToString());
            Assert.Equal(3, missing.Code);
            Assert.Equal("missing", (string)missing.Json["refusal"]);

            // The new-return sample has no assets to project: assetsKnown is false and a
            // no_projection diagnostic appears.
            var noAssets = Cli.On(_server, "relationships", Import(Repo.Samples("new-return.json"))).Json;
            Assert.False((bool)noAssets["assetsKnown"]);
            Assert.Contains(noAssets["diagnostics"], d => (string)d["code"] == "no_projection");
        }

        [Fact]
        public void ASyncTableSizesItsDriverAndWritesTheLinkedRows()
        {
            var spec = @"{ ""taxYear"": ""2022"", ""name"": ""Sync, Test"", ""forms"": [
                { ""master"": ""1040_E1"", ""tables"": { ""arrDBPropCombined"": { ""mode"": ""sync"", ""driver"": ""arrDBProp"",
                    ""rows"": [ { ""arrTotDeprDeplPct"": 100 }, { ""arrTotDeprDeplPct"": 250 } ] } } } ],
                ""readback"": { ""1040_E1"": [ ""TotDepr"" ] } }";
            // The sync table has two rows and names arrDBProp as its driver, so the preview must
            // size both arrays to two rows.
            var r = Cli.On(_server, "preview", Cli.Spec(spec)).Json;
            Assert.True((bool)r["complete"], r.ToString());
            Assert.Equal(2, (int)r["tableRows"]["1040_E1:1:arrDBPropCombined"]);
            Assert.Equal(2, (int)r["tableRows"]["1040_E1:1:arrDBProp"]);
            // 350 equals 100 + 250, the two rows' arrTotDeprDeplPct values, so both written rows
            // reach the total.
            Assert.Equal("350", (string)r["readback"].Single(x => (string)x["cell"] == "TotDepr")["value"]);
        }
    }
}
