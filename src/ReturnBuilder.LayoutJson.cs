/*
 * Reads a stored form master and turns its layout and bound cells into Newtonsoft JSON objects and
 * plain lists. A master is found by name through GetStoredMaster, which tries the active
 * repository, then the original masters, then a formset holding a form of that name. LayoutSheets
 * and DescribeForm build on that lookup. CellJson builds one object per cell presentation,
 * resolving the bound cell and adding its value, formula and, for REFLECT formulas, the listed
 * rows from ReflectRecords. The small static helpers turn fonts, borders, colours and dimensions
 * in inches into JSON, rounded to four decimals.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Sfs.Core.Matrix;
using Sfs.Core.Values;
using Sfs.Core.Layout;
using Sfs.Core.Collections.Spans;
using Sfs.Runtime.Calculation.Values;
using Sfs.Runtime.Calculation.Values.Arrays;
using Sfs.Runtime.Calculation.Formatting;
using Sfs.Runtime.UniformIds;
using Sfs.Runtime.DepObjects;
using Sfs.Runtime.Modify;
using Sfs.Runtime.Structure;
using Sfs.Runtime.Structure.Forms;
using Sfs.Runtime.Structure.Forms.Masters;
using Sfs.Runtime.Structure.Forms.Designing;
using Sfs.Runtime.Structure.Forms.ActiveMasters;
using Sfs.Runtime.Structure.Forms.Active;
using Sfs.Runtime.Structure.Forms.Collections;
using Sfs.Runtime.Presentation;
using Sfs.Runtime.Storage;

namespace AtxBridge
{
    public sealed partial class ReturnBuilder
    {
        public ReturnBuilder(AtxHost host) { _host = host; }

        /// <summary>
        /// Sums the sizes of the visible rows and columns inside SheetLimit in full-precision
        /// units. Rows 1 to 3 with heights 10, 20 and 30 and row 2 hidden give a height of 40. A
        /// row or column with no span, or a null format, counts at the default size.
        /// </summary>
        static void GridExtent(ISheetPresentation sp, out Dimension width, out Dimension height)
        {
            var rowH = new Dictionary<int, RowFormat>();
            // Spans are flattened into a per-index map, so a later span covering the same index
            // overwrites an earlier one.
            foreach (var span in sp.RowFormats.Spans) for (int r = span.Start; r < span.Start + span.Length; r++) rowH[r] = span.Value;
            var colW = new Dictionary<int, ColFormat>();
            foreach (var span in sp.ColFormats.Spans) for (int c = span.Start; c < span.Start + span.Length; c++) colW[c] = span.Value;
            int h = 0, w = 0;
            for (int r = sp.SheetLimit.Row1; r <= sp.SheetLimit.Row2; r++) { RowFormat f; if (!rowH.TryGetValue(r, out f) || f == null) f = RowFormat.Default; if (!f.Hidden) h += f.Height.FullPrecision; }
            for (int c = sp.SheetLimit.Column1; c <= sp.SheetLimit.Column2; c++) { ColFormat f; if (!colW.TryGetValue(c, out f) || f == null) f = ColFormat.Default; if (!f.Hidden) w += f.Width.FullPrecision; }
            width = Dimension.FromFullPrecision(w); height = Dimension.FromFullPrecision(h);
        }

        /// <summary>
        /// Gives the master's sheet names ordered by sheet Index. It throws when no stored master
        /// matches, and returns an empty list when the master has no form presentation.
        /// </summary>
        public List<string> LayoutSheets(string masterName)
        {
            var loaded = new List<string>();
            int instance; var baseName = SplitInstance(masterName, out instance);
            // When name resolution yields null, the base name with its instance part split off is
            // used as it stands.
            var mname = ResolveMasterName(baseName, loaded) ?? baseName;
            var sm = GetStoredMaster(mname, null);
            if (sm == null) throw new InvalidOperationException("form master '" + mname + "' not found");
            var fp = sm.LoadFormPresentation();
            if (fp == null) return new List<string>();
            return fp.Sheets.Items.OrderBy(s => s.Index).Select(s => s.Name).ToList();
        }

        /// <summary>The stored master by name: first by the exact id (the active one), then every id of that name in turn, highest version first and no version last, since the versions of one master hold different cells and names and a random pick could open the wrong one. Last, through a formset holding the form of that name.</summary>
        IStoredFormMaster GetStoredMaster(string name, FormMasterId exact)
        {
            var repo = _host.MasterRepository;
            var ids = new List<FormMasterId>();
            if (exact != null) ids.Add(exact);
            List<FormMasterId> byName;
            // A failure while enumerating the ids counts as no match by name, so the lookup can
            // still fall through to the formset.
            try { byName = repo.MasterIds.Where(id => string.Equals(id.Name, name, StringComparison.OrdinalIgnoreCase)).OrderByDescending(id => id.Version ?? -1).ToList(); }
            catch { byName = new List<FormMasterId>(); }
            // The exact id is already first in the list, so it is dropped here to avoid trying it
            // twice.
            ids.AddRange(byName.Where(id => exact == null || !id.Equals(exact)));
            foreach (var id in ids)
            {
                IStoredFormMaster m = null;
                try { m = repo.Masters.GetItem(id); } catch { }
                if (m != null) return m;
            }
            // Original masters are tried only after every id has failed in the active Masters
            // collection.
            foreach (var id in ids)
            {
                IStoredFormMaster m = null;
                try { m = repo.OriginalMasters.GetItem(id); } catch { }
                if (m != null) return m;
            }
            // The formset fallback runs only without an exact id. The recursive call passes the
            // form's MasterId, so it cannot reach this branch again.
            if (exact == null)
            {
                var fs = OpenReadOnly(null, name);
                // The formset is closed in the finally block, so it is closed even when a master
                // is returned from inside the try.
                try { var form = fs.Forms.FirstOrDefault(x => string.Equals(x.MasterName, name, StringComparison.OrdinalIgnoreCase)); if (form != null && form.MasterId != null) return GetStoredMaster(name, form.MasterId); }
                finally { try { fs.Close(); } catch { } }
            }
            return null;
        }

        public List<CellInfo> DescribeForm(string masterName) { return DescribeForm(masterName, null); }

        /// <summary>
        /// The filter is a case-insensitive substring match on either the cell name or the formula
        /// text. A null, empty or whitespace filter returns every cell.
        /// </summary>
        public List<CellInfo> DescribeForm(string masterName, string filter)
        {
            var all = DescribeFormAll(masterName);
            if (string.IsNullOrWhiteSpace(filter)) return all;
            return all.Where(c => (c.Name != null && c.Name.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0)
                               || (c.Formula != null && c.Formula.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0)).ToList();
        }

        /// <summary>
        /// Returns null for a grid cell with no text, binding, border or fill, so empty grid
        /// positions are skipped. A presentation with no grid position always yields an object. The
        /// bound and named counters are incremented by reference, once per bound cell and once per
        /// bound cell with a name.
        /// </summary>
        static JObject CellJson(ICellPresentation p, IForm form, ISheet sheet, MatrixPos? gridPos, int colBase, int rowBase, ref int bound, ref int named)
        {
            string text = null; JArray runs = null;
            try { var ft = p.GetFormattedText(false); if (ft != null && !string.IsNullOrEmpty(ft.Text)) { text = ft.Text; runs = Runs(ft.Formatting); } } catch { }
            ICell cell = null; string id = null;
            try
            {
                if (p.BoundCellId != null)
                {
                    id = p.BoundCellId.ToCanonicalString();
                    if (form != null)
                    {
                        var resolved = ((INavigableByUniformId)form).ResolveId(p.BoundCellId);
                        cell = resolved as ICell;
                        var nref = resolved as INamedReference;
                        // An id that resolves to a named reference rather than a cell is looked up
                        // again through the name.
                        if (cell == null && nref != null) cell = form.GetCellByName(nref.Name);
                    }
                }
            }
            catch { }
            // The cell at the grid position is used only for a bound presentation whose id did not
            // resolve. Unbound cells get no bound block.
            if (cell == null && gridPos.HasValue && sheet != null && id != null)
            {
                try { cell = sheet.Cell(gridPos.Value.Row, gridPos.Value.Column); } catch { }
            }
            ICellFormat cf = null;
            try { cf = p.CellFormat; } catch { }
            bool hasBorder = cf != null && (HasBorder(cf.TopBorder) || HasBorder(cf.LeftBorder) || HasBorder(cf.BottomBorder) || HasBorder(cf.RightBorder));
            bool hasFill = cf != null && cf.PatternStyle != CellPatternStyle.None;
            if (text == null && id == null && !hasBorder && !hasFill && gridPos.HasValue) return null;
            var jo = new JObject();
            if (text != null) { jo["text"] = text; jo["runs"] = runs; }
            try { if (p.TextFormat != null) jo["font"] = Font(p.TextFormat); } catch { }
            if (cf != null)
            {
                jo["align"] = cf.HorizontalAlignment.ToString();
                jo["valign"] = WpfEnumName(cf, "VerticalAlignment");
                if (cf.WordWrap) jo["wrap"] = true;
                if (hasFill) jo["fill"] = new JObject { { "pattern", cf.PatternStyle.ToString() }, { "bg", Html(cf.PatternBackgroundColor) }, { "fg", Html(cf.PatternForegroundColor) } };
                if (hasBorder) jo["border"] = new JObject { { "top", Border(cf.TopBorder) }, { "left", Border(cf.LeftBorder) }, { "bottom", Border(cf.BottomBorder) }, { "right", Border(cf.RightBorder) } };
            }
            try { jo["lock"] = p.LockState.ToString(); } catch { }
            try { if (p.TabOrder > 0) jo["tab"] = p.TabOrder; } catch { }
            try { if (p.PrivateData != PrivateDataType.None) jo["private"] = p.PrivateData.ToString(); } catch { }
            try { jo["hint"] = p.PresentationTypeHint.ToString(); } catch { }
            if (id != null)
            {
                bound++;
                var b = new JObject { { "id", id } };
                if (cell != null)
                {
                    string name = null;
                    try { name = cell.GetCellName(); } catch { }
                    if (!string.IsNullOrEmpty(name)) { b["name"] = name; named++; }
                    // Addresses are relative to the given bases. With cell.Row 7 and rowBase 3,
                    // the row part is 5.
                    try { b["cell"] = (cell.Sheet != null ? cell.Sheet.Name + "!" : "") + ColLetters(cell.Col - colBase) + (cell.Row - rowBase + 1); } catch { }
                    try { b["hasFormula"] = cell.HasFormula; if (cell.HasFormula) b["formula"] = SafeUnparse(cell); } catch { }
                    try { b["value"] = ToDisplay(cell.Value); } catch { }
                    try { b["kind"] = ValueKind(cell.Value, p.ValueFormat); } catch { }
                    try
                    {
                        Variant v = cell.Value.AsVariant;
                        // Enhanced values are unwrapped at most eight times. A value still wrapped
                        // after that is formatted as it stands.
                        for (int i = 0; i < 8 && v.IsEnhancedValue; i++) v = v.AsEnhancedValue.Value;
                        var fv = PrintFormatting.FormatValue(p.ValueFormat, v);
                        b["display"] = fv == null ? null : fv.Text;
                    }
                    catch { }
                    try { var entered = ToDisplay(cell.EnteredValue); if (!string.IsNullOrEmpty(entered)) b["entered"] = entered; } catch { }
                    try { var recs = ReflectRecords(cell, p.ValueFormat); if (recs != null) b["records"] = recs; } catch { }
                }
                // A bound value, display text or entered text that MaskId recognises marks the
                // cell private, unless the presentation already set a private type.
                if (jo["private"] == null && new[] { "value", "display", "entered" }.Any(k => b[k] != null && b[k].Type == JTokenType.String && MaskId((string)b[k]) != null))
                    jo["private"] = PrivateDataType.Private.ToString();
                jo["bound"] = b;
            }
            return jo;
        }

        // The rows of the REFLECT array behind a reference cell: {source, shown, count, values, display, private?}, so the list itself is given rather than the range's name; values are raw (private marks ids to mask), display follows the cell's format.
        static JObject ReflectRecords(ICell cell, Sfs.Runtime.Calculation.Formatting.ValueFormat valueFormat)
        {
            // Gives null at each step that cannot be followed: no formula, a formula that does not
            // match ReflectRx, an unknown sheet or cell, a source that is not an array, or a
            // conversion that was truncated.
            if (cell == null || !cell.HasFormula) return null;
            var m = ReflectRx.Match(SafeUnparse(cell) ?? ""); if (!m.Success) return null;
            // The sheet name comes from group 1 when it matched; otherwise group 2, trimmed, is
            // used.
            var sheetName = m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value.Trim();
            // Column letters are upper-cased before the row part is appended, so the lookup does
            // not depend on the case of the formula text.
            var addr = m.Groups[3].Value.ToUpperInvariant() + m.Groups[4].Value;
            var form = cell.Sheet.Form;
            var sheet = form.Sheets.FirstOrDefault(x => string.Equals(x.Name, sheetName, StringComparison.OrdinalIgnoreCase)); if (sheet == null) return null;
            var src = sheet.Cell(addr); if (src == null) return null;
            Variant v = src.Value.AsVariant;
            for (int i = 0; i < 8 && v.IsEnhancedValue; i++) v = v.AsEnhancedValue.Value;
            if (!(v.IsCellDataArray() || v.IsValueArray() || v.IsArrayRef())) return null;
            bool truncated = false; IValueArray arr = Sfs.Runtime.Calculation.Values.RuntimeValueProxy.ConvertToValueArray(v, ref truncated); if (arr == null || truncated) return null;
            var ctx = ((Sfs.Runtime.Structure.Forms.Active.IActiveFormsetElement)form).Formset;
            var values = new JArray(); var disp = new JArray();
            // Only the first column is read, with rows indexed from 1. A three-row array yields
            // positions (1,1), (2,1) and (3,1).
            for (int r = 1; r <= arr.NumRows; r++)
            {
                Variant cv = arr.GetItem(new MatrixPos(r, 1));
                // A failed resolve leaves the raw array item to be unwrapped and written.
                try { cv = Sfs.Runtime.Calculation.Reference.CalculationContextExtensions.DeepResolveToValue(ctx, cv); } catch { }
                for (int i = 0; i < 8 && cv.IsEnhancedValue; i++) cv = cv.AsEnhancedValue.Value;
                string s = "";
                // Empty or unset values, and values that fail to convert, are written as an empty
                // string. Other values use invariant culture, so numbers do not depend on the
                // machine's locale.
                try { if (!cv.IsEmpty && !cv.IsUnset) { var o = cv.AsObject; s = o == null ? "" : Convert.ToString(o, System.Globalization.CultureInfo.InvariantCulture); } } catch { }
                values.Add(s);
                string d = s;
                // When formatting fails or returns null, the display entry repeats the raw string,
                // so values and display always have the same length.
                try { var fv = PrintFormatting.FormatValue(valueFormat, cv); d = fv == null ? s : fv.Text; } catch { }
                disp.Add(d);
            }
            // "shown" is the number from group 5 of the formula, while "count" is the actual row
            // count of the array.
            var recs = new JObject { { "source", sheet.Name + "!" + addr }, { "shown", int.Parse(m.Groups[5].Value) }, { "count", arr.NumRows }, { "values", values }, { "display", disp } };
            if (values.Any(t => MaskId((string)t) != null)) recs["private"] = PrivateDataType.Private.ToString();
            return recs;
        }
        /// <summary>
        /// Builds one border object per run, adding the range text and rectangle produced by the
        /// caller's two callbacks. A null or borderless run is skipped, and a null sequence gives
        /// an empty array.
        /// </summary>
        static JArray BorderRuns(IEnumerable<Tuple<MatrixRange, ICellBorder>> runs, Func<MatrixRange, string> addr, Func<MatrixRange, JObject> rect)
        {
            var arr = new JArray();
            if (runs == null) return arr;
            foreach (var t in runs)
            {
                if (t == null || !HasBorder(t.Item2)) continue;
                var jo = Border(t.Item2); jo["range"] = addr(t.Item1); jo["rect"] = rect(t.Item1); arr.Add(jo);
            }
            return arr;
        }
        static JArray Runs(IFormatSpans<TextFormat> spans)
        {
            var arr = new JArray(); if (spans == null) return arr;
            // Default runs are kept: run indexes must match positions in the text, which the inherit rule on write relies on.
            foreach (var s in spans.Spans) { if (s == null || s.Value == null) continue; var f = Font(s.Value); f.AddFirst(new JProperty("length", s.Length)); f.AddFirst(new JProperty("start", s.Start)); arr.Add(f); }
            return arr;
        }
        static JObject Font(TextFormat f)
        {
            // The size is converted from inches to points at 72 per inch, so 0.125 in becomes 9.
            // An invalid size is written as 0.
            var jo = new JObject { { "family", f.Family }, { "sizePt", R(f.Size.Valid ? f.Size.Inches * 72.0 : 0) }, { "weight", f.Weight } };
            if (f.Italic) jo["italic"] = true;
            if (f.Underline) jo["underline"] = true;
            if (f.Strikethrough) jo["strike"] = true;
            // Stretch is written only when it is neither 0 nor 5.
            if (f.Stretch != 0 && f.Stretch != 5) jo["stretch"] = f.Stretch;
            jo["color"] = Html(f.TextColor);
            return jo;
        }
        /// <summary>
        /// A border counts only when its style is not None and its size is positive. Border returns
        /// null otherwise, which leaves that side null in the JSON.
        /// </summary>
        static bool HasBorder(ICellBorder b) { return b != null && b.Style != CellBorderStyle.None && b.Size > 0; }
        static JObject Border(ICellBorder b) { if (!HasBorder(b)) return null; return new JObject { { "style", b.Style.ToString() }, { "size", b.Size }, { "color", Html(b.Color) } }; }
        /// <summary>
        /// Reads the property by reflection and returns its ToString. A missing property or a
        /// failing getter gives null instead of an exception.
        /// </summary>
        static string WpfEnumName(object owner, string property)
        {
            try { var v = owner.GetType().GetProperty(property).GetValue(owner, null); return v == null ? null : v.ToString(); }
            catch { return null; }
        }

        static string Html(Sfs.Runtime.Presentation.Color c) { return c.Html; }
        static double In(Dimension d) { return d.Valid ? d.Inches : 0; }
        static double R(double v) { return Math.Round(v, 4); }
        static JObject Rect(double l, double t, double w, double h) { return new JObject { { "x", R(l) }, { "y", R(t) }, { "w", R(w) }, { "h", R(h) } }; }
        /// <summary>
        /// Gives null when the left or top edge is invalid. An invalid width or height becomes 0
        /// through In.
        /// </summary>
        static JObject Rect(RectDimension r) { return r == null || !r.Left.Valid || !r.Top.Valid ? null : Rect(In(r.Left), In(r.Top), In(r.Width), In(r.Height)); }
        static JObject Pt(PointDimension p) { return p == null || !p.X.Valid || !p.Y.Valid ? null : new JObject { { "x", R(In(p.X)) }, { "y", R(In(p.Y)) } }; }
        /// <summary>
        /// Row 7 with rowBase 3 gives row 5. The column part comes from ColLetters applied to the
        /// column offset.
        /// </summary>
        static string A1(MatrixPos p, int colBase, int rowBase) { return ColLetters(p.Column - colBase) + (p.Row - rowBase + 1); }
        /// <summary>
        /// Compares the first bytes with known image signatures and returns the matching MIME type.
        /// Input shorter than four bytes gives null, and unmatched input gives
        /// application/octet-stream.
        /// </summary>
        static string Mime(byte[] b)
        {
            if (b == null || b.Length < 4) return null;
            if (b[0] == 0x89 && b[1] == 0x50 && b[2] == 0x4E && b[3] == 0x47) return "image/png";
            if (b[0] == 0xFF && b[1] == 0xD8) return "image/jpeg";
            if (b[0] == 0x47 && b[1] == 0x49 && b[2] == 0x46) return "image/gif";
            if (b[0] == 0x42 && b[1] == 0x4D) return "image/bmp";
            if (b[0] == 0xD7 && b[1] == 0xCD && b[2] == 0xC6 && b[3] == 0x9A) return "image/x-wmf";
            if (b[0] == 0x01 && b[1] == 0x00 && b[2] == 0x00 && b[3] == 0x00) return "image/x-emf";
            if (b[0] == 0x3C) return "image/svg+xml";
            return "application/octet-stream";
        }

        /// <summary>
        /// An instance field, so its entries persist across calls on the same builder.
        /// </summary>
        readonly List<Tuple<CellWriteResult, ICellDataArray, MatrixPos>> _tableReads = new List<Tuple<CellWriteResult, ICellDataArray, MatrixPos>>();
    }
}
