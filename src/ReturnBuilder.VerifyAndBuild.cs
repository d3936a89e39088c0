/*
 * Checks a stored return against an import spec and builds new returns from a spec. VerifyStored
 * opens the stored return once to match the spec's forms and turn their cells and table rows into
 * expected entries and row counts, closes that copy, and passes the lists to VerifySaved, which
 * loads the return again and compares each value. Build creates a new formset and adds forms and
 * writes their cells inside one batch. It then runs the engine, resizes sync drivers and writes
 * tables, with a second pass where a sync table exists. After a final engine run it reads
 * everything back, names the return and updates its header. The _tableReads queue is shared: Build
 * clears it before table work, and ReadBackTables drains it after the last engine run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Sfs.Core;
using Sfs.Core.Matrix;
using Sfs.Core.Metadata;
using Sfs.Core.Values;
using Sfs.Runtime.Calculation.Values;
using Sfs.Runtime.Calculation.Values.Arrays;
using Sfs.Runtime.Structure.Forms;
using Sfs.Runtime.Structure.Forms.Active;
using Sfs.Runtime.Structure.Forms.Client;
using Sfs.Runtime.Structure.Forms.Data;
using Sfs.Runtime.Structure.Forms.Masters;
using Sfs.Taxes.Structure.Forms.Returns;
using Sfs.Taxes.Structure.Forms.Returns.PropertyUpdaters;

namespace AtxBridge
{
    public sealed partial class ReturnBuilder
    {
        /// <summary>
        /// Verify a STORED return against a spec: every value the spec names is read back from the
        /// SAVED form, so a pass proves the return that was saved carries the data. The return is
        /// left in ATX's store. The spec is the same JSON the build path takes, plus "returnId".
        /// </summary>
        public object VerifyStored(ImportSpec spec)
        {
            if (string.IsNullOrWhiteSpace(spec.ReturnId))
                throw new ArgumentException("spec.returnId is required");
            var id = new FormsetId(Guid.Parse(spec.ReturnId));
            // Problems for expected sheets that are NOT on the return (fail the pass) up front;
            // spec forms cleared-only that are not on it are recorded as warnings only.
            var warnings = new List<string>();
            var written = new List<CellWriteResult>();
            var tableCounts = new List<TableCount>();
            var preProblems = new List<string>();
            // This copy serves only to find forms and their keys; the finally closes it before
            // VerifySaved loads its own copy, so the two are never open together.
            var pre = _host.CreateFormset(id,
                _host.FormsetRepository.StoredFormsets.GetItem(id).Load(), FormsetFactoryCreateFlags.ShowHistory);
            try
            {
                foreach (var fspec in spec.Forms)
                {
                    var master = ResolveMasterName(fspec.Master, warnings);
                    // A master that does not resolve yields null and is handled exactly like a
                    // form that is absent from the return.
                    var f = master == null ? null : FindForm(pre, master, fspec.Instance ?? 1);
                    if (f == null)
                    {
                        var whyForm = "form '" + fspec.Master + "' instance " + (fspec.Instance ?? 1) + " is not in this return";
                        // Missing forms with expected values fail the pass; forms the spec only
                        // clears are reported as warnings instead.
                        if (ImportChecks.ExpectsValues(fspec))
                            preProblems.Add(whyForm + "; none of its expected values could be checked");
                        else
                            warnings.Add(whyForm + " (the spec only clears it)");
                        continue;
                    }
                    // Each spec cell becomes an entry marked Ok so VerifySaved checks it; a clear
                    // gets Clear = true and an empty Expected, any other value is turned into
                    // display text by the same ToDisplay used on read-back, so both sides compare
                    // in one format.
                    foreach (var kv in fspec.Cells ?? new Dictionary<string, JToken>())
                        written.Add(new CellWriteResult {
                            Form = f.FormKey.ToString(), Cell = kv.Key, Ok = true,
                            Clear = ImportChecks.IsClear(kv.Value) ? (bool?)true : null,
                            Expected = ImportChecks.IsClear(kv.Value) ? "" : ToDisplay(RuntimeValue.Create(ToVariant(kv.Key, kv.Value)))
                        });
                    foreach (var kv in fspec.Tables ?? new Dictionary<string, JToken>())
                    {
                        // A table spec is either a bare array of rows or an object with a "rows"
                        // array; any other shape is skipped.
                        var rowsArr = kv.Value as JArray ?? (kv.Value as JObject)?["rows"] as JArray;
                        if (rowsArr == null) continue;
                        // Without a "mode" key the mode is "append"; a null mode becomes "", which
                        // is counted as neither replace nor sync. Example: {"mode":"Replace"}
                        // lowercases to "replace".
                        var tblMode = (kv.Value as JObject)?["mode"] != null
                            ? ((string)(kv.Value as JObject)["mode"] ?? "").ToLowerInvariant() : "append";
                        // replace and sync both get their saved row count checked; only replace
                        // also records which columns each row names.
                        if (tblMode == "replace" || tblMode == "sync")
                            tableCounts.Add(new TableCount {
                                FormKey = f.FormKey.ToString(), Table = kv.Key, Rows = rowsArr.Count, Replace = tblMode == "replace",
                                RowColumns = tblMode == "replace"
                                    ? rowsArr.Select(r => r is JObject ? ((JObject)r).Properties().Select(p => p.Name).ToList() : new List<string>()).ToList()
                                    : null
                            });
                        // Rows are numbered from 1 in the label and in TableRow, so index 0
                        // becomes row 1; a non-object row is skipped here but still counts in
                        // rowsArr.Count.
                        for (var ri = 0; ri < rowsArr.Count; ri++)
                        {
                            var rowObj = rowsArr[ri] as JObject;
                            if (rowObj == null) continue;
                            foreach (var cell in rowObj)
                                written.Add(new CellWriteResult {
                                    Form = f.FormKey.ToString() + ":" + kv.Key + "[" + (ri + 1) + "]", Cell = cell.Key, Ok = true,
                                    IsTable = true,
                                    Clear = ImportChecks.IsClear(cell.Value) ? (bool?)true : null,
                                    Expected = ImportChecks.IsClear(cell.Value) ? "" : ToDisplay(RuntimeValue.Create(ToVariant(cell.Key, cell.Value))),
                                    TableFormKey = f.FormKey.ToString(), TableArray = kv.Key, TableRow = ri + 1, TableColumn = cell.Key
                                });
                        }
                    }
                }
            }
            finally
            {
                // A failed close is swallowed so it cannot hide the result or an exception thrown
                // in the loop.
                try { pre.Close(); } catch {}
            }
            var problems = preProblems.Concat(VerifySaved(id, written, tableCounts)).ToList();
            // tableRows counts the replace or sync tables recorded, not the rows inside them.
            return new {
                ok = problems.Count == 0, returnId = spec.ReturnId, cells = written.Count, tableRows = tableCounts.Count, problems, warnings
            };
        }

        /// <summary>
        /// Reopens the stored return and returns one problem string for each expected value,
        /// cleared cell or table row count the saved data does not bear out; an empty list means it
        /// passed.
        /// </summary>
        internal List<string> VerifySaved(FormsetId id, List<CellWriteResult> written, List<TableCount> expectedRows)
        {
            expectedRows = expectedRows ?? new List<TableCount>();
            var problems = new List<string>();
            IFormset loaded = null;
            try
            {
                // The data is loaded fresh from the store, so the check sees what was saved,
                // independent of any formset still open.
                var data = _host.FormsetRepository.StoredFormsets.GetItem(id).Load();
                loaded = _host.CreateFormset(id, data, FormsetFactoryCreateFlags.ShowHistory);
                // The engine runs only when a table count or table cell is checked, so the arrays
                // are laid out before they are read; plain cells are read without it.
                if (expectedRows.Count > 0 || written.Any(c => c.Ok && c.TableArray != null)) loaded.Update(true);
                // Entries not marked Ok are left out.
                foreach (var cw in written.Where(c => c.Ok))
                {
                    string got = null;
                    bool gotTrue = false;
                    try
                    {
                        if (cw.TableArray != null)
                        {
                            string arrId;
                            var loadedForm = loaded.Forms.FirstOrDefault(x => x.FormKey.ToString() == cw.TableFormKey);
                            // The array id and message list from ResolveArray are not used here.
                            var arr = loadedForm == null ? null : ResolveArray(loadedForm, cw.TableArray, out arrId, new List<string>());
                            int col = arr == null ? 0 : FindColumn(arr, cw.TableColumn);
                            // Rows and columns are 1-based; a column below 1 or a row beyond
                            // NumRows means the saved array lacks that position.
                            if (arr == null || col < 1 || cw.TableRow > arr.NumRows)
                            {
                                problems.Add(cw.Form + " " + cw.Cell + ": row/column missing in the saved return");
                                continue;
                            }
                            var tc = arr.GetItem(MatrixPos.Create(cw.TableRow, col));
                            got = tc == null || tc.Value == null ? "" : ToDisplay(RuntimeValue.Create(tc.Value));
                            // gotTrue goes to SameSaved with the text, so a boolean true in the
                            // saved slot can be matched as well as the display string.
                            gotTrue = tc != null && tc.Value != null && IsBoolTrue(RuntimeValue.Create(tc.Value));
                            // For a cleared cell the value is not compared; only the entered and
                            // overridden state decides.
                            if (cw.Clear == true)
                            {
                                var after = new CellWriteResult(); SetSlotState(after, tc);
                                if (!ImportChecks.Cleared(after.EnteredAfter, after.OverriddenAfter))
                                    problems.Add(cw.Form + " " + cw.Cell + ": cleared, but the saved return still holds an entered value ('" + got + "', entered " + after.EnteredAfter + ")");
                                continue;
                            }
                        }
                        else
                        {
                            var f = loaded.Forms.FirstOrDefault(x => x.FormKey.ToString() == cw.Form);
                            ICell c = null;
                            if (f != null)
                            {
                                // A lookup by name comes first, then TryResolveToCell; an
                                // exception from either counts as not found.
                                try { c = f.GetCellByName(cw.Cell); } catch {}
                                if (c == null)
                                {
                                    try { f.TryResolveToCell(cw.Cell, ref c); } catch { c = null; }
                                }
                            }
                            if (c == null)
                            {
                                problems.Add(cw.Form + " " + cw.Cell + ": not found in the saved return");
                                continue;
                            }
                            got = ToDisplay(c.Value);
                            gotTrue = IsBoolTrue(c.Value);
                            if (cw.Clear == true)
                            {
                                var after = new CellWriteResult(); SetSlotState(after, c);
                                if (!ImportChecks.Cleared(after.EnteredAfter, after.OverriddenAfter))
                                    problems.Add(cw.Form + " " + cw.Cell + ": cleared, but the saved return still holds an entered value ('" + got + "', entered " + after.EnteredAfter + ")");
                                continue;
                            }
                        }
                    }
                    catch (Exception ex) { problems.Add(cw.Form + " " + cw.Cell + ": " + ex.GetType().Name + ": " + ex.Message); continue; }
                    // A failure reading one entry is caught above and recorded, so later entries
                    // are still checked.
                    if (!ImportChecks.SameSaved(cw.Expected, got, gotTrue))
                        problems.Add(cw.Form + " " + cw.Cell + ": wrote '" + cw.Expected + "', saved return holds '" + got + "'");
                }
                foreach (var t in expectedRows)
                {
                    var f = loaded.Forms.FirstOrDefault(x => x.FormKey.ToString() == t.FormKey);
                    ICellDataArray arr = null;
                    // An exception while resolving the array is treated the same as a missing
                    // table.
                    try { arr = f == null ? null : ResolveArray(f, t.Table, out _, new List<string>()); } catch { arr = null; }
                    if (arr == null)
                    {
                        problems.Add(t.FormKey + ":" + t.Table + ": table not found in the saved return, the spec wrote " + t.Rows + " row(s)");
                        continue;
                    }
                    // A count mismatch is accepted when OnlyBlankTail allows it; ExtraRowsEntered
                    // is evaluated lazily, so it runs only when the counts differ and only as far
                    // as OnlyBlankTail reads it.
                    if (arr.NumRows != t.Rows && !ImportChecks.OnlyBlankTail(t.Rows, arr.NumRows, t.Replace,
                        ExtraRowsEntered(arr, t.Rows, t.Table)))
                        problems.Add(t.FormKey + ":" + t.Table + ": the saved return holds " + arr.NumRows + " row(s), the spec wrote " + t.Rows);
                    // A cell the spec never named must NOT hold a value ENTERED IN THE ATX UI:
                    // a replace drops rows (and cells) whole, and a worksheet that listed a cell
                    // but typed only some would silently lose the manual ones.
                    else if (t.RowColumns != null)
                        for (var ri = 1; ri <= System.Math.Min(arr.NumRows, t.Rows); ri++)
                        {
                            // Only rows both written and saved are checked; with 5 saved and 3
                            // written, rows 1 to 3. A row past the recorded lists is taken to name
                            // no column.
                            var named = ri - 1 < t.RowColumns.Count ? t.RowColumns[ri - 1] : new List<string>();
                            foreach (var col in ImportChecks.OutsideColumns(arr.ColumnNames, named))
                            {
                                var ci = FindColumn(arr, col);
                                if (ci < 1) continue;
                                var chk = new CellWriteResult();
                                // If reading the slot fails, its state becomes "error: ..." text,
                                // and EnteredInAtx judges that text.
                                try { SetSlotState(chk, arr.GetItem(MatrixPos.Create(ri, ci))); } catch (Exception ex) { chk.EnteredAfter = "error: " + ex.GetType().Name; }
                                if (ImportChecks.EnteredInAtx(chk.EnteredAfter))
                                    problems.Add(t.FormKey + ":" + t.Table + "[" + ri + "] " + col + ": holds a value entered in ATX (" + chk.EnteredAfter + ") that the spec does not write; a replace would drop it");
                            }
                        }
                }
            }
            catch (Exception ex) { problems.Add("could not load the saved return to verify it: " + ex.GetType().Name + ": " + ex.Message); }
            finally { if (loaded != null) { try { loaded.Close(); } catch {} } }
            return problems;
        }

        /// <summary>
        /// Yields one flag for each non-empty slot in rows past the written count, true when it
        /// looks entered rather than calculated; with 3 written and 5 saved it scans rows 4 and 5
        /// across all columns, and yields nothing if none were saved beyond the count.
        /// </summary>
        private static IEnumerable<bool> ExtraRowsEntered(ICellDataArray arr, int written, string table)
        {
            for (var ri = written + 1; ri <= arr.NumRows; ri++)
                for (var c = 1; c <= arr.NumColumns; c++)
                {
                    var tc = arr.GetItem(MatrixPos.Create(ri, c));
                    // Slots with no value yield nothing at all, rather than a false.
                    if (tc == null || tc.Value == null) continue;
                    // A value the worksheet put on a driver row that was left empty of an entered
                    // value is plumbing, not an entry.
                    if (arr.IsRowDrivingColumn(c) && tc.EnteredValue.IsEmpty) continue;
                    // An unset / empty / sticky-empty entered value is not an ENTERED value either.
                    if (tc.EnteredValue.IsUnset || tc.EnteredValue.IsEmpty || tc.EnteredValue.IsStickyEmpty) continue;
                    // Origin may throw; 0 then falls through to the override check at the end. 1
                    // is a plain UI entry and counts as entered.
                    ulong origin = 0;
                    // If Origin throws, it stays 0 and the slot falls to the override check below.
                    try { origin = tc.Value.Origin; } catch {}
                    if (origin == 1UL) { yield return true; continue; } // plain UI entry
                    if (origin == 2UL || origin == 4UL) // calculated / default-calculated
                    {
                        // ColumnNames is zero-based while c is 1-based, so column 1 is element 0.
                        var name = arr.ColumnNames.ElementAtOrDefault(c - 1) ?? "";
                        var formula = "";
                        try { formula = tc.Value.CalculationFormula ?? ""; } catch {}
                        // A Type column whose formula marks an empty row or a constant is skipped
                        // as an empty driver row.
                        if (name == "Type" && (formula.Contains("=TableRowEmpty()") || formula.Contains("=AsConstant()")))
                            continue; // empty driver row
                        bool text = false;
                        // A failure reading the data type leaves the slot treated as not text.
                        try { text = tc.DataType == VariantType.String || tc.IsCalculationText; } catch {}
                        var v = RuntimeValue.Create(tc.Value);
                        var isTrue = v != RuntimeValue.Empty && IsBoolTrue(v);
                        // A calculated slot counts as entered when any clause matches; an empty
                        // formula matches none, so it yields false.
                        yield return formula.Contains("=Transform(")
                            || (text && !isTrue && (formula.Contains("Left(") || formula.Contains("TrimLeft(")
                                                    || formula.Contains("TrimRight(") || formula.Contains("Right(")))
                            || formula.StartsWith("=");
                        continue;
                    }
                    // Any other origin: an override flag marks a genuine entry. Where the slot
                    // cannot report it, only a value that is not calculation text counts as one.
                    bool isOverridden;
                    // If IsOverridden throws, a value that is not calculation text counts as
                    // entered.
                    try { isOverridden = tc.IsOverridden(); } catch { isOverridden = !tc.IsCalculationText; }
                    yield return isOverridden;
                }
        }

        /// <summary>
        /// Records in cw whether the slot holds an entered value and whether it is overridden; a
        /// null slot reads as "none" and not overridden, and a failure leaves an "error: ..." state
        /// with OverriddenAfter null.
        /// </summary>
        private static void SetSlotState(CellWriteResult cw, IValueSlot slot)
        {
            try
            {
                if (slot == null) { cw.EnteredAfter = "none"; cw.OverriddenAfter = false; return; }
                var e = slot.EnteredValue;
                // Checks run in order, so a null or unset value gives "none" before the
                // sticky-empty and empty tests are reached.
                cw.EnteredAfter = e == null || e.IsUnset ? "none" : e.IsStickyEmpty ? "stickyEmpty" : e.IsEmpty ? "empty" : "value";
                cw.OverriddenAfter = slot.IsOverridden();
            }
            catch (Exception ex) { cw.EnteredAfter = "error: " + ex.GetType().Name; cw.OverriddenAfter = null; }
        }

        // Reads back the table cells queued while writing, then empties the queue.
        private void ReadBackTables()
        {
            foreach (var t in _tableReads)
            {
                try
                {
                    // Each queued item holds the result entry, the array and the position to read.
                    var c = t.Item2.GetItem(t.Item3);
                    // ValueAfter is set only when the slot has a value, otherwise it keeps
                    // whatever it held.
                    if (c != null && c.Value != null) t.Item1.ValueAfter = ToDisplay(RuntimeValue.Create(c.Value));
                    SetSlotState(t.Item1, c);
                }
                catch { /* left at whatever was read */ }
            }
            // Emptying the queue keeps these reads from being repeated on a later call.
            _tableReads.Clear();
        }

        /// <summary>
        /// Creates a new return from the spec, writes into the given result every warning, problem
        /// and read-back value, and hands back the formset without closing it.
        /// </summary>
        public IFormset Build(ImportSpec spec, ImportResult result)
        {
            // The tax year is checked before any formset is created, so a mismatch throws with
            // nothing built.
            var yearProblem = ImportChecks.YearProblem(spec.TaxYear, _host.TaxYear);
            if (yearProblem != null) throw new ArgumentException(yearProblem);
            var formset = _host.CreateFormset(FormsetFactoryCreateFlags.ShowHistory | FormsetFactoryCreateFlags.New);
            var filled = new List<Tuple<FormSpec, IForm>>();
            // Form adds and cell writes run inside this batch; default forms and all table work
            // come after it ends.
            using (formset.BatchUpdate())
            {
                foreach (var fspec in spec.Forms)
                {
                    var instance = fspec.Instance ?? 1;
                    // Masters that do not resolve in this build are noted but not fatal.
                    var master = ResolveMasterName(fspec.Master, result.Warnings);
                    if (master == null) continue;
                    IForm form;
                    try
                    {
                        var masterId = FormMasterId.Create(_host.TaxYear, master);
                        // Instance 1 is passed as null and any higher instance as its number.
                        form = formset.AddForm(masterId, null, instance == 1 ? (int?)null : instance);
                    }
                    catch (Exception e) { result.Warnings.Add("AddForm '" + master + "' failed: " + e.GetType().Name + ": " + e.Message); continue; }
                    if (form == null) { result.Warnings.Add("AddForm '" + master + "' returned null (form not added)."); continue; }
                    // Cells are set HERE, inside the batch and before any table work.
                    WriteCells(form, fspec, result);
                    filled.Add(Tuple.Create(fspec, form));
                }
            }
            // ReferenceEquals keeps two equal-looking spec entries apart; one for instance 2 that
            // was not added is reported as "form 'X' #2".
            foreach (var fspec in spec.Forms)
                if (!filled.Any(t => ReferenceEquals(t.Item1, fspec)))
                    result.Problems.Add("form '" + fspec.Master + "'" + ((fspec.Instance ?? 1) > 1 ? " #" + fspec.Instance : "") + " could not be added (see warnings)");
            _host.FormsetFactory.AddDefaultForms(formset);
            // The queue is cleared before any table writes, so only this build's table cells are
            // read back.
            _tableReads.Clear();
            if (filled.Any(t => t.Item1.Tables != null && t.Item1.Tables.Count > 0))
            {
                // Table flow: run the engine once so the tables are laid out, resize the
                // sync drivers (running the engine again if any changed), write the tables,
                // and where a spec holds a sync table run the engine and write them again.
                formset.Update(true);
                var resized = false;
                // The |= operator does not short-circuit, so each form's drivers are resized even
                // after one has reported a change.
                foreach (var t in filled) resized |= ResizeSyncDrivers(t.Item2, t.Item1, result);
                if (resized) formset.Update(true);
                foreach (var t in filled) WriteTables(t.Item2, t.Item1, result, false);
                if (filled.Any(t => HasSyncTable(t.Item1)))
                {
                    formset.Update(true);
                    // The second pass passes true, writing again after the engine has run on the
                    // resized sync tables.
                    foreach (var t in filled) WriteTables(t.Item2, t.Item1, result, true);
                }
            }
            // Runs the engine one last time so every read-back below sees calculated values after
            // all writes.
            formset.Update(true);
            // ONE read-back after every write: cells, queued table cells, then the requested values.
            ReadBackCells(formset, filled.Select(t => t.Item2), result.Cells);
            ReadBackTables();
            ReadBackRequested(formset, spec, result);
            // Surface table outcomes so a field report shows the row state, not just "ok".
            CountTableRows(filled, result);
            // Problems are gathered only after every read-back and the table counts are in the
            // result.
            ImportChecks.CollectProblems(result);
            string name;
            if (!string.IsNullOrWhiteSpace(spec.Name)) name = spec.Name;
            else
            {
                name = SuggestName(formset);
                if (name == null) name = "Imported return";
            }
            // Next the type comes from spec.Type or the first form's master; with no Type and an
            // empty Forms list that indexing throws.
            formset.Metadata[StandardMetadataTypes.Name] = (Variant)name;
            // The return type comes from the spec, or else the first form's master.
            formset.Metadata[ReturnHeaderMetadata.Type] = (Variant)(spec.Type ?? spec.Forms[0].Master);
            // A bridge-built return has no load, so apply the header updaters explicitly
            // after the metadata fields this build holds itself.
            TryUpdateHeader(formset, result.Warnings);
            result.Name = name;
            // This id is the GUID string that VerifyStored later parses from returnId.
            result.ReturnId = formset.Id.Id.ToString();
            // The list includes the default forms added earlier, not only those the spec named.
            result.Forms = formset.Forms.Select(f => f.FormKey.ToString()).ToList();
            return formset;
        }

        /// <summary>
        /// Applies the generic and the individual header metadata updaters to the return.
        /// Faults are noted as warnings, never fatal.
        /// </summary>
        private static void TryUpdateHeader(IFormset formset, List<string> warnings)
        {
            try
            {
                // Each updater has its own try, so a failure in the generic one still lets the
                // individual one run.
                new GenericMetadataUpdater().UpdateFormDescriptorProperties(formset.Metadata, formset);
            }
            catch (Exception e)
            {
                // The exception message passes through MaskIds before it is stored as a warning.
                warnings.Add("return header (GenericMetadataUpdater) not updated: " + e.GetType().Name + ": " + ImportChecks.MaskIds(e.Message));
            }
            try
            {
                new IndividualMetadataUpdater().UpdateFormDescriptorProperties(formset.Metadata, formset);
            }
            catch (Exception e)
            {
                warnings.Add("return header (IndividualMetadataUpdater) not updated: " + e.GetType().Name + ": " + ImportChecks.MaskIds(e.Message));
            }
        }
    }
}
