// Stand-in of the RavenDB client's store, conventions and session contracts, over the server stand-in's document store.
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Raven.Abstractions.Data;
using Raven.Json.Linq;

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
        Document.DocumentConvention Conventions { get; }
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
        /// <summary>The stand-in reads every query straight from the server, so every setting is consistent.</summary>
        public ConsistencyOptions DefaultQueryingConsistency { get; set; }
        public IContractResolver JsonContractResolver { get; set; }
        /// <summary>Turn an entity's Id value into its key and back (keys are "Tag/value").</summary>
        public List<Converters.ITypeConverter> IdentityTypeConvertors { get; } = new List<Converters.ITypeConverter>();
        /// <summary>The stand-in caches no request.</summary>
        public Func<string, bool> ShouldCacheRequest { get; set; }

        /// <summary>A serializer with the conventions' contract resolver; dates in documents stay text until a member asks for a date.</summary>
        public JsonSerializer CreateSerializer()
        {
            var serializer = new JsonSerializer { DateParseHandling = DateParseHandling.None };
            if (JsonContractResolver != null)
                serializer.ContractResolver = JsonContractResolver;
            return serializer;
        }

        /// <summary>The key prefix of an entity type's documents: "FormsetDescriptors/" for FormsetDescriptor.</summary>
        public string GetCollectionPrefix(Type type)
        {
            return type.Name + "s/";
        }
    }

    public sealed class DocumentStore : IDocumentStore
    {
        /// <summary>The database URL, e.g. http://localhost:60698/raven (documents are under Url/docs/).</summary>
        public string Url { get; set; }
        public DocumentConvention Conventions { get; } = new DocumentConvention();

        public IDocumentStore Initialize()
        {
            if (string.IsNullOrWhiteSpace(Url))
                throw new InvalidOperationException("DocumentStore.Url is not set");
            return this;
        }

        public IDocumentSession OpenSession()
        {
            return new DocumentSession(Url.TrimEnd('/'), Conventions);
        }

        public void Dispose() { }
    }
}
