// Stand-in of ATX's form presentation loader: the sheets' presentation read from a master JSON.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Sfs.Core.Collections.Spans;
using Sfs.Core.Colors;
using Sfs.Core.Layout;
using Sfs.Core.Matrix;
using Sfs.Runtime.Calculation.Formatting;
using Sfs.Runtime.Structure.Forms.Collections;
using Sfs.Runtime.UniformIds;

namespace Sfs.Runtime.Presentation.Configuration
{
    public static class FormPresentationLoader
    {
        /// <summary>The presentation of every sheet of a master JSON.</summary>
        public static IFormPresentation Load(JObject master)
        {
            var sheets = (master["sheets"] ?? new JArray()).Select((s, i) => LoadSheet((JObject)s, i)).OrderBy(s => s.Index);
            return new FormPresentation { Sheets = new ItemList<ISheetPresentation>(sheets) };
        }

        static SheetPresentation LoadSheet(JObject js, int position)
        {
            var sp = new SheetPresentation
            {
                Name = (string)js["name"],
                Index = (int?)js["index"] ?? position,
                SheetLimit = MatrixRange.Parse((string)js["limit"]),
            };

            var rows = new SortedDictionary<int, RowFormat>();
            RowFormat Row(int r)
            {
                RowFormat f;
                if (!rows.TryGetValue(r, out f)) rows[r] = f = new RowFormat { Height = RowFormat.Default.Height };
                return f;
            }
            var cols = new SortedDictionary<int, ColFormat>();
            ColFormat Col(int c)
            {
                ColFormat f;
                if (!cols.TryGetValue(c, out f)) cols[c] = f = new ColFormat { Width = ColFormat.Default.Width };
                return f;
            }
            foreach (var p in Props(js["rows"])) Row(int.Parse(p.Name)).Height = Dimension.FromInches((double)p.Value);
            foreach (var r in Tokens(js["hiddenRows"])) Row((int)r).Hidden = true;
            foreach (var p in Props(js["columns"])) Col(Column(p.Name)).Width = Dimension.FromInches((double)p.Value);
            foreach (var c in Tokens(js["hiddenColumns"])) Col(Column((string)c)).Hidden = true;
            var rowSpans = new FormatSpans<RowFormat>();
            foreach (var kv in rows) rowSpans.Add(kv.Key, 1, kv.Value);
            var colSpans = new FormatSpans<ColFormat>();
            foreach (var kv in cols) colSpans.Add(kv.Key, 1, kv.Value);
            sp.RowFormats = rowSpans;
            sp.ColFormats = colSpans;

            // Without a size the sheet is as large as its visible grid.
            var size = js["size"] as JArray;
            var limit = sp.SheetLimit;
            sp.Width = size != null ? Dimension.FromInches((double)size[0]) : Dimension.FromFullPrecision(
                Enumerable.Range(limit.Column1, limit.Column2 - limit.Column1 + 1).Select(c => cols.TryGetValue(c, out var f) ? f : ColFormat.Default).Where(f => !f.Hidden).Sum(f => f.Width.FullPrecision));
            sp.Height = size != null ? Dimension.FromInches((double)size[1]) : Dimension.FromFullPrecision(
                Enumerable.Range(limit.Row1, limit.Row2 - limit.Row1 + 1).Select(r => rows.TryGetValue(r, out var f) ? f : RowFormat.Default).Where(f => !f.Hidden).Sum(f => f.Height.FullPrecision));

            var merged = Tokens(js["merged"]).Select(m => MatrixRange.Parse((string)m)).ToList();
            sp.MergedRanges = merged;
            var cells = Props(js["entries"]).Select(p =>
            {
                var pos = MatrixPos.Parse(p.Name);
                return new MatrixCellPresentation(pos, (JObject)p.Value, merged.FirstOrDefault(m => m.Contains(pos)));
            }).ToList();
            sp.SpreadsheetCells = new ItemList<IMatrixCellPresentation>(cells);
            sp.PositionedCells = new List<IPositionedCellPresentation>();

            // Border edges of each cell (a merged range by its head), joined into runs along a row or column.
            var heads = cells.Where(c => !c.IsMerged || c.IsMergedHead).Select(c => Tuple.Create(c.IsMerged ? c.MergedRange : new MatrixRange(c.CellPosition), c.CellFormat)).ToList();
            sp.TopBorders = Runs(heads.SelectMany(h => Enumerable.Range(h.Item1.Column1, h.Item1.Column2 - h.Item1.Column1 + 1)
                .Select(c => Tuple.Create(new MatrixPos(h.Item1.Row1, c), h.Item2.TopBorder))), true);
            sp.BottomBorders = Runs(heads.SelectMany(h => Enumerable.Range(h.Item1.Column1, h.Item1.Column2 - h.Item1.Column1 + 1)
                .Select(c => Tuple.Create(new MatrixPos(h.Item1.Row2, c), h.Item2.BottomBorder))), true);
            sp.LeftBorders = Runs(heads.SelectMany(h => Enumerable.Range(h.Item1.Row1, h.Item1.Row2 - h.Item1.Row1 + 1)
                .Select(r => Tuple.Create(new MatrixPos(r, h.Item1.Column1), h.Item2.LeftBorder))), false);
            sp.RightBorders = Runs(heads.SelectMany(h => Enumerable.Range(h.Item1.Row1, h.Item1.Row2 - h.Item1.Row1 + 1)
                .Select(r => Tuple.Create(new MatrixPos(r, h.Item1.Column2), h.Item2.RightBorder))), false);

            sp.Graphics = Tokens(js["lines"]).Select(l => (IGraphic)new LineGraphic
            {
                From = new PointDimension(Dimension.FromInches((double)l["from"][0]), Dimension.FromInches((double)l["from"][1])),
                To = new PointDimension(Dimension.FromInches((double)l["to"][0]), Dimension.FromInches((double)l["to"][1])),
                Width = Dimension.FromPoints((double?)l["width"] ?? 1),
                Color = l["color"] == null ? Color.Black : ColorParser.Parse((string)l["color"]),
            }).ToList();

            sp.ExpandableSections = new ItemList<ISheetSection>(Tokens(js["sections"]).Select(s => new SheetSection
            {
                ActiveRecordName = (string)s["record"],
                BoundArray = new NamedUniformId((string)s["array"]),
                Start = (int)s["start"],
                Stride = (int?)s["stride"] ?? 1,
                SectionType = s["type"] == null ? SheetSectionType.SingleRecord : (SheetSectionType)Enum.Parse(typeof(SheetSectionType), (string)s["type"], true),
            }));
            sp.RowRules = Props(js["ruleRows"]).ToDictionary(p => int.Parse(p.Name), p => (string)p.Value);
            return sp;
        }

        static IEnumerable<JProperty> Props(JToken t) { return t == null ? Enumerable.Empty<JProperty>() : ((JObject)t).Properties(); }
        static IEnumerable<JToken> Tokens(JToken t) { return t == null ? Enumerable.Empty<JToken>() : t; }
        static int Column(string letters) { return MatrixPos.Parse(letters + "1").Column; }

        static List<Tuple<MatrixRange, ICellBorder>> Runs(IEnumerable<Tuple<MatrixPos, ICellBorder>> edges, bool alongRow)
        {
            var runs = new List<Tuple<MatrixRange, ICellBorder>>();
            MatrixPos start = default(MatrixPos), last = default(MatrixPos);
            ICellBorder border = null;
            foreach (var e in edges.Where(e => e.Item2 != null)
                .OrderBy(e => alongRow ? e.Item1.Row : e.Item1.Column).ThenBy(e => alongRow ? e.Item1.Column : e.Item1.Row))
            {
                var p = e.Item1;
                bool next = border != null && border.Equals(e.Item2) && (alongRow
                    ? p.Row == last.Row && p.Column == last.Column + 1
                    : p.Column == last.Column && p.Row == last.Row + 1);
                if (!next)
                {
                    if (border != null) runs.Add(Tuple.Create(new MatrixRange(start, last), border));
                    start = p;
                    border = e.Item2;
                }
                last = p;
            }
            if (border != null) runs.Add(Tuple.Create(new MatrixRange(start, last), border));
            return runs;
        }
    }

    sealed class FormPresentation : IFormPresentation
    {
        public IItems<ISheetPresentation> Sheets { get; set; }
    }

    sealed class SheetPresentation : ISheetPresentation
    {
        public string Name { get; set; }
        public int Index { get; set; }
        public MatrixRange SheetLimit { get; set; }
        public Dimension Width { get; set; }
        public Dimension Height { get; set; }
        public IFormatSpans<RowFormat> RowFormats { get; set; }
        public IFormatSpans<ColFormat> ColFormats { get; set; }
        public IItems<IMatrixCellPresentation> SpreadsheetCells { get; set; }
        public IEnumerable<IPositionedCellPresentation> PositionedCells { get; set; }
        public IEnumerable<IGraphic> Graphics { get; set; }
        public IEnumerable<MatrixRange> MergedRanges { get; set; }
        public IEnumerable<Tuple<MatrixRange, ICellBorder>> TopBorders { get; set; }
        public IEnumerable<Tuple<MatrixRange, ICellBorder>> LeftBorders { get; set; }
        public IEnumerable<Tuple<MatrixRange, ICellBorder>> BottomBorders { get; set; }
        public IEnumerable<Tuple<MatrixRange, ICellBorder>> RightBorders { get; set; }
        public IItems<ISheetSection> ExpandableSections { get; set; }
        public IDictionary<int, string> RowRules { get; set; }
    }

    sealed class SheetSection : ISheetSection
    {
        public string ActiveRecordName { get; set; }
        public SheetSectionType SectionType { get; set; }
        public SheetSectionOrientation Orientation { get { return SheetSectionOrientation.Vertical; } }
        public int Start { get; set; }
        public int Stride { get; set; }
        public IUniformId BoundArray { get; set; }
    }

    sealed class LineGraphic : ILineGraphic
    {
        public GraphicType GraphicType { get { return GraphicType.Line; } }
        public PointDimension From { get; set; }
        public PointDimension To { get; set; }
        public Dimension Width { get; set; }
        public Color Color { get; set; }
    }

    /// <summary>A border by its style name; its size is the stroke width in points.</summary>
    sealed class CellBorder : ICellBorder
    {
        public CellBorder(string style)
        {
            Style = (CellBorderStyle)Enum.Parse(typeof(CellBorderStyle), style, true);
            Size = Style == CellBorderStyle.None ? 0 : Style == CellBorderStyle.Medium ? 1.0 : Style == CellBorderStyle.Thick ? 2.0 : 0.5;
        }

        public CellBorderStyle Style { get; }
        public double Size { get; }
        public Color Color { get { return Color.Black; } }
        public override bool Equals(object obj) { var o = obj as CellBorder; return o != null && o.Style == Style; }
        public override int GetHashCode() { return (int)Style; }
    }

    sealed class CellFormat : ICellFormat
    {
        public ICellBorder TopBorder { get; set; }
        public ICellBorder LeftBorder { get; set; }
        public ICellBorder BottomBorder { get; set; }
        public ICellBorder RightBorder { get; set; }
        public CellPatternStyle PatternStyle { get; set; }
        public Color PatternBackgroundColor { get; set; } = Color.White;
        public Color PatternForegroundColor { get; set; } = Color.Black;
        public CellHorizontalAlignment HorizontalAlignment { get; set; }
        public CellVerticalAlignment VerticalAlignment { get { return CellVerticalAlignment.Bottom; } }
        public bool WordWrap { get { return false; } }
    }

    /// <summary>One entry of a sheet: a label ("text") or a form cell bound by its name.</summary>
    sealed class MatrixCellPresentation : IMatrixCellPresentation
    {
        private readonly string _text;
        private readonly CellFormat _format = new CellFormat();

        public MatrixCellPresentation(MatrixPos pos, JObject e, MatrixRange merged)
        {
            CellPosition = pos;
            MergedRange = merged;
            _text = (string)e["text"];
            var name = (string)e["name"];
            if (name != null) BoundCellId = new NamedUniformId(name);
            if (e["format"] != null) ValueFormat = new ValueFormat((string)e["format"]);
            if (e["private"] != null) PrivateData = (PrivateDataType)Enum.Parse(typeof(PrivateDataType), (string)e["private"], true);
            LockState = name != null && e["formula"] == null ? CellLockState.Unlocked : CellLockState.Locked;
            PresentationTypeHint = name != null ? PresentationTypeHint.Value : PresentationTypeHint.Label;

            if (e["align"] != null) _format.HorizontalAlignment = (CellHorizontalAlignment)Enum.Parse(typeof(CellHorizontalAlignment), (string)e["align"], true);
            var border = e["border"];
            if (border != null)
            {
                if (border["top"] != null) _format.TopBorder = new CellBorder((string)border["top"]);
                if (border["left"] != null) _format.LeftBorder = new CellBorder((string)border["left"]);
                if (border["bottom"] != null) _format.BottomBorder = new CellBorder((string)border["bottom"]);
                if (border["right"] != null) _format.RightBorder = new CellBorder((string)border["right"]);
            }
            if (e["fill"] != null)
            {
                _format.PatternStyle = CellPatternStyle.Solid;
                _format.PatternBackgroundColor = _format.PatternForegroundColor = ColorParser.Parse((string)e["fill"]);
            }
            var font = e["font"];
            if (font != null)
            {
                if (font["size"] != null) TextFormat.Size = Dimension.FromPoints((double)font["size"]);
                if ((bool?)font["bold"] == true) TextFormat.Weight = 700;
                TextFormat.Italic = (bool?)font["italic"] == true;
                if (font["color"] != null) TextFormat.TextColor = ColorParser.Parse((string)font["color"]);
            }
        }

        public MatrixPos CellPosition { get; }
        public bool IsMerged { get { return MergedRange != null; } }
        public bool IsMergedHead { get { return MergedRange != null && MergedRange.Cell1.Equals(CellPosition); } }
        public MatrixRange MergedRange { get; }
        public IUniformId BoundCellId { get; }
        public ICellFormat CellFormat { get { return _format; } }
        public TextFormat TextFormat { get; } = new TextFormat();
        public CellLockState LockState { get; }
        public int TabOrder { get { return 0; } }
        public PrivateDataType PrivateData { get; }
        public PresentationTypeHint PresentationTypeHint { get; }
        public ValueFormat ValueFormat { get; }

        public FormattedValue GetFormattedText(bool forEditing)
        {
            if (BoundCellId != null || _text == null) return null;
            var spans = new FormatSpans<TextFormat>();
            spans.Add(0, _text.Length, TextFormat);
            return new FormattedValue(_text, spans);
        }
    }
}

namespace Sfs.Core.Colors
{
    using Sfs.Runtime.Presentation;

    static class ColorParser
    {
        /// <summary>"#RRGGBB" as a colour.</summary>
        public static Color Parse(string html)
        {
            string h = html.TrimStart('#');
            return new Color(Convert.ToByte(h.Substring(0, 2), 16), Convert.ToByte(h.Substring(2, 2), 16), Convert.ToByte(h.Substring(4, 2), 16));
        }
    }
}

namespace Sfs.Runtime.Structure.Forms.Collections
{
    using Sfs.Runtime.Presentation;

    sealed class ItemList<T> : IItems<T>
    {
        private readonly List<T> _items;

        public ItemList(IEnumerable<T> items) { _items = items.ToList(); }

        public IEnumerable<T> Items { get { return _items; } }
    }
}
