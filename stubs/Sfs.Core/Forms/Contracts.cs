// Stand-in of ATX's form model interfaces: what AtxBridge and the stand-in's presentation and
// Check Return read of formsets, forms, sheets and cells.
using System;
using System.Collections.Generic;
using Sfs.Core.Values;
using Sfs.Core.Metadata;
using Sfs.Runtime.Calculation.Values;
using Sfs.Runtime.Calculation.Values.Tables;
using Sfs.Runtime.Calculation.Reference;
using Sfs.Runtime.Structure.Forms.Data;
using Sfs.Runtime.UniformIds;

namespace Sfs.Runtime.UniformIds
{
    /// <summary>An id that names a cell of a form wherever it is shown.</summary>
    public interface IUniformId
    {
        string ToCanonicalString();
    }

    public interface IHasUniformId
    {
        IUniformId UniformId { get; }
    }

    public interface INavigableByUniformId
    {
        object ResolveId(IUniformId id);
    }
}

namespace Sfs.Runtime.Structure
{
    /// <summary>A name that stands for a cell.</summary>
    public interface INamedReference
    {
        string Name { get; }
    }
}

namespace Sfs.Runtime.Calculation.Reference
{
    public interface ICanResolveReferences
    {
        /// <summary>A reference resolved to the value it points at; other values unchanged.</summary>
        Variant DeepResolveToValue(Variant value);
    }

    /// <summary>A reference to a cell, range or name in a formula.</summary>
    public interface IReference
    {
        string Text { get; }
    }

    public static class CalculationContextExtensions
    {
        public static Variant DeepResolveToValue(ICanResolveReferences context, Variant value)
        {
            return context == null ? value : context.DeepResolveToValue(value);
        }
    }
}

namespace Sfs.Runtime.Structure.Forms
{
    public interface IRuntimeElement
    {
        /// <summary>Removes an entered value, so a formula cell shows its calculation again.</summary>
        void ClearOverride();
    }

    public interface ICell : IValueSlot, IRuntimeElement, IHasUniformId
    {
        RuntimeValue Value { get; set; }
        bool HasFormula { get; }
        string Formula { get; }
        string UnparseFormula();
        string GetCellName();
        ISheet Sheet { get; }
        int Row { get; }
        int Col { get; }
    }

    public interface ISheet : INavigableByUniformId
    {
        string Name { get; }
        IForm Form { get; }
        IEnumerable<ICell> Cells { get; }
        ICell Cell(int row, int column);
        ICell Cell(string address);
    }

    public interface IForm : INavigableByUniformId
    {
        Common.FormKey FormKey { get; }
        string MasterName { get; }
        Masters.FormMasterId MasterId { get; }
        IEnumerable<ISheet> Sheets { get; }
        IEnumerable<string> GetCellNames();
        ICell GetCellByName(string name);
        /// <summary>A cell name, or "Sheet!B4".</summary>
        bool TryResolveToCell(string reference, ref ICell cell);
        ITable GetTable(string name);
        IEnumerable<string> GetDetailArrayNames();
        void SetModified();
    }

    public interface IFormset : INavigableByUniformId, ICanResolveReferences, IHasMetadata
    {
        FormsetId Id { get; }
        IFormsetData Data { get; }
        IEnumerable<IForm> Forms { get; }
        IForm GetForm(Common.FormKey key);
        /// <summary>Adds a form with every cell and array of its master; null when the master is unknown.</summary>
        IForm AddForm(Masters.FormMasterId masterId, string name, int? instance = null);
        /// <summary>Defers recalculation to the end of the batch.</summary>
        IDisposable BatchUpdate(object reason = null);
        void Update(bool full);
        void Close();
        IObservable<Sfs.Runtime.Structure.Manifests.ApplicationDataRequest> EnvironmentVariableRequest { get; }
    }

    [Flags]
    public enum FormsetFactoryCreateFlags
    {
        None = 0,
        Calculation = 1,
        DataOperations = 2,
        CalculationDataOperations = Calculation | DataOperations,
        DataOperationsCalculation = Calculation | DataOperations,
        ShowHistory = 4,
        New = 8,
        AllowUpdate = 16,
        UseCachedResultsIfPossible = 32,
    }
}

namespace Sfs.Runtime.Structure.Forms.Active
{
    public interface IActiveFormsetElement
    {
        IFormset Formset { get; }
    }
}

namespace Sfs.Runtime.UniformIds
{
    /// <summary>The id of a form cell by its name; its canonical string is the name.</summary>
    public sealed class NamedUniformId : IUniformId
    {
        public NamedUniformId(string name) { Name = name; }
        public string Name { get; }
        public string ToCanonicalString() { return Name; }
        public override bool Equals(object obj) { var o = obj as NamedUniformId; return o != null && string.Equals(o.Name, Name, System.StringComparison.OrdinalIgnoreCase); }
        public override int GetHashCode() { return System.StringComparer.OrdinalIgnoreCase.GetHashCode(Name ?? ""); }
        public override string ToString() { return Name; }
    }
}

namespace Sfs.Runtime.Structure.Forms
{
    /// <summary>A form whose master declares Check Return rules: the master's "rules" objects.</summary>
    public interface IHasCheckRules
    {
        IEnumerable<Newtonsoft.Json.Linq.JObject> CheckRules { get; }
    }
}
