using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AtxBridge
{
    /// <summary>Pure safety logic with no ATX dependency, kept apart from the bridge so it can be unit-tested.</summary>
    public static class ImportChecks
    {
        /// <summary>The refusal text for null request values: ATX stores an entered blank that overrides the
        /// formula, so a clear must be spelled {"$clear": true}.</summary>
        public const string NullRefused = "null is refused (ATX would store an entered blank that overrides the formula); send {\"$clear\": true} to clear, or leave the cell out";

        /// <summary>Metadata key under which the product's FAM Client Id travels.</summary>
        public const string FamClientKey = "FAM.FamClientId";

        /// <summary>The spec must name the served tax year and it must match the host's year.</summary>
        public static string YearProblem(string specTaxYear, int hostTaxYear)
        {
            if (string.IsNullOrWhiteSpace(specTaxYear))
                return "tax_year: spec.taxYear is missing; this AtxBridge serves ATX " + hostTaxYear;
            int y;
            // NumberStyles.None rejects signs, spaces inside the value and thousands separators,
            // so only a plain digit string such as "2024" passes.
            if (!int.TryParse(specTaxYear.Trim(), System.Globalization.NumberStyles.None,
                     System.Globalization.CultureInfo.InvariantCulture, out y))
                return "tax_year: spec.taxYear '" + specTaxYear + "' is not a year";
            if (y != hostTaxYear)
                return "tax_year: the spec is for tax year " + y + ", this AtxBridge serves ATX " + hostTaxYear +
                       " (start the connector of that year)";
            return null;
        }

        /// <summary>The baseline's recorded payload ETag against the live one. Returns the refusal string, null
        /// when unpinned or equal. `compared` reports whether the equality comparison actually ran.</summary>
        public static string PayloadEtagProblem(string recorded, string live, string liveError, bool save, out bool compared)
        {
            compared = false;
            string want = NormalizeEtag(recorded);
            // An empty or quoted-empty recorded ETag means the value is unpinned. In that case
            // nothing is compared and compared stays false.
            if (want == null) return null;                       // not pinned: no comparison
            string got = NormalizeEtag(live);
            if (got == null)
            {
                // With a live ETag that cannot be read, a read-only call proceeds and only a save
                // is refused, because a save is the only case where an unverified overwrite could
                // happen.
                if (!save) return null;                          // unreadable only blocks a save
                return "baseline_unreadable: the version of the return's data (payload ETag) could not be read" +
                       (string.IsNullOrEmpty(liveError) ? "" : " (" + liveError + ")") +
                       "; the platform recorded " + want;
            }
            compared = true;
            // The comparison is ordinal after normalizing, so "\"abc\"" equals "abc" but "ABC"
            // does not.
            if (!string.Equals(want, got, StringComparison.Ordinal))
                return "baseline_mismatch: the return's data (payload ETag) is now " + got +
                       ", the platform recorded " + want + " (the data changed since the platform last wrote it, even if the descriptor did not)";
            return null;
        }

        /// <summary>Quotes are stripped and whitespace trimmed. Null when there is no version: the empty
        /// recorded value means unpinned and must never block a save.</summary>
        public static string NormalizeEtag(string etag)
        {
            if (string.IsNullOrWhiteSpace(etag)) return null;
            string e = etag.Trim();
            // Only one pair of surrounding quotes is stripped. A weak-ETag prefix such as W/ is
            // kept and so must match exactly.
            if (e.Length >= 2 && e[0] == '"' && e[e.Length - 1] == '"') e = e.Substring(1, e.Length - 2).Trim();
            return e.Length == 0 ? null : e;
        }

        /// <summary>Manifest problems from a write result: unwritten items, clear items where ATX still holds
        /// something, values that read back differently, and failed read-backs.</summary>
        public static void CollectProblems(ImportResult result)
        {
            foreach (CellWriteResult c in result.Cells)
            {
                if (!c.Ok)
                    result.Problems.Add(c.Form + " " + c.Cell + ": " + (c.Message ?? "not written"));
                else if (c.Clear == true)
                {
                    // A requested clear passes only when ATX reports the cell not overridden and
                    // entered as none or empty. An unknown (null) state is treated as not cleared.
                    if (!Cleared(c.EnteredAfter, c.OverriddenAfter))
                        result.Problems.Add(c.Form + " " + c.Cell + ": clear requested but ATX still holds an entered value (entered " +
                                            (c.EnteredAfter ?? "?") + ", overridden " +
                                            (c.OverriddenAfter.HasValue ? c.OverriddenAfter.Value.ToString().ToLowerInvariant() : "?") +
                                            ", shows '" + c.ValueAfter + "')");
                }
                else if (!SameValue(c.Expected, c.ValueAfter))
                    result.Problems.Add(c.Form + " " + c.Cell + ": wrote '" + c.Expected + "' but ATX holds '" +
                                        c.ValueAfter + "'" + (c.Message != null ? " (" + c.Message + ")" : ""));
            }
            foreach (ReadbackValue r in result.Readback)
                if (r.Message != null)
                    result.Problems.Add("read-back " + r.Form + " " + r.Cell + ": " + r.Message);
            // Complete is derived solely from Problems, so any problem added before this call also
            // makes the result incomplete.
            result.Complete = result.Problems.Count == 0;
        }

        /// <summary>An import where any value failed to land must not produce an export package. Returns whether
        /// the call is refused; when it is, ok/refusal/error are set.</summary>
        public static bool RefuseIncompleteExport(ImportResult result)
        {
            if (result.Complete) return false;
            result.Ok = false;
            result.Refusal = "incomplete_write";
            // Only the first ten problems are listed in the message; the count still gives the
            // full total.
            result.Error = "incomplete_write: " + result.Problems.Count + " item(s) did not land, no export package was written: " +
                           string.Join(" | ", result.Problems.GetRange(0, Math.Min(10, result.Problems.Count)));
            return true;
        }

        /// <summary>A value in an SSN/EIN cell with exactly 9 digits (and at most 11 characters) is formatted
        /// canonically: EIN style for payer, employer, EIN and business cells, SSN style otherwise. Already
        /// canonical values come back unchanged. Null when the cell is not an ID cell or the value does not
        /// qualify.</summary>
        public static string FormatId(string cellName, string value)
        {
            if (cellName == null || value == null) return null;
            // "IDNum" counts as an ID cell but "IDNumber" does not; "SSN" anywhere in the name
            // always counts.
            bool ssnSlot = cellName.IndexOf("SSN", StringComparison.OrdinalIgnoreCase) >= 0 ||
                           (cellName.IndexOf("IDNum", StringComparison.OrdinalIgnoreCase) >= 0 &&
                            cellName.IndexOf("IDNumber", StringComparison.OrdinalIgnoreCase) < 0);
            if (!ssnSlot) return null;
            string v = value.Trim();
            var digits = new StringBuilder();
            foreach (char ch in v) if (char.IsDigit(ch)) digits.Append(ch);
            string d = digits.ToString();
            // Exactly nine digits and at most 11 characters means at most two separators; anything
            // longer, such as text containing digits, is left for the caller.
            if (d.Length != 9 || v.Length > 11) return null;
            if (Regex.IsMatch(v, @"^\d{3}-\d{2}-\d{4}$") || Regex.IsMatch(v, @"^\d{2}-\d{7}$"))
                return v;                                           // already canonical: no change
            // EIN layout is 2-7, e.g. "123456789" becomes "12-3456789". Otherwise SSN layout 3-2-4
            // gives "123-45-6789".
            // "Payer" inside "Taxpayer" names the taxpayer, not a payer.
            bool ein = Regex.IsMatch(cellName, "(?<!Tax)Payer", RegexOptions.IgnoreCase) ||
                       cellName.IndexOf("Employer", StringComparison.OrdinalIgnoreCase) >= 0 ||
                       cellName.IndexOf("EIN", StringComparison.OrdinalIgnoreCase) >= 0 ||
                       cellName.IndexOf("Business", StringComparison.OrdinalIgnoreCase) >= 0;
            return ein ? d.Substring(0, 2) + "-" + d.Substring(2)
                       : d.Substring(0, 3) + "-" + d.Substring(3, 2) + "-" + d.Substring(5);
        }

        /// <summary>
        /// Masks "123-45-6789", "123 45 6789" or "123.45.6789" to "***-**-6789"; the lookarounds
        /// stop a match inside a longer digit run, so a 10-digit number is left alone.
        /// </summary>
        private static readonly Regex SsnInText = new Regex(
            @"(?<!\d)\d{3}(?:\s*[-./\\]\s*|\s+)\d{2}(?:\s*[-./\\]\s*|\s+)(\d{4})(?!\d)");
        /// <summary>
        /// An EIN shape "12-3456789" or "12 3456789" becomes "**-***6789". It runs after the SSN
        /// pass, so SSN shapes are already masked and are not matched again.
        /// </summary>
        private static readonly Regex EinInText = new Regex(
            @"(?<!\d)\d{2}(?:\s*[-./\\]\s*|\s+)\d{3}(\d{4})(?!\d)");
        /// <summary>
        /// Runs last and catches any remaining bare nine digits, e.g. "123456789" becomes
        /// "*****6789". Longer digit runs do not match because of the lookarounds.
        /// </summary>
        private static readonly Regex BareIdInText = new Regex(@"(?<!\d)\d{5}(\d{4})(?!\d)");

        /// <summary>Every SSN, EIN or bare 9-digit identifier inside free text is masked, keeping the last four
        /// digits; text without such a shape stays as it is.</summary>
        public static string MaskIds(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;
            text = SsnInText.Replace(text, "***-**-$1");
            text = EinInText.Replace(text, "**-***$1");
            return BareIdInText.Replace(text, "*****$1");
        }

        /// <summary>Walks a layout tree. An object carrying a textual "private" marker has its bound
        /// value/display/entered masked, and its record set values too (as are record sets that carry their own
        /// marker); the marker is copied onto a bound record set. Unmarked objects get embedded identifiers masked
        /// in their bound scalars and unmarked record sets. Returns the number of masked values.</summary>
        public static int RedactLayout(JToken node)
        {
            int n = 0;
            var obj = node as JObject;
            if (obj != null)
            {
                bool priv = obj["private"] != null && obj["private"].Type == JTokenType.String;
                var bound = obj["bound"] as JObject;
                if (priv && bound != null)
                    foreach (string key in new[] { "value", "display", "entered" }) n += RedactValue(bound, key);
                var records = obj["records"] as JObject;       // group record set
                if (records != null && (priv || records["private"] != null))
                    foreach (string key in new[] { "values", "display" })
                        if (records[key] is JArray vs)
                            for (int i = 0; i < vs.Count; i++) n += RedactItem(vs, i);
                if (bound != null)
                {
                    // The marker is copied onto the inner record set so the recursive walk below
                    // treats it as private. Without it, its values would only have embedded IDs
                    // masked.
                    if (priv && bound["records"] is JObject innerBoundRecords) innerBoundRecords["private"] = obj["private"];
                    if (!priv)
                        foreach (string key in new[] { "value", "display", "entered" }) n += MaskEmbeddedIds(bound, key);
                }
                // Record sets with their own marker were fully redacted above; masking embedded
                // IDs here would only touch values that are already masked.
                if (!priv && records != null && records["private"] == null)
                    foreach (string key in new[] { "values", "display" })
                        if (records[key] is JArray vs)
                            for (int i = 0; i < vs.Count; i++)
                                if (vs[i] != null && vs[i].Type == JTokenType.String)
                                {
                                    string s = (string)vs[i], m = MaskIds(s);
                                    if (m != s) { vs[i] = new JValue(m); n++; }
                                }
            }
            // The walk recurses into every child, including bound and records, which were already
            // handled above. Children are snapshotted with ToList because the visit replaces
            // values in place.
            if (node is JContainer container)
                foreach (JToken child in container.Children().ToList())
                    n += RedactLayout(child is JProperty p ? p.Value : child);
            return n;
        }

        private static int MaskEmbeddedIds(JObject o, string key)
        {
            JToken t = o[key];
            if (t == null || t.Type != JTokenType.String) return 0;
            string s = (string)t, m = MaskIds(s);
            if (m == s) return 0;
            o[key] = new JValue(m);
            return 1;
        }

        private static int RedactValue(JObject o, string key)
        {
            JToken t = o[key];
            if (t == null || t.Type == JTokenType.Null) return 0;
            // Non-string tokens such as numbers are masked through their text form, so a numeric
            // SSN stored as a number is still redacted.
            string s = t.Type == JTokenType.String ? (string)t : t.ToString();
            if (string.IsNullOrWhiteSpace(s)) return 0;
            string m = MaskPrivate(s);
            if (m == s) return 0;
            o[key] = new JValue(m);
            return 1;
        }

        private static int RedactItem(JArray a, int i)
        {
            JToken t = a[i];
            if (t == null || t.Type == JTokenType.Null) return 0;
            string s = t.Type == JTokenType.String ? (string)t : t.ToString();
            if (string.IsNullOrWhiteSpace(s)) return 0;
            string m = MaskPrivate(s);
            if (m == s) return 0;
            a[i] = new JValue(m);
            return 1;
        }

        /// <summary>Anything without a letter or digit is left as it is. A value that is only an identifier is
        /// masked down to asterisks, dashes and its last four digits; everything else becomes the fixed
        /// token.</summary>
        public static string MaskPrivate(string s)
        {
            // Values with no letter or digit, such as "-" or "   ", carry no data and are returned
            // unchanged, which keeps the masked count accurate.
            if (!s.Any(char.IsLetterOrDigit)) return s;
            string trimmed = s.Trim();
            string m = MaskIds(trimmed);
            // If nothing was masked, or masking left anything beyond asterisks, dashes and four
            // digits (surrounding words, for example), the whole value is replaced so that no part
            // of it survives.
            if (m == trimmed || !Regex.IsMatch(m, @"^[\*\-]+\d{4}$"))
                return "***";
            return m;
        }

        /// <summary>Whether a form spec brings any value: $clear items and nulls do not count, a non-empty
        /// replace/sync table does.</summary>
        public static bool ExpectsValues(FormSpec f)
        {
            if (f == null) return false;
            foreach (var kv in f.Cells ?? new Dictionary<string, JToken>())
                if (!IsClear(kv.Value) && !IsNull(kv.Value)) return true;
            foreach (var kv in f.Tables ?? new Dictionary<string, JToken>())
            {
                // A table value is either a bare array of rows, or an object holding "rows" and an
                // optional "mode" that defaults to append. Any other shape is skipped.
                JArray rows = kv.Value as JArray ?? (kv.Value as JObject)?["rows"] as JArray;
                if (rows == null) continue;
                string mode = kv.Value is JObject tObj && tObj["mode"] != null
                    ? ((string)tObj["mode"] ?? "").ToLowerInvariant() : "append";
                // A non-empty replace or sync counts even when every cell is a clear or null,
                // because such a table still changes ATX rows.
                if ((mode == "replace" || mode == "sync") && rows.Count > 0) return true;
                foreach (JObject row in rows.OfType<JObject>())
                    foreach (var cell in row)
                        if (!IsClear(cell.Value) && !IsNull(cell.Value)) return true;
            }
            return false;
        }

        /// <summary>{"$clear": true} marks a value to be cleared.</summary>
        public static bool IsClear(JToken token)
        {
            var o = token as JObject;
            JToken c = o == null ? null : o["$clear"];
            return c != null && c.Type == JTokenType.Boolean && (bool)c;
        }

        /// <summary>A missing token or JSON null.</summary>
        public static bool IsNull(JToken token) =>
            token == null || token.Type == JTokenType.Null;

        /// <summary>Table columns the spec does not write, apart from the workbook's own bookkeeping
        /// columns.</summary>
        public static List<string> OutsideColumns(IEnumerable<string> tableColumns, IEnumerable<string> specColumns)
        {
            // Column names are compared ignoring case. A null list counts as empty, and the result
            // is de-duplicated case-insensitively.
            var written = new HashSet<string>(specColumns ?? new string[0], StringComparer.OrdinalIgnoreCase);
            var skip = new HashSet<string>(BookkeepingColumns, StringComparer.OrdinalIgnoreCase);
            return (tableColumns ?? new string[0]).Where(c =>
                    !string.IsNullOrEmpty(c) && !written.Contains(c) && !skip.Contains(c))
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        public static readonly string[] BookkeepingColumns =
        { "arrUniqueID", "arrDoMACRSAsset", "arrDoStateMACRSAsset" };

        /// <summary>An extra cell is ATX content at risk when it carries an entered value or is an
        /// override.</summary>
        public static bool ExtraCellEntered(string enteredAfter, bool? overriddenAfter) =>
            EnteredInAtx(enteredAfter) || overriddenAfter == true;

        /// <summary>
        /// The "stickyEmpty" state and any "error" state count as entered, so a blank or error
        /// value that was typed in is still protected.
        /// </summary>
        public static bool EnteredInAtx(string enteredAfter) =>
            enteredAfter == "value" || enteredAfter == "stickyEmpty" ||
            (enteredAfter ?? "").StartsWith("error");

        /// <summary>Per row: for a table with known placeholder columns, only entries in those columns count as
        /// ATX content; for any other table every entered column counts.</summary>
        public static bool ExtraRowEntered(string table, ICollection<string> enteredColumns)
        {
            if (enteredColumns == null || enteredColumns.Count == 0) return false;
            string[] placeholderKeys;
            // Tables with no known placeholder columns count any entered column. For a listed
            // table, a row counts only when at least one placeholder column is entered.
            return table == null || !PlaceholderKeys.TryGetValue(table, out placeholderKeys) ||
                   placeholderKeys.Any(k => enteredColumns.Any(c => string.Equals(c, k, StringComparison.OrdinalIgnoreCase)));
        }

        public static readonly Dictionary<string, string[]> PlaceholderKeys =
            new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
            {
                { "arrDBAssets", new[] { "arrDescription", "arrDateIn" } },
            };

        /// <summary>Equal counts pass. Otherwise only a replace that holds more rows than it wrote passes, and
        /// only when every extra row is reported and none carries entered content.</summary>
        public static bool OnlyBlankTail(
            int written, int held, bool replace, IEnumerable<bool> extraRowEntered)
        {
            if (held == written) return true;
            if (!replace || held < written) return false;
            var tail = (extraRowEntered ?? new bool[0]).ToList();
            // Every extra row must be reported: a shorter list fails even when all the reported
            // rows are blank.
            return tail.Count == held - written && tail.All(e => !e);
        }

        /// <summary>Whether the metadata carries a FAM Client Id under FamClientKey that is neither blank nor the
        /// empty Guid.</summary>
        public static bool FamClientPresent(IEnumerable<KeyValuePair<string, string>> metadata)
        {
            foreach (var kv in metadata ?? new KeyValuePair<string, string>[0])
            {
                if (!string.Equals(kv.Key, FamClientKey, StringComparison.OrdinalIgnoreCase)) continue;
                if (string.IsNullOrWhiteSpace(kv.Value)) continue;
                var v = kv.Value.Trim();
                // An all-zero Guid counts as absent. The comparison is exact against the lowercase
                // "D" form, so other spellings of it pass.
                if (v == Guid.Empty.ToString()) continue;
                return true;
            }
            return false;
        }

        /// <summary>Not overridden AND entered "none" or "empty" counts as cleared.</summary>
        public static bool Cleared(string enteredAfter, bool? overriddenAfter) =>
            overriddenAfter == false && (enteredAfter == "none" || enteredAfter == "empty");

        public static bool SameValue(string expected, string actual)
        {
            string e = (expected ?? "").Trim();
            string a = (actual ?? "").Trim();
            // When one side is blank, they match only if both are blank. This keeps "" from
            // parsing as or matching 0.
            if (e.Length == 0 || a.Length == 0) return e.Length == a.Length;
            decimal ed, ad;
            // Numbers are compared by value, so "1,000.00" matches "1000". NumberStyles.Any also
            // accepts currency symbols and parentheses for negatives under the invariant culture.
            if (decimal.TryParse(e, System.Globalization.NumberStyles.Any,
                    System.Globalization.CultureInfo.InvariantCulture, out ed) &&
                decimal.TryParse(a, System.Globalization.NumberStyles.Any,
                    System.Globalization.CultureInfo.InvariantCulture, out ad))
                return ed == ad;
            if (string.Equals(e, a, StringComparison.OrdinalIgnoreCase)) return true;
            // As a last resort only letters and digits are compared, ignoring case, so
            // "123-45-6789" matches "123456789". Values with none of those characters never match
            // this way.
            string el = Letters(e);
            return el.Length > 0 && el == Letters(a);
        }

        /// <summary>
        /// A checkbox written as "X" counts as saved when ATX reports the stored boolean as true,
        /// even though its display text differs.
        /// </summary>
        public static bool SameSaved(string expected, string actual, bool savedBoolTrue) =>
            SameValue(expected, actual) ||
            (savedBoolTrue && string.Equals((expected ?? "").Trim(), "X", StringComparison.OrdinalIgnoreCase));

        private static string Letters(string s)
        {
            var sb = new StringBuilder();
            foreach (char c in s) if (char.IsLetterOrDigit(c)) sb.Append(char.ToUpperInvariant(c));
            return sb.ToString();
        }

        /// <summary>Whether a format string holds a date pattern (d / m / y tokens) once quoted literals, escapes
        /// and bracket tokens ([m], [$-409], [<=100]) are stripped.</summary>
        public static bool IsDateFormatString(string f)
        {
            if (string.IsNullOrEmpty(f)) return false;
            string cleaned = FormatLiteralRx.Replace(f, "");
            return DateTokenRx.IsMatch(cleaned);
        }

        /// <summary>
        /// Removes quoted literals, backslash escapes, and bracket tokens such as [Red], [h],
        /// [&lt;=100] and [$-409], so their letters are not mistaken for date tokens.
        /// </summary>
        private static readonly Regex FormatLiteralRx =
            new Regex("\"[^\"]*\"|\\\\.|\\[(?:[A-Za-z]+\\d*|[<>=]+[\\d.]+|\\$[^\\]]*)\\]");
        /// <summary>
        /// A lone "m" is ambiguous between month and minute. It counts as a date token only as
        /// "mmm" or next to a date separator, e.g. "mm/dd" counts but "h:mm" does not.
        /// </summary>
        private static readonly Regex DateTokenRx =
            new Regex(@"[dy]|mmm|m+[/\-.]|[/\-.]m+", RegexOptions.IgnoreCase);
    }

    /// <summary>What the orchestrator sends: forms and cell values, with cell names as the engine's
    /// manifest names them.</summary>
    public class ImportSpec
    {
        [JsonProperty("taxYear")] public string TaxYear { get; set; }
        [JsonProperty("returnId")] public string ReturnId { get; set; }
        [JsonProperty("expectName")] public string ExpectName { get; set; }
        [JsonProperty("baseline")] public BaselineSpec Baseline { get; set; }
        [JsonProperty("allowUnverifiedBaseline")] public bool AllowUnverifiedBaseline { get; set; }
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("type")] public string Type { get; set; }
        [JsonProperty("forms")] public List<FormSpec> Forms { get; set; }
        /// <summary>Cell names to read back, per form, returned in the result's "readback".</summary>
        [JsonProperty("readback")] public Dictionary<string, List<string>> Readback { get; set; }
        /// <summary>Step chaining: a follow-up spec to run after this import.</summary>
        [JsonProperty("then")] public ImportSpec Then { get; set; }
        [JsonProperty("checkReturn")] public bool CheckReturn { get; set; }

        public ImportSpec()
        {
            // Forms starts empty rather than null so callers can enumerate it when the JSON leaves
            // it out.
            Forms = new List<FormSpec>();
        }
    }

    /// <summary>What the platform recorded after the last write to this return: descriptor etag,
    /// last-modified, save count and the payload's own ETag.</summary>
    public class BaselineSpec
    {
        [JsonProperty("etag")] public string Etag { get; set; }
        [JsonProperty("lastModified")] public string LastModified { get; set; }
        [JsonProperty("savedCount")] public int? SavedCount { get; set; }
        /// <summary>Version of the return's data, compared against the live payload ETag.</summary>
        [JsonProperty("payloadEtag")] public string PayloadEtag { get; set; }
    }

    public class FormSpec
    {
        /// <summary>The ATX master the form resolves to.</summary>
        [JsonProperty("master")] public string Master { get; set; }
        /// <summary>Instance of the form.</summary>
        [JsonProperty("instance")] public int? Instance { get; set; }
        /// <summary>Cell name -> value (string, number, bool) or {"$clear": true}.</summary>
        [JsonProperty("cells")] public Dictionary<string, JToken> Cells { get; set; }
        /// <summary>Table name -> array of rows (objects of column name -> value) or
        /// {"mode": ..., "rows": [...]}.</summary>
        [JsonProperty("tables")] public Dictionary<string, JToken> Tables { get; set; }

        public FormSpec()
        {
            Cells = new Dictionary<string, JToken>();
            Tables = new Dictionary<string, JToken>();
        }
    }

    /// <summary>One manifest line: what a cell should hold, what it holds afterward, and how the write
    /// went.</summary>
    public class CellWriteResult
    {
        [JsonProperty("form")] public string Form { get; set; }
        [JsonProperty("cell")] public string Cell { get; set; }
        [JsonProperty("ok")] public bool Ok { get; set; }
        [JsonProperty("message")] public string Message { get; set; }
        [JsonProperty("valueAfter")] public string ValueAfter { get; set; }
        [JsonProperty("expected")] public string Expected { get; set; }
        /// <summary>
        /// Clear, EnteredAfter and OverriddenAfter are left out of the JSON when null, so they
        /// appear only for lines where they were recorded.
        /// </summary>
        [JsonProperty("clear", NullValueHandling = NullValueHandling.Ignore)] public bool? Clear { get; set; }
        /// <summary>Entered state of the cell after the write (e.g. none, empty, stickyEmpty, value,
        /// error.*).</summary>
        [JsonProperty("enteredAfter", NullValueHandling = NullValueHandling.Ignore)] public string EnteredAfter { get; set; }
        /// <summary>Whether the cell is overridden after the write.</summary>
        [JsonProperty("overriddenAfter", NullValueHandling = NullValueHandling.Ignore)] public bool? OverriddenAfter { get; set; }
        /// <summary>Table addressing of a table column cell. Unset on normal form cells.</summary>
        [JsonIgnore] public string TableFormKey { get; set; }
        [JsonIgnore] public string TableArray { get; set; }
        [JsonIgnore] public int TableRow { get; set; }
        [JsonIgnore] public string TableColumn { get; set; }
        /// <summary>Whether this line belongs to a table. Never serialized.</summary>
        [JsonIgnore] public bool IsTable { get; set; }
    }

    public class ReadbackValue
    {
        [JsonProperty("form")] public string Form { get; set; }
        [JsonProperty("cell")] public string Cell { get; set; }
        [JsonProperty("value")] public string Value { get; set; }
        [JsonProperty("message")] public string Message { get; set; }
    }

    public class ReturnState
    {
        [JsonProperty("id")] public string Id { get; set; }
        [JsonProperty("exists")] public bool Exists { get; set; }
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("etag")] public string Etag { get; set; }
        [JsonProperty("lastModified")] public string LastModified { get; set; }
        [JsonProperty("savedCount")] public int? SavedCount { get; set; }
        [JsonProperty("locked")] public bool Locked { get; set; }
        [JsonProperty("source")] public string Source { get; set; }
        [JsonProperty("error")] public string Error { get; set; }
        /// <summary>Live payload ETag the baseline's payloadEtag is compared against.</summary>
        [JsonProperty("payloadEtag")] public string PayloadEtag { get; set; }
        [JsonProperty("payloadError")] public string PayloadError { get; set; }
    }
}
