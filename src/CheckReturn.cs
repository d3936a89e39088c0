/*
 * Runs the Check Return diagnostics over a formset and turns its items into a result object. Run
 * recalculates first and loads the diagnostics provider by type name through reflection. When a
 * failure looks transient, it retries with a fresh provider, using IsTransient to decide and
 * Describe to record each failure. Findings are copied into CheckReturnItem records with level,
 * masked message and any linked form, sheet and cell, then tallied by level.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Reflection;

namespace AtxBridge
{
    public static class CheckReturn
    {
        /// <summary>
        /// Assembly-qualified name resolved with Type.GetType at run time; if it cannot be loaded,
        /// Run reports an error instead of throwing.
        /// </summary>
        private const string ProviderType = "Sfs.Max.LegacyCompatibility.MaxDiagnosticsProvider, Sfs.Max.LegacyCompatibility";
        public const int MaxAttempts = 3;

        /// <summary>
        /// Builds a one-line summary. An AggregateException is flattened and at most five inners
        /// are shown, each reduced to its base exception with up to eight frame names joined by '
        /// &lt; '. For example: 'NullReferenceException: msg (at A.Run &lt; B.Main)'. A failure
        /// while reading frames only drops the frames, and the whole text passes through
        /// ImportChecks.MaskIds.
        /// </summary>
        public static string Describe(System.Exception ex)
        {
            var parts = new System.Collections.Generic.List<string>();
            var ae = ex as System.AggregateException;
            var inners = ae != null ? (IEnumerable<System.Exception>)ae.Flatten().InnerExceptions : new[] { ex };
            foreach (var inner in inners.Take(5))
            {
                var e = inner.GetBaseException();
                var frames = new System.Collections.Generic.List<string>();
                try
                {
                    var st = new System.Diagnostics.StackTrace(e, false);
                    for (int i = 0; i < st.FrameCount && frames.Count < 8; i++)
                    {
                        var m = st.GetFrame(i).GetMethod();
                        if (m != null) frames.Add(m.DeclaringType + "." + m.Name);
                    }
                }
                catch { }
                parts.Add(e.GetType().Name + ": " + e.Message + (frames.Count > 0 ? " (at " + string.Join(" < ", frames) + ")" : ""));
            }
            return ImportChecks.MaskIds((ae != null ? "AggregateException: " : "") + string.Join(" | ", parts));
        }

        // A failure is retryable when every root exception is a
        // NullReference, InvalidOperation or IndexOutOfRange.
        internal static bool IsTransient(System.Exception exception)
        {
            var ae = exception as System.AggregateException;
            var inners = ae != null ? (IEnumerable<System.Exception>)ae.Flatten().InnerExceptions : new[] { exception };
            var roots = inners.Select(e => e.GetBaseException()).ToList();
            // An empty aggregate yields no roots and so is not transient; one IOException among
            // three NullReferenceExceptions makes the whole failure non-transient.
            return roots.Count > 0 && roots.All(e => e is System.NullReferenceException || e is System.InvalidOperationException || e is System.IndexOutOfRangeException);
        }

        public static CheckReturnResult Run(Sfs.Runtime.Structure.Forms.IFormset formset)
        {
            var result = new CheckReturnResult();
            // A failed recalculation ends the run before any provider is created, leaving Attempts
            // at zero.
            try { formset.Update(true); }
            catch (System.Exception ex)
            {
                result.Error = "recalculation before Check Return failed, no diagnostics run: " + Describe(ex);
                return result;
            }
            var t = System.Type.GetType(ProviderType, false);
            if (t == null)
            {
                result.Error = "ATX's Check Return provider (" + ProviderType + ") could not be loaded";
                return result;
            }
            List<Sfs.Taxes.Diagnostics.DiagnosticItem> items = null;
            // The loop stops as soon as items is assigned. With MaxAttempts 3, two transient
            // failures followed by a success leave Attempts at 3 and two entries in Retried.
            for (int attempt = 1; attempt <= MaxAttempts && items == null; attempt++)
            {
                result.Attempts = attempt;
                try
                {
                    // One fresh provider per attempt.
                    var provider = System.Activator.CreateInstance(t) as Sfs.Taxes.Diagnostics.IDiagnosticsProvider<IEnumerable<Sfs.Runtime.Structure.Forms.IForm>, Sfs.Taxes.Diagnostics.DiagnosticItem>;
                    if (provider == null)
                    {
                        result.Error = "ATX's Check Return provider has an unexpected shape";
                        return result;
                    }
                    items = provider.RunDiagnostics(formset.Forms.ToList()).ToList();
                }
                catch (System.Exception ex)
                {
                    string d = Describe(ex);
                    // A non-transient failure stops at once, and a transient one on the last
                    // attempt is reported rather than retried, so items is non-null whenever the
                    // loop exits normally.
                    if (!IsTransient(ex) || attempt == MaxAttempts)
                    {
                        result.Error = "Check Return failed (attempt " + attempt + " of " + MaxAttempts + "): " + d;
                        return result;
                    }
                    result.Retried.Add(d); // transient; a fresh provider is tried
                }
            }
            // An item with no message is counted as a modification, not
            // reported as a finding.
            foreach (var item in items)
            {
                if (string.IsNullOrWhiteSpace(item.Message))
                {
                    result.Modifications += 1;
                    continue;
                }
                var r = new CheckReturnItem
                {
                    Level = item.Level.ToString(),
                    Message = ImportChecks.MaskIds(item.Message),
                    Filing = item.FilingType.ToString(),
                    Provider = item.OriginatingProviderName,
                };
                var linked = item as Sfs.Taxes.Diagnostics.LinkedDiagnosticItem;
                if (linked != null)
                {
                    // Each linked field is read in its own try, so a throwing Form property loses
                    // only the form label, not the sheet or cell.
                    try { if (linked.Form != null) r.Form = linked.Form.MasterName + ":" + linked.Form.FormKey.InstanceId; } catch { }
                    try { if (linked.Sheet != null) r.Sheet = linked.Sheet.Name; } catch { }
                    try { if (linked.Cell != null) r.Cell = linked.Cell.GetCellName(); } catch { }
                }
                result.Items.Add(r);
            }
            result.Ok = true;
            // Levels are matched as exact strings, so an item with any other level appears in
            // Items but in none of the three totals.
            result.Errors = result.Items.Count(i => i.Level == "Error");
            result.WarningCount = result.Items.Count(i => i.Level == "Warning");
            result.Information = result.Items.Count(i => i.Level == "Information");
            return result;
        }
    }
}
