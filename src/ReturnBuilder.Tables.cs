using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Sfs.Core;
using Sfs.Core.Matrix;
using Sfs.Core.Values;
using Sfs.Runtime;
using Sfs.Runtime.Calculation.Values;
using Sfs.Runtime.Calculation.Values.Arrays;
using Sfs.Runtime.Calculation.Values.Tables;
using Sfs.Runtime.Structure.Forms;
using Sfs.Runtime.Structure.Forms.Active;
using Sfs.Runtime.Structure.Forms.Client;
using Sfs.Runtime.Structure.Forms.Data;
using Sfs.Runtime.Structure.Forms.Masters;

namespace AtxBridge {
    public sealed partial class ReturnBuilder {
        /// <summary>
        /// The flags are passed unchanged to _host.CreateFormset when a throwaway formset is built
        /// for DescribeTables.
        /// </summary>
        private const FormsetFactoryCreateFlags DescribeFormsetFlags = (FormsetFactoryCreateFlags)15;

        /// <summary>
        /// Resolve a form's master name against what the server reports. Match order:
        /// exact (case-insensitive), then alphanumeric-only (IRIS -> IRIS1,
        /// "MEDICAREREBATE" -> "MEDICARE REBATE"), then the alias table. A name that
        /// matches nothing is skipped with a warning listing similar masters.
        /// </summary>
        private string ResolveMasterName(string requested, List<string> warnings) {
            if (string.IsNullOrWhiteSpace(requested)) {
                warnings.Add("form without 'master' name skipped");
                return null;
            }
            List<string> all;
            try {
                all = _host.ListMasterNames().ToList();
            } catch (Exception ex) {
                warnings.Add("could not list masters (" + ex.Message + "); using '" + requested + "' as given");
                return requested;
            }
            // With an empty list there is nothing to compare against, so the name is passed on
            // unchanged.
            if (all.Count == 0) return requested; // nothing to resolve against
            string exact = all.FirstOrDefault(n => string.Equals(n, requested, StringComparison.OrdinalIgnoreCase));
            if (exact != null) return exact;
            string key = Normalize(requested);
            // The loose match is used only when exactly one master normalizes to the same key. Two
            // or more candidates fall through to the alias table.
            var loose = all.Where(n => Normalize(n) == key).ToList();
            if (loose.Count == 1) {
                warnings.Add("form master '" + requested + "' mapped to '" + loose[0] + "'");
                return loose[0];
            }
            string alias;
            // The alias is looked up by the normalized key, and its target must also exist in the
            // master list.
            if (Aliases.TryGetValue(key, out alias)) {
                string hit = all.FirstOrDefault(n => string.Equals(n, alias, StringComparison.OrdinalIgnoreCase));
                if (hit != null) {
                    warnings.Add("form master '" + requested + "' mapped to '" + hit + "'");
                    return hit;
                }
            }
            // nothing to map to: closest names help when it is a typo
            var similar = all.Where(n => Normalize(n).Contains(key) || (key.Contains(Normalize(n)) && Normalize(n).Length >= 2))
                .OrderBy(n => Math.Abs(n.Length - requested.Length)).ThenBy(n => n).Take(12).ToList();
            // Null tells the caller to skip this form. DescribeTables turns it into an exception.
            warnings.Add("form master '" + requested + "' does not exist in this ATX install; skipped. "
                + "Similar masters: " + (similar.Count == 0 ? "(none)" : string.Join(", ", similar))
                + ". Run `AtxBridge masters` for the full list.");
            return null;
        }

        private static string Normalize(string s) {
            var sb = new System.Text.StringBuilder();
            // Spaces, punctuation and symbols are dropped, and letters are upper-cased. For
            // example, "Medicare rebate" becomes "MEDICARE REBATE" without the space.
            foreach (char c in s) if (char.IsLetterOrDigit(c)) sb.Append(char.ToUpperInvariant(c));
            return sb.ToString();
        }

        // ---------------------------------------------------------------------
        // discovery: what can be written on a form
        // ---------------------------------------------------------------------

        /// <summary>
        /// Tables (grids/sheets) on a master form, each with the array behind it, its
        /// columns and current rows. Detail arrays the title grid does not list are
        /// added as plain array tables.
        /// </summary>
        public List<TableInfo> DescribeTables(string masterName) {
            var warnings = new List<string>();
            string masterResolved = ResolveMasterName(masterName, warnings);
            if (masterResolved == null) throw new InvalidOperationException(string.Join(" | ", warnings));
            IFormset formset = _host.CreateFormset(DescribeFormsetFlags);
            try {
                IForm form = formset.AddForm(FormMasterId.Create(_host.TaxYear, masterResolved, null, null), null);
                if (form == null) throw new InvalidOperationException("Form master '" + masterResolved + "' could not be loaded (not on this ATX server?).");
                formset.Update(true);
                var tables = ListTables(form);
                // arrays not declared by the form's title grid (linked from elsewhere);
                // reported as plain array tables so they aren't invisible
                foreach (string a in form.GetDetailArrayNames().Where(x => !string.IsNullOrEmpty(x))) {
                    // A detail array already listed as a grid's title array or add array is not
                    // listed a second time.
                    if (!tables.Any(t => Eq(t.Array, a) || Eq(t.AddArray, a))) {
                        var arr = GetArray(form, a);
                        if (arr != null)
                            tables.Add(new TableInfo { Title = "(detail array)", Array = a, NumRows = arr.NumRows,
                                Columns = arr.ColumnNames.ToList() });
                    }
                }
                return tables;
            } finally {
                // Close errors are swallowed so they cannot hide the result or the original
                // exception.
                try { formset.Close(); } catch { }
            }
        }

        // form title grid columns: arrDGTitle = what the row is, arrDGSheet = which
        // sheet, arrDGArray = the array behind a title link, arrDGAdd / arrDGDelete =
        // the arrays for adding and deleting rows
        private static List<TableInfo> ListTables(IForm form) {
            var list = new List<TableInfo>();
            ITable t = null;
            // A form without a title grid yields an empty list instead of an exception.
            try { t = form.GetTable("arrDGTable"); } catch { }
            if (t == null) return list;
            var cols = t.ColumnNames.ToList();
            // Table rows are numbered from 1, so the loop runs from 1 through NumRows inclusive.
            for (int r = 1; r <= t.NumRows; r++) {
                var ti = new TableInfo {
                    Title = TableText(t, r, cols, "arrDGTitle"),
                    Sheet = TableText(t, r, cols, "arrDGSheet"),
                    Array = TableText(t, r, cols, "arrDGArray"),
                    AddArray = TableText(t, r, cols, "arrDGAdd"),
                    DeleteArray = TableText(t, r, cols, "arrDGDelete"),
                };
                // The grid's add array is preferred over its title array, matching the choice made
                // in ResolveArray.
                string used = !string.IsNullOrEmpty(ti.AddArray) ? ti.AddArray : ti.Array;
                var grid = GetArray(form, used);
                if (grid != null) { ti.Columns = grid.ColumnNames.ToList(); ti.NumRows = grid.NumRows; }
                list.Add(ti);
            }
            return list;
        }

        private static string TableText(ITable t, int row, List<string> cols, string col) {
            string match = cols.FirstOrDefault(c => string.Equals(c, col, StringComparison.OrdinalIgnoreCase));
            if (match == null) return null;
            try {
                var el = t.GetElement(row, match);
                if (el == null || el.Value == null) return null;
                string s = ToDisplay(el.Value);
                return string.IsNullOrEmpty(s) ? null : s;
            } catch { return null; }
        }

        private static ICellDataArray GetArray(IForm form, string cellName) {
            if (string.IsNullOrEmpty(cellName)) return null;
            ICell c = null;
            try { c = form.GetCellByName(cellName); } catch { }
            if (c == null) {
                // Used as a fallback when the name is not a direct cell name on this form.
                try { form.TryResolveToCell(cellName, ref c); } catch { c = null; }
            }
            if (c == null || c.Value == null) return null;
            // Only table-valued cells are returned. A scalar cell gives null, the same as a
            // missing one.
            try { return c.Value.IsTable ? c.Value.AsVariant.CellDataArray() : null; } catch { return null; }
        }

        private static bool Eq(string a, string b) {
            return a != null && b != null && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Resolve a spec table name to an array on the form. Accepts the array name
        /// itself, or (case-insensitively) the sheet name (arrDGSheet), the title, the
        /// title array (arrDGArray) or the add array (arrDGAdd); the add array is
        /// preferred where the grid has one.
        /// </summary>
        private static ICellDataArray ResolveArray(IForm form, string name, out string resolvedName, List<string> warnings) {
            resolvedName = null;
            var direct = GetArray(form, name);
            // An actual array name takes precedence over any sheet name or title that happens to
            // be spelled the same.
            if (direct != null) { resolvedName = name; return direct; }
            var tables = ListTables(form);
            foreach (var t in tables) {
                if (Eq(t.Sheet, name) || Eq(t.Title, name) || Eq(t.Array, name) || Eq(t.AddArray, name)) {
                    string used = !string.IsNullOrEmpty(t.AddArray) ? t.AddArray : t.Array;
                    var arr = GetArray(form, used);
                    if (arr != null) { resolvedName = used; return arr; }
                }
            }
            warnings.Add("table '" + name + "' not found on form " + form.MasterName + ". Known grids: "
                + (tables.Count == 0 ? "(none)" : string.Join(", ", tables.Select(t => (t.Sheet ?? t.Title) + " -> " + (t.AddArray ?? t.Array))))
                + ". Run `AtxBridge tables " + form.MasterName + "`.");
            return null;
        }

        private static int FindColumn(ICellDataArray arr, string name) {
            // A return of 0 means the column was not found. Column indices start at 1.
            int idx = arr.FindColumn(name);                                         // 0 if missing
            if (idx < 1) {                                                          // fall back to a case-insensitive scan
                var actual = arr.ColumnNames.FirstOrDefault(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
                // The exact-case name is looked up again, so the index comes from the array's own
                // lookup.
                if (actual != null) idx = arr.FindColumn(actual);
            }
            return idx;                                                             // 1-based cell column, or 0
        }

        // distinct columns written by the spec rows, so the "row already empty?" test
        // below only looks at the columns the spec rows use
        private static List<string> WrittenColumns(JArray rows) {
            var seen = new List<string>();
            foreach (JObject row in rows.OfType<JObject>())
                foreach (var kv in row)
                    if (!seen.Contains(kv.Key)) seen.Add(kv.Key);
            return seen;
        }

        private static bool RowIsEmpty(ICellDataArray arr, int row, List<string> columns) {
            bool anyFound = false;
            foreach (var col in columns) {
                int c = FindColumn(arr, col);
                // Spec columns the array lacks are ignored here. The write loop reports them per
                // cell.
                if (c < 1) continue;
                anyFound = true;
                ICellData el = null;
                try { el = arr.GetItem(MatrixPos.Create(row, c)); } catch { }
                if (el != null && el.Value != null && !el.Value.IsEmpty && !el.Value.IsUnset) return false;
            }
            // When none of the columns exist on the array, the result is false. The row then
            // counts as not empty and is never reused.
            return anyFound; // empty only when none of the columns hold content and at least one exists
        }

        // after Formset.Update(): the final recalculated state is read back for every
        // successfully written plain cell; forms are looked up among the written ones
        // first, then across the whole formset.
        private static void ReadBackCells(IFormset formset, IEnumerable<IForm> written, List<CellWriteResult> cells) {
            var forms = written.ToList();
            foreach (var cw in cells.Where(c => c.Ok && !c.IsTable)) {
                try {
                    // Keys are compared by their string form, which is the same form written into
                    // cw.Form.
                    IForm form = forms.FirstOrDefault(x => x.FormKey.ToString() == cw.Form)
                                 ?? formset.Forms.FirstOrDefault(x => x.FormKey.ToString() == cw.Form);
                    if (form == null) { cw.Message = "read-back: form " + cw.Form + " not found after Update"; continue; }
                    ICell after = null;
                    try { after = form.GetCellByName(cw.Cell); } catch { }
                    if (after == null) {
                        try { form.TryResolveToCell(cw.Cell, ref after); } catch { after = null; }
                    }
                    if (after == null) { cw.Message = "read-back: cell not found after Update"; continue; }
                    cw.ValueAfter = ToDisplay(after.Value);
                    SetSlotState(cw, after);
                    // A null result counts as a problem only for cells that were written, not for
                    // cells that were cleared.
                    if (cw.ValueAfter == null && (cw.Clear == false || cw.Clear == null)) cw.Message = "read-back: Value is null";
                } catch (Exception ex) {
                    cw.Message = "read-back: " + ex.GetType().Name + ": " + ex.Message;
                }
            }
        }

        // ---------------------------------------------------------------------

        // mode "sync": a linked row set the calculation maintains. A spec can
        // send one as
        //   "HELP": {"mode":"sync","driver":"ITR_HECS_HELP_Helps", "rows":[{...},...]}
        // and the driver is sized to the spec row count before the rows are written.
        // When the table is written, its row count is checked against the rows the
        // spec supplied, never resized.
        private static bool IsSyncTable(JToken table) {
            var obj = table as JObject;
            return obj != null && obj["mode"] != null && obj["mode"].Type == JTokenType.String
                && string.Equals((string)obj["mode"], "sync", StringComparison.OrdinalIgnoreCase);
        }

        private static bool HasSyncTable(FormSpec fspec) {
            return fspec.Tables != null && fspec.Tables.Values.Any(IsSyncTable);
        }

        private void WriteTables(IForm form, FormSpec fspec, ImportResult result, bool syncPass) {
            if (fspec.Tables == null || fspec.Tables.Count == 0) return;
            foreach (var kv in fspec.Tables) {
                // Each form is walked twice, once with syncPass true and once with false. Each
                // table is written in exactly one of the two passes.
                if (IsSyncTable(kv.Value) != syncPass) continue; // sync tables are written in their own pass
                string mode = "append";
                JArray rows = kv.Value as JArray;
                if (rows == null && kv.Value is JObject obj) {
                    if (obj["mode"] != null) mode = ((string)obj["mode"] ?? "append").ToLowerInvariant();
                    rows = obj["rows"] as JArray;
                }
                if (rows == null) { result.Warnings.Add("table '" + kv.Key + "': expected an array of row objects or {\"mode\",\"rows\"}"); result.Problems.Add("table '" + kv.Key + "': rows missing or malformed"); continue; }

                string arrName;
                ICellDataArray arr = ResolveArray(form, kv.Key, out arrName, result.Warnings);
                if (arr == null) { result.Problems.Add("table '" + kv.Key + "' not found on " + form.FormKey + " (see warnings)"); continue; }

                string formKey = form.FormKey.ToString();
                try {
                    int startRow;
                    int toWrite; // rows to insert
                    if (mode == "sync") {
                        // the array was sized by ResizeSyncDrivers; here it is only checked
                        if (arr.NumRows != rows.Count) {
                            result.Problems.Add("table '" + arrName + "' (sync): ATX holds " + arr.NumRows + " linked row(s), the spec has "
                                + rows.Count + "; nothing written (driver not sized as expected, other linked rows such as HCR state refunds, or the rows it follows hold another count)");
                            continue;
                        }
                        // Sync rows are never inserted here. The driver sizing already produced
                        // one linked row per spec row, so the writes go to rows 1 to N in place.
                        startRow = 1; toWrite = 0;
                    } else {
                        if (mode == "replace" && arr.NumRows > 0) arr.DeleteRows(1, arr.NumRows);
                        startRow = arr.NumRows + 1;
                        toWrite = rows.Count;
                        // A single row whose spec columns are all empty is reused instead of
                        // leaving a blank row ahead of the data. "replace" is excluded because it
                        // has just deleted every row.
                        if (mode != "replace" && arr.NumRows == 1 && RowIsEmpty(arr, 1, WrittenColumns(rows))) {
                            startRow = 1; toWrite = rows.Count - 1; // first row is the untouched auto-seeded blank one
                        }
                        // Appended rows go after the reused seed row. With one blank seed row and
                        // 3 spec rows, startRow is 1, toWrite is 2, and rows are inserted at 2, so
                        // the spec fills rows 1 to 3.
                        if (toWrite > 0) arr.InsertRows(startRow + (rows.Count - toWrite), toWrite);
                    }

                    bool wasUnset = false;
                    for (int i = 0; i < rows.Count; i++) {
                        var rowObj = rows[i] as JObject;
                        int r = startRow + i; // new (or reused prefilled) row
                        if (rowObj == null) { result.Warnings.Add("table '" + arrName + "' row " + (i + 1) + " is not an object; skipped"); result.Problems.Add("table '" + arrName + "' row " + (i + 1) + " is not an object"); continue; }
                        foreach (var field in rowObj) {
                            var cw = new CellWriteResult {
                                Form = formKey + ":" + arrName + "[" + r + "]",
                                Cell = field.Key, IsTable = true,
                            };
                            try {
                                int c = FindColumn(arr, field.Key);
                                if (c < 1) {
                                    cw.Message = "column not found; columns: " + string.Join(", ", arr.ColumnNames);
                                } else if (ImportChecks.IsNull(field.Value)) {
                                    // A JSON null is reported rather than written, so that no
                                    // entered blank replaces the calculated value.
                                    cw.Message = ImportChecks.NullRefused;
                                } else if (ImportChecks.IsClear(field.Value)) {
                                    // clear: the cell's override is removed, so it goes back
                                    // to blank and open for input
                                    var clearPos = MatrixPos.Create(r, c);
                                    ICellData existing = null;
                                    try { existing = arr.GetItem(clearPos); } catch { }
                                    // Clearing only removes an override on an item that already
                                    // exists. A missing item is left as is, and the cell is still
                                    // marked Ok for the deferred readback.
                                    if (existing != null) existing.ClearOverride();
                                    cw.Clear = true; cw.Expected = "";
                                    cw.TableFormKey = formKey; cw.TableArray = arrName; cw.TableRow = r; cw.TableColumn = field.Key;
                                    cw.Ok = true;
                                    // Table cells are checked after recalculation through
                                    // _tableReads rather than here, because a later solve can
                                    // change the value.
                                    _tableReads.Add(Tuple.Create(cw, arr, clearPos)); // deferred readback
                                } else {
                                    var pos = MatrixPos.Create(r, c);
                                    // The item is created when absent, so writing to a freshly
                                    // inserted row does not need an existing cell.
                                    var loc = arr.GetOrCreateItem(pos, ref wasUnset);
                                    var v = ToVariant(field.Key, field.Value);
                                    loc.Value = v;
                                    cw.Expected = ToDisplay(Sfs.Runtime.Calculation.Values.RuntimeValue.Create(v));
                                    cw.TableFormKey = formKey; cw.TableArray = arrName; cw.TableRow = r; cw.TableColumn = field.Key;
                                    cw.Ok = true; // verdict in the deferred readback pass
                                    _tableReads.Add(Tuple.Create(cw, arr, pos));
                                }
                            } catch (Exception ex) { cw.Message = ex.GetType().Name + ": " + ex.Message; }
                            result.Cells.Add(cw);
                        }
                    }
                    // SetModified runs even when every row failed, because rows may already have
                    // been inserted or deleted.
                    form.SetModified();
                    // replaced or sized tables are expected to end with exactly the
                    // spec's rows
                    if (mode == "replace" || mode == "sync") {
                        // Any earlier expectation for the same form and array is dropped first, so
                        // a table named twice in the spec leaves only the last row count.
                        result.ExpectedRows.RemoveAll(t => t.FormKey == formKey && t.Table == arrName);
                        result.ExpectedRows.Add(new TableCount { FormKey = formKey, Table = arrName, Rows = rows.Count, Replace = mode == "replace" });
                    }
                    result.Warnings.Add("table '" + kv.Key + "' -> array '" + arrName + "': " + rows.Count + " row(s) written, now " + arr.NumRows + " row(s)");
                } catch (Exception ex) { result.Warnings.Add("table '" + arrName + "': " + ex.GetType().Name + ": " + ex.Message); result.Problems.Add("table '" + arrName + "' write failed: " + ex.GetType().Name + ": " + ex.Message); }
            }
        }

        // Size each sync table's driver array to the spec's row count, before any
        // change triggers a form solve. Returns whether any driver was sized.
        private static bool ResizeSyncDrivers(IForm form, FormSpec fspec, ImportResult result) {
            bool any = false;
            if (fspec.Tables == null) return false;
            foreach (var kv in fspec.Tables) {
                var obj = kv.Value as JObject;
                // The mode test here is a plain string comparison, so a non-string "mode" is
                // treated like any other value that is not "sync".
                if (obj == null || !string.Equals((string)obj["mode"], "sync", StringComparison.OrdinalIgnoreCase)) continue;
                var rows = obj["rows"] as JArray;
                string driver = (string)obj["driver"];
                // A sync table without rows or without a driver name is skipped silently here. The
                // write pass still checks its row count and reports any mismatch.
                if (rows == null || string.IsNullOrWhiteSpace(driver)) continue;
                string arrName;
                var arr = ResolveArray(form, driver, out arrName, result.Warnings);
                if (arr == null) { result.Problems.Add("table '" + kv.Key + "' (sync): driver '" + driver + "' not found on " + form.FormKey); continue; }
                try {
                    int want = rows.Count, have = arr.NumRows;
                    // Rows are trimmed from the end or appended at the end, so existing leading
                    // rows keep their position. For example, have 5 and want 3 deletes rows 4 and
                    // 5.
                    if (have > want) arr.DeleteRows(want + 1, have - want);
                    else if (have < want) arr.InsertRows(have + 1, want - have);
                    form.SetModified();
                    any = true;
                    result.Warnings.Add("table '" + kv.Key + "' (sync): driver '" + arrName + "' sized " + have + " -> " + arr.NumRows + " row(s)");
                } catch (Exception ex) { result.Problems.Add("table '" + kv.Key + "' (sync): sizing driver '" + arrName + "' failed: " + ex.GetType().Name + ": " + ex.Message); }
            }
            return any;
        }

    }
}
