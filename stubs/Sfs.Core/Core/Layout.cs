// Stand-in of ATX's Sfs.Core layout units: lengths kept as whole twips (1/1440 inch).
using System.Collections.Generic;

namespace Sfs.Core.Layout
{
    public struct Dimension
    {
        public const int PerInch = 1440;

        private Dimension(int fullPrecision, bool valid) { FullPrecision = fullPrecision; Valid = valid; }

        public int FullPrecision { get; }
        public bool Valid { get; }
        public double Inches { get { return FullPrecision / (double)PerInch; } }

        public static Dimension Zero { get { return new Dimension(0, true); } }
        public static Dimension FromFullPrecision(int value) { return new Dimension(value, true); }
        public static Dimension FromInches(double inches) { return new Dimension((int)System.Math.Round(inches * PerInch), true); }
        public static Dimension FromPoints(double points) { return FromInches(points / 72.0); }

        public static Dimension operator +(Dimension a, Dimension b) { return new Dimension(a.FullPrecision + b.FullPrecision, a.Valid && b.Valid); }
        public static Dimension operator -(Dimension a, Dimension b) { return new Dimension(a.FullPrecision - b.FullPrecision, a.Valid && b.Valid); }
    }

    public sealed class PointDimension
    {
        public PointDimension(Dimension x, Dimension y) { X = x; Y = y; }
        public Dimension X { get; }
        public Dimension Y { get; }
    }

    public sealed class RectDimension
    {
        public RectDimension(Dimension left, Dimension top, Dimension width, Dimension height)
        {
            Left = left; Top = top; Width = width; Height = height;
        }

        public Dimension Left { get; }
        public Dimension Top { get; }
        public Dimension Width { get; }
        public Dimension Height { get; }
    }

    /// <summary>Maps model inches onto device pixels.</summary>
    public sealed class ViewportMapping
    {
        private ViewportMapping(RectDimension model) { Model = model; }

        public RectDimension Model { get; }

        /// <summary>The PDF target draws in points, so the device's pixels per inch are not kept.</summary>
        public static ViewportMapping Create(RectDimension model, double dpiX, double dpiY) { return new ViewportMapping(model); }
    }

    /// <summary>A layout drawn through a viewport mapping.</summary>
    public abstract class ViewLayout
    {
        public ViewportMapping ViewportMapping { get; private set; }

        public void SetViewportMapping(ViewportMapping mapping) { ViewportMapping = mapping; }
    }
}

namespace Sfs.Core.Collections.Spans
{
    public sealed class FormatSpan<T>
    {
        public FormatSpan(int start, int length, T value) { Start = start; Length = length; Value = value; }
        public int Start { get; }
        public int Length { get; }
        public T Value { get; }
    }

    /// <summary>Runs of one format over consecutive indexes (rows, columns or characters).</summary>
    public interface IFormatSpans<T>
    {
        IEnumerable<FormatSpan<T>> Spans { get; }
    }

    public sealed class FormatSpans<T> : IFormatSpans<T>
    {
        private readonly List<FormatSpan<T>> _spans = new List<FormatSpan<T>>();
        public IEnumerable<FormatSpan<T>> Spans { get { return _spans; } }
        public void Add(int start, int length, T value) { _spans.Add(new FormatSpan<T>(start, length, value)); }
    }
}
