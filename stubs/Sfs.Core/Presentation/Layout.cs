// Stand-in of ATX's sheet layout: the visible rows and columns of a sheet and where each cell and its text sit.
using System;
using System.Collections.Generic;
using System.Linq;
using Sfs.Core.Layout;
using Sfs.Core.Matrix;
using Sfs.Core.Values;
using Sfs.Runtime.Calculation.Formatting;
using Sfs.Runtime.Structure.Forms;
using Sfs.Runtime.UniformIds;

namespace Sfs.Runtime.Presentation.Layout
{
    public sealed class SheetSectionCursor
    {
        public int RecordCount { get; set; }
        /// <summary>The 1-based record the section shows; 0 while it has none.</summary>
        public int ActiveSectionPos { get; set; }
    }

    /// <summary>One cursor per record name, shared by the layouts that use the provider.</summary>
    public sealed class SheetSectionCursorProvider
    {
        private readonly Dictionary<string, SheetSectionCursor> _cursors = new Dictionary<string, SheetSectionCursor>(StringComparer.OrdinalIgnoreCase);

        public SheetSectionCursor GetCursor(string activeRecordName)
        {
            SheetSectionCursor cursor;
            if (!_cursors.TryGetValue(activeRecordName, out cursor)) _cursors[activeRecordName] = cursor = new SheetSectionCursor();
            return cursor;
        }
    }

    public class LayedOutCell
    {
        public ICell BoundCell { get; protected set; }
        public bool HasText { get; protected set; }
        public ICellPresentation CellPresentation { get; protected set; }
        public FormattedValue FormattedText { get; protected set; }
    }

    public sealed class LayedOutMatrixCell : LayedOutCell
    {
        internal LayedOutMatrixCell(IMatrixCellPresentation presentation, MatrixRange range, ICell cell, FormattedValue text,
            RectDimension dimensions, RectDimension textRect)
        {
            CellPresentation = presentation;
            Range = range;
            BoundCell = cell;
            FormattedText = text;
            HasText = !string.IsNullOrEmpty(text.Text);
            ModelDimensions = dimensions;
            ModelTextRect = textRect;
        }

        /// <summary>The cell's rect in model inches (twips); hidden rows and columns take no room.</summary>
        public RectDimension ModelDimensions { get; private set; }
        /// <summary>The box of the cell's text in model inches; null when it has none.</summary>
        public RectDimension ModelTextRect { get; private set; }
        public MatrixRange Range { get; private set; }
    }

    public interface ISheetLayout : IDisposable
    {
        bool ShowHiddenRowsAndColumns { get; set; }
        void Refresh();
        IEnumerable<LayedOutCell> NonTrivialVisibleCells { get; }
        ViewportMapping ViewportMapping { get; }
    }

    public sealed class SheetLayout : ViewLayout, ISheetLayout
    {
        private static readonly FormattedValue NoText = new FormattedValue("", null);
        private readonly ICalcModelAdaptor _calc;
        private readonly IValueFormattingServices _formatting;
        private readonly SheetSectionCursorProvider _cursors;
        private readonly Dictionary<int, int> _rowTop = new Dictionary<int, int>();
        private readonly Dictionary<int, int> _colLeft = new Dictionary<int, int>();
        private readonly HashSet<int> _hiddenRows = new HashSet<int>();
        private readonly HashSet<int> _hiddenCols = new HashSet<int>();
        private readonly List<LayedOutMatrixCell> _cells = new List<LayedOutMatrixCell>();

        public SheetLayout(ISheetPresentation sheet, ICalcModelAdaptor calc, IValueFormattingServices formatting,
            SheetSectionCursorProvider cursors, object options, object services)
        {
            Sheet = sheet;
            _calc = calc;
            _formatting = formatting;
            _cursors = cursors;
        }

        internal ISheetPresentation Sheet { get; }
        internal IEnumerable<LayedOutMatrixCell> Cells { get { return _cells; } }
        public bool ShowHiddenRowsAndColumns { get; set; }
        public IEnumerable<LayedOutCell> NonTrivialVisibleCells { get { return _cells; } }

        public bool IsRowVisible(int row) { return row >= Sheet.SheetLimit.Row1 && row <= Sheet.SheetLimit.Row2 && !_hiddenRows.Contains(row); }
        public bool IsColVisible(int column) { return column >= Sheet.SheetLimit.Column1 && column <= Sheet.SheetLimit.Column2 && !_hiddenCols.Contains(column); }

        public void Refresh()
        {
            foreach (var section in Sheet.ExpandableSections.Items)
            {
                var cursor = _cursors.GetCursor(section.ActiveRecordName);
                ICell array;
                _calc.ResolveActiveModelCell(section.BoundArray, out array);
                var rows = array == null ? null : array.Value.AsVariant.AsArray as IHasRowsAndColumns;
                cursor.RecordCount = rows == null ? 0 : rows.NumRows;
                cursor.ActiveSectionPos = Math.Min(Math.Max(cursor.ActiveSectionPos, 1), cursor.RecordCount);
            }

            var limit = Sheet.SheetLimit;
            var rowFormats = new Dictionary<int, RowFormat>();
            foreach (var span in Sheet.RowFormats.Spans)
                for (int r = span.Start; r < span.Start + span.Length; r++) rowFormats[r] = span.Value;
            var colFormats = new Dictionary<int, ColFormat>();
            foreach (var span in Sheet.ColFormats.Spans)
                for (int c = span.Start; c < span.Start + span.Length; c++) colFormats[c] = span.Value;
            Func<int, RowFormat> rowFormat = r => rowFormats.ContainsKey(r) ? rowFormats[r] : RowFormat.Default;
            Func<int, ColFormat> colFormat = c => colFormats.ContainsKey(c) ? colFormats[c] : ColFormat.Default;
            Edges(limit.Row1, limit.Row2, _rowTop, _hiddenRows, r => rowFormat(r).Height.FullPrecision,
                r => rowFormat(r).Hidden || Sheet.RowRules.TryGetValue(r, out var rule) && RuleHolds(rule));
            Edges(limit.Column1, limit.Column2, _colLeft, _hiddenCols, c => colFormat(c).Width.FullPrecision, c => colFormat(c).Hidden);

            _cells.Clear();
            var byPos = Sheet.SpreadsheetCells.Items.ToDictionary(p => p.CellPosition);
            foreach (var p in Sheet.SpreadsheetCells.Items)
            {
                if (p.IsMerged && !p.IsMergedHead) continue;
                var range = p.IsMerged ? p.MergedRange : new MatrixRange(p.CellPosition);
                if (!Enumerable.Range(range.Row1, range.Row2 - range.Row1 + 1).Any(IsRowVisible)
                    || !Enumerable.Range(range.Column1, range.Column2 - range.Column1 + 1).Any(IsColVisible)) continue;
                ICell cell = null;
                Variant value = null;
                FormattedValue text;
                if (p.BoundCellId != null)
                {
                    _calc.ResolveBackingCell(p.BoundCellId, out cell);
                    value = cell == null ? Variant.Empty : cell.Value.AsVariant;
                    text = _calc.GetCellValueAsText(p.ValueFormat, _formatting, value);
                }
                else text = p.GetFormattedText(false);
                bool hasText = text != null && !string.IsNullOrEmpty(text.Text);
                if (!hasText && p.BoundCellId == null && p.CellFormat.PatternStyle == CellPatternStyle.None) continue;
                var rect = RangeRect(range);
                _cells.Add(new LayedOutMatrixCell(p, range, cell, text ?? NoText, rect,
                    hasText ? TextRect(p, range, rect, text.Text, value, byPos) : null));
            }
        }

        /// <summary>The rect of a range over the laid-out rows and columns, clipped to the sheet limit.</summary>
        internal RectDimension RangeRect(MatrixRange range)
        {
            var limit = Sheet.SheetLimit;
            int x1 = _colLeft[Clip(range.Column1, limit.Column1, limit.Column2 + 1)], x2 = _colLeft[Clip(range.Column2 + 1, limit.Column1, limit.Column2 + 1)];
            int y1 = _rowTop[Clip(range.Row1, limit.Row1, limit.Row2 + 1)], y2 = _rowTop[Clip(range.Row2 + 1, limit.Row1, limit.Row2 + 1)];
            return new RectDimension(Dimension.FromFullPrecision(x1), Dimension.FromFullPrecision(y1),
                Dimension.FromFullPrecision(x2 - x1), Dimension.FromFullPrecision(y2 - y1));
        }

        static int Clip(int v, int min, int max) { return Math.Min(Math.Max(v, min), max); }

        /// <summary>Start offsets of each index (and of the one past the last); hidden indexes take no room.</summary>
        void Edges(int first, int last, Dictionary<int, int> start, HashSet<int> hiddenSet, Func<int, int> size, Func<int, bool> hidden)
        {
            start.Clear();
            hiddenSet.Clear();
            int at = 0;
            for (int i = first; i <= last; i++)
            {
                start[i] = at;
                if (!ShowHiddenRowsAndColumns && hidden(i)) hiddenSet.Add(i);
                else at += size(i);
            }
            start[last + 1] = at;
        }

        bool RuleHolds(string ruleCell)
        {
            ICell cell;
            _calc.ResolveActiveModelCell(new NamedUniformId(ruleCell), out cell);
            return cell != null && cell.Value.AsVariant.AsBool;
        }

        RectDimension TextRect(IMatrixCellPresentation p, MatrixRange range, RectDimension cell, string text, Variant value,
            Dictionary<MatrixPos, IMatrixCellPresentation> byPos)
        {
            var font = p.TextFormat;
            double sizePt = font.Size.Inches * 72;
            int width = Dimension.FromPoints(TextMetrics.Width(text, font)).FullPrecision;
            int height = Dimension.FromPoints(sizePt * TextMetrics.LineHeight).FullPrecision;
            int pad = Dimension.FromPoints(2).FullPrecision;
            int left = cell.Left.FullPrecision, right = left + cell.Width.FullPrecision;
            int x;
            switch (Alignment(p, value))
            {
                case CellHorizontalAlignment.Right: x = right - pad - width; break;
                case CellHorizontalAlignment.Center: x = (left + right - width) / 2; break;
                case CellHorizontalAlignment.CenterAcrossCells: x = (left + _colLeft[AcrossEnd(range, byPos) + 1] - width) / 2; break;
                default: x = left + pad; break;
            }
            int top = cell.Top.FullPrecision, bottom = top + cell.Height.FullPrecision, vpad = Dimension.FromPoints(1).FullPrecision;
            int y = p.CellFormat.VerticalAlignment == CellVerticalAlignment.Top ? top + vpad
                : p.CellFormat.VerticalAlignment == CellVerticalAlignment.Center ? (top + bottom - height) / 2
                : bottom - vpad - height;
            return new RectDimension(Dimension.FromFullPrecision(x), Dimension.FromFullPrecision(y),
                Dimension.FromFullPrecision(width), Dimension.FromFullPrecision(height));
        }

        /// <summary>General alignment puts numbers and dates right, check marks in the centre, text left.</summary>
        static CellHorizontalAlignment Alignment(IMatrixCellPresentation p, Variant value)
        {
            var align = p.CellFormat.HorizontalAlignment;
            if (align != CellHorizontalAlignment.General || value == null) return align == CellHorizontalAlignment.General ? CellHorizontalAlignment.Left : align;
            return value.IsNumeric || value.IsDateTime ? CellHorizontalAlignment.Right
                : value.IsBool ? CellHorizontalAlignment.Center : CellHorizontalAlignment.Left;
        }

        /// <summary>The last column of the run of empty cells that follow a range on its row.</summary>
        int AcrossEnd(MatrixRange range, Dictionary<MatrixPos, IMatrixCellPresentation> byPos)
        {
            int end = range.Column2;
            for (int c = end + 1; c <= Sheet.SheetLimit.Column2; c++)
            {
                IMatrixCellPresentation next;
                if (byPos.TryGetValue(new MatrixPos(range.Row1, c), out next) && (next.IsMerged || next.BoundCellId != null
                    || !string.IsNullOrEmpty(next.GetFormattedText(false)?.Text))) break;
                end = c;
            }
            return end;
        }

        public void Dispose() { }
    }
}
