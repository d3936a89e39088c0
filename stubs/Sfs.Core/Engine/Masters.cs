// Stand-in of ATX's form masters: the master repository over the data endpoint, and the form model
// read from a master JSON (sheets with entries, arrays, Check Return rules).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Sfs.Core.Matrix;
using Sfs.Core.Values;
using Sfs.Runtime.Calculation;
using Sfs.Runtime.Presentation;
using Sfs.Runtime.Storage;
using Sfs.Runtime.Structure.Forms.Designing;
using Sfs.Runtime.Structure.Forms.Masters;
using Sfs.Runtime.Structure.Manifests;

namespace Sfs.Runtime.Structure.Forms.Masters
{
    public interface IStoredFormMaster
    {
        FormMasterId Id { get; }
        IFormPresentation LoadFormPresentation();
    }

    public interface IItemSource<TKey, TItem>
    {
        TItem GetItem(TKey key);
    }

    public interface IFormMasterRepository
    {
        IEnumerable<FormMasterId> MasterIds { get; }
        IItemSource<FormMasterId, IStoredFormMaster> Masters { get; }
        IItemSource<FormMasterId, IStoredFormMaster> OriginalMasters { get; }
    }

    public interface IFormMasterChangeMonitor
    {
        IObservable<FormMasterId> FormMasterUpdated { get; }
        IObservable<FormMasterId> FormMasterDeleted { get; }
        void NotifyFormMasterUpdated(FormMasterId formMasterId);
        void NotifyFormMasterDeleted(FormMasterId formMasterId);
    }
}

namespace Sfs.Runtime.Structure.Forms.Designing
{
    /// <summary>A form master as read from its JSON.</summary>
    internal sealed class MasterDefinition
    {
        public string Name { get; private set; }
        public int? Version { get; private set; }
        public List<SheetDefinition> Sheets { get; private set; }
        public List<ArrayDefinition> Arrays { get; private set; }
        public List<JObject> Rules { get; private set; }

        public static MasterDefinition Parse(JObject json)
        {
            return new MasterDefinition
            {
                Name = (string)json["name"],
                Version = (int?)json["version"],
                Sheets = (json["sheets"] as JArray ?? new JArray()).OfType<JObject>().OrderBy(s => (int?)s["index"] ?? 0).Select(SheetDefinition.Parse).ToList(),
                Arrays = (json["arrays"] as JArray ?? new JArray()).OfType<JObject>().Select(ArrayDefinition.Parse).ToList(),
                Rules = (json["rules"] as JArray ?? new JArray()).OfType<JObject>().ToList(),
            };
        }
    }

    internal sealed class SheetDefinition
    {
        public string Name { get; private set; }
        public List<EntryDefinition> Entries { get; private set; }

        public static SheetDefinition Parse(JObject json)
        {
            var entries = (json["entries"] as JObject ?? new JObject()).Properties()
                .Select(p => EntryDefinition.Parse(MatrixPos.Parse(p.Name), (JObject)p.Value)).Where(e => e != null);
            return new SheetDefinition { Name = (string)json["name"], Entries = entries.ToList() };
        }
    }

    /// <summary>A cell of a sheet: a named form cell (with an optional formula and constant), or a label.</summary>
    internal sealed class EntryDefinition
    {
        public MatrixPos Position { get; private set; }
        public string Name { get; private set; }
        public Variant Constant { get; private set; }
        public string FormulaText { get; private set; }
        public FormulaNode Formula { get; private set; }

        /// <summary>The entry's cell; null for an entry that only formats its place.</summary>
        public static EntryDefinition Parse(MatrixPos position, JObject json)
        {
            var name = (string)json["name"];
            var formula = (string)json["formula"];
            var constant = json["value"] != null ? ValueJson.FromToken(json["value"])
                : name == null && json["text"] != null ? Variant.Create((string)json["text"]) : Variant.Empty;
            if (name == null && formula == null && constant.IsEmpty) return null;
            if (formula != null && !formula.StartsWith("=")) formula = "=" + formula;
            return new EntryDefinition
            {
                Position = position, Name = name, Constant = constant,
                FormulaText = formula, Formula = formula == null ? null : FormulaNode.Parse(formula),
            };
        }
    }

    internal sealed class ArrayDefinition
    {
        public string Name { get; private set; }
        public string Sheet { get; private set; }
        public MatrixPos At { get; private set; }
        public List<string> Columns { get; private set; }
        /// <summary>The constant rows; null when the array's rows are the user's.</summary>
        public List<Variant[]> ConstantRows { get; private set; }
        public int MinRows { get; private set; }
        /// <summary>The column formula of each column (null where none).</summary>
        public FormulaNode[] Formulas { get; private set; }
        public string[] FormulaTexts { get; private set; }
        public bool[] TextColumns { get; private set; }
        public string Driver { get; private set; }

        public static ArrayDefinition Parse(JObject json)
        {
            var columns = json["columns"].Select(c => (string)c).ToList();
            var formulas = json["formulas"] as JObject ?? new JObject();
            var text = (json["text"] ?? new JArray()).Select(c => (string)c).ToList();
            return new ArrayDefinition
            {
                Name = (string)json["name"],
                Sheet = (string)json["sheet"],
                At = MatrixPos.Parse((string)json["at"]),
                Columns = columns,
                ConstantRows = json["rows"] == null ? null : json["rows"].Select(r => r.Select(ValueJson.FromToken).ToArray()).ToList(),
                MinRows = (int?)json["minRows"] ?? 0,
                Formulas = columns.Select(c => formulas[c] == null ? null : FormulaNode.Parse((string)formulas[c])).ToArray(),
                FormulaTexts = columns.Select(c => (string)formulas[c]).ToArray(),
                TextColumns = columns.Select(c => text.Contains(c, StringComparer.OrdinalIgnoreCase)).ToArray(),
                Driver = (string)json["driver"],
            };
        }
    }
}

namespace Sfs.Runtime.Structure.Forms.ActiveMasters
{
    internal sealed class StoredFormMaster : IStoredFormMaster
    {
        public StoredFormMaster(FormMasterId id, JObject json)
        {
            Id = id; Json = json; Definition = MasterDefinition.Parse(json);
        }

        public FormMasterId Id { get; }
        public JObject Json { get; }
        public MasterDefinition Definition { get; }
        public IFormPresentation LoadFormPresentation() { return Sfs.Runtime.Presentation.Configuration.FormPresentationLoader.Load(Json); }
    }

    /// <summary>The masters the manifest lists, each loaded from "{path}/{name}.json" and kept once parsed.</summary>
    internal sealed class WebFormMasterRepository : IFormMasterRepository, IItemSource<FormMasterId, IStoredFormMaster>
    {
        private readonly string _path;
        private readonly Func<string, byte[]> _get;
        private readonly Func<IEnumerable<ManifestMaster>> _manifest;
        private readonly ConcurrentDictionary<string, StoredFormMaster> _loaded = new ConcurrentDictionary<string, StoredFormMaster>(StringComparer.OrdinalIgnoreCase);

        public WebFormMasterRepository(string path, Func<string, byte[]> get, Func<IEnumerable<ManifestMaster>> manifest)
        {
            _path = path; _get = get; _manifest = manifest;
            // The masters path names the tax year: "Assets/2022/Masters".
            TaxYear = int.Parse(Regex.Match(path, @"\d{4}").Value);
        }

        public int TaxYear { get; }
        public IEnumerable<ManifestMaster> ManifestMasters { get { return _manifest(); } }
        public IEnumerable<FormMasterId> MasterIds { get { return ManifestMasters.Select(m => FormMasterId.Create(TaxYear, m.Name, m.Version)).ToList(); } }
        public IItemSource<FormMasterId, IStoredFormMaster> Masters { get { return this; } }
        public IItemSource<FormMasterId, IStoredFormMaster> OriginalMasters { get { return this; } }
        public IStoredFormMaster GetItem(FormMasterId id) { return Load(id); }

        /// <summary>The master of that name (and version, when the id gives one); null when there is none.</summary>
        public StoredFormMaster Load(FormMasterId id)
        {
            var listed = ManifestMasters.FirstOrDefault(m => string.Equals(m.Name, id.Name, StringComparison.OrdinalIgnoreCase));
            var name = listed != null ? listed.Name : id.Name;
            StoredFormMaster master;
            if (!_loaded.TryGetValue(name, out master))
            {
                var bytes = _get(_path + "/" + name + ".json");
                if (bytes == null) return null;
                var json = ValueJson.Parse(bytes);
                master = _loaded.GetOrAdd(name, new StoredFormMaster(FormMasterId.Create(TaxYear, name, (int?)json["version"]), json));
            }
            return id.Version == null || id.Version == master.Id.Version ? master : null;
        }
    }
}
