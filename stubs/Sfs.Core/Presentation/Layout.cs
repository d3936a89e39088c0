// Stand-in of ATX's sheet layout, print renderer and formatting engine (placeholder signatures).
using System;
using System.Collections.Generic;
using System.IO;
using System.Reactive;
using Sfs.Core.Layout;
using Sfs.Core.Matrix;
using Sfs.Core.Values;
using Sfs.Runtime.Calculation.Formatting;
using Sfs.Runtime.Calculation.Reference;
using Sfs.Runtime.Presentation;
using Sfs.Runtime.Structure.Forms;
using Sfs.Runtime.UniformIds;

namespace Sfs.Runtime.Calculation.Formatting
{
    public sealed class FormattingEngine : IFormattingEngine
    {
        public void DefineRule(string name, string rule) { throw new NotImplementedException(); }
        public string GetRule(string name) { throw new NotImplementedException(); }
    }

    public sealed class ValueFormattingServices : IValueFormattingServices
    {
        public ValueFormattingServices(IFormattingEngine engine) { throw new NotImplementedException(); }
        public FormattedValue FormatValue(string formatRule, Variant value) { throw new NotImplementedException(); }
        public FormattedValue FormatValue(ValueFormat format, Variant value) { throw new NotImplementedException(); }
    }
}

namespace Sfs.Runtime.UI.ViewModel.Sheet
{
    public sealed class DefaultValueFormattingServices : IValueFormattingServices
    {
        public FormattedValue FormatValue(string formatRule, Variant value) { throw new NotImplementedException(); }
        public FormattedValue FormatValue(ValueFormat format, Variant value) { throw new NotImplementedException(); }
    }

    public sealed class FormLevelCalcModelAdaptor : ICalcModelAdaptor, IDisposable
    {
        public FormLevelCalcModelAdaptor(IForm form) { throw new NotImplementedException(); }
        public IObservable<Unit> Recalculated { get { throw new NotImplementedException(); } }
        public IUniformId ResolveBackingCell(IUniformId cellId, out ICell cell) { throw new NotImplementedException(); }
        public IUniformId ResolveActiveModelCell(IUniformId cellId, out ICell cell) { throw new NotImplementedException(); }
        public IUniformId CreateBackingCell(IUniformId cellId, out ICell cell) { throw new NotSupportedException(); }
        public IRuntimeElement ResolveEffectiveElement(IUniformId cellId, int record, out bool isSubCellElement) { throw new NotSupportedException(); }
        public IRuntimeElement ResolveEffectiveElement(IRuntimeElement element) { throw new NotSupportedException(); }
        public IUniformId ResolveRelativeId(IUniformId id) { throw new NotSupportedException(); }
        public IUniformId ResolveActiveModelCellId(IReference reference, bool resolveMatrixRangeToFirstCell) { throw new NotSupportedException(); }
        public bool IsArrayReferenceInBounds(IRuntimeElement element) { throw new NotSupportedException(); }
        public FormattedValue GetCellValueAsText(ValueFormat format, IValueFormattingServices formattingServices, Variant value) { throw new NotImplementedException(); }
        public void Recalculate() { throw new NotImplementedException(); }
        public void SetGlobalName(string identifier, IUniformId uniformId) { throw new NotSupportedException(); }
        public string GetFormName(IUniformId id) { throw new NotSupportedException(); }
        public ICellObservable<ICell> CreateCellObservable() { throw new NotSupportedException(); }
        public void FireMacro(IUniformId targetId) { throw new NotSupportedException(); }
        public void SetupDormantActivation(string dormantTypeStr) { throw new NotSupportedException(); }
        public void SendDebugCommand(string cmd, ViewPosId activeViewPosition, ICell selectedActiveModelCell) { throw new NotSupportedException(); }
        public void Dispose() { }
    }
}

namespace Sfs.Runtime.Presentation.Layout
{
    public sealed class SheetSectionCursor
    {
        public int RecordCount { get; set; }
        public int ActiveSectionPos { get; set; }
    }

    public sealed class SheetSectionCursorProvider
    {
        public SheetSectionCursor GetCursor(string activeRecordName) { throw new NotImplementedException(); }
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
        public RectDimension ModelDimensions { get; private set; }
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
        public SheetLayout(ISheetPresentation sheet, ICalcModelAdaptor calc, IValueFormattingServices formatting,
            SheetSectionCursorProvider cursors, object options, object services) { throw new NotImplementedException(); }
        public bool ShowHiddenRowsAndColumns { get; set; }
        public void Refresh() { throw new NotImplementedException(); }
        public IEnumerable<LayedOutCell> NonTrivialVisibleCells { get { throw new NotImplementedException(); } }
        public bool IsRowVisible(int row) { throw new NotImplementedException(); }
        public bool IsColVisible(int column) { throw new NotImplementedException(); }
        public void Dispose() { }
    }

    public sealed class StaticSheetRenderer
    {
        public StaticSheetRenderer(bool presentationOnly) { }
        public static StaticSheetRenderer PresentationOnly { get { return new StaticSheetRenderer(true); } }
        public void Render(Rendering.Standard.PdfStaticRenderTarget target, ISheetLayout layout) { throw new NotImplementedException(); }
    }
}

namespace Sfs.Runtime.Presentation.Rendering.Standard
{
    public sealed class PdfStaticRenderTarget : IDisposable
    {
        public PdfStaticRenderTarget(Stream output, Dimension width, Dimension height, bool landscape) { throw new NotImplementedException(); }
        public void BeginSheet(ViewportMapping mapping) { throw new NotImplementedException(); }
        public void EndSheet() { throw new NotImplementedException(); }
        public void Dispose() { }
    }
}

namespace Sfs.Runtime.Presentation.Configuration
{
    public static class FormPresentationLoader
    {
        /// <summary>The presentation of every sheet of a master JSON.</summary>
        public static IFormPresentation Load(Newtonsoft.Json.Linq.JObject master) { throw new NotImplementedException(); }
    }
}
