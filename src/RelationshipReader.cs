/*
 * Builds a linked view of a saved return's rental properties (1040_E1) and depreciable assets
 * (4562DB) by recalculating the return in memory and reading its array cells. Read takes the
 * return's state before and after the work and passes both to RelationshipChecks.VersionRefusal
 * with the caller's expected etag and payload, so a result is only filled when the return did not
 * change underneath it. Fixed Asset Manager metadata is read from the stored data before the
 * formset is built; the formset is then updated, read and always closed. NativeArray wraps one
 * array cell, capped at MaxRows rows, and supplies the typed reads and row matching used to join
 * rows across arrays. Problems found while reading are recorded as diagnostics with short codes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using Sfs.Core;
using Sfs.Core.Values;
using Sfs.Core.Matrix;
using Sfs.Core.Metadata;
using Sfs.Runtime.Structure.Forms;
using Sfs.Runtime.Structure.Forms.Client;
using Sfs.Runtime.Structure.Forms.Data;
using Sfs.Runtime.Calculation.Values;
using Sfs.Runtime.Calculation.Values.Arrays;
using Sfs.Runtime.Calculation.Reference;

namespace AtxBridge
{
    /// <summary>
    /// Stateless apart from the host, so one instance can serve several Read calls.
    /// </summary>
    public sealed class RelationshipReader
    {
        /// <summary>
        /// Supplies the tax year, return state, stored formsets and formset creation.
        /// </summary>
        readonly AtxHost _host;

        // We read no more than this many rows of any array.
        public const int MaxRows = 500;

        public RelationshipReader(AtxHost host)
        {
            _host = host;
        }

        /// <summary>
        /// Returns early with only ReturnId, TaxYear, State and Refusal set when a version check
        /// refuses; otherwise fills every field, with reading diagnostics first and
        /// RelationshipChecks.Diagnose results after them.
        /// </summary>
        public RelationshipResult Read(string returnId, string expectEtag, string expectPayload)
        {
            // Guid.Parse throws on a malformed id, before anything is read; ToString then gives
            // the id in lowercase hyphenated form, whatever case or braces the caller used.
            Guid returnGuid = Guid.Parse(returnId);
            var result = new RelationshipResult { ReturnId = returnGuid.ToString(), TaxYear = _host.TaxYear };

            ReturnState before = _host.GetReturnState(returnGuid);
            result.State = before;

            // The first check has no after state yet, so it can only compare the current state
            // with the caller's expectations.
            result.Refusal = RelationshipChecks.VersionRefusal(before, null, expectEtag, expectPayload);
            if (result.Refusal != null)
                return result;

            var properties = new List<PropertyLink>();
            var assets = new List<AssetLink>();
            var diagnostics = new List<RelationshipDiagnostic>();
            // Activity ids found in the 4562DB activity list, compared case-insensitively;
            // Diagnose uses them to cross-check property and asset activity ids.
            var atxActivities = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Stays false unless ReadAssets reaches a readable AssetInfoNoTreat array.
            bool assetsKnown = false;

            var fsId = new FormsetId(returnGuid);
            // Loads the stored data once; it feeds both the metadata read and the formset.
            IFormsetData data = _host.FormsetRepository.StoredFormsets.GetItem(fsId).Load(null);

            // Whether this return has Fixed Asset Manager data at all, and which FAM keys it has.
            List<string> famKeys;
            // Reads metadata from the stored data, so the recalculation below cannot affect the
            // FAM answer.
            var famClient = ReadFamClient(data, diagnostics, out famKeys);

            // Fresh recalculation in memory. Nothing is saved.
            IFormset fs = _host.CreateFormset(fsId, data,
                FormsetFactoryCreateFlags.AllowUpdate | FormsetFactoryCreateFlags.UseCachedResultsIfPossible);

            try
            {
                // A failed update is not fatal: the arrays are still read, and the diagnostic
                // warns that the values may not be freshly calculated.
                try { fs.Update(false); }
                catch (Exception ex)
                {
                    diagnostics.Add(new RelationshipDiagnostic("read_error",
                        "recalculation in memory failed: " + ex.GetType().Name + ": " + ImportChecks.MaskIds(ex.Message)));
                }

                ReadProperties(fs, properties, diagnostics);
                assetsKnown = ReadAssets(fs, assets, atxActivities, diagnostics);
            }
            finally
            {
                // Errors from Close are swallowed so they cannot replace an exception thrown while
                // reading or discard a finished read.
                try { fs.Close(); } catch { }
            }

            // The state the result is built from must still be there.
            ReturnState after = _host.GetReturnState(returnGuid);
            // The result reports the later state, which is the one the returned rows were read
            // against.
            result.State = after;
            // Comparing before with after refuses the result if the return was saved during the
            // read; the collected rows are then dropped rather than returned.
            result.Refusal = RelationshipChecks.VersionRefusal(before, after, expectEtag, expectPayload);
            if (result.Refusal != null)
                return result;

            result.Properties = properties;
            result.Assets = assets;
            result.AssetsKnown = assetsKnown;
            result.FamClient = famClient;
            result.FamKeys = famKeys;

            // Runs only once both sides are attached, and needs assetsKnown so an unreadable asset
            // side is not treated as having no assets.
            diagnostics.AddRange(RelationshipChecks.Diagnose(properties, assets, assetsKnown, atxActivities));

            result.Diagnostics = diagnostics;
            return result;
        }

        // Metadata keys present under FAM. on this return's formset, and whether FamClientId is one.
        static bool? ReadFamClient(IFormsetData data, List<RelationshipDiagnostic> diagnostics, out List<string> keys)
        {
            // Set first so the out list exists even when the metadata read fails; keys found
            // before a failure stay in it.
            keys = new List<string>();
            try
            {
                var famEntries = new List<KeyValuePair<string, string>>();
                foreach (IMetadataValue entry in data.AsMetadata())
                {
                    string key = entry.Key == null ? null : entry.Key.Name;
                    // The prefix test is case-insensitive, so "fam.x" is collected as well.
                    if (key == null || !key.StartsWith("FAM.", StringComparison.OrdinalIgnoreCase))
                        continue;

                    keys.Add(key);
                    // Every FAM key is listed, but only FamClientId's value is passed to
                    // ImportChecks.
                    if (string.Equals(key, "FAM.FamClientId", StringComparison.OrdinalIgnoreCase))
                    {
                        // If the entry does not carry a Variant, the cast throws and the whole
                        // read is reported as fam_unknown.
                        Variant entryValue = ((IValue<Variant>)entry).Value;
                        // The cast to object makes this a plain reference null check; unset and
                        // empty values are both passed on as null.
                        string value = (object)entryValue == null || entryValue.IsUnset || entryValue.IsEmpty
                            ? null
                            : entryValue.ToString();
                        famEntries.Add(new KeyValuePair<string, string>(key, value));
                    }
                }

                return ImportChecks.FamClientPresent(famEntries);
            }
            catch (Exception ex)
            {
                // Null tells the caller that FAM presence is unknown, which differs from false.
                diagnostics.Add(new RelationshipDiagnostic("fam_unknown",
                    "the return's metadata could not be read: whether it has Fixed Asset Manager data " +
                    "is unknown (" + ex.GetType().Name + ")"));
                return null;
            }
        }

        // 1040_E1 instance 1: arrDBProp rows, with activity and depreciation filled in from the
        // linked arrDBPropCombined row where arrDBProp lacks them.
        static void ReadProperties(IFormset fs, List<PropertyLink> properties, List<RelationshipDiagnostic> diagnostics)
        {
            // Sorting by instance id makes forms[0] the lowest instance.
            var forms = fs.Forms.Where(f => f.MasterName == "1040_E1").OrderBy(f => f.FormKey.InstanceId).ToList();
            if (forms.Count == 0)
                return;
            if (forms.Count > 1)
                diagnostics.Add(new RelationshipDiagnostic("truncated",
                    "only 1040_E1 instance 1 is read; " + (forms.Count - 1) + " more instance(s) not reported"));

            IForm form = forms[0];
            // A null here covers a missing cell, a cell that is not an array and a read error;
            // only the last two already left a diagnostic.
            NativeArray list = NativeArray.Read(fs, form, "arrDBProp", diagnostics);
            if (list == null)
            {
                diagnostics.Add(new RelationshipDiagnostic("read_error", "1040_E1 arrDBProp could not be read: properties unknown"));
                return;
            }
            // A missing combined array is tolerated: properties are still reported, just without
            // fill-in, and no per-row diagnostic is written.
            NativeArray combined = NativeArray.Read(fs, form, "arrDBPropCombined", diagnostics);

            // Rows are 1-based and stop at RowsRead, so at most MaxRows properties are returned.
            for (int r = 1; r <= list.RowsRead; r++)
            {
                var p = new PropertyLink
                {
                    Position     = r,
                    RowId        = list.RowId(r),
                    UniqueId     = RelationshipChecks.Number(list.Get(r, "arrUniqueID")),
                    Address      = RelationshipChecks.Text(list.Get(r, "arrAddress")),
                    ActivityId   = RelationshipChecks.Text(list.Get(r, "arrActivityID")),
                    Depreciation = RelationshipChecks.Number(list.Get(r, "arrTotDeprDeplPct")),
                };

                // The combined array is consulted only when arrDBProp lacks activity or
                // depreciation; values arrDBProp already has are never overwritten.
                if (combined != null && (p.ActivityId == null || p.Depreciation == null))
                {
                    // Matches by the property's row id when it has one, else by arrUniqueID; -2
                    // means several rows matched, 0 means none or nothing to match on.
                    int match = combined.FindRow(p.RowId, "arrUniqueID", p.UniqueId);
                    if (match == -2)
                        diagnostics.Add(new RelationshipDiagnostic("duplicate_id",
                            "property at position " + r + " matches more than one arrDBPropCombined row"));
                    else if (match > 0)
                    {
                        if (p.ActivityId == null)
                            p.ActivityId = RelationshipChecks.Text(combined.Get(match, "arrActivityID"));
                        if (p.Depreciation == null)
                            p.Depreciation = RelationshipChecks.Number(combined.Get(match, "arrTotDeprDeplPct"));
                    }
                    else
                        diagnostics.Add(new RelationshipDiagnostic("read_error",
                            "property at position " + r + " has no linked arrDBPropCombined row: activity and depreciation unknown"));
                }

                // Each row read is reported, even when its activity and depreciation remain null.
                properties.Add(p);
            }
        }

        // 4562DB instance 1: AssetInfoNoTreat rows, with cost from the asset's Fed row in
        // AssetInfoWithTreat and method, recovery period and depreciation from WithTreatCalcsOutputFed.
        static bool ReadAssets(IFormset fs, List<AssetLink> assets, HashSet<string> atxActivities, List<RelationshipDiagnostic> diagnostics)
        {
            var forms = fs.Forms.Where(f => f.MasterName == "4562DB").OrderBy(f => f.FormKey.InstanceId).ToList();
            // Returning false marks the asset side as unknown, which the result reports as
            // assetsKnown false.
            if (forms.Count == 0)
            {
                diagnostics.Add(new RelationshipDiagnostic("no_projection", "the return has no 4562DB form: its assets are unknown, not none"));
                return false;
            }
            if (forms.Count > 1)
                diagnostics.Add(new RelationshipDiagnostic("truncated",
                    "only 4562DB instance 1 is read; " + (forms.Count - 1) + " more instance(s) not reported"));

            IForm form = forms[0];
            NativeArray noTreat = NativeArray.Read(fs, form, "AssetInfoNoTreat", diagnostics);
            if (noTreat == null)
            {
                diagnostics.Add(new RelationshipDiagnostic("no_projection", "4562DB AssetInfoNoTreat could not be read: assets unknown, not none"));
                return false;
            }

            // The treatment and calculation arrays are optional: without them assets are still
            // reported, with the matching fields left null.
            NativeArray withTreat = NativeArray.Read(fs, form, "AssetInfoWithTreat", diagnostics);
            NativeArray calc = NativeArray.Read(fs, form, "WithTreatCalcsOutputFed", diagnostics);
            if (withTreat == null)
                diagnostics.Add(new RelationshipDiagnostic("read_error", "4562DB AssetInfoWithTreat could not be read: costs unknown"));
            if (calc == null)
                diagnostics.Add(new RelationshipDiagnostic("read_error", "4562DB WithTreatCalcsOutputFed could not be read: method, recovery period and depreciation unknown"));

            // A missing activity list only leaves atxActivities empty; no diagnostic is added
            // here.
            NativeArray activity = NativeArray.Read(fs, form, "arrActivityList4562", diagnostics);
            if (activity != null)
                for (int r = 1; r <= activity.RowsRead; r++)
                {
                    string id = RelationshipChecks.Text(activity.Get(r, "arrActivityID"));
                    if (id != null)
                        atxActivities.Add(id);
                }

            for (int r = 1; r <= noTreat.RowsRead; r++)
            {
                decimal? assetId = RelationshipChecks.Number(noTreat.Get(r, "AssetID"));
                // Without an AssetID the row cannot be joined to the other arrays, so it is left
                // out.
                if (assetId == null)
                {
                    diagnostics.Add(new RelationshipDiagnostic("read_error", "AssetInfoNoTreat row " + r + " has no readable AssetID; not reported"));
                    continue;
                }

                var a = new AssetLink
                {
                    AssetId          = assetId.Value,
                    ChildAssetId     = RelationshipChecks.Text(noTreat.Get(r, "ChildAssetID")),
                    RowId            = noTreat.RowId(r),
                    ActivityId       = RelationshipChecks.Text(noTreat.Get(r, "ActivityID")),
                    ItemNumber       = RelationshipChecks.Text(noTreat.Get(r, "ItemNumber")),
                    Description      = RelationshipChecks.Text(noTreat.Get(r, "Description")),
                    PlacedInService  = RelationshipChecks.FormatDate(noTreat.Get(r, "DateInService")),
                };

                // Decimal formatting keeps the scale, so an id read as 12.0 appears as "asset
                // 12.0".
                string label = "asset " + a.AssetId.ToString(CultureInfo.InvariantCulture);

                // Cost: the asset's one Fed treatment row, by asset id and, where both carry one, child asset id.
                if (withTreat != null)
                {
                    // Each asset scans the whole treatment array; with both arrays capped at 500
                    // rows that is at most 250,000 predicate calls.
                    var treatHits = withTreat.Rows(r2 =>
                    {
                        decimal? v = RelationshipChecks.Number(withTreat.Get(r2, "AssetID"));
                        if (!v.HasValue || v.Value != a.AssetId)
                            return false;
                        if (!string.Equals(RelationshipChecks.Text(withTreat.Get(r2, "TreatmentType")), "Fed", StringComparison.OrdinalIgnoreCase))
                            return false;
                        string childId = RelationshipChecks.Text(withTreat.Get(r2, "ChildAssetID"));
                        // Child ids only narrow the match when both sides have one; for an asset
                        // with child "A", Fed rows with child "A" and with no child both match,
                        // giving two hits and a duplicate_id diagnostic.
                        return a.ChildAssetId == null || childId == null
                            || string.Equals(childId, a.ChildAssetId, StringComparison.OrdinalIgnoreCase);
                    });

                    // Cost is taken only from a single match, so a duplicate never yields a
                    // guessed value.
                    if (treatHits.Count == 1)
                        a.Cost = RelationshipChecks.Number(withTreat.Get(treatHits[0], "Cost"));
                    else if (treatHits.Count > 1)
                        diagnostics.Add(new RelationshipDiagnostic("duplicate_id",
                            label + " has " + treatHits.Count + " Fed treatment rows: cost not reported"));
                    else
                        diagnostics.Add(new RelationshipDiagnostic("read_error", label + " has no Fed treatment row: cost unknown"));
                }

                // Method, recovery period and depreciation: the asset's one calculation row.
                if (calc != null)
                {
                    // Calculation rows are matched by AssetID alone, so two assets sharing an id
                    // with different child ids both see two hits.
                    var hits = calc.Rows(r2 =>
                    {
                        decimal? v = RelationshipChecks.Number(calc.Get(r2, "AssetID"));
                        return v.HasValue && v.Value == a.AssetId;
                    });

                    if (hits.Count == 1)
                    {
                        a.Method = RelationshipChecks.Text(calc.Get(hits[0], "Method"));
                        a.RecoveryPeriod = RelationshipChecks.Number(calc.Get(hits[0], "RecoveryPeriod"));
                        a.CurrentDepreciation = RelationshipChecks.Number(calc.Get(hits[0], "CurrentDepr"));
                    }
                    else if (hits.Count > 1)
                        diagnostics.Add(new RelationshipDiagnostic("duplicate_id",
                            label + " has " + hits.Count + " Fed calculation rows: method and depreciation not reported"));
                    else
                        diagnostics.Add(new RelationshipDiagnostic("read_error", label + " has no Fed calculation row: method and depreciation unknown"));
                }

                // Each asset with a readable id is reported, even when its cost or calculation
                // fields stay null.
                assets.Add(a);
            }

            // True even when the treatment or calculation array was missing; those gaps show up as
            // null fields and diagnostics.
            return true;
        }

        // A read-only view of one array cell of a form, limited to MaxRows rows.
        sealed class NativeArray
        {
            /// <summary>
            /// Kept so Get can resolve references against the same formset the array came from.
            /// </summary>
            IFormset _fs;
            IValueArray _array;
            /// <summary>
            /// Column names in array order; Get maps a name to its 1-based column from this list.
            /// </summary>
            List<string> _columns;

            public string Name { get; private set; }
            public int RowsRead { get; private set; }

            /// <summary>
            /// Returns null, never throws: a missing cell gives null without a diagnostic, while
            /// non-array values and exceptions add a read_error diagnostic.
            /// </summary>
            public static NativeArray Read(IFormset fs, IForm form, string name, List<RelationshipDiagnostic> diagnostics)
            {
                try
                {
                    if (!form.GetCellNames().Contains(name))
                        return null;                                // this form version has no such cell

                    ICell cell = form.GetCellByName(name);
                    if (cell == null || cell.Value == null)
                        return null;

                    Variant v = cell.Value.AsVariant;
                    // Unwraps at most eight nested enhanced values; anything nested deeper is
                    // passed on still wrapped.
                    for (int i = 0; i < 8 && v != null && v.IsEnhancedValue; i++)
                        v = v.AsEnhancedValue.Value;              // strip enhanced value wrappers

                    bool convertedFromStringValue = false;
                    // An array obtained by parsing a string value is rejected along with
                    // non-arrays, as is one without column names.
                    IValueArray array = RuntimeValueProxy.ConvertToValueArray(v, ref convertedFromStringValue);
                    ICellDataArray data = array as ICellDataArray;
                    if (array == null || convertedFromStringValue || data == null)
                    {
                        diagnostics.Add(new RelationshipDiagnostic("read_error", form.MasterName + " " + name + " is not a readable array"));
                        return null;
                    }

                    // RowsRead caps every later read: an array of 620 rows gives RowsRead 500 and
                    // a truncated diagnostic.
                    var na = new NativeArray
                    {
                        _fs = fs, _array = array, _columns = data.ColumnNames.ToList(), Name = name,
                        RowsRead = Math.Min(array.NumRows, RelationshipReader.MaxRows),
                    };

                    if (array.NumRows > RelationshipReader.MaxRows)
                        diagnostics.Add(new RelationshipDiagnostic("truncated",
                            form.MasterName + " " + name + " has " + array.NumRows + " rows; only the first " +
                            RelationshipReader.MaxRows + " were read"));

                    return na;
                }
                catch (Exception ex)
                {
                    // Exception messages pass through ImportChecks.MaskIds before they reach the
                    // diagnostics.
                    diagnostics.Add(new RelationshipDiagnostic("read_error",
                        form.MasterName + " " + name + ": " + ex.GetType().Name + ": " + ImportChecks.MaskIds(ex.Message)));
                    return null;
                }
            }

            // Typed read of one cell: references resolved, enhanced values stripped,
            // then unwrapped to the .NET type the variant actually holds, with no string parsing.
            public object Get(int row, string column)
            {
                // Column names match case-insensitively, looked up afresh on each call.
                int c = _columns.FindIndex(x => string.Equals(x, column, StringComparison.OrdinalIgnoreCase));
                // An unknown column or a row outside 1..RowsRead gives null instead of an error.
                if (c < 0 || row < 1 || row > RowsRead)
                    return null;

                try
                {
                    // MatrixPos takes 1-based row and column, hence c + 1.
                    Variant v = _array.GetItem(new MatrixPos(row, c + 1));
                    // If references cannot be resolved, the unresolved value is used as it is.
                    try { v = ((ICanResolveReferences)_fs).DeepResolveToValue(v); } catch { }
                    for (int i = 0; i < 8 && v != null && v.IsEnhancedValue; i++)
                        v = v.AsEnhancedValue.Value;
                    // Null therefore stands for an empty, unset or unreadable cell alike; callers
                    // cannot tell these apart.
                    return v == null || v.IsEmpty || v.IsUnset ? null : v.GetValueAsDotNetType();
                }
                catch { return null; }
            }

            /// <summary>
            /// Gives the row's persistent id as trimmed display text, or null when it is absent,
            /// blank or unreadable.
            /// </summary>
            public string RowId(int row)
            {
                try
                {
                    Variant v = _array.GetRowId(row);
                    for (int i = 0; i < 8 && v != null && v.IsEnhancedValue; i++)
                        v = v.AsEnhancedValue.Value;
                    if (v == null || v.IsEmpty || v.IsUnset)
                        return null;
                    string s = ReturnBuilder.ToDisplay(RuntimeValue.Create(v));
                    return string.IsNullOrWhiteSpace(s) ? null : s.Trim();
                }
                catch { return null; }
            }

            /// <summary>
            /// Returns matching row numbers in ascending order, only within 1..RowsRead.
            /// </summary>
            public List<int> Rows(Func<int, bool> match)
            {
                var hits = new List<int>();
                for (int r = 1; r <= RowsRead; r++)
                    if (match(r))
                        hits.Add(r);
                return hits;
            }

            // One row: by persistent row id, else by key, exactly one. 0 for none, -2 for more than one.
            public int FindRow(string rowId, string keyColumn, decimal? key)
            {
                List<int> hits;
                // A row id, when given, decides alone: if it matches no row the result is 0 even
                // if the key would have matched.
                if (rowId != null)
                    hits = Rows(r => string.Equals(RowId(r), rowId, StringComparison.OrdinalIgnoreCase));
                else if (key != null)
                    hits = Rows(r => Nullable.Equals(RelationshipChecks.Number(Get(r, keyColumn)), key));
                else
                    return 0;

                // Positive row numbers, 0 and -2 never overlap, so callers can test for -2 and for
                // > 0 separately.
                return hits.Count == 1 ? hits[0] : hits.Count > 1 ? -2 : 0;
            }
        }
    }
}
