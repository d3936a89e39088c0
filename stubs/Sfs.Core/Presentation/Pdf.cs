// Stand-in of ATX's static print renderer: a laid-out sheet drawn into a hand-written one-page PDF
// (PDF 1.4, the base fonts Helvetica and Helvetica-Bold, no embedded font files).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Sfs.Core.Layout;
using Sfs.Runtime.Presentation.Rendering.Standard;

namespace Sfs.Runtime.Presentation.Layout
{
    public sealed class StaticSheetRenderer
    {
        private readonly bool _presentationOnly;

        /// <summary>presentationOnly leaves the form's values out and draws the sheet itself.</summary>
        public StaticSheetRenderer(bool presentationOnly) { _presentationOnly = presentationOnly; }

        public static StaticSheetRenderer PresentationOnly { get { return new StaticSheetRenderer(true); } }

        public void Render(PdfStaticRenderTarget target, ISheetLayout layout)
        {
            var sheet = (SheetLayout)layout;
            foreach (var c in sheet.Cells.Where(c => c.CellPresentation.CellFormat.PatternStyle == CellPatternStyle.Solid))
                target.FillRect(c.ModelDimensions, c.CellPresentation.CellFormat.PatternForegroundColor);
            var s = sheet.Sheet;
            foreach (var b in s.TopBorders.Where(b => sheet.IsRowVisible(b.Item1.Row1)))
            {
                var r = sheet.RangeRect(b.Item1);
                Edge(target, r.Left, r.Top, r.Left + r.Width, r.Top, b.Item2);
            }
            foreach (var b in s.BottomBorders.Where(b => sheet.IsRowVisible(b.Item1.Row2)))
            {
                var r = sheet.RangeRect(b.Item1);
                Edge(target, r.Left, r.Top + r.Height, r.Left + r.Width, r.Top + r.Height, b.Item2);
            }
            foreach (var b in s.LeftBorders.Where(b => sheet.IsColVisible(b.Item1.Column1)))
            {
                var r = sheet.RangeRect(b.Item1);
                Edge(target, r.Left, r.Top, r.Left, r.Top + r.Height, b.Item2);
            }
            foreach (var b in s.RightBorders.Where(b => sheet.IsColVisible(b.Item1.Column2)))
            {
                var r = sheet.RangeRect(b.Item1);
                Edge(target, r.Left + r.Width, r.Top, r.Left + r.Width, r.Top + r.Height, b.Item2);
            }
            foreach (var g in s.Graphics.OfType<ILineGraphic>())
                target.DrawLine(g.From.X, g.From.Y, g.To.X, g.To.Y, g.Width.Inches * 72, g.Color, false);
            foreach (var c in sheet.Cells.Where(c => c.HasText && !(_presentationOnly && c.CellPresentation.BoundCellId != null)))
                target.DrawText(c.ModelTextRect, c.FormattedText.Text, c.CellPresentation.TextFormat);
        }

        /// <summary>A border along one edge; a double border is two thin strokes 1.5 pt apart.</summary>
        static void Edge(PdfStaticRenderTarget target, Dimension x1, Dimension y1, Dimension x2, Dimension y2, ICellBorder border)
        {
            if (border.Style == CellBorderStyle.None) return;
            if (border.Style != CellBorderStyle.Double)
            {
                target.DrawLine(x1, y1, x2, y2, border.Size, border.Color, border.Style == CellBorderStyle.Dashed);
                return;
            }
            var d = Dimension.FromPoints(0.75);
            bool alongRow = y1.FullPrecision == y2.FullPrecision;
            var dx = alongRow ? Dimension.Zero : d;
            var dy = alongRow ? d : Dimension.Zero;
            target.DrawLine(x1 - dx, y1 - dy, x2 - dx, y2 - dy, 0.5, border.Color, false);
            target.DrawLine(x1 + dx, y1 + dy, x2 + dx, y2 + dy, 0.5, border.Color, false);
        }
    }

    /// <summary>Advance widths (1/1000 em) of Helvetica and Helvetica-Bold for the characters 32..126.</summary>
    static class TextMetrics
    {
        /// <summary>A text line's height, and its baseline below the top, in font sizes.</summary>
        public const double LineHeight = 1.15, Baseline = 0.9;

        private static readonly int[] Regular = {
            278, 278, 355, 556, 556, 889, 667, 191, 333, 333, 389, 584, 278, 333, 278, 278,
            556, 556, 556, 556, 556, 556, 556, 556, 556, 556, 278, 278, 584, 584, 584, 556, 1015,
            667, 667, 722, 722, 667, 611, 778, 722, 278, 500, 667, 556, 833, 722, 778, 667, 778, 722, 667, 611, 722, 667, 944, 667, 667, 611,
            278, 278, 278, 469, 556, 333,
            556, 556, 500, 556, 556, 278, 556, 556, 222, 222, 500, 222, 833, 556, 556, 556, 556, 333, 500, 278, 556, 500, 722, 500, 500, 500,
            334, 260, 334, 584 };

        private static readonly int[] Bold = {
            278, 333, 474, 556, 556, 889, 722, 238, 333, 333, 389, 584, 278, 333, 278, 278,
            556, 556, 556, 556, 556, 556, 556, 556, 556, 556, 333, 333, 584, 584, 584, 611, 975,
            722, 722, 722, 722, 667, 611, 778, 722, 278, 556, 722, 611, 833, 722, 778, 667, 778, 722, 667, 611, 722, 667, 944, 667, 667, 611,
            333, 278, 333, 584, 556, 333,
            556, 611, 556, 611, 556, 333, 611, 611, 278, 278, 556, 278, 889, 611, 611, 611, 611, 389, 556, 333, 611, 556, 778, 556, 556, 500,
            389, 280, 389, 584 };

        public static bool IsBold(TextFormat font) { return font.Weight >= 600; }

        /// <summary>The width of a text in points.</summary>
        public static double Width(string text, TextFormat font)
        {
            var widths = IsBold(font) ? Bold : Regular;
            return text.Sum(ch => ch >= 32 && ch <= 126 ? widths[ch - 32] : 556) * font.Size.Inches * 72 / 1000.0;
        }
    }
}

namespace Sfs.Runtime.Presentation.Rendering.Standard
{
    /// <summary>Collects a sheet's drawing and writes it to the stream as a one-page PDF at EndSheet.</summary>
    public sealed class PdfStaticRenderTarget : IDisposable
    {
        private readonly Stream _output;
        private readonly double _width, _height;
        private readonly StringBuilder _page = new StringBuilder();
        private RectDimension _model;

        public PdfStaticRenderTarget(Stream output, Dimension width, Dimension height, bool landscape)
        {
            _output = output;
            _width = width.Inches * 72;
            _height = height.Inches * 72;
        }

        public void BeginSheet(ViewportMapping mapping)
        {
            _model = mapping.Model;
            _page.Clear();
        }

        internal void FillRect(RectDimension r, Color c)
        {
            _page.Append("q " + Rgb(c) + " rg " + X(r.Left) + " " + Y(r.Top + r.Height) + " " + N(r.Width.Inches * 72) + " " + N(r.Height.Inches * 72) + " re f Q\n");
        }

        internal void DrawLine(Dimension x1, Dimension y1, Dimension x2, Dimension y2, double widthPt, Color c, bool dashed)
        {
            _page.Append("q " + N(widthPt) + " w " + Rgb(c) + " RG " + (dashed ? "[3 2] 0 d " : "")
                + X(x1) + " " + Y(y1) + " m " + X(x2) + " " + Y(y2) + " l S Q\n");
        }

        internal void DrawText(RectDimension box, string text, TextFormat font)
        {
            double size = font.Size.Inches * 72;
            var escaped = new StringBuilder();
            foreach (char ch in text)
            {
                if (ch == '(' || ch == ')' || ch == '\\') escaped.Append('\\').Append(ch);
                else if (ch >= 32 && ch <= 126) escaped.Append(ch);
                else escaped.Append(ch <= 255 ? "\\" + Convert.ToString(ch, 8).PadLeft(3, '0') : "?");
            }
            _page.Append("BT /" + (Layout.TextMetrics.IsBold(font) ? "F2 " : "F1 ") + N(size) + " Tf " + Rgb(font.TextColor) + " rg "
                + X(box.Left) + " " + Y(box.Top + Dimension.FromPoints(size * Layout.TextMetrics.Baseline)) + " Td (" + escaped + ") Tj ET\n");
        }

        public void EndSheet()
        {
            string content = _page.ToString();
            var objects = new[]
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 " + N(_width) + " " + N(_height) + "] "
                    + "/Resources << /Font << /F1 4 0 R /F2 5 0 R >> >> /Contents 6 0 R >>",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica-Bold /Encoding /WinAnsiEncoding >>",
                "<< /Length " + content.Length + " >>\nstream\n" + content + "\nendstream",
            };
            var pdf = new MemoryStream();
            Action<string> put = s => { var bytes = s.Select(ch => (byte)ch).ToArray(); pdf.Write(bytes, 0, bytes.Length); };
            put("%PDF-1.4\n%\u00e2\u00e3\u00cf\u00d3\n");
            var offsets = new List<long>();
            for (int i = 0; i < objects.Length; i++)
            {
                offsets.Add(pdf.Position);
                put((i + 1) + " 0 obj\n" + objects[i] + "\nendobj\n");
            }
            long xref = pdf.Position;
            put("xref\n0 " + (objects.Length + 1) + "\n0000000000 65535 f \n");
            foreach (long offset in offsets) put(offset.ToString("D10") + " 00000 n \n");
            put("trailer\n<< /Size " + (objects.Length + 1) + " /Root 1 0 R >>\nstartxref\n" + xref + "\n%%EOF\n");
            pdf.WriteTo(_output);
        }

        string X(Dimension x) { return N((x - _model.Left).Inches * 72); }
        string Y(Dimension y) { return N(_height - (y - _model.Top).Inches * 72); }
        static string N(double v) { return Math.Round(v, 2).ToString("0.##", CultureInfo.InvariantCulture); }
        static string Rgb(Color c) { return N(c.R / 255.0) + " " + N(c.G / 255.0) + " " + N(c.B / 255.0); }

        public void Dispose() { }
    }
}
