// Stand-in of ATX's active form model: a formset of forms, each with the sheets, cells and arrays
// of its master, recalculated after changes (or at the end of a batch of them).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Subjects;
using Newtonsoft.Json.Linq;
using Sfs.Core.Matrix;
using Sfs.Core.Metadata;
using Sfs.Core.Values;
using Sfs.Runtime.Calculation.Values.Tables;
using Sfs.Runtime.DepObjects;
using Sfs.Runtime.Modify;
using Sfs.Runtime.Storage;
using Sfs.Runtime.Structure.Forms;
using Sfs.Runtime.Structure.Forms.Active;
using Sfs.Runtime.Structure.Forms.ActiveMasters;
using Sfs.Runtime.Structure.Forms.Common;
using Sfs.Runtime.Structure.Forms.Data;
using Sfs.Runtime.Structure.Forms.Masters;
using Sfs.Runtime.Structure.Manifests;
using Sfs.Runtime.UniformIds;

namespace Sfs.Runtime
{
    internal sealed class RuntimeFormset : IFormset
    {
        // Formulas are evaluated in repeated passes until no value changes; a cycle stops here.
        private const int MaxPasses = 100;
        private readonly WebFormMasterRepository _repository;
        private readonly List<RuntimeForm> _forms = new List<RuntimeForm>();
        private readonly Subject<ApplicationDataRequest> _requests = new Subject<ApplicationDataRequest>();
        private int _batches;
        private bool _dirty, _calculating;

        internal RuntimeFormset(WebFormMasterRepository repository, FormsetId id)
        {
            _repository = repository;
            Id = id;
            MetadataStore = new DictionaryMetadata();
            Data = new FormsetData(this);
        }

        /// <summary>A formset rebuilt from stored data; forms whose master cannot be loaded are left out.</summary>
        internal static RuntimeFormset Load(WebFormMasterRepository repository, FormsetId id, FormsetData data)
        {
            var formset = new RuntimeFormset(repository, id);
            foreach (var mv in data.MetadataValues) formset.MetadataStore[mv.Key] = mv.Value;
            foreach (var fd in data.Forms)
            {
                var master = repository.Load(FormMasterId.Create(repository.TaxYear, fd.Master));
                if (master != null) formset.Attach(master, fd.Instance).Restore(fd);
            }
            return formset;
        }

        internal DictionaryMetadata MetadataStore { get; }
        public FormsetId Id { get; }
        public IFormsetData Data { get; }
        public IMetadata Metadata { get { return MetadataStore; } }
        public IEnumerable<IForm> Forms { get { return _forms.ToList(); } }
        public IObservable<ApplicationDataRequest> EnvironmentVariableRequest { get { return _requests; } }

        public IForm GetForm(FormKey key) { return _forms.FirstOrDefault(f => f.FormKey.Equals(key)); }

        public IForm AddForm(FormMasterId masterId, string name, int? instance = null)
        {
            var master = _repository.Load(masterId);
            if (master == null) return null;
            int n = instance ?? Enumerable.Range(1, _forms.Count + 1).First(i => GetForm(FormKey.Create(master.Id.Name, i)) == null);
            if (GetForm(FormKey.Create(master.Id.Name, n)) != null)
                throw new InvalidOperationException("form " + FormKey.Create(master.Id.Name, n) + " is already in the formset");
            return Attach(master, n);
        }

        private RuntimeForm Attach(StoredFormMaster master, int instance)
        {
            var form = new RuntimeForm(this, master, instance);
            _forms.Add(form);
            Changed();
            return form;
        }

        public IDisposable BatchUpdate(object reason = null)
        {
            _batches++;
            return new UpdateBatch(this);
        }

        internal void EndBatch()
        {
            if (--_batches == 0 && _dirty) Recalculate();
        }

        public void Update(bool full) { Recalculate(); }

        public void Close() { _requests.OnCompleted(); }

        public object ResolveId(IUniformId id) { return _forms.Select(f => f.ResolveId(id)).FirstOrDefault(c => c != null); }

        /// <summary>The stand-in's values hold no references, so every value is already resolved.</summary>
        public Variant DeepResolveToValue(Variant value) { return value; }

        internal void Changed() { _dirty = true; }

        /// <summary>Recalculates before a value is read, unless a batch or a recalculation is running.</summary>
        internal void EnsureCalculated()
        {
            if (_dirty && _batches == 0 && !_calculating) Recalculate();
        }

        internal IEnumerable<RuntimeForm> FormsOf(string masterName)
        {
            return _forms.Where(f => string.Equals(f.MasterName, masterName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>ENV("name"): asks the subscribers of EnvironmentVariableRequest; null when none answers.</summary>
        internal Variant RequestEnvironment(string name)
        {
            var request = new ApplicationDataRequest { Name = name };
            _requests.OnNext(request);
            return request.Result;
        }

        internal List<FormData> SaveForms() { return _forms.Select(f => f.Save()).ToList(); }

        private void Recalculate()
        {
            _calculating = true;
            try
            {
                for (int pass = 0; pass < MaxPasses; pass++)
                {
                    bool changed = false;
                    foreach (var form in _forms) changed |= form.FollowDrivers();
                    foreach (var form in _forms) changed |= form.Recalculate();
                    if (!changed) break;
                }
            }
            finally
            {
                _calculating = false;
                _dirty = false;
            }
        }
    }

    internal sealed class RuntimeForm : IForm, IActiveFormsetElement, IHasCheckRules
    {
        private readonly StoredFormMaster _master;
        private readonly List<RuntimeSheet> _sheets = new List<RuntimeSheet>();
        private readonly List<RuntimeCell> _cells = new List<RuntimeCell>();
        private readonly Dictionary<string, RuntimeCell> _named = new Dictionary<string, RuntimeCell>(StringComparer.OrdinalIgnoreCase);
        private readonly List<CellArray> _arrays = new List<CellArray>();

        internal RuntimeForm(RuntimeFormset owner, StoredFormMaster master, int instance)
        {
            Owner = owner;
            _master = master;
            FormKey = FormKey.Create(master.Id.Name, instance);
            var definition = master.Definition;
            foreach (var sd in definition.Sheets)
            {
                var sheet = new RuntimeSheet(this, sd.Name);
                _sheets.Add(sheet);
                foreach (var e in sd.Entries)
                    Add(new RuntimeCell(this, sheet, e.Position, e.Name, e.Constant, e.FormulaText, e.Formula, null));
            }
            foreach (var ad in definition.Arrays)
            {
                var array = new CellArray(this, ad);
                _arrays.Add(array);
                Add(new RuntimeCell(this, FindSheet(ad.Sheet), ad.At, ad.Name, null, null, null, array));
            }
        }

        private void Add(RuntimeCell cell)
        {
            _cells.Add(cell);
            if (cell.Name != null) _named[cell.Name] = cell;
            var sheet = (RuntimeSheet)cell.Sheet;
            if (sheet != null) sheet.Add(cell);
        }

        internal RuntimeFormset Owner { get; }
        public IFormset Formset { get { return Owner; } }
        public FormKey FormKey { get; }
        public string MasterName { get { return _master.Id.Name; } }
        public FormMasterId MasterId { get { return _master.Id; } }
        public IEnumerable<ISheet> Sheets { get { return _sheets; } }
        public IEnumerable<JObject> CheckRules { get { return _master.Definition.Rules; } }

        public IEnumerable<string> GetCellNames() { return _cells.Where(c => c.Name != null).Select(c => c.Name).ToList(); }
        public ICell GetCellByName(string name) { return FindCell(name); }

        public bool TryResolveToCell(string reference, ref ICell cell)
        {
            var found = Resolve(reference);
            if (found == null) return false;
            cell = found;
            return true;
        }

        public ITable GetTable(string name) { return FindArray(name); }
        public IEnumerable<string> GetDetailArrayNames() { return _arrays.Select(a => a.Name).ToList(); }
        public void SetModified() { Owner.Changed(); }
        public object ResolveId(IUniformId id) { return id == null ? null : Resolve(id.ToCanonicalString()); }
        internal IEnumerable<CellArray> ArraysOn(RuntimeSheet sheet) { return _arrays.Where(a => FindSheet(a.Definition.Sheet) == sheet); }

        internal RuntimeCell FindCell(string name)
        {
            RuntimeCell cell;
            return name != null && _named.TryGetValue(name, out cell) ? cell : null;
        }

        internal CellArray FindArray(string name) { return _arrays.FirstOrDefault(a => string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase)); }
        internal RuntimeSheet FindSheet(string name) { return _sheets.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase)); }

        /// <summary>A cell name, or "Sheet!B4" (also 'Sheet name'!B4).</summary>
        internal ICell Resolve(string reference)
        {
            var cell = FindCell(reference);
            int bang = reference == null ? -1 : reference.LastIndexOf('!');
            if (cell != null || bang <= 0) return cell;
            var sheet = FindSheet(reference.Substring(0, bang).Trim('\''));
            try { return sheet == null ? null : sheet.Find(MatrixPos.Parse(reference.Substring(bang + 1))); }
            catch (FormatException) { return null; }
        }

        internal bool FollowDrivers()
        {
            bool changed = false;
            foreach (var array in _arrays) changed |= array.FollowDriver();
            return changed;
        }

        internal bool Recalculate()
        {
            bool changed = false;
            foreach (var cell in _cells) changed |= cell.Recalculate();
            foreach (var array in _arrays) changed |= array.Recalculate();
            return changed;
        }

        /// <summary>The form's entered values and array rows, for storage.</summary>
        internal FormData Save()
        {
            var data = new FormData { Master = MasterName, Version = MasterId.Version, Instance = FormKey.InstanceId };
            foreach (var cell in _cells.Where(c => c.Array == null && !c.Entered.IsUnset)) data.Cells[cell.Reference] = cell.Entered;
            foreach (var array in _arrays.Where(a => a.Definition.ConstantRows == null)) data.Arrays[array.Name] = array.Save();
            return data;
        }

        internal void Restore(FormData data)
        {
            foreach (var kv in data.Cells)
            {
                var cell = Resolve(kv.Key) as RuntimeCell;
                if (cell != null && cell.Array == null) cell.Entered = kv.Value;
            }
            foreach (var kv in data.Arrays)
            {
                var array = FindArray(kv.Key);
                if (array != null && array.Definition.ConstantRows == null) array.Restore(kv.Value);
            }
        }
    }

    internal sealed class RuntimeSheet : ISheet
    {
        private readonly RuntimeForm _form;
        private readonly Dictionary<MatrixPos, RuntimeCell> _cells = new Dictionary<MatrixPos, RuntimeCell>();

        internal RuntimeSheet(RuntimeForm form, string name) { _form = form; Name = name; }

        public string Name { get; }
        public IForm Form { get { return _form; } }
        public IEnumerable<ICell> Cells { get { return _cells.Values.Concat(Elements()).OrderBy(c => c.Row).ThenBy(c => c.Col).ToList(); } }
        public ICell Cell(int row, int column) { return Find(new MatrixPos(row, column)); }
        public ICell Cell(string address) { return Find(MatrixPos.Parse(address)); }

        /// <summary>A form cell, or a cell of a row of an array placed on this sheet.</summary>
        internal ICell Find(MatrixPos pos) { return (ICell)CellAt(pos) ?? Elements().FirstOrDefault(c => c.Row == pos.Row && c.Col == pos.Column); }

        // The rows of an array sit below its own cell, one sheet row per array row.
        private IEnumerable<ICell> Elements()
        {
            return _form.ArraysOn(this).SelectMany(a => Enumerable.Range(1, a.NumRows).SelectMany(r =>
                Enumerable.Range(1, a.NumColumns).Select(c => (ICell)new ArrayElementCell(a, this, r, c))));
        }

        public object ResolveId(IUniformId id)
        {
            var cell = _form.ResolveId(id) as RuntimeCell;
            return cell != null && cell.Sheet == this ? cell : null;
        }

        internal RuntimeCell CellAt(MatrixPos pos)
        {
            RuntimeCell cell;
            return _cells.TryGetValue(pos, out cell) ? cell : null;
        }

        internal void Add(RuntimeCell cell) { _cells[new MatrixPos(cell.Row, cell.Col)] = cell; }
    }
}

namespace Sfs.Runtime.Modify
{
    /// <summary>A batch of changes to a formset: recalculation waits for the end of the outermost batch.</summary>
    internal sealed class UpdateBatch : IDisposable
    {
        private RuntimeFormset _formset;

        public UpdateBatch(RuntimeFormset formset) { _formset = formset; }

        public void Dispose()
        {
            if (_formset != null) _formset.EndBatch();
            _formset = null;
        }
    }
}
