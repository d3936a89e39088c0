/*
 * Builds or updates a tax return from an ImportSpec and reports what happened in an ImportResult.
 * Import and Preview both run Apply, which first checks the spec, the tax year and, for an
 * existing return, the stored target. It then opens a stored or new formset and passes it to
 * WriteStage, which adds forms, writes cells and tables, recalculates and reads values back. A
 * preview stops there and may run a chained "then" stage and engine checks. A save passes further
 * gates, persists the formset, confirms that a new version exists and checks the stored values.
 * The formset is closed in a finally block on every path, including refusals and exceptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Sfs.Core;
using Sfs.Core.Matrix;
using Sfs.Core.Metadata;
using Sfs.Core.Values;
using Sfs.Runtime.Calculation;
using Sfs.Runtime.Calculation.Values;
using Sfs.Runtime.Calculation.Values.Arrays;
using Sfs.Runtime.Presentation;
using Sfs.Runtime.Structure.Forms;
using Sfs.Runtime.Structure.Forms.Active;
using Sfs.Runtime.Structure.Forms.Client;
using Sfs.Runtime.Structure.Forms.Data;
using Sfs.Runtime.Structure.Forms.Masters;
using Sfs.Taxes.Structure.Forms.Returns;

namespace AtxBridge
{
    /// <summary>
    /// Assembles a tax return from a declarative JSON spec. Adds the requested forms, writes the
    /// listed cells by name, reads back any requested calculated cells (that recalculation is what
    /// makes dependent cells - e.g. the 1040's forward-declared AGI - resolve), saves the return to
    /// the ATX server, then re-reads the saved return so the result reflects what ATX actually
    /// stored.
    /// </summary>
    public sealed partial class ReturnBuilder
    {
        /// <summary>
        /// Describes master <paramref name="masterName"/>: opens a scratch formset, adds the
        /// form, and lists every cell (which ones carry a formula, its sheet and its value).
        /// The formset is always closed afterwards; the per-cell lookup is guarded. Throws with
        /// the resolution attempts when the master cannot be resolved.
        /// </summary>
        private List<CellInfo> DescribeFormAll(string masterName)
        {
            // Every resolution attempt is appended to tried, so a failed lookup throws with all
            // attempts joined by " | " rather than only the last one.
            var tried = new List<string>();
            string resolved = ResolveMasterName(masterName, tried);
            if (resolved == null)
            {
                throw new InvalidOperationException(string.Join(" | ", tried));
            }

            // This scratch formset is never saved. The finally block below closes it whether the
            // listing succeeds or throws.
            var formset = _host.CreateFormset(FormsetFactoryCreateFlags.DataOperationsCalculation);
            try
            {
                // Both trailing arguments are null, which is the same call WriteStage makes for
                // instance 1.
                var form = formset.AddForm(
                    FormMasterId.Create(_host.TaxYear, resolved, null, null), null, null);
                if (form == null)
                {
                    throw new InvalidOperationException(
                        "Form master '" + resolved + "' could not be loaded (not on this ATX server?).");
                }
                var cells = new List<CellInfo>();
                // Names are sorted case-insensitively so the listing has a stable order, for
                // example "a2" comes before "B1" whatever order the form enumerates them in.
                foreach (string name in form.GetCellNames().OrderBy(n => n, StringComparer.OrdinalIgnoreCase))
                {
                    ICell cell = null;
                    // A failed lookup is swallowed and the name is still listed, with HasFormula
                    // false and Formula, Sheet and Value all null.
                    try { cell = form.GetCellByName(name); } catch { }
                    cells.Add(new CellInfo
                    {
                        Name = name,
                        HasFormula = cell != null && cell.HasFormula,
                        Formula = cell != null && cell.HasFormula ? SafeUnparse(cell) : null,
                        Sheet = cell != null && cell.Sheet != null ? cell.Sheet.Name : null,
                        Value = cell != null ? ToDisplay(cell.Value) : null,
                    });
                }
                return cells;
            }
            finally
            {
                // Errors from Close are swallowed so they cannot replace the returned list or an
                // exception already thrown from the try block.
                try { formset.Close(); } catch { }
            }
        }

        /// <summary>
        /// Import and Preview differ only in the save flag. Only a preview accepts a then stage or
        /// runs checkReturn, and only an import persists anything.
        /// </summary>
        public ImportResult Import(ImportSpec spec) => Apply(spec, save: true);

        public ImportResult Preview(ImportSpec spec) => Apply(spec, save: false);

        /// <summary>
        /// Writes a spec stage into <paramref name="formset"/> (forms, batched form adds, cell
        /// writes, table writes, cell read-backs) and records the results on
        /// <paramref name="result"/> as it goes.
        /// </summary>
        private void WriteStage(IFormset formset, ImportSpec spec, ImportResult result)
        {
            // Pairs each FormSpec with the form it resolved to. Specs that could not be resolved
            // or added are left out, and every later step in this stage works only on these pairs.
            var entries = new List<Tuple<FormSpec, IForm>>();
            // All form adds happen inside one BatchUpdate scope. That scope is disposed before any
            // cell is written.
            using (formset.BatchUpdate(null))
            {
                foreach (FormSpec fs in spec.Forms)
                {
                    // A missing Instance means 1. Instance 1 passes null to AddForm; any other
                    // instance, for example 3, is passed as 3.
                    int instance = fs.Instance ?? 1;
                    // ResolveMasterName writes its attempts into result.Warnings. An unresolvable
                    // master is skipped here and reported as a problem after the loop.
                    string master = ResolveMasterName(fs.Master, result.Warnings);
                    if (master == null)
                    {
                        continue;
                    }
                    // An existing form with this master and instance is reused, so updating a
                    // stored return, or a new one that already holds the default form, does not
                    // add a second copy.
                    IForm form = FindForm(formset, master, instance);
                    if (form == null)
                    {
                        try
                        {
                            form = formset.AddForm(
                                FormMasterId.Create(_host.TaxYear, master, null, null), null,
                                instance == 1 ? (int?)null : instance);
                        }
                        catch (Exception ex)
                        {
                            // An AddForm failure becomes a warning and the loop moves on, so one
                            // bad master does not stop the other forms from being added.
                            result.Warnings.Add("AddForm '" + master + "' failed: " + ex.GetType().Name + ": " + ex.Message);
                            continue;
                        }
                        if (form == null)
                        {
                            result.Warnings.Add("AddForm '" + master + "' returned null (form not added).");
                            continue;
                        }
                    }
                    entries.Add(Tuple.Create(fs, form));
                }
            }
            // When no form at all could be placed, this throws with every warning joined together.
            // The exception leaves Apply through its finally block, which closes the formset.
            if (entries.Count == 0)
            {
                throw new InvalidOperationException(
                    "None of the requested forms could be added. " + string.Join(" | ", result.Warnings));
            }
            // ReferenceEquals is used so that two identical specs are checked separately. For
            // example, Master "W2" with Instance 2 gives "form 'W2' #2 could not be added (see
            // warnings)", while instance 1 or null gets no suffix.
            foreach (FormSpec fspec in spec.Forms)
            {
                if (!entries.Any(t => ReferenceEquals(t.Item1, fspec)))
                {
                    result.Problems.Add("form '" + fspec.Master + "'" +
                        (fspec.Instance.GetValueOrDefault() > 1 ? " #" + fspec.Instance : "") +
                        " could not be added (see warnings)");
                }
            }
            // Cells are written form by form in spec order before any table pass, because the
            // tables need recalculated cell values.
            foreach (Tuple<FormSpec, IForm> entry in entries)
            {
                WriteCells(entry.Item2, entry.Item1, result);
            }
            // Tables are written after the cells, once the formset has recalculated:
            // resize-sync drivers first, then the tables themselves.
            _tableReads.Clear();
            if (entries.Any(t => t.Item1.Tables != null && t.Item1.Tables.Count > 0))
            {
                // Recalculates so the resize-sync drivers see the freshly written cells.
                formset.Update(true);
                bool haveDrivers = false;
                foreach (var entry in entries)
                {
                    // The |= operator still calls ResizeSyncDrivers for every form after the first
                    // true result. If any form reports drivers, one extra recalculation follows.
                    haveDrivers |= ResizeSyncDrivers(entry.Item2, entry.Item1, result);
                }
                if (haveDrivers)
                {
                    formset.Update(true);
                }
                foreach (Tuple<FormSpec, IForm> entry in entries)
                {
                    // The false argument marks the first table pass. The true pass below runs only
                    // after another recalculation, and only when some form declares a sync table.
                    WriteTables(entry.Item2, entry.Item1, result, false);
                }
                // A further table pass after the written values have recalculated, only
                // when a form declares a sync table.
                if (entries.Any(t => HasSyncTable(t.Item1)))
                {
                    formset.Update(true);
                    foreach (Tuple<FormSpec, IForm> entry in entries)
                    {
                        WriteTables(entry.Item2, entry.Item1, result, true);
                    }
                }
            }
            // A final recalculation makes every read-back below see calculated values that reflect
            // all writes of this stage.
            formset.Update(true);
            // The order matters: cell and table read-backs and row counts fill result first, and
            // CollectProblems runs last so it sees all of them.
            ReadBackCells(formset, entries.Select(t => t.Item2), result.Cells);
            ReadBackTables();
            ReadBackRequested(formset, spec, result);
            CountTableRows(entries, result);
            ImportChecks.CollectProblems(result);
        }
        private ImportResult Apply(ImportSpec spec, bool save)
        {
            // spec.then is a preview-only stage chain; on save it is refused.
            if (spec.Forms == null || spec.Forms.Count == 0)
            {
                // An empty forms list is rejected with an exception before any formset is opened.
                throw new ArgumentException("spec.forms is empty");
            }
            if (save && spec.Then != null)
            {
                // A save writes exactly one spec, so a chained then stage is refused outright
                // instead of being ignored.
                throw new ArgumentException("spec.then is preview-only; import writes one spec");
            }

            // Every early return below leaves ResultState as NotWritten unless the path sets it
            // explicitly.
            var result = new ImportResult { Mode = save ? "import" : "preview", ResultState = ImportResult.NotWritten };

            // A spec carrying a different tax year must never write/change a return of another year.
            // spec.taxYear and spec.then.taxYear are checked against this server's year first.
            {
                // The ?? operator makes the main spec's year error win. The then stage is checked
                // only when the main year passes, and its TaxYear falls back to spec.TaxYear when
                // it is missing.
                string yearError = ImportChecks.YearProblem(spec.TaxYear, _host.TaxYear)
                    ?? (spec.Then != null ? ImportChecks.YearProblem(spec.Then.TaxYear ?? spec.TaxYear, _host.TaxYear) : null);
                if (yearError != null)
                {
                    // Refusal is the text before the first colon. For example, "locked: return is
                    // currently open…" gives Refusal "locked", so each error message here must
                    // contain a colon.
                    result.Refusal = yearError.Substring(0, yearError.IndexOf(':'));
                    result.Error = yearError;
                    return result;
                }
            }

            // A missing manifest does not stop the import; it only adds a warning.
            if (_host.ManifestError != null)
            {
                result.Warnings.Add("forms manifest unavailable (" + _host.ManifestError + "); entity type / SSN will not flow");
            }

            IFormset formset;
            bool created;
            ReturnState startState = null;
            // A non-blank ReturnId selects the update path. Guid.Parse throws on a malformed id
            // before any formset is opened.
            if (!string.IsNullOrWhiteSpace(spec.ReturnId))
            {
                // Update an existing stored return, after checking it against the spec.
                var fsId = new FormsetId(Guid.Parse(spec.ReturnId));
                startState = _host.GetReturnState(fsId.Id);
                // BaselineBefore is set before CheckTarget runs, so a refused result still reports
                // the state that was compared.
                result.BaselineBefore = startState;
                result.ReturnId = fsId.Id.ToString();
                // CheckTarget returns the first failing rule as "code: message", or null when the
                // target is acceptable.
                string targetError = CheckTarget(spec, startState, save);   // exists / lock / name / baseline
                if (targetError != null)
                {
                    result.Refusal = targetError.Substring(0, targetError.IndexOf(':'));
                    result.Error = targetError;
                    return result;
                }
                // A locked return only gets this far in a preview, because CheckTarget refuses a
                // locked return when saving.
                if (startState.Locked)
                {
                    result.Warnings.Add("return is open in ATX; preview uses the last saved version");
                }
                // The stored copy is loaded and wrapped with Calculation flags. Setting created to
                // false skips the default forms, the derived name and the default type below.
                var stored = _host.FormsetRepository.StoredFormsets.GetItem(fsId).Load(null);
                formset = _host.CreateFormset(fsId, stored, FormsetFactoryCreateFlags.Calculation);
                created = false;
            }
            else
            {
                // A new return gets its own id from CreateFormset, which result.ReturnId later
                // reports.
                formset = _host.CreateFormset(FormsetFactoryCreateFlags.CalculationDataOperations);
                created = true;
            }

            try
            {
                // A new return gets ATX's default forms first.
                if (created)
                {
                    // Default forms are added before WriteStage so that FindForm reuses them
                    // instead of adding a duplicate of a default form named in the spec.
                    _host.FormsetFactory.AddDefaultForms(formset);
                }

                WriteStage(formset, spec, result);

                // Preview-only chained stage: the next stage is written into the same preview
                // formset and reported as a "then" object. Save keeps refusing to chain stages
                // outright (spec.then above).
                if (!save && spec.Then != null)
                {
                    // The then stage writes into the same formset, so it sees and builds on the
                    // first stage's writes. An empty then forms list throws, and the finally block
                    // still closes the formset.
                    if (spec.Then.Forms == null || spec.Then.Forms.Count == 0)
                    {
                        throw new ArgumentException("spec.then.forms is empty");
                    }
                    // The then stage gets its own result, so its warnings, cells and problems stay
                    // separate from the first stage's.
                    var thenResult = new ImportResult { Mode = "preview", ResultState = ImportResult.NotWritten };
                    WriteStage(formset, spec.Then, thenResult);
                    thenResult.Ok = true;
                    thenResult.ResultState = ImportResult.Preview;
                    thenResult.ReturnId = formset.Id.Id.ToString();
                    thenResult.Forms = formset.Forms.Select(f => f.FormKey.ToString()).ToList();
                    result.Then = thenResult;
                    // An incomplete then stage marks the whole preview incomplete and adds a
                    // single summary problem with its count.
                    if (!thenResult.Complete)
                    {
                        result.Problems.Add("then: " + thenResult.Problems.Count + " problem(s), see then.problems");
                        result.Complete = false;
                    }
                }

                // Optional engine checks on a preview (spec.checkReturn).
                if (!save && spec.CheckReturn)
                {
                    try
                    {
                        // A failure in the engine checks is captured in the result instead of
                        // aborting the preview.
                        result.CheckReturn = CheckReturn.Run(formset);
                    }
                    catch (Exception x)
                    {
                        result.CheckReturn = new CheckReturnResult { Error = CheckReturn.Describe(x) };
                    }
                }

                string name = spec.Name;
                // Only a new return gets a derived name. The fallback is "Imported " plus local
                // time as year-month-day hour:minute. An existing return keeps its stored name
                // unless the spec supplies one.
                if (string.IsNullOrWhiteSpace(name) && created)
                {
                    // A new return without an explicit name gets a derived one.
                    name = SuggestName(formset) ?? ("Imported " + DateTime.Now.ToString("yyyy-MM-dd HH:mm"));
                }
                if (!string.IsNullOrWhiteSpace(name))
                {
                    ((IHasMetadata)formset).Metadata[StandardMetadataTypes.Name] = (Variant)name;
                }
                // On a new return without a spec type, the type defaults to the first spec form's
                // master string as given.
                string type = spec.Type ?? (created ? spec.Forms[0].Master : null);
                if (!string.IsNullOrWhiteSpace(type))
                {
                    ((IHasMetadata)formset).Metadata[ReturnHeaderMetadata.Type] = (Variant)type;
                }
                // Header update problems are reported as warnings and do not stop the import.
                TryUpdateHeader(formset, result.Warnings);

                result.Created = created;
                result.ReturnId = formset.Id.Id.ToString();
                // The reported name is the one stored in metadata when present, otherwise the
                // local name, which can be null for an unnamed existing return.
                result.Name = ((IHasMetadata)formset).Metadata.HasValue(StandardMetadataTypes.Name)
                    ? ((IHasMetadata)formset).Metadata[StandardMetadataTypes.Name].AsString
                    : name;
                result.Forms = formset.Forms.Select(f => f.FormKey.ToString()).ToList();

                // A preview returns here with nothing persisted. The finally block still closes
                // the formset.
                if (!save)
                {
                    result.Ok = true;
                    result.ResultState = ImportResult.Preview;
                    return result;
                }
                // Three gates run in order before any save: completeness, metadata keys and
                // descriptor serialization. Each returns with Saved false, and the message lists
                // at most the first ten problems.
                if (!result.Complete)
                {
                    result.Refusal = "incomplete_write";
                    result.Error = "incomplete_write: " + result.Problems.Count +
                        " item(s) did not land, nothing was saved: " + string.Join(" | ", result.Problems.Take(10));
                    return result;
                }
                {
                    // A return whose header metadata keys are not registered cannot be saved;
                    // refuse with a clean diagnostic instead of attempting the save.
                    string keyProblem = _host.MetadataKeyProblem();
                    if (keyProblem != null)
                    {
                        result.Refusal = "metadata_keys";
                        result.Error = "metadata_keys: ATX's return-header metadata keys are not registered correctly "
                            + "in this connector process (" + keyProblem + "); nothing was saved. "
                            + "Restart the connector and preview again.";
                        return result;
                    }
                    // Pre-save preflight: refuse before any write when the descriptor ATX would
                    // store cannot be serialized.
                    string descError = DescriptorPreflight(formset);
                    if (descError != null)
                    {
                        result.Refusal = "descriptor_preflight";
                        result.Error = "descriptor_preflight: the return descriptor ATX would store cannot be serialized ("
                            + descError + "); nothing was saved.";
                        return result;
                    }

                    try
                    {
                        // Saved is set only after Save returns; ResultState keeps its earlier
                        // value until the checks below set it.
                        _host.FormsetRepository.Save(new PersistableFormsetData(formset.Id, formset.Data));
                        result.Saved = true;   // saved, not yet read back
                    }
                    catch (Exception ex)
                    {
                        // The save may still have committed: the state is unknown, so the
                        // caller is pointed at a state probe before any retry.
                        result.ResultState = ImportResult.Unknown;
                        // On this path Saved stays false and ResultState is Unknown. The message
                        // points at the state command for this ReturnId.
                        result.Error = "Save failed, ATX state unknown - run `AtxBridge state "
                            + result.ReturnId + "` before retrying: "
                            + ex.GetType().Name + ": " + ex.Message;
                        return result;
                    }

                    ReturnState verify;
                    try
                    {
                        // A failed state read does not throw out of Apply. It leaves verify null,
                        // which counts as unverified.
                        verify = _host.GetReturnState(formset.Id.Id);
                    }
                    catch (Exception x)
                    {
                        verify = null;
                        result.Warnings.Add("post-save state read failed: " + x.GetType().Name + ": " + x.Message);
                    }
                    result.BaselineAfter = verify;
                    // For a new return, a readable existing descriptor with no error is enough to
                    // count as verified.
                    bool verified = verify != null && verify.Exists && verify.Error == null;
                    // An existing return must show a new version: a changed etag, a higher
                    // SavedCount or a changed Last-Modified.
                    if (verified && startState != null && startState.Exists)
                    {
                        // Each signal is compared only when both the before and after values are
                        // present. Any one signal is enough; for example, SavedCount going from 4
                        // to 5 verifies even without etags. If no signal is comparable,
                        // verification fails.
                        bool etagChanged = !string.IsNullOrEmpty(startState.Etag)
                            && !string.IsNullOrEmpty(verify.Etag)
                            && !string.Equals(startState.Etag, verify.Etag, StringComparison.OrdinalIgnoreCase);
                        bool countRose = startState.SavedCount != null && verify.SavedCount != null
                            && verify.SavedCount.Value > startState.SavedCount.Value;
                        bool modified = !string.IsNullOrEmpty(startState.LastModified)
                            && !string.IsNullOrEmpty(verify.LastModified)
                            && startState.LastModified != verify.LastModified;
                        verified = etagChanged || countRose || modified;
                    }
                    if (!verified)
                    {
                        // Saved stays true here. Only ResultState and Error mark the version as
                        // unconfirmed.
                        result.ResultState = ImportResult.SavedReadbackFailed;
                        result.Error = "saved, but the descriptor read-back did not confirm a new "
                            + "version; do not retry: check `AtxBridge state " + result.ReturnId
                            + "` and the return in ATX";
                        return result;
                    }
                    // Read back what ATX actually stored, so the result reflects the saved
                    // return rather than just the in-memory one.
                    List<string> mismatches = VerifySaved(formset.Id, result.Cells, result.ExpectedRows);
                    if (mismatches.Count > 0)
                    {
                        foreach (string m in mismatches)
                        {
                            result.Problems.Add("after save: " + m);
                        }
                        result.Complete = false;
                        // Every mismatch is added as an "after save:" problem, while Error quotes
                        // at most ten of them.
                        result.ResultState = ImportResult.SavedVerificationFailed;
                        result.Error = "saved, but the saved return does not hold " + mismatches.Count
                            + " written value(s); do not retry, check the return in ATX: "
                            + string.Join(" | ", mismatches.Take(10));
                        return result;
                    }
                    // SavedReadbackOk is reached only after the save, the new-version check and
                    // the value check all passed.
                    result.ResultState = ImportResult.SavedReadbackOk;
                    result.Ok = true;
                }
            }
            finally
            {
                // Close errors are swallowed so they cannot mask the result or an exception
                // already propagating.
                try { formset.Close(); } catch { }
            }

            // Every other path returns inside the try block, so this line is reached only after a
            // verified save.
            return result;
        }

        /// <summary>
        /// Records the row count of each written table (and of its driver, if any) on
        /// <paramref name="result"/>.
        /// </summary>
        private static void CountTableRows(IEnumerable<Tuple<FormSpec, IForm>> forms, ImportResult result)
        {
            // Forms without tables are skipped. Every resolvable name gets an entry keyed
            // "FormKey:resolvedName".
            foreach (Tuple<FormSpec, IForm> entry in forms)
            {
                if (entry.Item1.Tables == null)
                {
                    continue;
                }
                foreach (KeyValuePair<string, JToken> t in entry.Item1.Tables)
                {
                    // Each table key is counted, and so is its driver when the table spec is an
                    // object with a string "driver" field.
                    var candidates = new List<string> { t.Key };
                    var spec = t.Value as JObject;
                    if (spec != null && spec["driver"] != null && spec["driver"].Type == JTokenType.String)
                    {
                        candidates.Add((string)spec["driver"]);   // formula-driven tables: row count tracks the driver
                    }
                    foreach (string candidate in candidates)
                    {
                        try
                        {
                            string resolved;
                            // Resolution notes go into a list that is thrown away, and errors are
                            // swallowed, so an unresolvable name simply gets no entry. A name that
                            // resolves to an existing key overwrites that entry.
                            ICellDataArray arr = ResolveArray(entry.Item2, candidate, out resolved, new List<string>());
                            if (arr != null)
                            {
                                result.TableRows[entry.Item2.FormKey + ":" + resolved] = arr.NumRows;
                            }
                        }
                        catch
                        {
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The rules are checked in this order: existence, lock (on save only), expected name, each
        /// baseline field, payload etag, then whether any baseline field could be compared at all.
        /// </summary>
        private static string CheckTarget(ImportSpec spec, ReturnState st, bool save)
        {
            if (!st.Exists)
            {
                return "missing: return " + st.Id + " does not exist on the ATX server" +
                    (st.Error != null ? " (" + st.Error + ")" : "");
            }
            if (save && st.Locked)
            {
                return "locked: return is currently open in ATX; close it in ATX and retry";
            }
            // The names are trimmed and compared case-insensitively, and a null stored name counts
            // as empty.
            if (!string.IsNullOrWhiteSpace(spec.ExpectName) &&
                !string.Equals(spec.ExpectName.Trim(), (st.Name ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
            {
                return "name_mismatch: the ATX return is named '" + st.Name +
                    "' but the spec expects '" + spec.ExpectName + "'";
            }
            if (spec.Baseline != null)
            {
                BaselineSpec b = spec.Baseline;
                // present counts the baseline fields that could actually be compared. A field is
                // compared only when both the spec and the live state have a value for it.
                int present = 0;
                if (!string.IsNullOrEmpty(b.Etag) && !string.IsNullOrEmpty(st.Etag))
                {   // etags are compared without their surrounding quotes
                    present++;
                    // Surrounding quotes are stripped from both sides, so "\"abc\"" and "abc"
                    // match.
                    string want = b.Etag.Trim('"');
                    if (!string.Equals(want, st.Etag.Trim('"'), StringComparison.OrdinalIgnoreCase))
                    {
                        return "baseline_mismatch: etag is now " + st.Etag +
                            ", the platform recorded " + b.Etag +
                            " (the return changed since the platform last wrote it)";
                    }
                }
                // SavedCount must match exactly; any difference is treated as another write since
                // the recorded baseline.
                if (b.SavedCount != null && st.SavedCount != null)
                {
                    present++;
                    if (b.SavedCount.Value != st.SavedCount.Value)
                    {
                        return "baseline_mismatch: SavedCount is now " + st.SavedCount.Value +
                            ", the platform recorded " + b.SavedCount.Value;
                    }
                }
                if (!string.IsNullOrEmpty(b.LastModified) && !string.IsNullOrEmpty(st.LastModified))
                {
                    present++;
                    // Last-Modified values are compared as trimmed strings, not as parsed times.
                    if (b.LastModified.Trim() != st.LastModified.Trim())
                    {
                        return "baseline_mismatch: Last-Modified is now " + st.LastModified +
                            ", the platform recorded " + b.LastModified;
                    }
                }
                {
                    bool tolerant;
                    // PayloadEtagProblem decides both whether there is an error and whether the
                    // payload etag counts as compared; the tolerant flag adds one to present.
                    string payloadError = ImportChecks.PayloadEtagProblem(b.PayloadEtag, st.PayloadEtag,
                        st.PayloadError, save, out tolerant);
                    if (payloadError != null)
                    {
                        return payloadError;
                    }
                    if (tolerant)
                    {
                        present++;
                    }
                }
                // A baseline with no comparable field refuses a save unless
                // AllowUnverifiedBaseline is set. A preview passes. An unreadable descriptor gets
                // its own code.
                if (present == 0 && save && !spec.AllowUnverifiedBaseline)
                {
                    if (st.Error != null)
                    {
                        return "baseline_unreadable: could not read the live descriptor to compare (" + st.Error + ")";
                    }
                    return "baseline_required: spec.baseline has no field that can be compared with the live " +
                        "descriptor (send etag and/or savedCount from `AtxBridge state <id>`)";
                }
            }
            else if (save && !spec.AllowUnverifiedBaseline)
            {
                // A save against an existing return with no baseline at all is refused unless
                // AllowUnverifiedBaseline is set.
                return "baseline_required: updating an existing return needs spec.baseline " +
                    "(etag / savedCount / lastModified from `AtxBridge state <id>` after the " +
                    "platform's last write); set allowUnverifiedBaseline=true only for a manual test";
            }
            return null;
        }

        // ---- helpers ------------------------------------------------------------

        internal static string SplitInstance(string master, out int instance)
        {
            // "W2:3" returns "W2" with instance 3. "W2:0", "W2:x" and ":3" (colon at index 0) are
            // returned unchanged with instance 1, and null returns null.
            instance = 1;
            if (master == null)
            {
                return null;
            }
            int colon = master.LastIndexOf(':');
            int n;
            if (colon > 0 && int.TryParse(master.Substring(colon + 1), out n) && n > 0)
            {
                instance = n;
                return master.Substring(0, colon);
            }
            return master;
        }

        /// <summary>
        /// A case-insensitive master match plus an exact instance is tried first. Only a request
        /// for instance 1 falls back to any instance.
        /// </summary>
        private static IForm PickForm(IFormset fs, string master, int instance)
        {
            IForm form = fs.Forms.FirstOrDefault(f =>
                string.Equals(f.MasterName, master, StringComparison.OrdinalIgnoreCase) && f.FormKey.InstanceId == instance);
            if (form == null && instance == 1)
            {
                // fall back to any instance of the master, e.g. requesting 1040 on a return that has 1040:2
                form = fs.Forms.FirstOrDefault(f =>
                    string.Equals(f.MasterName, master, StringComparison.OrdinalIgnoreCase));
            }
            return form;
        }

        /// <summary>Looks up the single form on the formset by master name + instance.</summary>
        private static IForm FindForm(IFormset formset, string master, int instance)
        {
            // The key lookup is tried first, and its exceptions are swallowed. The enumeration
            // fallback still requires the exact instance, so unlike PickForm it never returns
            // another instance.
            IForm form = null;
            try
            {
                form = formset.GetForm(Sfs.Runtime.Structure.Forms.Common.FormKey.Create(master, instance));
            }
            catch
            {
                // not present - fall through to enumeration below
            }
            return form ?? formset.Forms.FirstOrDefault(f =>
                string.Equals(f.MasterName, master, StringComparison.OrdinalIgnoreCase) && f.FormKey.InstanceId == instance);
        }

        /// <summary>
        /// Each spec cell produces exactly one CellWriteResult, whether the write succeeded, was
        /// refused or threw.
        /// </summary>
        private static void WriteCells(IForm form, FormSpec fspec, ImportResult result)
        {
            if (fspec.Cells == null)
            {
                return;
            }
            foreach (KeyValuePair<string, JToken> kv in fspec.Cells)
            {
                var outcome = new CellWriteResult { Form = form.FormKey.ToString(), Cell = kv.Key };
                try
                {
                    ICell cell = null;
                    // The name lookup is tried first and TryResolveToCell second. Exceptions from
                    // either leave cell null, which is reported as "cell not found on form".
                    try { cell = form.GetCellByName(kv.Key); } catch { }
                    if (cell == null)
                    {
                        try { form.TryResolveToCell(kv.Key, ref cell); }
                        catch { cell = null; }
                    }
                    if (cell == null)
                    {
                        outcome.Message = "cell not found on form";
                    }
                    else if (ImportChecks.IsNull(kv.Value))
                    {
                        // null would store an entered blank that overrides the formula; refused.
                        outcome.Message = ImportChecks.NullRefused;
                    }
                    else if (ImportChecks.IsClear(kv.Value))
                    {
                        ((IRuntimeElement)cell).ClearOverride();
                        // A clear removes the override and expects an empty value, which the later
                        // checks compare against.
                        outcome.Clear = true;
                        outcome.Expected = "";
                        outcome.Ok = true;
                    }
                    else
                    {
                        // ToVariant receives the cell name as well as the JSON value.
                        RuntimeValue rv = RuntimeValue.Create(ToVariant(kv.Key, kv.Value));
                        cell.Value = rv;
                        // Expected records the display form of the value actually written, so the
                        // read-back and post-save checks compare against that.
                        outcome.Expected = ToDisplay(rv);
                        outcome.Ok = true;
                    }
                }
                catch (Exception x)
                {
                    // Any other exception is recorded as a failed write for this cell and does not
                    // stop the remaining cells.
                    outcome.Message = x.GetType().Name + ": " + x.Message;
                }
                result.Cells.Add(outcome);
            }
        }

        private static void ReadBackRequested(IFormset formset, ImportSpec spec, ImportResult result)
        {
            // Requests keep spec order. A null cell list becomes an empty list, so the form is
            // still looked up but no cells are read.
            var requests = new List<KeyValuePair<string, List<string>>>();
            bool have1040 = false;
            if (spec.Readback != null)
            {
                foreach (KeyValuePair<string, List<string>> kv in spec.Readback)
                {
                    requests.Add(new KeyValuePair<string, List<string>>(kv.Key, kv.Value ?? new List<string>()));
                    // Only the part before the first colon is checked, so "1040:2" also counts as
                    // a 1040 request and suppresses the automatic one.
                    if (Normalize(kv.Key.Split(':')[0]) == "1040")
                    {
                        have1040 = true;
                    }
                }
            }
            if (!have1040)
            {
                // A 1040's forward-declared AGI needs the full return's calculation to
                // resolve - read it back automatically when the return has a 1040.
                if (formset.Forms.Any(f => Normalize(f.MasterName) == "1040"))
                {
                    // The automatic 1040 request is inserted first, so its values lead
                    // result.Readback.
                    requests.Insert(0, new KeyValuePair<string, List<string>>("_1040", Default1040Readback.ToList()));
                }
            }

            foreach (KeyValuePair<string, List<string>> kv in requests)
            {
                string key = kv.Key;
                int instance = 1;
                // "W2:2" reads W2 instance 2. A non-numeric suffix such as "W2:x" makes TryParse
                // set instance to 0, which is then raised to 1.
                int colon = key.LastIndexOf(':');
                if (colon > 0)
                {
                    int.TryParse(key.Substring(colon + 1), out instance);
                    key = key.Substring(0, colon);
                    if (instance < 1)
                    {
                        instance = 1;
                    }
                }
                string norm = Normalize(key);
                // Three matches are tried: exact master name with instance, normalized name with
                // instance, then normalized name with any instance.
                IForm form = formset.Forms.FirstOrDefault(f => string.Equals(f.MasterName, key, StringComparison.OrdinalIgnoreCase) && f.FormKey.InstanceId == instance)
                    ?? formset.Forms.FirstOrDefault(f => Normalize(f.MasterName) == norm && f.FormKey.InstanceId == instance)
                    ?? formset.Forms.FirstOrDefault(f => Normalize(f.MasterName) == norm);
                if (form == null)
                {
                    // The warning lists every form key on the return so a misspelled key can be
                    // corrected. Reading continues with the next request.
                    result.Warnings.Add("readback: form '" + kv.Key + "' is not part of this return (forms: " +
                        string.Join(", ", formset.Forms.Select(f => f.FormKey.ToString())) + ")");
                    continue;
                }
                foreach (string cname in kv.Value)
                {
                    var rb = new ReadbackValue { Form = form.FormKey.ToString(), Cell = cname };
                    try
                    {
                        ICell cell = null;
                        try { cell = form.GetCellByName(cname); } catch { }
                        if (cell == null)
                        {
                            try { form.TryResolveToCell(cname, ref cell); }
                            catch { cell = null; }
                        }
                        if (cell == null)
                        {
                            rb.Message = "cell not found";
                        }
                        else
                        {
                            // The value is read after the stage's final recalculation, so
                            // calculated cells show their resolved result.
                            rb.Value = ToDisplay(cell.Value);
                        }
                    }
                    catch (Exception x)
                    {
                        rb.Message = x.GetType().Name + ": " + x.Message;
                    }
                    // Each requested cell gets exactly one ReadbackValue, carrying either a value
                    // or a message.
                    result.Readback.Add(rb);
                }
            }
        }
    }
}
