// Stand-in of ATX's sheet presentation contracts: what a laid-out sheet of a form master shows.
using System;
using System.Collections.Generic;
using System.Reactive;
using Sfs.Core.Collections.Spans;
using Sfs.Core.Layout;
using Sfs.Core.Matrix;
using Sfs.Core.Values;
using Sfs.Runtime.Calculation.Formatting;
using Sfs.Runtime.Calculation.Reference;
using Sfs.Runtime.Structure.Forms;
using Sfs.Runtime.UniformIds;

namespace Sfs.Runtime.Presentation
{
    public struct Color
    {
        public Color(byte r, byte g, byte b) { R = r; G = g; B = b; }
        public byte R { get; }
        public byte G { get; }
        public byte B { get; }
        public string Html { get { return "#" + R.ToString("X2") + G.ToString("X2") + B.ToString("X2"); } }
        public static Color Black { get { return new Color(0, 0, 0); } }
        public static Color White { get { return new Color(255, 255, 255); } }
    }

    public enum PrivateDataType { None, Private, SocialSecurityNumber, DateOfBirth }
    public enum CellLockState { Unlocked, Locked }
    public enum PresentationTypeHint { None, Label, Value, CheckBox }
    public enum CellPatternStyle { None, Solid }
    public enum CellBorderStyle { None, Thin, Medium, Thick, Dashed, Double }
    public enum CellHorizontalAlignment { General, Left, Center, Right, CenterAcrossCells }
    public enum CellVerticalAlignment { Top, Center, Bottom }
    public enum GraphicType { Text, Line, Image, Rectangle }
    public enum SheetSectionType { SingleRecord, MultiRecord }
    public enum SheetSectionOrientation { Vertical, Horizontal }

    public sealed class TextFormat
    {
        public string Family { get; set; } = "Helvetica";
        public Dimension Size { get; set; } = Dimension.FromPoints(9);
        public int Weight { get; set; } = 400;
        public bool Italic { get; set; }
        public bool Underline { get; set; }
        public bool Strikethrough { get; set; }
        public int Stretch { get; set; } = 5;
        public Color TextColor { get; set; } = Color.Black;
    }

    public sealed class RowFormat
    {
        public static readonly RowFormat Default = new RowFormat { Height = Dimension.FromPoints(15) };
        public bool Hidden { get; set; }
        public Dimension Height { get; set; }
    }

    public sealed class ColFormat
    {
        public static readonly ColFormat Default = new ColFormat { Width = Dimension.FromInches(0.75) };
        public bool Hidden { get; set; }
        public Dimension Width { get; set; }
    }

    public interface ICellBorder
    {
        CellBorderStyle Style { get; }
        double Size { get; }
        Color Color { get; }
    }

    public interface ICellFormat
    {
        ICellBorder TopBorder { get; }
        ICellBorder LeftBorder { get; }
        ICellBorder BottomBorder { get; }
        ICellBorder RightBorder { get; }
        CellPatternStyle PatternStyle { get; }
        Color PatternBackgroundColor { get; }
        Color PatternForegroundColor { get; }
        CellHorizontalAlignment HorizontalAlignment { get; }
        CellVerticalAlignment VerticalAlignment { get; }
        bool WordWrap { get; }
    }

    public interface ICellPresentation
    {
        /// <summary>The label text of an unbound cell; null for a bound one.</summary>
        FormattedValue GetFormattedText(bool forEditing);
        IUniformId BoundCellId { get; }
        ICellFormat CellFormat { get; }
        TextFormat TextFormat { get; }
        CellLockState LockState { get; }
        int TabOrder { get; }
        PrivateDataType PrivateData { get; }
        PresentationTypeHint PresentationTypeHint { get; }
        ValueFormat ValueFormat { get; }
    }

    public interface IMatrixCellPresentation : ICellPresentation
    {
        MatrixPos CellPosition { get; }
        bool IsMerged { get; }
        bool IsMergedHead { get; }
        MatrixRange MergedRange { get; }
    }

    public interface IPositionedCellPresentation : ICellPresentation
    {
        RectDimension Position { get; }
    }

    public interface IGraphic
    {
        GraphicType GraphicType { get; }
    }

    public interface ITextGraphic : IGraphic
    {
        RectDimension Position { get; }
        string Text { get; }
        IFormatSpans<TextFormat> Formatting { get; }
    }

    public interface ILineGraphic : IGraphic
    {
        PointDimension From { get; }
        PointDimension To { get; }
        Dimension Width { get; }
        Color Color { get; }
    }

    public interface IImageGraphic : IGraphic
    {
        byte[] Source { get; }
        PointDimension TopLeft { get; }
        Dimension Width { get; }
        Dimension Height { get; }
    }

    /// <summary>A block of rows that shows one record (or several) of a bound array.</summary>
    public interface ISheetSection
    {
        string ActiveRecordName { get; }
        SheetSectionType SectionType { get; }
        SheetSectionOrientation Orientation { get; }
        int Start { get; }
        int Stride { get; }
        IUniformId BoundArray { get; }
    }

    public interface IItems<T>
    {
        IEnumerable<T> Items { get; }
    }

    public interface ISheetPresentation
    {
        string Name { get; }
        int Index { get; }
        MatrixRange SheetLimit { get; }
        Dimension Width { get; }
        Dimension Height { get; }
        IFormatSpans<RowFormat> RowFormats { get; }
        IFormatSpans<ColFormat> ColFormats { get; }
        IItems<IMatrixCellPresentation> SpreadsheetCells { get; }
        IEnumerable<IPositionedCellPresentation> PositionedCells { get; }
        IEnumerable<IGraphic> Graphics { get; }
        IEnumerable<MatrixRange> MergedRanges { get; }
        IEnumerable<Tuple<MatrixRange, ICellBorder>> TopBorders { get; }
        IEnumerable<Tuple<MatrixRange, ICellBorder>> LeftBorders { get; }
        IEnumerable<Tuple<MatrixRange, ICellBorder>> BottomBorders { get; }
        IEnumerable<Tuple<MatrixRange, ICellBorder>> RightBorders { get; }
        IItems<ISheetSection> ExpandableSections { get; }
        /// <summary>Rows hidden while a rule cell of the form is true: rule cell name by row.</summary>
        IDictionary<int, string> RowRules { get; }
    }

    public interface IFormPresentation
    {
        IItems<ISheetPresentation> Sheets { get; }
    }

    public struct ViewPosId
    {
        public ViewPosId(int row, int column) { Row = row; Column = column; }
        public int Row { get; }
        public int Column { get; }
    }

    public interface ICellObservable<T> : IObservable<T>
    {
    }

    /// <summary>How a sheet layout reaches the form's cells and their values.</summary>
    public interface ICalcModelAdaptor
    {
        IObservable<Unit> Recalculated { get; }
        IUniformId ResolveBackingCell(IUniformId cellId, out ICell cell);
        IUniformId ResolveActiveModelCell(IUniformId cellId, out ICell cell);
        IUniformId CreateBackingCell(IUniformId cellId, out ICell cell);
        IRuntimeElement ResolveEffectiveElement(IUniformId cellId, int record, out bool isSubCellElement);
        IRuntimeElement ResolveEffectiveElement(IRuntimeElement element);
        IUniformId ResolveRelativeId(IUniformId id);
        IUniformId ResolveActiveModelCellId(IReference reference, bool resolveMatrixRangeToFirstCell);
        bool IsArrayReferenceInBounds(IRuntimeElement element);
        FormattedValue GetCellValueAsText(ValueFormat format, IValueFormattingServices formattingServices, Variant value);
        void Recalculate();
        void SetGlobalName(string identifier, IUniformId uniformId);
        string GetFormName(IUniformId id);
        ICellObservable<ICell> CreateCellObservable();
        void FireMacro(IUniformId targetId);
        void SetupDormantActivation(string dormantTypeStr);
        void SendDebugCommand(string cmd, ViewPosId activeViewPosition, ICell selectedActiveModelCell);
    }
}
