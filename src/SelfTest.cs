/*
 * Runs offline assertions over the bridge's helpers and turns them into a process exit code. Run
 * calls each helper with hand-built inputs and passes the outcome to Check, which prints an ok or
 * FAIL line and bumps the shared _failed counter. The helpers cover import checks, identifier
 * masking and layout redaction, relationship checks, year constants, and the setup checks in
 * SetupChecks. Result and Cell build the ImportResult fixtures that CollectProblems and
 * RefuseIncompleteExport judge. NoServicesLocator.Install changes process-wide state, so it runs
 * just before the locking service is read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Sfs.Core.Document;

namespace AtxBridge
{
    /// <summary>
    /// Offline self test of the import checks, identifier masking, relationship checks and setup
    /// helpers. No returns are opened.
    /// </summary>
    internal static class SelfTest
    {
        /// <summary>
        /// Failure count shared by every check. Check increments it and Run reads it at the end to
        /// pick the summary line and exit code; nothing shown resets it.
        /// </summary>
        private static int _failed;

        /// <summary>
        /// Runs every check in a fixed order and returns 0 when none failed, else 1. A failing
        /// check does not stop the run, but an exception thrown by a helper propagates out of Run.
        /// </summary>
        public static int Run()
        {
            // Columns written outside the spec: bookkeeping and spec columns are skipped.
            var outside = ImportChecks.OutsideColumns(new[] { "arrUniqueID", "arrFedWages", "arrEmployerName", "arrBox12Code", "ARRBOX12CODE" }, new[] { "ARRFEDWAGES", "arrEmployerName" });
            // The count of one proves the case-duplicate is not reported twice.
            Check("outside columns skip written and bookkeeping",
                outside.Count == 1
                && outside[0] == "arrBox12Code");

            // Entered states are "value", "stickyEmpty" and any "error:" text, so a cell that
            // cannot be read is counted as entered.
            Check("entered in ATX: value, sticky empty, unreadable",
                ImportChecks.EnteredInAtx("value") && ImportChecks.EnteredInAtx("stickyEmpty") && ImportChecks.EnteredInAtx("error: X"));
            // "none", "empty" and null are the not-entered states.
            Check("not entered: none, plain empty",
                !ImportChecks.EnteredInAtx("none") && !ImportChecks.EnteredInAtx("empty") && !ImportChecks.EnteredInAtx(null));

            // Extra table rows left after sizing the driver: allowed only for a replace, and only
            // while they hold no entry.
            Check("blank tail: same count passes", ImportChecks.OnlyBlankTail(3, 3, false, null));
            // Arguments read as expected rows, rows ATX holds, replace mode, then an entered flag
            // per extra row. Here 3 expected and 4 held leaves one extra row, flagged false, in a
            // replace, so it passes.
            Check("blank tail: one blank extra row of a replace passes", ImportChecks.OnlyBlankTail(3, 4, true, new[] { false }));
            // Two extra rows where the second is flagged entered: one entry in the tail is enough
            // to fail.
            Check("blank tail: an extra row with an entry fails", !ImportChecks.OnlyBlankTail(3, 5, true, new[] { false, true }));
            // The same single blank extra row fails when the table is not a replace, and holding
            // fewer rows than expected fails even with no flags.
            Check("blank tail: a sync table or fewer rows fails", !ImportChecks.OnlyBlankTail(3, 4, false, new[] { false }) && !ImportChecks.OnlyBlankTail(3, 2, true, new bool[0]));
            // 1 expected and 3 held means two extra rows but only one flag; a row with no flag
            // counts as a failure, not as blank.
            Check("blank tail: unchecked extra rows fail", !ImportChecks.OnlyBlankTail(1, 3, true, new[] { false }));
            // ExtraCellEntered takes the entry state and a nullable override flag; "empty" or
            // "none" with no override, false or null, is blank.
            Check("blank tail: ATX's own blank is not an entry",
                !ImportChecks.ExtraCellEntered("empty", false) && !ImportChecks.ExtraCellEntered("none", null));

            // For the asset table, entries in these id, activity, in-service, cost, 179 and
            // business-percent columns alone do not make the row an entry.
            Check("blank tail: ATX's default asset row (r130) is a placeholder", !ImportChecks.ExtraRowEntered("arrDBAssets", new[] { "arrAssetID", "arrAssetActivityID", "arrInServ", "arrCost", "arrLess179Input", "arrBusPer" }));
            // A description or date-in column does make an asset row an entry, and the table name
            // is matched ignoring case.
            Check("blank tail: an asset row with a description or date is an entry", ImportChecks.ExtraRowEntered("arrDBAssets", new[] { "arrAssetID", "arrDescription" }) && ImportChecks.ExtraRowEntered("arrdbassets", new[] { "arrDateIn" }));
            // Outside the asset table any entered column makes the row an entry; an empty column
            // list does not.
            Check("blank tail: another table's row with any entered cell is an entry", ImportChecks.ExtraRowEntered("arrDetail", new[] { "arrCost" }) && !ImportChecks.ExtraRowEntered("arrDetail", new string[0]));
            // "empty" becomes an entry once the override flag is true, so an explicitly blanked
            // cell is not treated as a blank tail.
            Check("blank tail: a value, a sticky empty or an explicit blank override is an entry",
                ImportChecks.ExtraCellEntered("value", false) && ImportChecks.ExtraCellEntered("stickyEmpty", null) && ImportChecks.ExtraCellEntered("empty", true));

            // Looks for the FAM.FamClientId key among the pairs and requires a usable value.
            Check("fam client: a value is present", ImportChecks.FamClientPresent(new[] { new KeyValuePair<string, string>("FAM.FamClientId", "6f1c2a7e-0000-4000-8000-000000000001") }));
            // Fails on no pairs, a whitespace value, the empty GUID, or only other keys.
            Check("fam client: absent, blank or empty guid is not",
                !ImportChecks.FamClientPresent(new KeyValuePair<string, string>[0])
                && !ImportChecks.FamClientPresent(new[] { new KeyValuePair<string, string>("FAM.FamClientId", " ") })
                && !ImportChecks.FamClientPresent(new[] { new KeyValuePair<string, string>("FAM.FamClientId", "00000000-0000-0000-0000-000000000000") })
                && !ImportChecks.FamClientPresent(new[] { new KeyValuePair<string, string>("FAM.Other", "x") }));

            // Asset flag columns are skipped in any letter case like bookkeeping columns; the
            // remaining order follows the input.
            Check("outside columns skip ATX's asset flags (r130)",
                System.Linq.Enumerable.SequenceEqual(
                    ImportChecks.OutsideColumns(new[] { "arrDescription", "arrDoMACRSAsset", "ARRDOSTATEMACRSASSET", "arrNote" },
                        new[] { "arrDescription" }),
                    new[] { "arrNote" }));
            // A null spec list means every non-bookkeeping column is outside.
            Check("outside columns with no spec columns",
                System.Linq.Enumerable.SequenceEqual(
                    ImportChecks.OutsideColumns(new[] { "arrUniqueID", "a" }, null),
                    new[] { "a" }));

            // Date detection from the format string alone.
            Check("date format mm/dd/yyyy", ImportChecks.IsDateFormatString("mm/dd/yyyy"));
            Check("date format MMM dd, yyyy", ImportChecks.IsDateFormatString("MMM dd, yyyy"));
            Check("date format d-mmm-yy", ImportChecks.IsDateFormatString("d-mmm-yy"));
            Check("number format not date", !ImportChecks.IsDateFormatString("#,##0.00"));
            // "[Red]" holds a d and the quoted " days" holds d, a and y, yet neither is a date.
            // Bracketed sections and quoted literal text are ignored when looking for date tokens.
            Check("colour section not date", !ImportChecks.IsDateFormatString("[Red]#,##0;(#,##0)"));
            Check("quoted text not date", !ImportChecks.IsDateFormatString("0\" days\""));
            Check("empty format not date", !ImportChecks.IsDateFormatString(""));
            // ATX's own rules: 'D is a date, 'N a number.
            Check("ATX date rule is date", ImportChecks.IsDateFormatString("[D?'MMM dd, yyyy']"));
            Check("ATX number rule not date", !ImportChecks.IsDateFormatString("[N?'0']"));

            // Whole-cell read-back comparison.
            Check("number vs decimal text", ImportChecks.SameValue("52000", "52000.00"));
            // Dashes are ignored, so a dashed and a bare identifier compare equal.
            Check("EIN with/without dash", ImportChecks.SameValue("12-3456789", "123456789"));
            Check("case-insensitive text", ImportChecks.SameValue("Acme Widgets Inc", "ACME WIDGETS INC"));
            // Empty is not zero, while null and empty are equal.
            Check("empty vs zero differ", !ImportChecks.SameValue("", "0"));
            Check("different amounts differ", !ImportChecks.SameValue("52000", "5200"));
            Check("different names differ", !ImportChecks.SameValue("Acme", "Globex"));
            Check("both empty equal", ImportChecks.SameValue(null, ""));

            // A tick 'X' matches a saved true only on a checkbox; text X and text True stay a mismatch.
            Check("text X vs text True differ", !ImportChecks.SameValue("X", "True") && !ImportChecks.SameSaved("X", "True", false) && !ImportChecks.SameSaved("True", "X", false));
            Check("tick X matches a saved bool true", ImportChecks.SameSaved("X", "True", true));
            // With the checkbox flag only a literal "X" matches a saved "True"; other text or
            // empty does not.
            Check("only the tick matches a saved bool true", !ImportChecks.SameSaved("Acme", "True", true) && !ImportChecks.SameSaved("", "True", true));
            Check("tick vs empty differ", !ImportChecks.SameSaved("X", "", false) && !ImportChecks.SameSaved("X", "0", false));

            // The payload etag is base64 and compared case-sensitively.
            bool verifiedEtag;
            // Arguments: baseline etag, live etag, live read error, save flag. Surrounding quotes
            // are stripped before comparing, so these match and verification is recorded.
            Check("payload etag: same value (quoted vs bare) passes", ImportChecks.PayloadEtagProblem("\"10LVIi9zMf+hnloLd1uVxg==\"", "10LVIi9zMf+hnloLd1uVxg==", null, true, out verifiedEtag) == null && verifiedEtag);
            // Different live etag gives a reason prefixed "baseline_mismatch:" and still counts as
            // verified.
            Check("payload etag: data changed under an unchanged descriptor -> baseline_mismatch", (ImportChecks.PayloadEtagProblem("10LVIi9zMf+hnloLd1uVxg==", "vp56Eh0uhzRdmwg+5L5CzA==", null, true, out verifiedEtag) ?? "").StartsWith("baseline_mismatch:") && verifiedEtag);
            // Differing only in letter case is a mismatch even with the save flag false, so
            // previews report it too.
            Check("payload etag: base64 is case-sensitive", ImportChecks.PayloadEtagProblem("abcD==", "abcd==", null, false, out verifiedEtag) != null);
            // A null or blank baseline skips the comparison: no problem, not verified.
            Check("payload etag: baseline without one is not compared", ImportChecks.PayloadEtagProblem(null, "abcD==", null, true, out verifiedEtag) == null && !verifiedEtag && ImportChecks.PayloadEtagProblem(" ", null, null, true, out verifiedEtag) == null && !verifiedEtag);
            // Unreadable live value: a save must refuse outright, a preview only notes it.
            Check("payload etag: unreadable live value refuses a save", (ImportChecks.PayloadEtagProblem("abcD==", null, "data endpoint answered 404", true, out verifiedEtag) ?? "").StartsWith("baseline_unreadable:") && !verifiedEtag);

            // Preview disclosure: SSN/EIN-shaped values are masked in every disclosed layer;
            // amounts and formulas stay.
            var layout = JObject.Parse(@"{""cells"":[
                {""bound"":{""name"":""ZZZ28744"",""formula"":""CONCAT(TRIM(T(MAININFO.Name)),TRIM(T(MAININFO.IDNum)))"",""value"":""PoC G Doe      900-12-3456"",""display"":""PoC G Doe      900123456"",""kind"":""text""}},
                {""bound"":{""name"":""Amt"",""value"":""275000"",""display"":""275,000""}},
                {""records"":{""values"":[""Payer 98-7654321"",""plain""]}}]}");
            // RedactLayout edits the JObject in place and returns how many strings it changed:
            // here value, display and the first record value make 3.
            int redacted = ImportChecks.RedactLayout(layout);
            // Captured after redaction so the checks below can scan the whole text for any
            // remaining identifier.
            string masked = layout.ToString();
            // Both SSN carriers here (value and display) are unflagged cells; their SSN portions
            // keep only the last four digits, while the amount and the formula text stay.
            Check("redact: SSN inside an unflagged cell's text keeps only its last 4",
                redacted == 3
                && (string)layout["cells"][0]["bound"]["value"] == "PoC G Doe      ***-**-3456"
                && (string)layout["cells"][0]["bound"]["display"] == "PoC G Doe      *****3456");
            Check("redact: EIN inside unflagged record text keeps only its last 4",
                (string)layout["cells"][2]["records"]["values"][0] == "Payer **-***4321");
            // The formula keeps MAININFO.IDNum because it is a reference name, not digits; the
            // amount 275,000 is untouched.
            Check("redact: amounts, formulas and plain text untouched; no full identifier left",
                (string)layout["cells"][1]["bound"]["display"] == "275,000"
                && !masked.Contains("900-12-3456") && !masked.Contains("900123456") && !masked.Contains("7654321")
                && masked.Contains("MAININFO.IDNum"));

            // Relationship link state: VersionRefusal refuses when the return changed or cannot be read.
            var before = new ReturnState { Exists = true, Etag = "01000000-0000-0003-0000-000000000248", SavedCount = 8, LastModified = "2026-11-03T14:18:38.0052661Z", PayloadEtag = "D6kfOOTNiFkD+OUcKrmERg==" };
            var same = new ReturnState { Exists = true, Etag = before.Etag, SavedCount = 8, LastModified = before.LastModified, PayloadEtag = "other==" };
            // VersionRefusal takes before, after, an expected etag and an expected payload etag.
            // Equal snapshots or no expectations give null; the payload expectation is compared
            // with its quotes stripped.
            Check("relationships: same version before/after reports", RelationshipChecks.VersionRefusal(before, before, before.Etag, "\"D6kfOOTNiFkD+OUcKrmERg==\"") == null && RelationshipChecks.VersionRefusal(before, before, null, null) == null);
            // With no after snapshot, a wrong expected etag or payload etag still refuses with
            // "version_changed".
            Check("relationships: wrong expected etag or payload refuses", RelationshipChecks.VersionRefusal(before, null, "01000000-0000-0003-0000-00000000019A", null) == "version_changed" && RelationshipChecks.VersionRefusal(before, null, null, "x==") == "version_changed");
            // A PayloadEtag difference alone between before and after is enough to refuse.
            Check("relationships: data changed while read refuses", RelationshipChecks.VersionRefusal(before, same, null, null) == "version_changed");
            // Exists false gives "missing"; a set Error gives "state_unreadable".
            Check("relationships: missing / unreadable state refuses",
                RelationshipChecks.VersionRefusal(new ReturnState { Exists = false }, null, null, null) == "missing"
                && RelationshipChecks.VersionRefusal(new ReturnState { Exists = true, Error = "raven http: x" }, null, null, null) == "state_unreadable");
            // Values read back may come out looking like dates or numbers: either side is folded
            // to a canonical form before comparing.
            Check("relationships: dates as yyyy-mm-dd",
                RelationshipChecks.FormatDate(new DateTime(2023, 1, 15)) == "2023-01-15"
                && RelationshipChecks.FormatDate("2023-07-01T00:00:00") == "2023-07-01"
                && RelationshipChecks.FormatDate(44941d) == "2023-01-15"
                && RelationshipChecks.FormatDate("n/a") == null && RelationshipChecks.FormatDate(null) == null);
            // Number accepts a double or numeric text; empty text and a bool give null rather than
            // 0 or 1.
            Check("relationships: numbers",
                RelationshipChecks.Number(27.5) == 27.5m && RelationshipChecks.Number("10042") == 10042m
                && RelationshipChecks.Number("") == null && RelationshipChecks.Number(true) == null);
            // Diagnostics: pure checks over the link table and the asset ids.
            var links = new List<PropertyLink> {
                new PropertyLink { Position = 1, RowId = "r1", UniqueId = 1, ActivityId = "1040_E1.1" },
                new PropertyLink { Position = 2, RowId = "r2", UniqueId = 1, ActivityId = "1040_E1.2" }};
            // Asset 2 points at an activity no link has, and asset id 3 appears twice; 1040_C1.1
            // is passed to Diagnose as another form's activity.
            var assets = new List<AssetLink> {
                new AssetLink { AssetId = 1, ActivityId = "1040_E1.1", RowId = "a1" },
                new AssetLink { AssetId = 2, ActivityId = "9999", RowId = "a2" },
                new AssetLink { AssetId = 3, ActivityId = "1040_C1.1", RowId = "a3" },
                new AssetLink { AssetId = 3, ActivityId = "1040_E1.2", RowId = "a4" }};
            // Arguments: links, assets, whether the asset list is known, and activities belonging
            // to other forms. Expected: two duplicate_id, one unassigned, one orphan_asset, and a
            // detail naming another form.
            var diag = RelationshipChecks.Diagnose(links, assets, true, new[] { "1040_C1.1" });
            Check("relationships: duplicate ids, unassigned and orphan assets reported as found",
                diag.Count(x => x.Code == "duplicate_id") == 2 && diag.Count(x => x.Code == "unassigned") == 1
                && diag.Count(x => x.Code == "orphan_asset") == 1 && diag.Any(x => x.Detail.Contains("another form")));
            // One link with the asset pointing at its activity yields an empty list.
            Check("relationships: clean links give no diagnostics", RelationshipChecks.Diagnose(new List<PropertyLink> { links[0] }, new List<AssetLink> { assets[0] }, true, null).Count == 0);
            // With the known-assets flag false, asset checks are skipped entirely, so even the
            // conflicting asset list gives nothing.
            Check("relationships: unknown assets are not checked as none", RelationshipChecks.Diagnose(new List<PropertyLink> { links[0] }, assets, false, null).Count == 0);
            // Preview only: an unreadable live value is noted, never refused.
            Check("payload etag: unreadable live value does not block a preview", ImportChecks.PayloadEtagProblem("abcD==", null, null, false, out verifiedEtag) == null && !verifiedEtag);

            // Write results and read-back decide whether an import is complete.
            var clean = Result(Cell("_1040:1", "FFName", true, "Joe", "Joe"));
            ImportChecks.CollectProblems(clean);
            Check("clean write is complete", clean.Complete && clean.Problems.Count == 0);

            // A failed write with a message makes the import incomplete and the problem names the
            // cell.
            var missingCell = Result(Cell("MAININFO:1", "NoSuchCell", false, null, null, "cell not found on form"));
            ImportChecks.CollectProblems(missingCell);
            Check("missing cell -> incomplete", !missingCell.Complete && missingCell.Problems.Any(p => p.Contains("NoSuchCell")));

            // One good cell and one failed column: exactly one problem, since successful cells add
            // none.
            var partialGrid = Result(
                Cell("W2WKST:1:arrDetail[1]", "arrFedWages", true, "52000", "52000"),
                Cell("W2WKST:1:arrDetail[1]", "arrNoSuchColumn", false, null, null, "column not found; columns: ..."));
            ImportChecks.CollectProblems(partialGrid);
            Check("partial W-2 grid -> incomplete", !partialGrid.Complete && partialGrid.Problems.Count == 1);

            // The write succeeded but ATX reads back 0 instead of 6200; the mismatch problem
            // mentions "ATX holds".
            var mismatch = Result(Cell("W2WKST:1:arrDetail[1]", "arrFedTaxWith", true, "6200", "0"));
            ImportChecks.CollectProblems(mismatch);
            Check("read-back mismatch -> incomplete", !mismatch.Complete && mismatch.Problems[0].Contains("ATX holds"));

            var readbackError = Result(Cell("_1040:1", "FFName", true, "Joe", "Joe"));
            // Any read-back entry carrying a message is an error and yields a problem starting
            // "read-back".
            readbackError.Readback.Add(new ReadbackValue { Form = "_1040:1", Cell = "Wages", Message = "cell not found" });
            ImportChecks.CollectProblems(readbackError);
            Check("read-back error -> incomplete", !readbackError.Complete && readbackError.Problems.Any(p => p.StartsWith("read-back")));

            // Spec values: {"$clear": true} clears a cell, and only a spec holding a value expects values.
            Check("$clear true recognised", ImportChecks.IsClear(JToken.Parse("{\"$clear\": true}")));
            Check("$clear false / null / false value not a clear",
                !ImportChecks.IsClear(JToken.Parse("{\"$clear\": false}")) && !ImportChecks.IsClear(JValue.CreateNull()) && !ImportChecks.IsClear(new JValue(false)));
            // Builds FormSpec fixtures straight from JSON text.
            Func<string, FormSpec> spec = json => JsonConvert.DeserializeObject<FormSpec>(json);
            // ExpectsValues is true when any table row or cell holds a non-clear value.
            Check("form with a value expects values", ImportChecks.ExpectsValues(spec("{\"master\":\"1099INTW\",\"tables\":{\"Detail\":{\"mode\":\"replace\",\"rows\":[{\"arrInterest\":1234.56}]}}}")));
            Check("cell value expects values", ImportChecks.ExpectsValues(spec("{\"master\":\"MAININFO\",\"cells\":{\"SingleMap\":true}}")));
            // Clears, an empty replace row list and an empty cells object expect nothing.
            Check("only clears expect nothing", !ImportChecks.ExpectsValues(spec("{\"master\":\"1040_B\",\"cells\":{\"ForAcctYesMap\":{\"$clear\":true}}}")));
            Check("empty replace expects nothing", !ImportChecks.ExpectsValues(spec("{\"master\":\"1099RWKT\",\"tables\":{\"Detail\":{\"mode\":\"replace\",\"rows\":[]}}}")));
            Check("empty cells expect nothing", !ImportChecks.ExpectsValues(spec("{\"master\":\"_1040\",\"cells\":{}}")));
            // IsNull is true for JSON null only; an empty string is a value.
            Check("JSON null is refused", ImportChecks.IsNull(JValue.CreateNull()) && !ImportChecks.IsNull(new JValue("")));

            // A clear that landed leaves nothing entered.
            var cleared = Result(new CellWriteResult
            { Form = "_1040:1", Cell = "HeadHouseMap", Ok = true, Clear = true, Expected = "", ValueAfter = "", EnteredAfter = "none", OverriddenAfter = false });
            ImportChecks.CollectProblems(cleared);
            Check("clear that landed is complete", cleared.Complete);

            // A cleared formula cell may show the value ATX calculates for it.
            var clearedFormula = Result(new CellWriteResult
            { Form = "_1040:1", Cell = "Status", Ok = true, Clear = true, Expected = "", ValueAfter = "1", EnteredAfter = "none", OverriddenAfter = false });
            ImportChecks.CollectProblems(clearedFormula);
            Check("cleared formula cell may show its calculated value", clearedFormula.Complete);

            // A clear that leaves an entered VALUE is still caught.
            var clearedButEntered = Result(new CellWriteResult
            { Form = "_1040:1", Cell = "WidowMap", Ok = true, Clear = true, Expected = "", ValueAfter = "False", EnteredAfter = "value", OverriddenAfter = true });
            ImportChecks.CollectProblems(clearedButEntered);
            Check("clear that left an entered value -> incomplete",
                !clearedButEntered.Complete && clearedButEntered.Problems[0].Contains("clear requested"));

            // A cleared cell that is still ENTERED but blank (grey placeholder) is a failed clear.
            var blankOverride = Result(new CellWriteResult
            { Form = "_1040:1", Cell = "X", Ok = true, Clear = true, Expected = "", ValueAfter = "", EnteredAfter = "stickyEmpty", OverriddenAfter = true });
            ImportChecks.CollectProblems(blankOverride);
            Check("entered blank is not a clear", !blankOverride.Complete);

            // Instance keys ('_1040:2') address their own copy of the form.
            Check("master:2 -> instance 2", ReturnBuilder.SplitInstance("1040_C1:2", out int instance) == "1040_C1" && instance == 2);
            Check("bare master -> instance 1", ReturnBuilder.SplitInstance("1040_C1", out int instance1) == "1040_C1" && instance1 == 1);
            // An incomplete export is refused with a named reason instead of being saved as if
            // complete.
            var torn = Result();
            torn.Problems.Add("table 'arrDetailLocal' (sync): ATX holds 3 linked row(s) after sizing the driver to 2; nothing written");
            ImportChecks.CollectProblems(torn);
            // Refusal returns true, sets Ok false and names the reason "incomplete_write".
            Check("incomplete export refused",
                ImportChecks.RefuseIncompleteExport(torn) && torn.Ok == false && torn.Refusal == "incomplete_write");
            // A matching write refuses nothing and leaves Refusal null.
            var whole = Result(new CellWriteResult { Form = "_1040:1", Cell = "Wages", Ok = true, Expected = "100", ValueAfter = "100" });
            ImportChecks.CollectProblems(whole);
            Check("complete export allowed", !ImportChecks.RefuseIncompleteExport(whole) && whole.Refusal == null);

            // Display form of identifiers: bare digits get the SSN or EIN shape their cell calls for.
            Check("dashed EIN kept on a non-employer ID cell", ImportChecks.FormatId("arrEduInstitution1098TIDNum2", "36-8888888") == "36-8888888");
            // Bare nine digits on a cell named for an identifier get the SSN shape; on a payer
            // cell, the EIN shape.
            Check("bare digits -> SSN format", ImportChecks.FormatId("IDNumFrMap", "412583391") == "412-58-3391");
            Check("bare digits on payer cell -> EIN format", ImportChecks.FormatId("arrPayerIDNum", "362345678") == "36-2345678");
            // A name containing "IDNumber" is not an identifier cell, so the result is null and
            // the value is not reshaped.
            Check("IDNumber is not an identifier", ImportChecks.FormatId("DLIDNumber", "123456789") == null);

            // Locking fallback: without the ATX services the lock must be ATX's own in-process
            // NullLockingService, and an acquire/dispose round trip must work.
            NoServicesLocator.Install();
            var lockSvc = LockingService.Current;
            Check("patch lock falls back to ATX's NullLockingService",
                lockSvc != null && lockSvc.GetType().Name == "NullLockingService");
            // Acquire then dispose at once; an exception here would end Run without a summary.
            using (lockSvc.AcquireLock("AtxBridgeSelfTest_Patching", "Patching")) { }

            // Sensitive-value masking for previews: ids masked, amounts not.
            Check("SSN masked to last 4", ReturnBuilder.MaskId("412-58-3391") == "***-**-3391");
            Check("bare SSN masked", ReturnBuilder.MaskId("412583391") == "***-**-3391");
            Check("EIN masked to last 4", ReturnBuilder.MaskId("98-7654321") == "**-***4321");
            Check("amount not masked", ReturnBuilder.MaskId("52,000") == null && ReturnBuilder.MaskId("18000") == null);
            Check("name not masked", ReturnBuilder.MaskId("Globex Corporation") == null);

            // Check Return disclosure: identifier-shaped values are masked when text leaves
            // AtxBridge; amounts, dates and years are not.
            Check("Check Return text: SSN masked", ImportChecks.MaskIds("Dependent 412-58-3398 has no SSN") == "Dependent ***-**-3398 has no SSN");
            Check("Check Return text: EIN masked", ImportChecks.MaskIds("Payer 36-2345678 missing") == "Payer **-***5678 missing");

            // Check Return retries only the parallel-provider race; any other exception keeps
            // the error path.
            Check("Check Return retries ATX's parallel-provider race",
                CheckReturn.IsTransient(new AggregateException(
                    new NullReferenceException(), new InvalidOperationException())));
            // An IOException among the inner exceptions, or a non-aggregate exception, is not
            // retried.
            Check("Check Return does not retry other failures",
                !CheckReturn.IsTransient(new AggregateException(
                    new NullReferenceException(), new System.IO.IOException()))
                && !CheckReturn.IsTransient(new FormatException()));
            // Describe lists the wrapper's and inner exception's type names and masks identifiers
            // in the message.
            Check("Check Return error unwraps AggregateException",
                CheckReturn.Describe(new AggregateException(
                    new InvalidOperationException("form 412-58-3398 broken")))
                    .StartsWith("AggregateException: InvalidOperationException: form ***-**-3398 broken"));

            // SSN/EIN with spaces, dots, tabs or slashes between the groups is masked too;
            // amounts, years and codes stay.
            Check("Check Return text: space-separated SSN / EIN masked",
                ImportChecks.MaskIds("SSN 412 58 3398, EIN 36 2345678") == "SSN ***-**-3398, EIN **-***5678");
            // Dots, tabs, slashes, spaced hyphens and double spaces all normalise to ***-**- plus
            // the last four.
            Check("Check Return text: SSN with dots / tabs / slashes / spaced hyphens masked",
                ImportChecks.MaskIds("a 412.58.3398 b 412\t58\t3398 c 412/58/3398 d 412 - 58 - 3398 e 412  58  3398")
                == "a ***-**-3398 b ***-**-3398 c ***-**-3398 d ***-**-3398 e ***-**-3398");
            Check("Check Return text: EIN with slash / dot / tab masked",
                ImportChecks.MaskIds("a 36/2345678 b 36.2345678 c 36\t2345678") == "a **-***5678 b **-***5678 c **-***5678");
            // Dates, comma-grouped money and six-digit codes do not match any identifier shape.
            Check("Check Return text: dates, money, codes kept",
                ImportChecks.MaskIds("on 10/27/2026 tax 1,234,567.89 code 541400 year 2022")
                == "on 10/27/2026 tax 1,234,567.89 code 541400 year 2022");

            // A bare 9-digit id stays maskable after ordinary punctuation, while 10+ digit runs
            // stay.
            Check("Check Return text: bare 9 digits masked", ImportChecks.MaskIds("ID 412583398.") == "ID *****3398.");
            Check("Check Return text: amounts, years, codes kept",
                ImportChecks.MaskIds("Line 1 is 52,000; years 2023, 2024 and 2025; code 541430; total 123,456,789.00")
                == "Line 1 is 52,000; years 2023, 2024 and 2025; code 541430; total 123,456,789.00");
            // Nine digits right after a hyphen, dot, dollar sign or comma are still masked.
            Check("Check Return text: 9 digits after punctuation masked",
                ImportChecks.MaskIds("SSN-412583397 ID.412583397 $412583397 x,412583397")
                == "SSN-*****3397 ID.*****3397 $*****3397 x,*****3397");
            Check("Check Return text: EIN after a hyphen masked", ImportChecks.MaskIds("ID-12-3456789") == "ID-**-***6789");
            // Ten digits in a row are not an identifier and stay.
            Check("Check Return text: 10+ digit runs kept", ImportChecks.MaskIds("ref 1234567890") == "ref 1234567890");

            // The shared preview-layout cleaning: '***' placeholders, not structural nulls.
            var layoutRedact = JObject.Parse(@"{""cells"":[
                {""private"":""IDNum"",""bound"":{""name"":""ZZZ4628"",""value"":""412583398"",""display"":""412-58-3398"",""entered"":""412-58-3398"",""formula"":""=A1""}},
                {""private"":""Date"",""bound"":{""value"":""01/02/1980"",""display"":""01/02/1980""}},
                {""private"":""IDNum"",""bound"":{""value"":"""",""display"":""   -  -    ""}},
                {""bound"":{""value"":""52000"",""display"":""52,000""}},
                {""bound"":{""value"":"""",""records"":{""private"":""IDNum"",""values"":[""36-2345678"",""""],""display"":[""36-2345678"",""""]}}}]}");
            // Count trace: three strings in the SSN cell, two in the date cell, and the first
            // value and display of the flagged records give 7. Empty strings and the blank mask
            // are not counted.
            int redactCount = ImportChecks.RedactLayout(layoutRedact);
            var rcells = layoutRedact["cells"];
            Check("layout redact: SSN cell keeps last 4 only",
                (string)rcells[0]["bound"]["value"] == "*****3398"
                && (string)rcells[0]["bound"]["display"] == "***-**-3398"
                && (string)rcells[0]["bound"]["entered"] == "***-**-3398");
            Check("layout redact: formula text kept", (string)rcells[0]["bound"]["formula"] == "=A1");
            // A private date has no last-four rule and becomes "***".
            Check("layout redact: private date -> ***",
                (string)rcells[1]["bound"]["value"] == "***" && (string)rcells[1]["bound"]["display"] == "***");
            // The blank mask has no digits, so it stays as it was.
            Check("layout redact: empty private cell stays empty",
                (string)rcells[2]["bound"]["value"] == "" && (string)rcells[2]["bound"]["display"] == "   -  -    ");
            Check("layout redact: unflagged amount kept", (string)rcells[3]["bound"]["display"] == "52,000");
            Check("layout redact: flagged show-array column masked",
                (string)rcells[4]["bound"]["records"]["values"][0] == "**-***5678" && (string)rcells[4]["bound"]["records"]["display"][1] == "");
            Check("layout redact: count", redactCount == 7);
            // No full identifier may be left anywhere in the cleaned layout.
            Check("layout redact: no clear ID left",
                !System.Text.RegularExpressions.Regex.IsMatch(layoutRedact.ToString(), @"\d{3}-\d{2}-\d{4}|\d{9}|\d{2}-\d{7}"));

            // Runs inside Run so setup failures count toward the same exit code.
            SetupChecks();

            // Per-year constants and the pinned ATX builds.
            var y2023 = new AtxYear(2023);
            Check("year: install folder names", y2023.InstallFolderNames[0] == "ATX2023" && y2023.InstallFolderNames[1] == "ATX 2023");
            Check("year: masters path", y2023.MastersRepoPath == "Assets/2023/Masters");
            Check("year: registry roots", y2023.RegistryUserRoot == @"Software\CCH Small Firm Services\ATX\2023" && y2023.MachineRegistryHives[0].EndsWith(@"\ATX\2023"));
            Check("year: server service", y2023.ServiceName == "Sfs.Server.2023");
            Check("year: export extension", y2023.ExportExtension == ".atx23Export" && new AtxYear(2022).ExportExtension == ".atx22Export");
            // The leading two digits of the version name the year: "22." gives 2022; empty,
            // non-numeric or null give null.
            Check("year: ATX.exe version names the year", AtxYear.YearOfAtxVersion("22.2.9246.37050") == 2022 && AtxYear.YearOfAtxVersion("23.1.1.1") == 2023 && AtxYear.YearOfAtxVersion("") == null && AtxYear.YearOfAtxVersion("abc") == null && AtxYear.YearOfAtxVersion(null) == null);
            // A null version is a mismatch too, not a pass.
            Check("year: another year's folder refused", y2023.VersionMismatch("22.2.9246.37050") != null && y2023.VersionMismatch("23.4.1.2") == null && y2023.VersionMismatch(null) != null);
            Check("year: compiled year is what the exe reports", AtxYear.Compiled.TaxYear == 2022);
            // Only two years have pinned builds; AtxBuild equals the pinned build of the compiled
            // year.
            Check("year: verified builds pinned for 2022 and 2023 only", Features.VerifiedBuild(2022) == "22.2.9246.37050" && Features.VerifiedBuild(2023) == "23.2.9230.35477" && Features.VerifiedBuild(2099) == null && Features.AtxBuild == Features.VerifiedBuild(2022));
            // Commands that write are never among the read-only commands.
            Check("year: mismatch override never allows a write",
                Array.IndexOf(Program.ReadOnlyCommands, "import") < 0 && Array.IndexOf(Program.ReadOnlyCommands, "export-file") < 0
                && Array.IndexOf(Program.ReadOnlyCommands, "serve") < 0 && Array.IndexOf(Program.ReadOnlyCommands, "info") >= 0);

            // Specs carry their own tax year: a mismatched or missing year fails up front.
            Check("spec year: same year passes", ImportChecks.YearProblem("2023", 2023) == null && ImportChecks.YearProblem(" 2022 ", 2022) == null);
            Check("spec year: another year refused", (ImportChecks.YearProblem("2022", 2023) ?? "").StartsWith("tax_year:"));
            // Missing, blank, another year or non-numeric text all give a reason prefixed
            // "tax_year:".
            Check("spec year: missing refused", (ImportChecks.YearProblem(null, 2023) ?? "").StartsWith("tax_year:") && (ImportChecks.YearProblem(" ", 2023) ?? "").StartsWith("tax_year:"));
            Check("spec year: not a year refused", (ImportChecks.YearProblem("20x3", 2023) ?? "").StartsWith("tax_year:"));

            Console.WriteLine(_failed == 0 ? "selftest: all passed" : "selftest: " + _failed + " FAILED");
            return _failed == 0 ? 0 : 1;
        }

        // init-config: the bridge's config is generated from ATX's own, without its modules,
        // user settings, gibraltar telemetry and logging.
        internal static void SetupChecks()
        {
            // Source config holding each kind of section: ones to keep, ones to drop, a comment
            // and an assemblyBinding namespace.
            var source =
                "<?xml version=\"1.0\" encoding=\"utf-8\"?>"
              + "<configuration>"
              + "<configSections><sectionGroup name=\"applicationSettings\"><section name=\"Sfs.Core.Properties.Settings\" /></sectionGroup>"
              + "<section name=\"modules\" /><section name=\"exportingAssemblies\" /><sectionGroup name=\"userSettings\" /><sectionGroup name=\"gibraltar\" /></configSections>"
              + "<startup useLegacyV2RuntimeActivationPolicy=\"true\"><supportedRuntime version=\"v4.0\" /></startup>"
              + "<!-- a comment -->"
              + "<appSettings><add key=\"NextGenFormsets\" value=\"true\" /></appSettings>"
              + "<exportingAssemblies />"
              + "<applicationSettings><Sfs.Core.Properties.Settings /></applicationSettings>"
              + "<gibraltar /><modules><module /></modules>"
              + "<runtime><assemblyBinding xmlns=\"urn:schemas-microsoft-com:asm.v1\"><dependentAssembly /></assemblyBinding></runtime>"
              + "<userSettings /><system.diagnostics /></configuration>";
            // Second argument is the source config path; the output is XML text.
            string generated = BridgeConfig.Generate(source, "C:\\ATX2022\\ATX.exe.config");
            var doc = XDocument.Parse(generated);
            // Top-level element names of the generated config, by local name.
            var kept = doc.Root.Elements().Select(e => e.Name.LocalName).ToList();
            Check("init-config keeps appSettings, applicationSettings, startup, runtime",
                kept.Contains("appSettings") && kept.Contains("applicationSettings") && kept.Contains("startup") && kept.Contains("runtime") && kept.Contains("exportingAssemblies"));
            Check("init-config drops modules, userSettings, gibraltar, system.diagnostics",
                !kept.Contains("modules") && !kept.Contains("userSettings") && !kept.Contains("gibraltar") && !kept.Contains("system.diagnostics"));
            // Declared section names inside configSections, used to check that the dropped
            // sections' declarations went with them.
            var sections = doc.Root.Element("configSections").Elements().Select(e => (string)e.Attribute("name")).ToList();
            Check("init-config drops their configSections",
                sections.Contains("applicationSettings") && sections.Contains("exportingAssemblies") && !sections.Contains("modules") && !sections.Contains("userSettings") && !sections.Contains("gibraltar"));
            // The startup/runtime handling ATX relies on (legacy v2 policy, binding redirects) is
            // kept so the CLR behaves as it does under ATX.
            Check("init-config keeps the binding redirects",
                generated.Contains("urn:schemas-microsoft-com:asm.v1") && generated.Contains("dependentAssembly"));
            Check("init-config: ATX's comments removed, origin marked",
                !generated.Contains("a comment") && generated.Contains("Generated by AtxBridge init-config from"));
            // Only InvalidDataException counts as the refusal; any other exception type propagates
            // out of SetupChecks.
            bool refused = false;
            try { BridgeConfig.Generate("<configuration><startup /></configuration>", "x"); }
            catch (System.IO.InvalidDataException) { refused = true; }
            Check("init-config refuses a config without appSettings", refused);
            // Expected output: quote and backslash escaped, null written as null, arrays kept in
            // order, properties in declaration order.
            Check("mini json", MiniJson.Serialize(new { a = "x\"y\\", b = true, c = (string)null, d = new[] { "p", "q" }, e = 3 })
                == "{\"a\":\"x\\\"y\\\\\",\"b\":true,\"c\":null,\"d\":[\"p\",\"q\"],\"e\":3}");

            // Features: the setup commands must be listed, and the set must hold no duplicates.
            Check("features: setup commands listed",
                Features.All.Contains("cli.initConfig") && Features.All.Contains("cli.detect")
                && Features.All.Distinct().Count() == Features.All.Length);
        }

        // ---- helpers ----

        private static ImportResult Result(params CellWriteResult[] cells)
        {
            // Wraps cell results in an ImportResult so CollectProblems can judge them.
            var r = new ImportResult();
            r.Cells.AddRange(cells);
            return r;
        }

        /// <summary>
        /// The message defaults to null, which is the case for successful writes.
        /// </summary>
        private static CellWriteResult Cell(string form, string cell, bool ok, string expected, string after, string message = null)
            => new CellWriteResult { Form = form, Cell = cell, Ok = ok, Expected = expected, ValueAfter = after, Message = message };

        /// <summary>
        /// Prints one line per check and never throws, so later checks still run after a failure.
        /// </summary>
        private static void Check(string name, bool pass)
        {
            Console.WriteLine((pass ? "  ok   " : "  FAIL ") + name);
            if (!pass) _failed++;
        }
    }
}
