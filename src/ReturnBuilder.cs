/*
 * Describes one sheet of a stored form master as a JSON layout in inches: row and column geometry,
 * grid and positioned cells, graphics, borders and warnings, optionally filled from a return's
 * formset. It also renders a sheet to PDF on a dedicated thread under a deadline. DescribeLayout
 * resolves the master and sheet presentation, opens the formset read-only and closes it when done.
 * Row and column offsets are accumulated first, and the cell, border and merged-range rectangles
 * are then derived from those offsets. RenderSheetPdf shares the static EngineUnsafe latch, which
 * it checks before each render and sets when a render thread overruns.
 */
using Newtonsoft.Json.Linq;
using Sfs.Core.Collections.Spans;
using Sfs.Core.Colors;
using Sfs.Core.Layout;
using Sfs.Core.Matrix;
using Sfs.Runtime.Calculation.Formatting;
using Sfs.Runtime.Calculation.Values;
using Sfs.Runtime.Presentation;
using Sfs.Runtime.Presentation.Configuration;
using Sfs.Runtime.Structure.Forms;
using Sfs.Runtime.Structure.Forms.Masters;
using Sfs.StorageServices.Core;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace AtxBridge
{
    public sealed partial class ReturnBuilder
    {
        /// <summary>Set once when a render thread does not finish within the deadline and is left
        /// running; from then on every render is refused for the life of the process.</summary>
        public static volatile bool EngineUnsafe;
        /// <summary>Why EngineUnsafe was set, surfaced to callers through
        /// <see cref="EngineUnsafeException"/>.</summary>
        public static string EngineUnsafeReason;

        private static Sfs.Runtime.Calculation.Formatting.IValueFormattingServices _printFormatting;
        /// <summary>
        /// Host whose TaxYear is stamped into every layout result.
        /// </summary>
        private readonly AtxHost _host;

        // ------------------------------------------------------------------ public

        public JObject DescribeLayout(string masterName, string sheetName, string returnId, bool includeImages)
            => DescribeLayout(masterName, sheetName, returnId, includeImages, 0);

        /// <summary>
        /// A record of 0, which the shorter overload passes, selects no record; only a positive
        /// value triggers record selection. Problems that do not stop the description are collected
        /// in notes and returned under "warnings" instead of being thrown.
        /// </summary>
        public JObject DescribeLayout(string masterName, string sheetName, string returnId, bool includeImages, int record)
        {
            var notes = new List<string>();
            var requested = SplitInstance(masterName, out int instance);
            // Resolution may add notes; when it yields null, the requested name is used as given.
            var master = ResolveMasterName(requested, notes) ?? requested;
            var stored = GetStoredMaster(master, null);
            if (stored == null) throw new InvalidOperationException($"form master '{master}' not found");
            var fp = stored.LoadFormPresentation();
            if (fp == null) throw new InvalidOperationException($"form master '{master}' has no presentation");
            // Sheet names match case-insensitively, and a miss lists every sheet of the master in
            // the error.
            var sp = fp.Sheets.Items.FirstOrDefault(s => string.Equals(s.Name, sheetName, StringComparison.OrdinalIgnoreCase));
            if (sp == null) throw new InvalidOperationException($"sheet '{sheetName}' not found; sheets: " +
                string.Join(", ", fp.Sheets.Items.Select(s => s.Name)));

            // The finally at the end closes this formset and swallows close errors, so a close
            // failure never replaces the result or the original exception.
            IFormset formset = OpenReadOnly(returnId, master);
            try
            {
            var form = PickForm(formset, master, instance);
            // A missing form is not fatal: the layout is still built from the presentation alone,
            // without names, values or rule-based visibility.
            if (form == null) notes.Add($"form '{master}{(instance > 1 ? ":" + instance : "")}' not in formset; names/values omitted");
            JObject chosenRecord = null;
            if (form != null && record > 0) chosenRecord = SelectRecord(formset, form, sp.Name, record, notes);
            var formSheet = form == null ? null : form.Sheets.FirstOrDefault(s => string.Equals(s.Name, sp.Name, StringComparison.OrdinalIgnoreCase));
            var limit = sp.SheetLimit;
            // Reported row numbers and column letters are made relative to A1's position, so the
            // cell at A1 is reported as row 1, column A.
            var baseP = MatrixPos.Parse("A1");
            int colBase = baseP.Column, rowBase = baseP.Row;

            // Spans are expanded into one entry per index, and a later span overwrites an earlier
            // one on overlap; a span with Start 3 and Length 2 fills rows 3 and 4.
            var rowFmt = new Dictionary<int, RowFormat>();
            foreach (var span in sp.RowFormats.Spans)
                for (int r = span.Start; r < span.Start + span.Length; r++) rowFmt[r] = span.Value;
            var colFmt = new Dictionary<int, ColFormat>();
            foreach (var span in sp.ColFormats.Spans)
                for (int c = span.Start; c < span.Start + span.Length; c++) colFmt[c] = span.Value;

            HashSet<int> visRows = null, visCols = null;
            Dictionary<long, double[]> textRects = null;
            // Visibility rules run only when a form exists; a row or column in visRows or visCols
            // is treated as hidden by a rule, and textRects is keyed by the same PosKey as the
            // grid cells.
            if (form != null) EvaluateVisibility(form, sp, record, notes, out visRows, out visCols, out textRects);

            var rows = new JArray();
            var rowTop = new Dictionary<int, double>();
            double y = 0;
            var hiddenRows = new HashSet<int>();
            var hiddenCols = new HashSet<int>();
            // Tops accumulate only visible heights, but a hidden row still gets an entry with
            // height 0, so ranges touching it can still be measured. When a rule hides the row,
            // formatHeight keeps the height it would otherwise have had.
            for (int r = limit.Row1; r <= limit.Row2; r++)
            {
                RowFormat fmt;
                if (!rowFmt.TryGetValue(r, out fmt) || fmt == null) fmt = RowFormat.Default;
                bool hRule = !fmt.Hidden && visRows != null && visRows.Contains(r);
                bool hidden = fmt.Hidden || hRule;
                if (hidden) hiddenRows.Add(r);
                double h = hidden ? 0 : In(fmt.Height);
                rowTop[r] = y;
                var o = new JObject { ["row"] = r - rowBase + 1, ["top"] = R(y), ["height"] = R(h), ["hidden"] = hidden };
                if (hidden) o["hiddenBy"] = hRule ? "rule" : "format";
                if (hRule) o["formatHeight"] = R(In(fmt.Height));
                rows.Add(o);
                y += h;
            }
            // Sentinel for one past the last row lets bbox find the bottom edge of the last row;
            // three rows of 0.25 in give rowTop[Row2 + 1] = 0.75.
            rowTop[limit.Row2 + 1] = y;
            var cols = new JArray();
            var colLeft = new Dictionary<int, double>();
            double x = 0;
            for (int c = limit.Column1; c <= limit.Column2; c++)
            {
                ColFormat fmt;
                if (!colFmt.TryGetValue(c, out fmt) || fmt == null) fmt = ColFormat.Default;
                bool hRule = !fmt.Hidden && visCols != null && visCols.Contains(c);
                bool hidden = fmt.Hidden || hRule;
                if (hidden) hiddenCols.Add(c);
                double w = hidden ? 0 : In(fmt.Width);
                colLeft[c] = x;
                var o = new JObject { ["col"] = ColLetters(c - colBase), ["left"] = R(x), ["width"] = R(w), ["hidden"] = hidden };
                if (hidden) o["hiddenBy"] = hRule ? "rule" : "format";
                if (hRule) o["formatWidth"] = R(In(fmt.Width));
                cols.Add(o);
                x += w;
            }
            // Same sentinel for the right edge of the last column.
            colLeft[limit.Column2 + 1] = x;

            // A range's box is the difference between the offsets of its first index and one past
            // its last; any index outside the sheet limit has no entry, so the box is null.
            Func<MatrixRange, JObject> bbox = range => {
                double x1, y1; if (!colLeft.TryGetValue(range.Column1, out x1) || !rowTop.TryGetValue(range.Row1, out y1)) return null;
                double x2, y2; if (!colLeft.TryGetValue(range.Column2 + 1, out x2) || !rowTop.TryGetValue(range.Row2 + 1, out y2)) return null;
                return Rect(x1, y1, x2 - x1, y2 - y1);
            };
            Func<MatrixRange, string> addr = rg => A1(rg.Cell1, colBase, rowBase) + (rg.IsSingleCell ? "" : ":" + A1(rg.Cell2, colBase, rowBase));

            var cells = new JArray();
            int bound = 0, named = 0;
            // Index of every cell by position, used by AcrossRun to examine the neighbours that a
            // centered-across text spills into.
            var byPos = new Dictionary<long, IMatrixCellPresentation>();
            foreach (var cp in sp.SpreadsheetCells.Items)
                if (cp != null) byPos[PosKey(cp.CellPosition.Row, cp.CellPosition.Column)] = cp;
            foreach (var cell in sp.SpreadsheetCells.Items)
            {
                // Non-head cells of a merge are skipped because the head cell represents the whole
                // merged range.
                if (cell == null || cell.IsMerged && !cell.IsMergedHead) continue;
                MatrixRange range = cell.IsMergedHead ? cell.MergedRange : new MatrixRange(cell.CellPosition);
                var o = CellJson(cell, form, formSheet, cell.CellPosition, colBase, rowBase, ref bound, ref named);
                // Grid cells for which CellJson produces nothing are left out entirely.
                if (o == null) continue;
                o.AddFirst(new JProperty("kind", "grid"));
                o["address"] = addr(range);
                o["rect"] = bbox(range);
                double[] tr = null;
                var rj = o["rect"] as JObject;
                // The stored text rectangle holds an offset and a size relative to its cell, so it
                // is shifted by the cell's x and y to get sheet coordinates.
                if (textRects != null && rj != null && textRects.TryGetValue(PosKey(range.Row1, range.Column1), out tr))
                    o["textRect"] = Rect((double)rj["x"] + tr[0], (double)rj["y"] + tr[1], tr[2], tr[3]);
                // center-across-selection: the text sits in one cell, so report the run of empty neighbours it spans
                bool hasText = o["text"] != null && ((string)o["text"]).Length > 0;
                if (hasText && IsCenterAcross(cell) &&
                    AcrossRun(range, rj, tr, colLeft, limit, byPos, out var ar))
                    o["across"] = new JObject { ["to"] = A1(ar.Cell2, colBase, rowBase), ["range"] = addr(ar), ["rect"] = bbox(ar) };
                // A cell is flagged hidden when RangeHidden finds its range in the hidden rows or
                // columns, even though it is still listed.
                if (RangeHidden(range, hiddenRows, hiddenCols))
                    o["hidden"] = true;
                cells.Add(o);
            }
            foreach (var pc in sp.PositionedCells)
            {
                if (pc == null) continue;
                // Unlike grid cells, positioned cells are always kept, as an empty object if need
                // be, and take their rectangle from their own position.
                var o = CellJson(pc, form, formSheet, null, colBase, rowBase, ref bound, ref named) ?? new JObject();
                o.AddFirst(new JProperty("kind", "positioned"));
                o["rect"] = Rect(pc.Position);
                cells.Add(o);
            }

            var graphics = new JArray();
            // Counts images whose bytes were left out, which becomes a single warning near the
            // end.
            int noBase64 = 0;
            foreach (var g in sp.Graphics)
            {
                // Text, line and image graphics are described in detail; any other graphic is
                // reduced to its lowercased type name.
                var tg = g as ITextGraphic;
                if (tg != null)
                    graphics.Add(new JObject { ["type"] = "text", ["rect"] = Rect(tg.Position), ["text"] = tg.Text, ["runs"] = Runs(tg.Formatting) });
                else if (g is ILineGraphic lg)
                    graphics.Add(new JObject { ["type"] = "line", ["from"] = Pt(lg.From), ["to"] = Pt(lg.To), ["width"] = R(In(lg.Width)), ["color"] = Html(lg.Color) });
                else if (g is IImageGraphic ig)
                {
                    var bytes = ig.Source; var tl = Pt(ig.TopLeft);
                    // The image rect is null when the top-left point cannot be converted; "bytes"
                    // reports the source length even when base64 is not included.
                    var o = new JObject { ["type"] = "image", ["rect"] = tl == null ? null : Rect((double)tl["x"], (double)tl["y"], In(ig.Width), In(ig.Height)),
                                          ["mime"] = Mime(bytes), ["bytes"] = bytes == null ? 0 : bytes.Length };
                    if (includeImages && bytes != null) o["base64"] = Convert.ToBase64String(bytes); else if (bytes != null) noBase64++;
                    graphics.Add(o);
                }
                else graphics.Add(new JObject { ["type"] = g.GraphicType.ToString().ToLowerInvariant() });
            }

            var borders = new JObject { ["top"] = BorderRuns(sp.TopBorders, addr, bbox), ["left"] = BorderRuns(sp.LeftBorders, addr, bbox),
                                         ["bottom"] = BorderRuns(sp.BottomBorders, addr, bbox), ["right"] = BorderRuns(sp.RightBorders, addr, bbox) };

            // When the reported sheet extent is invalid or not positive, derive it from the grid instead.
            var sheetWidth = sp.Width;
            var sheetHeight = sp.Height;
            // Both dimensions are replaced together, even when only one of them is bad.
            if (!sheetWidth.Valid || sheetWidth.FullPrecision <= 0 || !sheetHeight.Valid || sheetHeight.FullPrecision <= 0)
                GridExtent(sp, out sheetWidth, out sheetHeight);
            if (noBase64 > 0) notes.Add($"{noBase64} image(s) without base64 (pass images=1)");
            // width and height describe the sheet extent, while gridWidth and gridHeight are the
            // summed visible row and column sizes, so the two can differ. visibility is
            // "evaluated" only when rules were run against a form.
            return new JObject {
                ["schema"] = "atxbridge.layout/1", ["taxYear"] = _host.TaxYear, ["master"] = master, ["sheet"] = sp.Name,
                ["sheets"] = new JArray(fp.Sheets.Items.OrderBy(s => s.Index).Select(s => s.Name)),
                ["returnId"] = string.IsNullOrWhiteSpace(returnId) ? null : returnId,
                ["record"] = chosenRecord,
                ["units"] = "in",
                ["width"] = R(In(sheetWidth)), ["height"] = R(In(sheetHeight)),
                ["gridWidth"] = R(x), ["gridHeight"] = R(y),
                ["sheetLimit"] = addr(limit),
                ["visibility"] = visRows != null ? "evaluated" : "format",
                ["rows"] = rows, ["cols"] = cols,
                ["merged"] = new JArray(sp.MergedRanges.Select(m => addr(m))),
                ["borders"] = borders,
                ["cells"] = cells, ["graphics"] = graphics,
                ["stats"] = new JObject { ["cells"] = cells.Count, ["bound"] = bound, ["named"] = named, ["graphics"] = graphics.Count },
                ["warnings"] = new JArray(notes)
            };
            }
            finally { try { formset.Close(); } catch { } }
        }

        /// <summary>
        /// Convenience overload that never redacts and discards the diagnostics.
        /// </summary>
        public byte[] RenderSheetPdf(string masterName, string sheetName, string returnId, bool withValues, int record)
            => RenderSheetPdf(masterName, sheetName, returnId, withValues, record, false, out _);

        /// <summary>
        /// Runs RenderSheetPdfCore on a new background STA thread and waits up to RenderTimeout.
        /// Results come back through captured locals, and a failure inside the thread is rethrown
        /// here wrapped with the original as inner exception. A timeout latches the process-wide
        /// EngineUnsafe flag.
        /// </summary>
        public byte[] RenderSheetPdf(string masterName, string sheetName, string returnId, bool withValues, int record, bool redact, out JObject diag)
        {
            // A render thread that outlived its deadline may still be running against shared engine
            // state, so refuse to render until the service is restarted.
            if (EngineUnsafe)
                throw new EngineUnsafeException(EngineUnsafeReason);

            // These locals are written by the render thread and read only after Join succeeds,
            // which orders the thread's writes before those reads.
            byte[] result = null; Exception error = null; JObject d = null;
            // Test hook so a hang can be reproduced in isolation: a render thread that never returns.
            bool injectHang = string.Equals(Environment.GetEnvironmentVariable("ATXBRIDGE_FAULT"), "render-hang", StringComparison.OrdinalIgnoreCase);
            var t = new Thread(() => {
                try
                {
                    // With the hook set, the thread sleeps forever, so the wait always runs into
                    // the timeout path.
                    if (injectHang) Thread.Sleep(Timeout.Infinite);
                    result = RenderSheetPdfCore(
                        masterName,
                        sheetName,
                        returnId,
                        withValues,
                        record,
                        redact,
                        out d
                    );
                }
                catch (Exception x) { error = x; }
            });
            // The background flag keeps a stuck render thread from holding the process open at
            // exit.
            t.SetApartmentState(ApartmentState.STA); t.IsBackground = true; t.Start();
            // The overrunning thread is not stopped; the reason is written before the volatile
            // flag, so any caller that sees the flag set also finds the reason.
            if (!t.Join(RenderTimeout))
            {
                EngineUnsafeReason = $"render of {masterName} / {sheetName} did not finish within {(int)RenderTimeout.TotalSeconds} s";
                EngineUnsafe = true; // latched for the life of the process
                throw new EngineUnsafeException(EngineUnsafeReason);
            }
            // Only the exception's type name and message reach the outer message; the full
            // exception stays as InnerException.
            if (error != null) throw new InvalidOperationException("render failed: " + error.GetType().Name + ": " + error.Message, error);
            diag = d;
            return result;
        }

        /// <summary>Render deadline in seconds; override with ATXBRIDGE_RENDER_TIMEOUT_SEC.</summary>
        public static TimeSpan RenderTimeout {
            get {
                // Read again on every access, so changing the variable takes effect on the next
                // render. An unset, unparsable, zero or negative value gives 90 s, while "30"
                // gives 30 s.
                var raw = Environment.GetEnvironmentVariable("ATXBRIDGE_RENDER_TIMEOUT_SEC");
                return TimeSpan.FromSeconds(int.TryParse(raw, out var v) && v > 0 ? v : 90);
            }
        }
    }
}
