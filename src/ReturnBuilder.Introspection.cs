using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Raven.Json.Linq;
using Sfs.Core.Matrix;
using Sfs.Core.Storage;
using Sfs.Core.Values;
using Sfs.Core.Metadata;
using Sfs.Runtime.Structure.Forms;
using Sfs.Runtime.Structure.Forms.Client;
using Sfs.Runtime.Structure.Forms.Common;
using Sfs.Runtime.Structure.Forms.Data;
using Sfs.Runtime.Structure.Forms.Masters;
using Sfs.Runtime.Calculation.Formatting;
using Sfs.Runtime.Calculation.Values;

namespace AtxBridge
{
    public sealed partial class ReturnBuilder
    {
        // Case-insensitive lookup from common form names (W2, 1040NR, SCHC, 1099INT...) to the
        // form master names.
        private static readonly Dictionary<string, string> Aliases =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                {"W2","W2WKST"},            {"W2WKS","W2WKST"},         {"W2G","W2GWKT"},
                {"1040","_1040"},           {"1040NR","_1040NR"},       {"1065","_1065"},
                {"1120","_1120"},           {"1120S","_1120S"},         {"1041","_1041"},
                {"990","_990"},
                {"SCHC","1040_C1"},         {"SCHEDULEC","1040_C1"},
                {"SCHE","1040_E1"},         {"SCHEDULEE","1040_E1"},
                {"SCHA","1040_A"},          {"SCHB","1040_B"},          {"SCHD","1040_D"},
                {"SCHSE","1040_SE"},
                {"1099INT","1099INTW"},     {"1099DIV","1099DIVW"},     {"1099MISC","1099MISW"},
                {"1099NEC","1099NWKT"},     {"1099R","1099RWKT"},       {"1099G","1099GWKT"},
            };

        /// <summary>
        /// Non-throwing dry run of what a save needs: snapshots the formset metadata, runs
        /// UpdateFormVersionsInUse, collects what it changed and restores the original state,
        /// then runs MetadataSynchronizer.PrepareForSave over the collected metadata, copies the
        /// persisted keys onto the descriptor and serializes it. Returns null when all of that
        /// succeeds, otherwise the reason.
        /// </summary>
        private string DescriptorPreflight(IFormset formset)
        {
            // Nothing in the check may throw to the caller; every failure becomes the returned
            // reason string, so callers test only for null.
            try
            {
                var data = formset.Data;
                var metaProvider = (IMetadataItemProvider)data;
                // Snapshot of every metadata value before anything runs, used both to restore the
                // formset and to compare against afterwards.
                var before = new Dictionary<MetadataKey, Variant>();
                foreach (var mv in data.AsMetadata())
                    before[mv.Key] = mv.Value;

                // The metadata handed to PrepareForSave starts as a copy of the snapshot; changed
                // and added keys are layered on top of it below.
                var collected = new DictionaryMetadata();
                foreach (var kv in before)
                    collected[kv.Key] = kv.Value;

                // This call changes the live formset metadata; the loop below undoes its effects
                // after recording them in `collected`.
                FormsetMetadata.UpdateFormVersionsInUse(data);
                var extraKeys = new List<MetadataKey>();
                // ToList takes a copy first, because values are reassigned and keys deleted while
                // this loop runs.
                foreach (var mv in data.AsMetadata().ToList())
                {
                    Variant orig;
                    bool had = before.TryGetValue(mv.Key, out orig);
                    // A value counts as changed only when it is neither the same reference nor
                    // Equals the original; a null original paired with a non-null value counts as
                    // changed.
                    if (had && !ReferenceEquals(orig, mv.Value)
                        && !(orig != null && orig.Equals(mv.Value)))
                    {
                        collected[mv.Key] = mv.Value;
                        // Writes the original value back so the live formset is left as it was
                        // before the check.
                        mv.Value = orig;
                    }
                    else if (!had)
                    {
                        // A key that UpdateFormVersionsInUse added is kept for the save check and
                        // noted for removal from the formset.
                        collected[mv.Key] = mv.Value;
                        extraKeys.Add(mv.Key);
                    }
                }
                // Deletion happens after the loop so the collection being walked is not changed
                // under it.
                foreach (var k in extraKeys)
                    metaProvider.MetadataValues.Delete(k);
                // A key that UpdateFormVersionsInUse removed is written back, and left out of the
                // metadata checked for save.
                foreach (var k in before.Keys.Where(k => !data.AsMetadata().Any(mv => mv.Key.Equals(k))).ToList())
                {
                    metaProvider.MetadataValues[k] = before[k];
                    collected.Delete(k);
                }

                // The formset's metadata must be back in its original state before going on.
                string restoreProblem = RestoreProblem(data, before);
                // Going on with changed metadata would leave the return different from the user's
                // stored state, so a failed restore stops the check here.
                if (restoreProblem != null)
                    return "the check could not restore the return's metadata (" + restoreProblem + ")";

                // Runs only on the detached copy, so whatever it changes never reaches the open
                // formset.
                MetadataSynchronizer.PrepareForSave(collected);

                var formsetId = formset.Id;
                // The stored descriptor when one exists, otherwise a new one, so a return that has
                // never been saved can still be checked.
                var descriptor = _host.FormsetRepository.GetDescriptorById(formsetId)
                                 ?? new FormsetDescriptor(formsetId);
                // Only keys marked PersistValue are copied, the same subset a real save writes.
                foreach (var mv in collected)
                    if (mv.Key.PersistValue)
                        descriptor.Metadata[mv.Key] = mv.Value;

                // The result is discarded; the call only shows whether the descriptor can be
                // serialized with the store's own serializer conventions.
                RavenJObject.FromObject(descriptor,
                    _host.DocumentStore.Conventions.CreateSerializer());
                return null;
            }
            catch (Exception e)
            {
                // The whole exception chain, each with its type name and its message with ids masked.
                var parts = new List<string>();
                // A reflection wrapper is skipped in favour of its inner exception, since the
                // wrapper's own message says nothing about the cause.
                for (Exception cur = (e is TargetInvocationException && e.InnerException != null)
                                         ? e.InnerException : e;
                     cur != null; cur = cur.InnerException)
                    parts.Add(cur.GetType().Name + ": " + ImportChecks.MaskIds(cur.Message));
                // Outermost first, for example "InvalidOperationException: ... <- FormatException:
                // ...".
                return string.Join(" <- ", parts);
            }
        }

        /// <summary>Compares the formset's current metadata with the snapshot in `before`:
        /// names a key that was added or changed, or counts the missing ones. Null = restored equal.</summary>
        private static string RestoreProblem(IFormsetData data,
            Dictionary<MetadataKey, Variant> before)
        {
            // Counts the current keys; since every one must also appear in `before`, a count lower
            // than the snapshot means keys were deleted.
            int kept = 0;
            foreach (var mv in data.AsMetadata())
            {
                kept++;
                Variant orig;
                if (!before.TryGetValue(mv.Key, out orig))
                    return "key " + mv.Key.Name + " was added";
                // Same equality rule as the change detection in DescriptorPreflight, so both agree
                // on what counts as unchanged.
                if (!(ReferenceEquals(orig, mv.Value)
                      || (orig != null && orig.Equals(mv.Value))))
                    return "key " + mv.Key.Name + " changed";
            }
            // For example, 12 keys in the snapshot and 10 now gives "2 key(s) missing".
            if (kept != before.Count)
                return (before.Count - kept) + " key(s) missing";
            return null;
        }

        /// <summary>Who a return is for, read off the first form that names them, as
        /// "Last, First" or the form's Name cell. Null when no form names anyone.</summary>
        private static string SuggestName(IFormset formset)
        {
            foreach (var form in formset.Forms)
            {
                // The F-prefixed cells are tried before the plain ones on each form.
                var last  = Read(form, "FLName") ?? Read(form, "LName");
                var first = Read(form, "FFName") ?? Read(form, "FName");
                // A first name alone is never used; without a last name the form's Name cell is
                // tried next.
                if (!string.IsNullOrWhiteSpace(last))
                    return string.IsNullOrWhiteSpace(first) ? last : last + ", " + first;
                var name = Read(form, "Name");
                // A Name cell showing "0" is skipped, the same as a blank one.
                if (!string.IsNullOrWhiteSpace(name) && name != "0")
                    return name;
            }
            return null;
        }

        /// <summary>The trimmed display value of a named cell; null when the cell is missing,
        /// blank or cannot be read.</summary>
        private static string Read(IForm form, string cellName)
        {
            // Any read failure gives null, so a single bad form never stops SuggestName.
            try
            {
                var cell = form.GetCellByName(cellName);
                if (cell == null) return null;
                var text = ToDisplay(cell.Value);
                return string.IsNullOrWhiteSpace(text) ? null : text.Trim();
            }
            catch
            {
                return null;
            }
        }

        // ------------------------------------------------------------------
        // Introspection primitives. Read-only: they never mutate.
        // ------------------------------------------------------------------

        // SSN-style: 3-2-4 digits, hyphens optional.
        private static readonly Regex SsnRx = new Regex(@"^\s*\d{3}-?\d{2}-?(\d{4})\s*$");
        // EIN-style: 2-7 digits, hyphen optional.
        private static readonly Regex EinRx = new Regex(@"^\s*\d{2}-?\d{3}(\d{4})\s*$");
        // An id already masked down to its last four digits.
        private static readonly Regex MaskedRx = new Regex(@"^(\*\*\*-\*\*-|\*\*-\*\*\*)\d{4}$");
        // =REFLECT(Sheet!$A$12,0) or =REFLECT('Sheet name'!$A$12,0).
        private static readonly Regex ReflectRx = new Regex(
            @"^\s*=?\s*REFLECT\(\s*(?:'([^']+)'|([A-Za-z0-9_ ]+))!\$?([A-Z]+)\$?(\d+)\s*,\s*(\d+)\s*\)\s*$",
            RegexOptions.IgnoreCase);

        private static readonly string[] Default1040Readback =
        {
            "FFName", "FLName", "SFName", "SLName", "Status", "Wages", "IncTotal", "AGI",
            "StandItemDed", "TaxableInc", "TaxBeforeCreds", "TaxTotTax", "TaxOver", "TaxDue", "TaxBrack",
        };

        /// <summary>Converts a JSON value for a cell; a string that the cell takes as an id is
        /// formatted as one first.</summary>
        public static Sfs.Core.Values.Variant ToVariant(string cellName, JToken token)
        {
            // An id-shaped string is formatted only when a cell name is given; FormatId returning
            // null falls through to plain conversion.
            if (token != null && token.Type == JTokenType.String && cellName != null)
            {
                var id = ImportChecks.FormatId(cellName, (string)token);
                if (id != null) return Sfs.Core.Values.Variant.Create(id);
            }
            return ToVariant(token);
        }

        public static Sfs.Core.Values.Variant ToVariant(JToken token)
        {
            if (token == null || token.Type == JTokenType.Null) return Sfs.Core.Values.Variant.Empty;
            switch (token.Type)
            {
                case JTokenType.Boolean: return Sfs.Core.Values.Variant.Create((bool)token);
                case JTokenType.Integer:
                    var l = (long)token;
                    // Integers that fit in 32 bits stay int; anything larger becomes double and
                    // can lose precision above 2^53.
                    if (l >= int.MinValue && l <= int.MaxValue) return Sfs.Core.Values.Variant.Create((int)l);
                    return Sfs.Core.Values.Variant.Create((double)l);
                case JTokenType.Float: return Sfs.Core.Values.Variant.Create((double)token);
                case JTokenType.Date:
                    // Date cells hold OLE Automation date serials.
                    var d = (DateTime)token; return Sfs.Core.Values.Variant.Create(d.ToOADate());
                case JTokenType.String: return Sfs.Core.Values.Variant.Create((string)token);
                case JTokenType.Object:
                    var o = (JObject)token;
                    // Wrapper objects carry types that JSON lacks; the first of $date, $decimal or
                    // $string that is present decides. A parse failure throws to the caller.
                    if (o["$date"]    != null) return Sfs.Core.Values.Variant.Create(DateTime.Parse((string)o["$date"],    CultureInfo.InvariantCulture).ToOADate());
                    if (o["$decimal"] != null) return Sfs.Core.Values.Variant.Create(decimal.Parse((string)o["$decimal"], CultureInfo.InvariantCulture));
                    if (o["$string"]  != null) return Sfs.Core.Values.Variant.Create((string)o["$string"]);
                    break;
            }
            // Any other token type, or an object without a known wrapper, is stored as its JSON
            // text.
            return Sfs.Core.Values.Variant.CreateFromObject(token.ToString());
        }

        /// <summary>Display text of a runtime value (enhanced values unwrapped, up to 8 levels);
        /// "" for empty or unset values.</summary>
        public static string ToDisplay(RuntimeValue v)
        {
            try
            {
                // Null input gives null, while empty or unset values give "", so callers can tell
                // a missing value from a blank one.
                if (v == null) return null;
                var value = v.AsVariant;
                // The depth cap of 8 bounds the unwrapping loop even if enhanced values nest
                // deeper.
                for (int depth = 0; depth < 8 && value.IsEnhancedValue; depth++)
                    value = value.AsEnhancedValue.Value;
                if (value.IsEmpty || value.IsUnset) return "";
                object obj = value.AsObject;
                // Invariant culture keeps readback independent of machine locale, so 1234.5 reads
                // as "1234.5" and never "1234,5".
                return obj == null ? "" : Convert.ToString(obj, CultureInfo.InvariantCulture);
            }
            catch
            {
                // A conversion failure falls back to the value's own ToString and never throws.
                return v.ToString();
            }
        }

        private static bool IsBoolTrue(RuntimeValue v)
        {
            try
            {
                if (v == null) return false;
                var value = v.AsVariant;
                for (int depth = 0; depth < 8 && value.IsEnhancedValue; depth++)
                    value = value.AsEnhancedValue.Value;
                // Only a true boolean counts; the numbers 1 and "X" give false.
                return value.IsBool && value.AsBool;
            }
            catch
            {
                return false;
            }
        }

        private static string SafeUnparse(ICell c)
        {
            // When unparsing fails the stored Formula text is returned instead.
            try { return c.UnparseFormula(); }
            catch { return c.Formula; }
        }

        /// <summary>Formats values through the inner formatter and masks any id in the result.</summary>
        private sealed class RedactingFormatting : IValueFormattingServices
        {
            private readonly IValueFormattingServices _inner;
            public int Masked;
            public RedactingFormatting(IValueFormattingServices inner) { _inner = inner; }
            public FormattedValue FormatValue(string formatRule, Variant value) { return Mask(_inner.FormatValue(formatRule, value)); }
            public FormattedValue FormatValue(ValueFormat format, Variant value) { return Mask(_inner.FormatValue(format, value)); }
            private FormattedValue Mask(FormattedValue fv)
            {
                if (fv == null) return null;
                // MaskId returns null when the text is not an id, and the original formatted value
                // is passed through unchanged.
                var masked = MaskId(fv.Text);
                if (masked == null) return fv;
                // Counts how many formatted values were masked during this formatter's use.
                Masked++;
                return new FormattedValue(masked, null);
            }
        }

        /// <summary>
        /// Formats booleans as a checkbox is shown on the return, X or blank, and app-defined values
        /// as blank; everything else goes to the inner formatter.
        /// </summary>
        private sealed class CheckBoxFormatting : IValueFormattingServices
        {
            private readonly IValueFormattingServices _inner;
            public CheckBoxFormatting(IValueFormattingServices inner) { _inner = inner; }
            /// <summary>
            /// Booleans and app-defined values never reach the inner formatter; Bool returns null
            /// for every other value so `??` hands it on.
            /// </summary>
            public FormattedValue FormatValue(string formatRule, Variant value) { return Bool(value) ?? _inner.FormatValue(formatRule, value); }
            public FormattedValue FormatValue(ValueFormat format, Variant value) { return Bool(value) ?? _inner.FormatValue(format, value); }
            private static FormattedValue Bool(Variant v)
            {
                try
                {
                    if (ReferenceEquals(v, null)) return null;
                    if (v.IsBool) return new FormattedValue(v.AsBool ? "X" : "", null);
                    if (v.IsAppDefinedValue) return new FormattedValue("", null);
                }
                catch { }
                return null;
            }
        }

        /// <summary>Reads back every readable cell of a range ("A1" or "A1:C5") on one sheet of a
        /// form, from a stored return or, without a return id, from a fresh instance of the form.</summary>
        public List<RangeCellInfo> DescribeRange(string masterName, string sheetName,
                                                 string range, string returnId)
        {
            var warnings = new List<string>();
            // The instance number is split off the master name before alias resolution, so "W2:2"
            // resolves "W2" and picks the second instance.
            string baseName = SplitInstance(masterName, out int wantedInstance);
            // Falls back to the name as given when it is not an alias.
            string resolved = ResolveMasterName(baseName, warnings) ?? baseName;
            var formset = OpenReadOnly(returnId, resolved);
            try
            {
                var form = PickForm(formset, resolved, wantedInstance);
                if (form == null) throw new InvalidOperationException(
                    "form '" + resolved + (wantedInstance > 1 ? ":" + wantedInstance : "")
                    + "' not in formset");
                var sheet = form.Sheets.FirstOrDefault(sh => string.Equals(sh.Name, sheetName,
                            StringComparison.OrdinalIgnoreCase));
                if (sheet == null)
                    throw new InvalidOperationException("sheet '" + sheetName
                        + "' not found; sheets: " + string.Join(", ", form.Sheets.Select(sh => sh.Name)));

                // A single address gives start == end, so one cell is read.
                var ends = range.Split(':');
                var start = MatrixPos.Parse(ends[0]);
                var end = MatrixPos.Parse(ends.Length > 1 ? ends[1] : ends[0]);
                // Engine column and row numbers are converted to letters and 1-based rows using
                // the engine's own origin for A1, whatever that origin is.
                int colBase = MatrixPos.Parse("A1").Column;
                int rowBase = MatrixPos.Parse("A1").Row;
                var rows = new List<RangeCellInfo>();
                // Min and Max make a reversed range such as "C5:A1" cover the same cells as
                // "A1:C5".
                for (int r = Math.Min(start.Row, end.Row); r <= Math.Max(start.Row, end.Row); r++)
                    for (int c = Math.Min(start.Column, end.Column); c <= Math.Max(start.Column, end.Column); c++)
                    {
                        ICell cell = null;
                        // A position with no cell, or one that throws, is left out of the result.
                        try { cell = sheet.Cell(r, c); } catch { }
                        if (cell != null) rows.Add(Describe(cell, ColLetters(c - colBase) + (r - rowBase + 1)));
                    }
                return rows;
            }
            finally { try { formset.Close(); } catch { } }
        }

        /// <summary>Every cell of a stored return that holds an entered value, optionally limited
        /// to one form master. Cells that cannot be read are skipped.</summary>
        public List<RangeCellInfo> DumpEntered(string returnId, string masterFilter)
        {
            var formset = OpenReadOnly(returnId, null);
            try
            {
                var rows = new List<RangeCellInfo>();
                int colBase = Sfs.Core.Matrix.MatrixPos.Parse("A1").Column;
                int rowBase = Sfs.Core.Matrix.MatrixPos.Parse("A1").Row;
                foreach (var form in formset.Forms)
                {
                    if (!string.IsNullOrEmpty(masterFilter)
                        && !string.Equals(form.MasterName, masterFilter, StringComparison.OrdinalIgnoreCase))
                        continue;
                    foreach (var sheet in form.Sheets)
                    {
                        IEnumerable<ICell> cells;
                        // A sheet whose cell list cannot be read is skipped in full.
                        try { cells = sheet.Cells.ToList(); } catch { continue; }
                        foreach (var cell in cells)
                        {
                            string entered = null;
                            try { entered = ToDisplay(cell.EnteredValue); } catch { }
                            if (string.IsNullOrEmpty(entered)) continue;
                            var r = Describe(cell, ColLetters(cell.Col - colBase) + (cell.Row - rowBase + 1));
                            // Second and later instances are tagged, for example "W2WKST#2"; the
                            // first keeps the bare master name.
                            r.Form = form.MasterName + (form.FormKey.InstanceId > 1 ? "#" + form.FormKey.InstanceId : "");
                            rows.Add(r);
                        }
                    }
                }
                return rows;
            }
            finally { try { formset.Close(); } catch { } }
        }

        /// <summary>Runs the return check on a stored return, by formset id; a failure of the
        /// check itself is reported in the result.</summary>
        public CheckReturnResult CheckStored(string returnId)
        {
            var formset = OpenReadOnly(returnId, null);
            try
            {
                // A failing check still returns a result with Error set, so the return id is
                // always filled in.
                CheckReturnResult result;
                try { result = CheckReturn.Run(formset); }
                catch (Exception e) { result = new CheckReturnResult { Error = CheckReturn.Describe(e) }; }
                result.ReturnId = returnId;
                return result;
            }
            finally { try { formset.Close(); } catch { } }
        }

        /// <summary>Opens a calculated view of a stored formset, or, without a return id, a new
        /// formset holding only the given form master. A failed calculation is ignored.</summary>
        private IFormset OpenReadOnly(string returnId, string masterToAdd)
        {
            if (!string.IsNullOrWhiteSpace(returnId))
            {
                // A return id that is not a GUID throws FormatException here.
                var formsetId = new FormsetId(Guid.Parse(returnId));
                var stored = _host.FormsetRepository.StoredFormsets.GetItem(formsetId).Load(null);
                var f = _host.CreateFormset(formsetId, stored, (FormsetFactoryCreateFlags)6);
                // A calculation failure leaves the last computed values in place and does not stop
                // the readback.
                try { f.Update(false); }
                catch { }
                return f;
            }
            // Without a return id the view is a new formset, so the values read back are the
            // form's defaults and formulas.
            var view = _host.CreateFormset(DescribeFormsetFlags);
            var added = view.AddForm(FormMasterId.Create(_host.TaxYear, masterToAdd), null);
            if (added == null)
            {
                try { view.Close(); } catch { }
                throw new InvalidOperationException("Form master '" + masterToAdd + "' could not be loaded.");
            }
            try { view.Update(false); }
            catch { }
            return view;
        }

        private static RangeCellInfo Describe(ICell cell, string address)
        {
            var info = new RangeCellInfo
            {
                Address = address,
                Sheet = cell.Sheet != null ? cell.Sheet.Name : null,
            };
            try { info.Name = cell.GetCellName(); }
            catch { }
            try
            {
                info.HasFormula = cell.HasFormula;
                info.Formula = cell.HasFormula ? SafeUnparse(cell) : null;
            }
            catch { }
            try { info.Value = ToDisplay(cell.Value); } catch { }
            try { info.Entered = ToDisplay(cell.EnteredValue); } catch { }
            return info;
        }

        private static string ColLetters(int zeroBased)
        {
            if (zeroBased < 0) return "?" + zeroBased;
            string s = "";
            int c = zeroBased;
            // Bijective base 26: 0 gives A, 25 gives Z, 26 gives AA, 701 gives ZZ, 702 gives AAA.
            do { s = (char)('A' + c % 26) + s; c = c / 26 - 1; } while (c >= 0);
            return s;
        }
    }

    /// <summary>The engine is in a state that only a restart clears.</summary>
    public class EngineUnsafeException : Exception
    {
        public EngineUnsafeException(string reason)
            : base("engine_unsafe: " + reason + "; AtxBridge must be restarted") { }
    }
}
