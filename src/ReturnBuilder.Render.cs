/*
 * Renders one sheet of a form in a return to PDF bytes, and holds the helpers for record
 * selection, section cursors, visibility and text placement, value classification and private-data
 * redaction. RenderSheetPdfCore opens the formset and finds the form instance and the sheet
 * presentation. It can write a record number and recalculate, then builds a SheetLayout over a
 * BoundCalcAdaptor. It can blank or mask private cells on the working copy, moves section cursors,
 * refreshes, checks the result, gathers diagnostics and draws to a PdfStaticRenderTarget. Any
 * change to cell values or cursor positions must be followed by layout.Refresh before drawing or
 * reading the layout. EvaluateVisibility repeats the same layout setup on its own to report hidden
 * rows, hidden columns and text boxes.
 */
using System;
using System.IO;
using Newtonsoft.Json.Linq;
using Sfs.Runtime.Structure.Forms;
using Sfs.Runtime.Structure.Forms.Masters;

namespace AtxBridge
{
    public sealed partial class ReturnBuilder
    {
        /// <summary>
        /// Returns the PDF bytes and sets diag to counts, warnings and page size. diag stays null
        /// when any step throws before the diagnostics block. Throws InvalidOperationException when
        /// the form, its master or the sheet is missing, when record exceeds a known total, or when
        /// redaction fails. A record of 0 or less leaves the form at its current values.
        /// </summary>
        byte[] RenderSheetPdfCore(string masterName, string sheetName, string returnId,
                                  bool withValues, int record, bool redact, out JObject diag)
        {
            // diag is an out parameter and the method can throw, so it is assigned first.
            diag = null;
            // Collects non-fatal problems from every step; they end up in diag["warnings"].
            var warns = new System.Collections.Generic.List<string>();
            int instance;
            var baseName = SplitInstance(masterName, out instance);
            // When ResolveMasterName gives null, the unresolved base name is used as is.
            string masterFull = ResolveMasterName(baseName, warns) ?? baseName;

            // The finally at the end closes the formset on every exit path. An exception from
            // Close is swallowed so it does not replace the exception already in flight.
            IFormset formset = OpenReadOnly(returnId, masterFull);
            try
            {
                // The error text adds ":" and the instance only when instance is greater than 1.
                IForm form = PickForm(formset, masterFull, instance);
                if (form == null)
                    throw new InvalidOperationException("form '" + masterFull
                        + (instance > 1 ? ":" + instance : "") + "' not in formset");

                IStoredFormMaster formMaster = GetStoredMaster(masterFull, form.MasterId);
                if (formMaster == null)
                    throw new InvalidOperationException("form master '" + masterFull + "' not found");

                Sfs.Runtime.Presentation.IFormPresentation formPres = formMaster.LoadFormPresentation();
                Sfs.Runtime.Presentation.ISheetPresentation sp = null;
                // The sheet match ignores case, and the first matching sheet wins.
                foreach (Sfs.Runtime.Presentation.ISheetPresentation s in formPres.Sheets.Items)
                {
                    if (string.Equals(s.Name, sheetName, StringComparison.OrdinalIgnoreCase)) { sp = s; break; }
                }
                if (sp == null)
                    throw new InvalidOperationException("sheet '" + sheetName + "' not found");

                // The record is written and recalculated before the layout exists, so the first
                // Refresh already reads the recalculated values.
                if (record > 0)
                    SelectRecord(formset, form, sp.Name, record, warns);

                Sfs.Core.Layout.Dimension w = sp.Width;
                Sfs.Core.Layout.Dimension h = sp.Height;
                // When the presentation has no valid positive size, GridExtent supplies both
                // dimensions.
                if (!w.Valid || w.FullPrecision <= 0 || !h.Valid || h.FullPrecision <= 0)
                    GridExtent(sp, out w, out h);

                // Can be null when the form has no sheet of that name; it is passed to
                // BoundCalcAdaptor unchanged.
                var sheetEntity = System.Linq.Enumerable.FirstOrDefault(form.Sheets,
                    x => string.Equals(x.Name, sp.Name, StringComparison.OrdinalIgnoreCase));

                Sfs.Runtime.Calculation.Formatting.IValueFormattingServices fmt;
                // If the engine cannot be built, plain default formatting is used and a warning is
                // recorded.
                try { fmt = new CheckBoxFormatting(new Sfs.Runtime.Calculation.Formatting.ValueFormattingServices(CreateMaxFormattingEngine())); }
                catch (Exception fex) { warns.Add("ATX formatting engine unavailable, plain values: " + fex.Message); fmt = new Sfs.Runtime.UI.ViewModel.Sheet.DefaultValueFormattingServices(); }

                // Private-data display rules: private cells are masked or blanked at display time.
                RedactingFormatting redactFmt = redact ? new RedactingFormatting(fmt) : null;
                // redactFmt is kept in its own variable so its Masked count can be added to diag
                // later.
                if (redactFmt != null) fmt = redactFmt;

                var cursorProvider = new Sfs.Runtime.Presentation.Layout.SheetSectionCursorProvider();
                // calc is disposed in the finally below, so it is released even when the layout
                // constructor or rendering throws. The layout's using block ends first.
                var calc = new BoundCalcAdaptor(new Sfs.Runtime.UI.ViewModel.Sheet.FormLevelCalcModelAdaptor(form), form, sheetEntity);

                try
                {
                using (Sfs.Runtime.Presentation.Layout.ISheetLayout layout = new Sfs.Runtime.Presentation.Layout.SheetLayout(sp, calc, fmt, cursorProvider, null, null))
                {
                    // Redaction runs before the first Refresh, so the first layout pass already
                    // reads the blanked or masked values.
                    int redacted = redact ? RedactPrivateCells(sp, calc, warns) : 0;
                    // The viewport maps the sheet rectangle from the origin to w by h at 96 units
                    // on both axes. It must be set before Refresh lays out the cells.
                    layout.ShowHiddenRowsAndColumns = false;
                    ((Sfs.Core.Layout.ViewLayout)layout).SetViewportMapping(Sfs.Core.Layout.ViewportMapping.Create(
                        new Sfs.Core.Layout.RectDimension(Sfs.Core.Layout.Dimension.Zero, Sfs.Core.Layout.Dimension.Zero, w, h), 96, 96));
                    layout.Refresh();

                    // Advance the expandable sections to the requested record so a record-based
                    // sheet renders that record. record = 0 leaves the form at defaults.
                    JArray sections = record > 0 ? SelectSectionRecord(sp, cursorProvider, record, warns) : null;
                    // The moved sections show the requested record's cells, so those are redacted
                    // as well before the second Refresh lays them out.
                    if (redact && sections != null) redacted += RedactPrivateCells(sp, calc, warns);
                    // SelectSectionRecord always returns an array, so this second Refresh runs
                    // whenever record > 0.
                    if (sections != null) layout.Refresh();
                    // The check runs after the last Refresh, so it sees exactly the text that will
                    // be drawn. A throw here stops the method before any PDF is produced.
                    if (redact) AssertRedacted(layout);

                    // ---- Diagnostics ----
                    int laidOut = 0, bound = 0, withText = 0;
                    // A failure while counting is recorded as a warning, and the counts keep
                    // whatever they had reached.
                    try
                    {
                        foreach (Sfs.Runtime.Presentation.Layout.LayedOutCell lc in layout.NonTrivialVisibleCells)
                        {
                            laidOut++;
                            if (lc.BoundCell != null) bound++;
                            if (lc.HasText) withText++;
                        }
                    }
                    catch (Exception diagEx) { warns.Add("diag: " + diagEx.Message); }

                    var d = new JObject();
                    d["laidOutCells"] = laidOut;
                    d["boundCells"] = bound;
                    d["cellsWithText"] = withText;
                    // These four counters come from calc and reflect lookups made during the
                    // Refresh calls above.
                    d["resolvedByForm"] = calc.ResolvedByInner;
                    d["resolvedBySheet"] = calc.ResolvedBySheet;
                    d["resolvedByFormset"] = calc.ResolvedByFormset;
                    d["unresolved"] = calc.Unresolved;
                    // Page width and height are passed through In and then R.
                    d["pageInches"] = new JArray(R(In(w)), R(In(h)));
                    d["warnings"] = new JArray(warns);
                    diag = d;
                    if (sections != null) diag["sections"] = sections;
                    // redactFmt is non-null whenever redact is true. The total adds the cells
                    // changed on the working copy to the values the formatter masked.
                    if (redact) diag["redacted"] = redacted + redactFmt.Masked;

                    // ---- Render to PDF ----
                    using (var ms = new MemoryStream())
                    {
                        // The PDF page uses the same w and h as the viewport.
                        using (var target = new Sfs.Runtime.Presentation.Rendering.Standard.PdfStaticRenderTarget(ms, w, h, false))
                        {
                            // BeginSheet and EndSheet bracket the single Render call, using the
                            // layout's viewport mapping.
                            target.BeginSheet(layout.ViewportMapping);
                            (withValues ? new Sfs.Runtime.Presentation.Layout.StaticSheetRenderer(false)
                                        : Sfs.Runtime.Presentation.Layout.StaticSheetRenderer.PresentationOnly)
                                .Render(target, layout);
                            target.EndSheet();
                        }
                        // ToArray runs after the target's using block ends, so anything the target
                        // writes when disposed is included.
                        return ms.ToArray();
                    }
                }
                }
                finally { calc.Dispose(); }
            }
            finally { try { formset.Close(); } catch { } }
        }

        // Select the form record: write the record number into the form's record-number cells
        // (arrVCRCurNum) and recalculate the formset.
        static JObject SelectRecord(IFormset fs, IForm form, string sheetName, int record, System.Collections.Generic.List<string> warnings)
        {
            // Find this sheet's row in arrVCRToolbar.
            Sfs.Runtime.Calculation.Values.Tables.ITable toolbar = null;
            // An exception from GetTable is treated the same as a missing table.
            try { toolbar = form.GetTable("arrVCRToolbar"); } catch { }
            if (toolbar == null) { warnings.Add("record ignored: form has no arrVCRToolbar"); return null; }
            int toolRow = 0;
            // Rows are 1-based. The loop stops at the first row whose arrVCRSheet equals
            // sheetName, ignoring case. An unreadable cell counts as no match.
            for (int r = 1; r <= toolbar.NumRows && toolRow == 0; r++)
            {
                string nm = null;
                try { nm = toolbar.GetElement(r, "arrVCRSheet").Value.AsString; } catch { }
                if (string.Equals(nm, sheetName, StringComparison.OrdinalIgnoreCase)) toolRow = r;
            }
            // Otherwise fall back to the row of the Input sheet
            for (int r = 1; r <= toolbar.NumRows && toolRow == 0; r++)
            {
                // Second pass, reached only when no row named the sheet: it takes the first row
                // for the Input sheet instead.
                string nm = null;
                try { nm = toolbar.GetElement(r, "arrVCRSheet").Value.AsString; } catch { }
                if (string.Equals(nm, "Input", StringComparison.OrdinalIgnoreCase)) toolRow = r;
            }
            // toolRow is still 0 only when neither pass matched.
            if (toolRow == 0) { warnings.Add("record ignored: sheet '" + sheetName + "' is not record-based"); return null; }

            int total = 0;
            // total stays 0 when it cannot be read, and then no range check is made. With a total
            // of 5, record 6 throws; with an unreadable total, record 6 goes ahead.
            try { total = toolbar.GetElement(toolRow, "arrVCRTotNum").Value.AsInt32; } catch { }
            if (total > 0 && record > total) throw new InvalidOperationException(
                "record " + record + " out of range (1.." + total + ")");

            // 1) the record number cells
            string cells = null;
            // arrVCRCurNum holds a comma-separated list of cell names.
            try { cells = toolbar.GetElement(toolRow, "arrVCRCurNum").Value.AsString; }
            catch { }
            var set = new JArray();
            // Empty entries are dropped and each name is trimmed, so "X1, X2," yields X1 and X2.
            foreach (string c in (cells ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                Sfs.Runtime.Structure.Forms.ICell cell = null;
                try { cell = form.GetCellByName(c.Trim()); } catch { }
                // Names that do not resolve to a cell are skipped without a warning.
                if (cell != null) { cell.Value = Sfs.Runtime.Calculation.Values.RuntimeValue.Create(record); set.Add(c.Trim()); }
            }
            // No cell was written, so the recalculation is skipped as well.
            if (set.Count == 0) { warnings.Add("record ignored: no record-number cells for sheet '" + sheetName + "'"); return null; }

            // 2) recalc
            try { fs.Update(false); } catch (Exception ue) { warnings.Add("recalc after record select: " + ue.Message); }

            // cells lists the trimmed names that actually received the record number.
            return new JObject { ["selected"] = record, ["total"] = total, ["cells"] = set };
        }

        // Each expandable section that is not multi-record and has enough records is advanced to
        // the selected record; the others are left at their active position.
        static JArray SelectSectionRecord(Sfs.Runtime.Presentation.ISheetPresentation sp,
            Sfs.Runtime.Presentation.Layout.SheetSectionCursorProvider cursors, int record,
            System.Collections.Generic.List<string> warnings)
        {
            // Holds one entry per expandable section, in presentation order.
            var result = new JArray();
            bool any = false;
            foreach (Sfs.Runtime.Presentation.ISheetSection sec in sp.ExpandableSections.Items)
            {
                // The cursor comes from the provider the layout was built with, so changing
                // ActiveSectionPos changes what the layout shows after its next Refresh.
                var cur = cursors.GetCursor(sec.ActiveRecordName);
                var j = new JObject();
                j["activeRecordName"] = sec.ActiveRecordName;
                j["type"] = sec.SectionType.ToString();
                j["orientation"] = sec.Orientation.ToString();
                j["start"] = sec.Start;
                j["stride"] = sec.Stride;
                j["boundArray"] = sec.BoundArray == null ? null : sec.BoundArray.ToString();
                j["records"] = cur.RecordCount;
                // With record 3, a section holding 2 records keeps its position. MultiRecord
                // sections are never moved.
                if (sec.SectionType != Sfs.Runtime.Presentation.SheetSectionType.MultiRecord
                    && cur.RecordCount >= record)
                {
                    // The position is written only when it differs from the requested record.
                    if (cur.ActiveSectionPos != record) cur.ActiveSectionPos = record;
                    j["active"] = record;
                    any = true;
                }
                else j["active"] = cur.ActiveSectionPos;
                result.Add(j);
            }
            // Sheets with no expandable sections give an empty array and no warning.
            if (!any && result.Count > 0)
                warnings.Add("record " + record + ": no single-record section with that many records on this sheet");
            return result;
        }

        /// <summary>
        /// Puts the row in the high 32 bits and the column in the low 32. Row 2, column 3 gives
        /// 0x0000000200000003. The uint cast keeps a negative column from sign-extending over the
        /// row bits.
        /// </summary>
        static long PosKey(int row, int col) { return ((long)row << 32) | (uint)col; }

        static bool IsCenterAcross(Sfs.Runtime.Presentation.ICellPresentation p)
        {
            try
            {
                var f = p.CellFormat;
                // The alignment is compared by its enum name. Any exception, or a missing format,
                // gives false.
                return f != null && f.HorizontalAlignment.ToString() == "CenterAcrossCells";
            }
            catch { return false; }
        }

        // The rendered text range for a cell. Text centered across cells is widened over the
        // following columns: bounded by the column positions when the cell and text geometry
        // are known, otherwise over the following empty, unbound center-across cells.
        static bool AcrossRun(Sfs.Core.Matrix.MatrixRange rg, JObject cellRect, double[] tb,
            System.Collections.Generic.Dictionary<int, double> colLeft, Sfs.Core.Matrix.MatrixRange limit,
            System.Collections.Generic.Dictionary<long, Sfs.Runtime.Presentation.IMatrixCellPresentation> byPos,
            out Sfs.Core.Matrix.MatrixRange run)
        {
            // run stays equal to rg whenever the method returns false.
            run = rg;
            int end = rg.Column2;
            if (tb != null && cellRect != null)
            {
                // tb uses the layout built in EvaluateVisibility: text left and top offsets from
                // the cell, then text width and height.
                double x = (double)cellRect["x"], wRect = (double)cellRect["w"];
                // across is the right end of a span that starts at the cell's left edge and is
                // centered on the text. With x=1, tb[0]=0.5 and tb[2]=3, centerX=3 and across=5.
                double centerX = x + tb[0] + tb[2] / 2.0, across = x + (centerX - x) * 2.0; // sheet units
                // With a 0.01 tolerance, text whose span ends inside the cell needs no widening.
                // In the example, wRect=2 ends the cell at 3, so widening goes ahead.
                if (across <= x + wRect + 0.01) return false;
                for (int c = rg.Column2 + 1; c <= limit.Column2; c++)
                {
                    double left;
                    // Widening stops at the first column with no known left edge, or whose left
                    // edge reaches across. With lefts 3, 4 and 5 and across 5, the run ends at the
                    // column starting at 4.
                    if (!colLeft.TryGetValue(c, out left) || left >= across - 0.01) break;
                    end = c;
                }
            }
            else
            {
                // Without geometry, the run grows along Row1 only. Each neighbour must exist, be
                // unmerged, be center-across, print nothing and be unbound.
                for (int c = rg.Column2 + 1; c <= limit.Column2; c++)
                {
                    Sfs.Runtime.Presentation.IMatrixCellPresentation nb;
                    if (!byPos.TryGetValue(PosKey(rg.Row1, c), out nb) || nb == null || nb.IsMerged) break;
                    if (!IsCenterAcross(nb)) break;
                    bool printsText = false; // Center Across Selection continues while cells print nothing
                    try { var nt = nb.GetFormattedText(false); printsText = nt != null && !string.IsNullOrEmpty(nt.Text); }
                    catch { }
                    if (printsText || nb.BoundCellId != null) break;
                    end = c;
                }
            }
            if (end == rg.Column2) return false;
            // Rows and Column1 are kept; only Column2 moves out to end.
            run = new Sfs.Core.Matrix.MatrixRange(new Sfs.Core.Matrix.MatrixPos(rg.Row1, rg.Column1),
                new Sfs.Core.Matrix.MatrixPos(rg.Row2, end));
            return true;
        }

        static string ValueKind(Sfs.Runtime.Calculation.Values.RuntimeValue value, Sfs.Runtime.Calculation.Formatting.ValueFormat format)
        {
            // A number shown with a date format counts as a date; every other kind passes through
            // unchanged.
            string k = ValueKindOf(value);
            // A number shown with a date format counts as a date.
            return k == "number" && IsDateFormat(format) ? "date" : k;
        }

        internal static bool IsDateFormat(Sfs.Runtime.Calculation.Formatting.ValueFormat format)
        {
            string fs = null;
            try { fs = format == null ? null : format.Format; } catch { }
            // A null format, or one that cannot be read, is passed on as null.
            return ImportChecks.IsDateFormatString(fs);
        }
        static string ValueKindOf(Sfs.Runtime.Calculation.Values.RuntimeValue value)
        {
            Sfs.Core.Values.Variant v = value.AsVariant;
            // Enhanced values are unwrapped at most 8 levels deep, so a deeper chain is classified
            // at the eighth level.
            for (int i = 0; i < 8 && v.IsEnhancedValue; i++) v = v.AsEnhancedValue.Value;
            // The checks run in order, so a DateTime is reported as date before the numeric checks
            // are tried.
            if (v.IsUnset || v.IsEmpty) return "empty";
            if (v.IsBool) return "bool";
            if (v.IsDateTime) return "date";
            if (v.IsNumeric || v.IsDouble || v.IsInt32 || v.IsDecimal) return "number";
            if (v.IsString) return "text";
            return "other";
        }

        // True when every row or every column of the range is hidden.
        static bool RangeHidden(Sfs.Core.Matrix.MatrixRange rg, System.Collections.Generic.HashSet<int> hiddenRows, System.Collections.Generic.HashSet<int> hiddenCols)
        {
            // Both sets must be non-null. Rows 3 to 4 both hidden give true, even if every column
            // is visible.
            bool rows = true, cols = true;
            for (int r = rg.Row1; r <= rg.Row2 && rows; r++) if (!hiddenRows.Contains(r)) rows = false;
            for (int c = rg.Column1; c <= rg.Column2 && cols; c++) if (!hiddenCols.Contains(c)) cols = false;
            return rows || cols;
        }

        // Build the form layout standalone and ask it which rows/columns it would hide for this
        // return's values, and where the text of each laid-out matrix cell is placed.
        static void EvaluateVisibility(IForm form, Sfs.Runtime.Presentation.ISheetPresentation sp,
            int record, System.Collections.Generic.List<string> warnings,
            out System.Collections.Generic.HashSet<int> hiddenRows,
            out System.Collections.Generic.HashSet<int> hiddenCols,
            out System.Collections.Generic.Dictionary<long, double[]> textBoxes)
        {
            // The outs stay null when the layout pass fails. The row and column sets can be filled
            // while textBoxes stays null, so callers must handle each null on its own.
            hiddenRows = null; hiddenCols = null; textBoxes = null;
            try
            {
                var sheetEntity = System.Linq.Enumerable.FirstOrDefault(form.Sheets,
                    x => string.Equals(x.Name, sp.Name, StringComparison.OrdinalIgnoreCase));
                var cursorProvider = new Sfs.Runtime.Presentation.Layout.SheetSectionCursorProvider();
                var calc = new BoundCalcAdaptor(new Sfs.Runtime.UI.ViewModel.Sheet.FormLevelCalcModelAdaptor(form), form, sheetEntity);
                try
                {
                // Uses PrintFormatting with no redaction; otherwise the setup matches the render
                // path.
                using (Sfs.Runtime.Presentation.Layout.ISheetLayout layout = new Sfs.Runtime.Presentation.Layout.SheetLayout(sp, calc, PrintFormatting, cursorProvider, null, null))
                {
                    var sheetLayout = (Sfs.Runtime.Presentation.Layout.SheetLayout)layout;
                    layout.ShowHiddenRowsAndColumns = false;
                    Sfs.Core.Layout.Dimension w = sp.Width, h = sp.Height;
                    if (!w.Valid || w.FullPrecision <= 0 || !h.Valid || h.FullPrecision <= 0) GridExtent(sp, out w, out h);
                    ((Sfs.Core.Layout.ViewLayout)layout).SetViewportMapping(Sfs.Core.Layout.ViewportMapping.Create(
                        new Sfs.Core.Layout.RectDimension(Sfs.Core.Layout.Dimension.Zero, Sfs.Core.Layout.Dimension.Zero, w, h), 96, 96));
                    layout.Refresh();
                    // Hidden-row/column visibility and text-box presence follow the selected record.
                    if (record > 0 && SelectSectionRecord(sp, cursorProvider, record, new System.Collections.Generic.List<string>()).Count > 0)
                        layout.Refresh();

                    Sfs.Core.Matrix.MatrixRange sl = sp.SheetLimit;
                    var rows = new System.Collections.Generic.HashSet<int>();
                    var cols = new System.Collections.Generic.HashSet<int>();
                    // SheetLimit bounds are inclusive. A row or column is recorded when the layout
                    // reports it not visible.
                    for (int r = sl.Row1; r <= sl.Row2; r++) if (!sheetLayout.IsRowVisible(r)) rows.Add(r);
                    for (int c = sl.Column1; c <= sl.Column2; c++) if (!sheetLayout.IsColVisible(c)) cols.Add(c);
                    hiddenRows = rows; hiddenCols = cols;

                    try
                    {
                        var boxes = new System.Collections.Generic.Dictionary<long, double[]>();
                        foreach (Sfs.Runtime.Presentation.Layout.LayedOutCell lc in layout.NonTrivialVisibleCells)
                        {
                            var lm = lc as Sfs.Runtime.Presentation.Layout.LayedOutMatrixCell;
                            if (lm == null || !lm.HasText) continue;
                            Sfs.Core.Layout.RectDimension cell = lm.ModelDimensions, tr = lm.ModelTextRect;
                            if (cell == null || tr == null || !tr.Left.Valid || !tr.Width.Valid || !cell.Left.Valid) continue;
                            // Keyed by the top-left of the cell's range, with values from In: text
                            // left and top relative to the cell, then text width and height. A
                            // later cell with the same key overwrites an earlier one.
                            boxes[PosKey(lm.Range.Row1, lm.Range.Column1)] = new double[] {
                                In(tr.Left) - In(cell.Left), In(tr.Top) - In(cell.Top), In(tr.Width), In(tr.Height)};
                        }
                        textBoxes = boxes;
                    }
                    catch (Exception bte) { warnings.Add("text boxes not available: " + bte.GetType().Name + ": " + bte.Message); }
                }
                }
                finally { calc.Dispose(); }
            }
            catch (Exception vex) { warnings.Add("row/column visibility not evaluated (format flags only): " + vex.GetType().Name + ": " + vex.Message); }
        }

        // Formatting used for the standalone visibility pass: the engine's Number/Date/Error/Default
        // rules wrapped for check boxes, or the default formatting when the engine cannot be built.
        static Sfs.Runtime.Calculation.Formatting.IValueFormattingServices PrintFormatting
        {
            get
            {
                // Built on first use and then kept in _printFormatting. Unlike the render path,
                // the fallback here is also wrapped in CheckBoxFormatting.
                if (_printFormatting == null)
                {
                    try { _printFormatting = new CheckBoxFormatting(new Sfs.Runtime.Calculation.Formatting.ValueFormattingServices(CreateMaxFormattingEngine())); }
                    catch { _printFormatting = new CheckBoxFormatting(new Sfs.Runtime.UI.ViewModel.Sheet.DefaultValueFormattingServices()); }
                }
                return _printFormatting;
            }
        }
        static Sfs.Runtime.Calculation.Formatting.IFormattingEngine CreateMaxFormattingEngine()
        {
            // Defines four rules. Default refers to the Number, Date and Error rules by name.
            var fmtEngine = new Sfs.Runtime.Calculation.Formatting.FormattingEngine();
            fmtEngine.DefineRule("Error", "[E?[#Value!?\"#VALUE!\",#Div/0!?\"#DIV/0!\",#Ref!?\"#REF!\",#Name!?\"#NAME?\",#Num!?\"#NUM!\",#N/A?\"#N/A\"]]");
            fmtEngine.DefineRule("Number", "[N?'0']");
            fmtEngine.DefineRule("Date", "[D?'MMM dd, yyyy']");
            fmtEngine.DefineRule("Default", "[Number?_,Date?_,Error?_,_?_]");
            return fmtEngine;
        }

        // ---- Private data display rules (--redact) --------------------------------------------------
        // Values are changed on the working copy of the form at display time:
        //   - social security values                  -> masked silhouette
        //   - other private values                    -> blank
        //   - formulas that reference DATEBIRTH        -> blank
        static int RedactPrivateCells(Sfs.Runtime.Presentation.ISheetPresentation sp,
            Sfs.Runtime.Presentation.ICalcModelAdaptor calc, System.Collections.Generic.List<string> warns)
        {
            // Counts the cells changed on the working copy. Both spreadsheet cells and any
            // positioned cells are covered.
            int n = 0;
            System.Collections.Generic.IEnumerable<Sfs.Runtime.Presentation.ICellPresentation> all =
                System.Linq.Enumerable.Cast<Sfs.Runtime.Presentation.ICellPresentation>(sp.SpreadsheetCells.Items);
            if (sp.PositionedCells != null)
                all = System.Linq.Enumerable.Concat(all,
                    System.Linq.Enumerable.Cast<Sfs.Runtime.Presentation.ICellPresentation>(sp.PositionedCells));
            foreach (Sfs.Runtime.Presentation.ICellPresentation p in all)
            {
                Sfs.Runtime.Presentation.PrivateDataType pd;
                // A cell whose PrivateData cannot be read is skipped.
                try { pd = p.PrivateData; } catch { continue; }
                if (p.BoundCellId == null) continue; // decoration
                if (pd == Sfs.Runtime.Presentation.PrivateDataType.None)
                {
                    // Only cells whose formula references DATEBIRTH are nulled; fail closed if one
                    // cannot be checked.
                    try
                    {
                        Sfs.Runtime.Structure.Forms.ICell fc;
                        calc.ResolveBackingCell(p.BoundCellId, out fc);
                        // A cell is blanked only when it has a formula whose unparsed text
                        // contains DATEBIRTH, ignoring case, and its value is not a bool and
                        // displays as non-empty. Bool values such as check boxes are kept.
                        if (fc != null && fc.HasFormula && (SafeUnparse(fc) ?? "").IndexOf("DATEBIRTH",
                                StringComparison.OrdinalIgnoreCase) >= 0 && !IsBoolValue(fc.Value) && !string.IsNullOrEmpty(ToDisplay(fc.Value)))
                        { fc.Value = Sfs.Runtime.Calculation.Values.RuntimeValue.Empty; n++; }
                    }
                    catch (Exception ex) { throw new InvalidOperationException(
                        "redact failed for a value derived from a date of birth: "
                        + ex.GetType().Name + ": " + ex.Message + "; no PDF produced"); }
                    // Any failure above throws, which stops the render before a PDF exists.
                    continue;
                }
                try
                {
                    Sfs.Runtime.Structure.Forms.ICell c;
                    calc.ResolveBackingCell(p.BoundCellId, out c);
                    if (c == null) continue;
                    // Values that already display as empty are left alone and not counted.
                    string val = ToDisplay(c.Value);
                    if (string.IsNullOrEmpty(val)) continue;
                    // Null or mask the working copy's cell so this cell's render prints no real value.
                    string masked = pd == Sfs.Runtime.Presentation.PrivateDataType.SocialSecurityNumber
                        ? (MaskId(val) ?? "")
                        : "";
                    c.Value = masked.Length == 0
                        ? Sfs.Runtime.Calculation.Values.RuntimeValue.Empty
                        : Sfs.Runtime.Calculation.Values.RuntimeValue.Create(masked);
                    n++;
                }
                catch (Exception ex)
                {
                    throw new InvalidOperationException("redact failed for a private cell (" + pd + "): "
                        + ex.GetType().Name + ": " + ex.Message + "; no PDF produced");
                }
            }
            return n;
        }

        internal static string MaskId(string v)
        {
            // SsnRx is tried before EinRx. The first capture group of whichever matches is
            // appended after a fixed mask prefix. An empty input, or one neither pattern matches,
            // gives null.
            if (string.IsNullOrEmpty(v)) return null;
            var m = SsnRx.Match(v);
            if (m.Success) return "***-**-" + m.Groups[1].Value;
            m = EinRx.Match(v);
            if (m.Success) return "**-***" + m.Groups[1].Value;
            return null;
        }

        static bool IsBoolValue(Sfs.Runtime.Calculation.Values.RuntimeValue v)
        {
            Sfs.Core.Values.Variant x = v.AsVariant;
            // Unwraps enhanced values the same way ValueKindOf does.
            for (int i = 0; i < 8 && x.IsEnhancedValue; i++) x = x.AsEnhancedValue.Value;
            return x.IsBool;
        }

        private static void AssertRedacted(Sfs.Runtime.Presentation.Layout.ISheetLayout layout)
        {
            // Only private, bound cells with text are checked. Cells whose PrivateData cannot be
            // read are treated as not private.
            foreach (Sfs.Runtime.Presentation.Layout.LayedOutCell lc in layout.NonTrivialVisibleCells)
            {
                Sfs.Runtime.Presentation.PrivateDataType pd;
                try { pd = lc.CellPresentation == null ? Sfs.Runtime.Presentation.PrivateDataType.None : lc.CellPresentation.PrivateData; }
                catch { pd = Sfs.Runtime.Presentation.PrivateDataType.None; }
                if (pd == Sfs.Runtime.Presentation.PrivateDataType.None || !lc.HasText || lc.CellPresentation.BoundCellId == null)
                    continue;
                string t = (lc.FormattedText.Text ?? "");
                // Trimmed text must be empty or match MaskedRx; anything else throws, and no PDF
                // is produced.
                if (t.Trim().Length > 0 && !MaskedRx.IsMatch(t.Trim()))
                    throw new InvalidOperationException("redact failed: a private " + pd + " cell would still print a value; no PDF produced");
            }
        }
    }
}
