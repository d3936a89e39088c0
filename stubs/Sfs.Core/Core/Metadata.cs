// Stand-in of ATX's metadata keys, registry and metadata collections.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Sfs.Core.Values;

namespace Sfs.Core.Metadata
{
    public sealed class MetadataKey
    {
        public MetadataKey(string name, Type intrinsicType, bool persistValue = true, bool dynamiclyCreated = false)
        {
            Name = name; IntrinsicType = intrinsicType; PersistValue = persistValue; DynamiclyCreated = dynamiclyCreated;
        }

        public string Name { get; }
        public Type IntrinsicType { get; }
        public bool PersistValue { get; }
        public bool DynamiclyCreated { get; }

        public override bool Equals(object obj) { var k = obj as MetadataKey; return k != null && string.Equals(k.Name, Name, StringComparison.OrdinalIgnoreCase); }
        public override int GetHashCode() { return StringComparer.OrdinalIgnoreCase.GetHashCode(Name); }
        public override string ToString() { return Name; }
    }

    public static class MetadataKeyRegistry
    {
        private static readonly Dictionary<string, MetadataKey> Keys = new Dictionary<string, MetadataKey>(StringComparer.OrdinalIgnoreCase);

        static MetadataKeyRegistry() { RegisterKeys(GetMetadataKeysFromType(typeof(StandardMetadataTypes))); }

        public static IEnumerable<MetadataKey> GetMetadataKeysFromType(Type type)
        {
            return type.GetFields(BindingFlags.Public | BindingFlags.Static)
                .Where(f => f.FieldType == typeof(MetadataKey)).Select(f => (MetadataKey)f.GetValue(null)).ToList();
        }

        /// <summary>Registers keys by name; a declared key replaces a dynamic one of its name.</summary>
        public static void RegisterKeys(IEnumerable<MetadataKey> keys)
        {
            lock (Keys)
                foreach (var key in keys)
                {
                    MetadataKey had;
                    if (!Keys.TryGetValue(key.Name, out had) || had.DynamiclyCreated) Keys[key.Name] = key;
                }
        }

        /// <summary>The registered key of that name; a name nobody registered becomes a dynamic untyped key.</summary>
        public static MetadataKey Parse(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            lock (Keys)
            {
                MetadataKey key;
                if (!Keys.TryGetValue(name, out key)) Keys[name] = key = new MetadataKey(name, null, true, true);
                return key;
            }
        }
    }

    public static class StandardMetadataTypes
    {
        public static readonly MetadataKey Name = new MetadataKey("Name", typeof(string));
        public static readonly MetadataKey FormVersionsInUse = new MetadataKey("FormVersionsInUse", typeof(string));
        public static readonly MetadataKey LastSaved = new MetadataKey("LastSaved", typeof(DateTime));
    }

    public interface IMetadataValue
    {
        MetadataKey Key { get; }
        Variant Value { get; set; }
    }

    public interface IMetadata : IEnumerable<IMetadataValue>
    {
        Variant this[MetadataKey key] { get; set; }
        bool HasValue(MetadataKey key);
        void Delete(MetadataKey key);
    }

    public interface IMetadataItemProvider
    {
        IMetadata MetadataValues { get; }
    }

    public interface IHasMetadata
    {
        IMetadata Metadata { get; }
    }

    public static class MetadataExtensions
    {
        public static IEnumerable<IMetadataValue> AsMetadata(this IMetadataItemProvider provider) { return provider.MetadataValues.ToList(); }
    }

    /// <summary>Metadata kept in a dictionary, in insertion order.</summary>
    public sealed class DictionaryMetadata : IMetadata, IMetadataItemProvider
    {
        private readonly List<Entry> _entries = new List<Entry>();

        public IMetadata MetadataValues { get { return this; } }

        public Variant this[MetadataKey key]
        {
            get { var e = Find(key); return e == null ? Variant.Unset : e.Value; }
            set { var e = Find(key); if (e == null) _entries.Add(new Entry(key, value)); else e.Value = value; }
        }

        public bool HasValue(MetadataKey key) { var e = Find(key); return e != null && !e.Value.IsUnset; }
        public void Delete(MetadataKey key) { _entries.RemoveAll(e => e.Key.Equals(key)); }
        public IEnumerator<IMetadataValue> GetEnumerator() { return _entries.Cast<IMetadataValue>().GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }

        private Entry Find(MetadataKey key) { return _entries.FirstOrDefault(e => e.Key.Equals(key)); }

        private sealed class Entry : IMetadataValue, IValue<Variant>
        {
            public Entry(MetadataKey key, Variant value) { Key = key; Value = value; }
            public MetadataKey Key { get; }
            public Variant Value { get; set; }
        }
    }
}
