/*
 * Decorates a calc-model adaptor so cell lookups the inner adaptor cannot satisfy can still find a
 * cell. Both resolve methods ask the inner adaptor first and treat a thrown exception as a miss.
 * They then hand the id to Fallback, which searches the bound sheet and then the form's formset.
 * Every other member forwards unchanged, and Dispose disposes the inner adaptor, so the wrapper
 * owns it once built. The public counters keep running totals of where resolved cells came from.
 */
using System;
using System.Reactive;
using Sfs.Core.Layout;
using Sfs.Core.Values;
using Sfs.Runtime.Calculation.Formatting;
using Sfs.Runtime.Calculation.Reference;
using Sfs.Runtime.Calculation.Values;
using Sfs.Runtime.Presentation;
using Sfs.Runtime.Structure.Forms;
using Sfs.Runtime.Structure.Forms.Active;
using Sfs.Runtime.UniformIds;

namespace AtxBridge
{
    // Wraps ATX's calc-model adaptor. When the inner adaptor cannot resolve a
    // cell, the bound sheet is asked, then the form's formset; the counters
    // record how each cell was resolved.
    internal sealed class BoundCalcAdaptor : ICalcModelAdaptor, IDisposable
    {
        private readonly ICalcModelAdaptor _inner;
        private readonly IForm _form;
        private readonly ISheet _sheet;

        /// <summary>
        /// Plain public fields, incremented in place and never reset here, so a reader gets totals
        /// since construction.
        /// </summary>
        public int ResolvedByInner;
        public int ResolvedBySheet;
        public int ResolvedByFormset;
        public int Unresolved;

        /// <summary>
        /// No argument is checked. A null sheet just skips the sheet lookup, and a form that is not
        /// a formset element makes the formset lookup fail quietly.
        /// </summary>
        public BoundCalcAdaptor(ICalcModelAdaptor inner, IForm form, ISheet sheet)
        {
            _inner = inner;
            _form = form;
            _sheet = sheet;
        }

        public IObservable<Unit> Recalculated { get { return _inner.Recalculated; } }

        public IUniformId ResolveBackingCell(IUniformId cellId, out ICell cell)
        {
            IUniformId id = null;
            cell = null;
            // An exception from the inner adaptor is swallowed and treated as no cell, so the
            // fallback can still serve the lookup.
            try { id = _inner.ResolveBackingCell(cellId, out cell); }
            catch { cell = null; }
            if (cell != null)
            {
                ResolvedByInner++;
                return id;
            }
            // A null id has nothing to search for, so it returns null without counting as
            // unresolved.
            if (cellId == null) return null;
            cell = Fallback(cellId);
            // The returned id is read from the found cell rather than echoed from the request.
            if (cell != null) return ((IHasUniformId)cell).UniformId;
            // Reached only when the inner adaptor, the sheet and the formset all miss; each such
            // miss raises Unresolved by one.
            Unresolved++;
            return null;
        }

        public IUniformId ResolveActiveModelCell(IUniformId cellId, out ICell cell)
        {
            IUniformId id = null;
            cell = null;
            try { id = _inner.ResolveActiveModelCell(cellId, out cell); }
            catch { cell = null; }
            // On this path an inner hit returns without touching ResolvedByInner, and a total miss
            // returns null without touching Unresolved; only Fallback's counters move.
            if (cell != null || cellId == null) return id;
            cell = Fallback(cellId);
            if (cell == null) return null;
            return ((IHasUniformId)cell).UniformId;
        }

        /// <summary>
        /// Tries the sheet first and the formset second, so a cell present in both comes from the
        /// sheet and is counted once under ResolvedBySheet. Each lookup has its own try block, so a
        /// throwing sheet still lets the formset be tried. A result that is not an ICell counts as
        /// not found.
        /// </summary>
        private ICell Fallback(IUniformId cellId)
        {
            ICell found = null;
            try
            {
                INavigableByUniformId sheet = _sheet;
                if (sheet != null) found = sheet.ResolveId(cellId) as ICell;
            }
            catch { }
            if (found != null)
            {
                ResolvedBySheet++;
                return found;
            }
            try
            {
                INavigableByUniformId formset = ((IActiveFormsetElement)_form).Formset;
                if (formset != null) found = formset.ResolveId(cellId) as ICell;
            }
            catch { }
            if (found != null)
            {
                ResolvedByFormset++;
                return found;
            }
            return null;
        }

        public IUniformId CreateBackingCell(IUniformId cellId, out ICell cell)
        {
            return _inner.CreateBackingCell(cellId, out cell);
        }

        public IRuntimeElement ResolveEffectiveElement(IUniformId cellId, int record, out bool isSubCellElement)
        {
            return _inner.ResolveEffectiveElement(cellId, record, out isSubCellElement);
        }

        public IRuntimeElement ResolveEffectiveElement(IRuntimeElement element)
        {
            return _inner.ResolveEffectiveElement(element);
        }

        public IUniformId ResolveRelativeId(IUniformId id)
        {
            return _inner.ResolveRelativeId(id);
        }

        public IUniformId ResolveActiveModelCellId(IReference reference, bool resolveMatrixRangeToFirstCell)
        {
            return _inner.ResolveActiveModelCellId(reference, resolveMatrixRangeToFirstCell);
        }

        public bool IsArrayReferenceInBounds(IRuntimeElement element)
        {
            return _inner.IsArrayReferenceInBounds(element);
        }

        public FormattedValue GetCellValueAsText(ValueFormat format, IValueFormattingServices formattingServices, Variant value)
        {
            return _inner.GetCellValueAsText(format, formattingServices, value);
        }

        public void Recalculate()
        {
            _inner.Recalculate();
        }

        public void SetGlobalName(string identifier, IUniformId uniformId)
        {
            _inner.SetGlobalName(identifier, uniformId);
        }

        public string GetFormName(IUniformId id)
        {
            return _inner.GetFormName(id);
        }

        public ICellObservable<ICell> CreateCellObservable()
        {
            return _inner.CreateCellObservable();
        }

        public void FireMacro(IUniformId targetId)
        {
            _inner.FireMacro(targetId);
        }

        public void SetupDormantActivation(string dormantTypeStr)
        {
            _inner.SetupDormantActivation(dormantTypeStr);
        }

        public void SendDebugCommand(string cmd, ViewPosId activeViewPosition, ICell selectedActiveModelCell)
        {
            _inner.SendDebugCommand(cmd, activeViewPosition, selectedActiveModelCell);
        }

        public void Dispose()
        {
            ((IDisposable)_inner).Dispose();
        }
    }
}
