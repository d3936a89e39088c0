// Stand-in of ATX's formset data: a formset's forms with their entered values and array rows, and
// its metadata, stored as UTF-8 JSON with typed values.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Sfs.Core.Metadata;
using Sfs.Core.Values;
using Sfs.Runtime;
using Sfs.Runtime.Storage;
using Sfs.Runtime.Structure.Forms.Common;
using Sfs.Runtime.Structure.Forms.Data;

namespace Sfs.Runtime.Structure.Forms.Data
{
    public interface IFormsetData : IMetadataItemProvider { }

    /// <summary>A formset's stored data: its forms with their entered values, and its metadata.
    /// The data of an open formset is a live view of it.</summary>
    public sealed class FormsetData : IFormsetData
    {
        private readonly RuntimeFormset _formset;
        private readonly List<FormData> _forms;
        private readonly DictionaryMetadata _metadata;
        private readonly Guid _id;

        internal FormsetData(RuntimeFormset formset) { _formset = formset; _metadata = formset.MetadataStore; }

        internal FormsetData(Guid id, DictionaryMetadata metadata, List<FormData> forms) { _id = id; _metadata = metadata; _forms = forms; }

        internal Guid Id { get { return _formset != null ? _formset.Id.Id : _id; } }
        internal List<FormData> Forms { get { return _formset != null ? _formset.SaveForms() : _forms; } }
        public IMetadata MetadataValues { get { return _metadata; } }
        /// <summary>"MASTER:instance" of every form.</summary>
        public IEnumerable<string> FormKeys { get { return Forms.Select(f => FormKey.Create(f.Master, f.Instance).ToString()).ToList(); } }
    }

    public static class FormsetDataExtensions
    {
        /// <summary>The data as UTF-8 JSON.</summary>
        public static void WriteToStream(IFormsetData data, Stream stream, bool leaveOpen)
        {
            var bytes = new UTF8Encoding(false).GetBytes(FormsetDataJson.Write((FormsetData)data).ToString(Formatting.None));
            stream.Write(bytes, 0, bytes.Length);
            if (!leaveOpen) stream.Dispose();
        }

        public static FormsetData ReadFromStream(Stream stream)
        {
            using (var ms = new MemoryStream())
            {
                stream.CopyTo(ms);
                return FormsetDataJson.Read(ValueJson.Parse(ms.ToArray()));
            }
        }
    }

    public sealed class PersistableFormsetData
    {
        public PersistableFormsetData(FormsetId id, IFormsetData data) { Id = id; Data = data; }
        public FormsetId Id { get; }
        public IFormsetData Data { get; }
    }

    public sealed class FormsetDescriptor
    {
        public FormsetDescriptor() { }
        public FormsetDescriptor(FormsetId id) { Id = id; }
        public FormsetId Id { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public List<string> Forms { get; set; } = new List<string>();
        public int SavedCount { get; set; }
        public DictionaryMetadata Metadata { get; set; } = new DictionaryMetadata();
    }
}

namespace Sfs.Runtime.Storage
{
    /// <summary>One stored form: master, version, instance, entered cell values and array rows.</summary>
    internal sealed class FormData
    {
        public string Master { get; set; }
        public int? Version { get; set; }
        public int Instance { get; set; }
        public Dictionary<string, Variant> Cells { get; } = new Dictionary<string, Variant>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, List<RowData>> Arrays { get; } = new Dictionary<string, List<RowData>>(StringComparer.OrdinalIgnoreCase);
    }

    internal sealed class RowData
    {
        public string RowId { get; set; }
        public Dictionary<string, Variant> Values { get; set; }
    }

    /// <summary>Values in JSON: null (empty), bools, integers, doubles and text as themselves; decimals,
    /// dates, sticky-empty and errors as {"$decimal": ..}, {"$date": ..}, {"$stickyEmpty": true}, {"$error": ..}.</summary>
    internal static class ValueJson
    {
        /// <summary>JSON bytes read with dates kept as text.</summary>
        public static JObject Parse(byte[] bytes)
        {
            using (var reader = new JsonTextReader(new StringReader(Encoding.UTF8.GetString(bytes))) { DateParseHandling = DateParseHandling.None })
                return JObject.Load(reader);
        }

        public static JToken ToToken(Variant v)
        {
            switch (v.Type)
            {
                case VariantType.StickyEmpty: return new JObject { ["$stickyEmpty"] = true };
                case VariantType.Decimal: return new JObject { ["$decimal"] = v.AsDecimal.ToString(CultureInfo.InvariantCulture) };
                case VariantType.DateTime: return new JObject { ["$date"] = ((DateTime)v.AsObject).ToString("o", CultureInfo.InvariantCulture) };
                case VariantType.Error: return new JObject { ["$error"] = v.AsString };
                case VariantType.Bool: case VariantType.Int32: case VariantType.Double: case VariantType.String: return new JValue(v.AsObject);
                default: return JValue.CreateNull();
            }
        }

        public static Variant FromToken(JToken t)
        {
            switch (t.Type)
            {
                case JTokenType.Boolean: return Variant.Create((bool)t);
                case JTokenType.Integer:
                    var l = (long)t;
                    return l >= int.MinValue && l <= int.MaxValue ? Variant.Create((int)l) : Variant.Create((double)l);
                case JTokenType.Float: return Variant.Create((double)t);
                case JTokenType.String: return Variant.Create((string)t);
                case JTokenType.Object:
                    if (t["$stickyEmpty"] != null) return Variant.StickyEmpty;
                    if (t["$decimal"] != null) return Variant.Create(decimal.Parse((string)t["$decimal"], CultureInfo.InvariantCulture));
                    if (t["$date"] != null) return Variant.Create(DateTime.Parse((string)t["$date"], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind));
                    if (t["$error"] != null) return Variant.CreateError((string)t["$error"]);
                    throw new FormatException("not a value: " + t.ToString(Formatting.None));
                default: return Variant.Empty;
            }
        }

        public static JObject Values(Dictionary<string, Variant> values)
        {
            return new JObject(values.Select(kv => new JProperty(kv.Key, ToToken(kv.Value))));
        }

        public static Dictionary<string, Variant> Values(JToken json)
        {
            return ((JObject)json ?? new JObject()).Properties().ToDictionary(p => p.Name, p => FromToken(p.Value), StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>FormsetData as JSON: {id, forms: [{master, version, instance, cells, arrays: {name: [{rowId, values}]}}], metadata}.</summary>
    internal static class FormsetDataJson
    {
        public static JObject Write(FormsetData data)
        {
            return new JObject
            {
                ["id"] = data.Id.ToString(),
                ["forms"] = new JArray(data.Forms.Select(f => new JObject
                {
                    ["master"] = f.Master,
                    ["version"] = f.Version,
                    ["instance"] = f.Instance,
                    ["cells"] = ValueJson.Values(f.Cells),
                    ["arrays"] = new JObject(f.Arrays.Select(a => new JProperty(a.Key, new JArray(a.Value.Select(r =>
                        new JObject { ["rowId"] = r.RowId, ["values"] = ValueJson.Values(r.Values) }))))),
                })),
                ["metadata"] = new JObject(data.MetadataValues.Where(m => !m.Value.IsUnset)
                    .Select(m => new JProperty(m.Key.Name, ValueJson.ToToken(m.Value)))),
            };
        }

        public static FormsetData Read(JObject json)
        {
            var metadata = new DictionaryMetadata();
            foreach (var p in ((JObject)json["metadata"] ?? new JObject()).Properties())
                metadata[MetadataKeyRegistry.Parse(p.Name)] = ValueJson.FromToken(p.Value);
            var forms = (json["forms"] ?? new JArray()).Select(f =>
            {
                var form = new FormData { Master = (string)f["master"], Version = (int?)f["version"], Instance = (int?)f["instance"] ?? 1 };
                foreach (var kv in ValueJson.Values(f["cells"])) form.Cells[kv.Key] = kv.Value;
                foreach (var a in ((JObject)f["arrays"] ?? new JObject()).Properties())
                    form.Arrays[a.Name] = a.Value.Select(r => new RowData { RowId = (string)r["rowId"], Values = ValueJson.Values(r["values"]) }).ToList();
                return form;
            }).ToList();
            return new FormsetData(Guid.Parse((string)json["id"]), metadata, forms);
        }
    }
}
