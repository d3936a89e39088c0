// Stand-in of ATX's document database access over the Raven client, and of its JSON conventions for metadata and ids.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using Raven.Client;
using Raven.Client.Document;
using Sfs.Core.Metadata;
using Sfs.Core.Values;
using Sfs.Runtime.Structure.Forms.Data;

namespace Sfs.StorageServices.Raven
{
    public interface IDatabaseSession : IDisposable
    {
        /// <summary>Every document of T's collection ("FormsetDescriptors/" for FormsetDescriptor).</summary>
        IEnumerable<T> Query<T>();
        /// <summary>The document "{collection}/{id}"; null when there is none.</summary>
        T Load<T>(Guid id);
        /// <summary>Writes the entity as "{collection}/{id}" on SaveChanges.</summary>
        void Store<T>(T entity, Guid id);
        void SaveChanges();
    }

    public interface IDatabase
    {
        IDatabaseSession OpenSession();
    }

    public sealed class RavenDatabase : IDatabase
    {
        private readonly IDocumentStore _store;

        public RavenDatabase(IDocumentStore store)
        {
            _store = store;
        }

        public IDatabaseSession OpenSession()
        {
            return new Session(_store.OpenSession(), _store.Conventions);
        }

        private sealed class Session : IDatabaseSession
        {
            private readonly IDocumentSession _session;
            private readonly DocumentConvention _conventions;

            public Session(IDocumentSession session, DocumentConvention conventions)
            {
                _session = session;
                _conventions = conventions;
            }

            public IEnumerable<T> Query<T>() { return _session.Query<T>().ToList(); }
            public T Load<T>(Guid id) { return _session.Load<T>(Key<T>(id)); }
            public void Store<T>(T entity, Guid id) { _session.Store(entity, Key<T>(id)); }
            public void SaveChanges() { _session.SaveChanges(); }
            public void Dispose() { _session.Dispose(); }

            private string Key<T>(Guid id) { return _conventions.GetCollectionPrefix(typeof(T)) + id; }
        }
    }
}

namespace Sfs.Runtime.Raven
{
    /// <summary>Metadata (any IMetadata) reads and writes as a JSON object of key name to primitive value,
    /// a Variant as a primitive JSON value, a FormsetId as its guid text.</summary>
    public sealed class DictionaryContractResolver : DefaultContractResolver
    {
        private static readonly JsonConverter Metadata = new MetadataJson();
        private static readonly JsonConverter Value = new VariantJson();
        private static readonly JsonConverter Id = new FormsetIdJson();

        protected override JsonConverter ResolveContractConverter(Type objectType)
        {
            if (typeof(IMetadata).IsAssignableFrom(objectType))
                return Metadata;
            if (objectType == typeof(Variant))
                return Value;
            if (objectType == typeof(FormsetId))
                return Id;
            return base.ResolveContractConverter(objectType);
        }

        /// <summary>A JSON value as a Variant; text is a date when the key is a date key.</summary>
        private static Variant ToVariant(JToken token, Type intrinsicType)
        {
            switch (token.Type)
            {
                case JTokenType.Null:
                case JTokenType.Undefined:
                    return Variant.Empty;
                case JTokenType.Boolean:
                    return Variant.Create((bool)token);
                case JTokenType.Integer:
                    return Variant.CreateFromObject((long)token);
                case JTokenType.Float:
                    return Variant.Create((double)token);
                case JTokenType.Date:
                    return Variant.Create((DateTime)token);
                case JTokenType.String:
                    DateTime date;
                    if (intrinsicType == typeof(DateTime)
                        && DateTime.TryParse((string)token, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out date))
                        return Variant.Create(date);
                    return Variant.Create((string)token);
                default:
                    return Variant.Create(token.ToString(Formatting.None));
            }
        }

        private static void WriteVariant(JsonWriter writer, Variant value)
        {
            object plain = value == null ? null : value.GetValueAsDotNetType();
            if (plain == null || plain is bool || plain is int || plain is double || plain is decimal || plain is DateTime || plain is string)
                writer.WriteValue(plain);
            else
                writer.WriteValue(value.AsString);
        }

        private sealed class MetadataJson : JsonConverter
        {
            public override bool CanConvert(Type objectType) { return typeof(IMetadata).IsAssignableFrom(objectType); }

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                writer.WriteStartObject();
                foreach (IMetadataValue item in (IMetadata)value)
                {
                    writer.WritePropertyName(item.Key.Name);
                    WriteVariant(writer, item.Value);
                }
                writer.WriteEndObject();
            }

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                var metadata = new DictionaryMetadata();
                if (reader.TokenType == JsonToken.Null)
                    return metadata;
                foreach (JProperty property in JObject.Load(reader).Properties())
                {
                    MetadataKey key = MetadataKeyRegistry.Parse(property.Name);
                    metadata[key] = ToVariant(property.Value, key.IntrinsicType);
                }
                return metadata;
            }
        }

        private sealed class VariantJson : JsonConverter
        {
            public override bool CanConvert(Type objectType) { return objectType == typeof(Variant); }

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                WriteVariant(writer, (Variant)value);
            }

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                return ToVariant(JToken.Load(reader), null);
            }
        }

        private sealed class FormsetIdJson : JsonConverter
        {
            public override bool CanConvert(Type objectType) { return objectType == typeof(FormsetId); }

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                writer.WriteValue(((FormsetId)value).Id.ToString());
            }

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                return reader.TokenType == JsonToken.Null ? null : new FormsetId(Guid.Parse((string)reader.Value));
            }
        }
    }

    /// <summary>Gives a FormsetId from its document key ("FormsetDescriptors/&lt;guid&gt;").</summary>
    public sealed class FormsetIdConverter : global::Raven.Client.Converters.ITypeConverter
    {
        public bool CanConvertFrom(Type sourceType)
        {
            return sourceType == typeof(FormsetId);
        }

        public string ConvertFrom(string tag, object value, bool allowNull)
        {
            throw new NotSupportedException();
        }

        public object ConvertTo(string value)
        {
            return new FormsetId(Guid.Parse(value.Substring(value.LastIndexOf('/') + 1)));
        }
    }
}
