// Stand-in of ATX's form-level calc model adaptor: how a sheet layout reaches a form's cells.
using System;
using System.Reactive;
using System.Reactive.Subjects;
using Sfs.Core.Values;
using Sfs.Runtime.Calculation.Formatting;
using Sfs.Runtime.Calculation.Reference;
using Sfs.Runtime.Presentation;
using Sfs.Runtime.Structure.Forms;
using Sfs.Runtime.Structure.Forms.Active;
using Sfs.Runtime.UniformIds;

namespace Sfs.Runtime.UI.ViewModel.Sheet
{
    public sealed class FormLevelCalcModelAdaptor : ICalcModelAdaptor, IDisposable
    {
        private readonly IForm _form;
        private readonly Subject<Unit> _recalculated = new Subject<Unit>();

        public FormLevelCalcModelAdaptor(IForm form) { _form = form; }

        public IObservable<Unit> Recalculated { get { return _recalculated; } }

        /// <summary>The form's cell of a bound id; null when the form has none.</summary>
        public IUniformId ResolveBackingCell(IUniformId cellId, out ICell cell)
        {
            cell = _form.ResolveId(cellId) as ICell;
            return cell == null ? null : cell.UniformId;
        }

        public IUniformId ResolveActiveModelCell(IUniformId cellId, out ICell cell) { return ResolveBackingCell(cellId, out cell); }

        public FormattedValue GetCellValueAsText(ValueFormat format, IValueFormattingServices formattingServices, Variant value)
        {
            return formattingServices.FormatValue(format, value);
        }

        public void Recalculate()
        {
            ((IActiveFormsetElement)_form).Formset.Update(false);
            _recalculated.OnNext(Unit.Default);
        }

        public IUniformId CreateBackingCell(IUniformId cellId, out ICell cell) { throw new NotSupportedException(); }
        public IRuntimeElement ResolveEffectiveElement(IUniformId cellId, int record, out bool isSubCellElement) { throw new NotSupportedException(); }
        public IRuntimeElement ResolveEffectiveElement(IRuntimeElement element) { throw new NotSupportedException(); }
        public IUniformId ResolveRelativeId(IUniformId id) { throw new NotSupportedException(); }
        public IUniformId ResolveActiveModelCellId(IReference reference, bool resolveMatrixRangeToFirstCell) { throw new NotSupportedException(); }
        public bool IsArrayReferenceInBounds(IRuntimeElement element) { throw new NotSupportedException(); }
        public void SetGlobalName(string identifier, IUniformId uniformId) { throw new NotSupportedException(); }
        public string GetFormName(IUniformId id) { throw new NotSupportedException(); }
        public ICellObservable<ICell> CreateCellObservable() { throw new NotSupportedException(); }
        public void FireMacro(IUniformId targetId) { throw new NotSupportedException(); }
        public void SetupDormantActivation(string dormantTypeStr) { throw new NotSupportedException(); }
        public void SendDebugCommand(string cmd, ViewPosId activeViewPosition, ICell selectedActiveModelCell) { throw new NotSupportedException(); }

        public void Dispose() { _recalculated.OnCompleted(); }
    }
}
