// Stand-in of the RavenDB client (placeholder signatures), over the server stand-in's document store.
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Raven.Abstractions.Data;
using Raven.Client.Document;
using Raven.Json.Linq;

namespace Raven.Abstractions.Data
{
    public sealed class Etag
    {
        public Etag(string text) { Text = text; }
        public string Text { get; }
        public override string ToString() { return Text; }
    }
}

namespace Raven.Json.Linq
{
    public class RavenJToken
    {
    }

    public sealed class RavenJObject : RavenJToken
    {
        public RavenJToken this[string key] { get { throw new NotImplementedException(); } }
        public static RavenJObject FromObject(object value, JsonSerializer serializer) { throw new NotImplementedException(); }
    }
}

namespace Raven.Client.Converters
{
    public interface ITypeConverter
    {
        bool CanConvertFrom(Type sourceType);
        string ConvertFrom(string tag, object value, bool allowNull);
        object ConvertTo(string value);
    }
}

namespace Raven.Client
{
    public interface ISyncAdvancedSessionOperation
    {
        Etag GetEtagFor<T>(T instance);
        RavenJObject GetMetadataFor<T>(T instance);
    }

    public interface IDocumentSession : IDisposable
    {
        ISyncAdvancedSessionOperation Advanced { get; }
        T Load<T>(string id);
        Linq.IRavenQueryable<T> Query<T>();
        void Store(object entity, string id);
        void Delete(string id);
        void SaveChanges();
    }

    public interface IDocumentStore : IDisposable
    {
        DocumentConvention Conventions { get; }
        IDocumentStore Initialize();
        IDocumentSession OpenSession();
    }
}

namespace Raven.Client.Linq
{
    public interface IRavenQueryable<T> : IEnumerable<T> { }
}

namespace Raven.Client.Document
{
    public enum ConsistencyOptions { None, QueryYourWrites }

    public sealed class DocumentConvention
    {
        public ConsistencyOptions DefaultQueryingConsistency { get; set; }
        public IContractResolver JsonContractResolver { get; set; }
        public List<Converters.ITypeConverter> IdentityTypeConvertors { get; } = new List<Converters.ITypeConverter>();
        public Func<string, bool> ShouldCacheRequest { get; set; }
        public JsonSerializer CreateSerializer() { throw new NotImplementedException(); }
    }

    public sealed class DocumentStore : IDocumentStore
    {
        public string Url { get; set; }
        public DocumentConvention Conventions { get; } = new DocumentConvention();
        public IDocumentStore Initialize() { throw new NotImplementedException(); }
        public IDocumentSession OpenSession() { throw new NotImplementedException(); }
        public void Dispose() { }
    }
}
