// Stand-in of ATX's storage, server client and form model services (placeholder signatures).
using System;
using System.Collections.Generic;
using System.IO;
using Raven.Client;
using Sfs.Core.Metadata;
using Sfs.Core.Security;
using Sfs.Runtime.Presentation;
using Sfs.Runtime.Structure.Forms;
using Sfs.Runtime.Structure.Forms.Data;
using Sfs.Runtime.Structure.Forms.Data.Standard;
using Sfs.Runtime.Structure.Forms.Masters;
using Sfs.Runtime.Structure.Manifests;
using Sfs.ServerHost.Client.Data;
using Sfs.StorageServices.Raven;

namespace Sfs.Core.Security
{
    public interface ICipherKeyProvider
    {
        byte[] GetKey();
    }

    public sealed class ApplicationKeyProvider : ICipherKeyProvider
    {
        public byte[] GetKey() { throw new NotImplementedException(); }
    }
}

namespace Sfs.Core.Storage
{
    public sealed class CipherOperation
    {
        public CipherOperation(ICipherKeyProvider keys, bool encrypt) { throw new NotImplementedException(); }
        public byte[] Execute(byte[] input) { throw new NotImplementedException(); }
    }

    public static class MetadataSynchronizer
    {
        public static void PrepareForSave(IMetadataItemProvider metadata) { throw new NotImplementedException(); }
    }
}

namespace Sfs.Core.Metadata
{
    public static class MetadataFileSupport
    {
        public static byte[] WriteMetadataToBuffer(IMetadata metadata) { throw new NotImplementedException(); }
    }
}

namespace Sfs.Core.Data
{
    public sealed class DataAccessAttribute : Attribute
    {
        public DataAccessAttribute(string collectionName) { CollectionName = collectionName; }
        public string CollectionName { get; }
        public string PrimaryKey { get; private set; }
        public static DataAccessAttribute ResolveAttribute(Type type, string key) { throw new NotImplementedException(); }
    }
}

namespace Sfs.Core.Data.Accessor
{
    public interface IDataSerializer { }
    public sealed class BinaryDataSerializer : IDataSerializer { }
    public sealed class UnversionedBinaryDataSerializer : IDataSerializer { }
    public sealed class GenericBinaryDataSerializer : IDataSerializer { }

    public sealed class FileBasedDataAccessorCache
    {
        public FileBasedDataAccessorCache(string root) { throw new NotImplementedException(); }
    }
}

namespace Sfs.Core.Document
{
    public interface ILockingService
    {
        IDisposable AcquireLock(string name, string purpose);
    }

    public sealed class NullLockingService : ILockingService
    {
        public IDisposable AcquireLock(string name, string purpose) { throw new NotImplementedException(); }
    }

    public static class LockingService
    {
        public static ILockingService Current { get { throw new NotImplementedException(); } }
    }
}

namespace Sfs.ServerHost.Client.Data
{
    public sealed class WebDataAccessor
    {
        public string BaseUri { get; set; }
        public Sfs.Core.Data.Accessor.IDataSerializer DefaultSerializer { get; set; }
        public Sfs.Core.Data.Accessor.FileBasedDataAccessorCache Cache { get; set; }
        public void RegisterSerializer(Sfs.Core.Data.Accessor.IDataSerializer serializer) { throw new NotImplementedException(); }
        /// <summary>The bytes at a path under BaseUri (e.g. "Assets/2022/Sfs.mft"); null when the server answers 404.
        /// Kept in Cache and fetched again only when the server's ETag changed.</summary>
        public byte[] Get(string path) { throw new NotImplementedException(); }
        public void Put(string path, byte[] data) { throw new NotImplementedException(); }
    }
}

namespace Sfs.Runtime.Structure.Manifests
{
    public sealed class ApplicationDataRequest
    {
        public string Name { get; set; }
        public Sfs.Core.Values.Variant Result { get; set; }
    }

    public sealed class LocalManifestChangeMonitor { }

    /// <summary>One master the manifest lists.</summary>
    public sealed class ManifestMaster
    {
        public string Name { get; set; }
        public int? Version { get; set; }
        public bool IsDefault { get; set; }
    }

    public sealed class ManifestServer : IDisposable
    {
        public ManifestServer(string taxYear, string fileName, WebDataAccessor accessor, LocalManifestChangeMonitor monitor, object options) { throw new NotImplementedException(); }
        public object FormMasterMetadataRepository() { throw new NotImplementedException(); }
        public string FormMasterMetadataLocalVersion() { throw new NotImplementedException(); }
        /// <summary>The manifest's masters; empty when the manifest could not be loaded.</summary>
        public IReadOnlyList<ManifestMaster> Masters { get { throw new NotImplementedException(); } }
        /// <summary>The manifest's environment variables (ENV("name") in formulas).</summary>
        public IReadOnlyDictionary<string, string> Variables { get { throw new NotImplementedException(); } }
        public void Dispose() { }
    }
}

namespace Sfs.Max.Infrastructure.Extensions
{
    public static class ApplicationDataRequestExtensions
    {
        public static void ArrLoadManifest(ApplicationDataRequest request, ManifestServer manifest) { throw new NotImplementedException(); }
    }
}

namespace Sfs.StorageServices.Raven
{
    public interface IDatabaseSession : IDisposable
    {
        IEnumerable<T> Query<T>();
        T Load<T>(Guid id);
    }

    public interface IDatabase
    {
        IDatabaseSession OpenSession();
    }

    public sealed class RavenDatabase : IDatabase
    {
        public RavenDatabase(IDocumentStore store) { throw new NotImplementedException(); }
        public IDatabaseSession OpenSession() { throw new NotImplementedException(); }
    }
}

namespace Sfs.Runtime.Raven
{
    public sealed class DictionaryContractResolver : Newtonsoft.Json.Serialization.DefaultContractResolver { }

    public sealed class FormsetIdConverter : global::Raven.Client.Converters.ITypeConverter
    {
        public bool CanConvertFrom(Type sourceType) { throw new NotImplementedException(); }
        public string ConvertFrom(string tag, object value, bool allowNull) { throw new NotImplementedException(); }
        public object ConvertTo(string value) { throw new NotImplementedException(); }
    }
}

namespace Sfs.Runtime.Structure.Forms.Data
{
    public interface IFormsetData : IMetadataItemProvider { }

    /// <summary>A formset's stored data: its forms with their entered values, and its metadata.</summary>
    public sealed class FormsetData : IFormsetData
    {
        public IMetadata MetadataValues { get { throw new NotImplementedException(); } }
        /// <summary>"MASTER:instance" of every form.</summary>
        public IEnumerable<string> FormKeys { get { throw new NotImplementedException(); } }
    }

    public static class FormsetDataExtensions
    {
        /// <summary>The data as UTF-8 JSON.</summary>
        public static void WriteToStream(IFormsetData data, Stream stream, bool leaveOpen) { throw new NotImplementedException(); }
        public static FormsetData ReadFromStream(Stream stream) { throw new NotImplementedException(); }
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

namespace Sfs.Runtime.Structure.Forms.Data.Standard
{
    public sealed class FormsetDataFactory { }

    public sealed class FormsetDataSerializer : Sfs.Core.Data.Accessor.IDataSerializer
    {
        public FormsetDataSerializer(ICipherKeyProvider keys, FormsetDataFactory factory, bool encrypt) { throw new NotImplementedException(); }
    }
}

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

namespace Sfs.Runtime.Structure.Forms.Client
{
    public static class AppFormMasterRepository
    {
        public static IFormMasterRepository CreateWebBasedRepo(string mastersPath, WebDataAccessor accessor,
            IFormMasterChangeMonitor monitor, ManifestServer manifest) { throw new NotImplementedException(); }
    }

    public sealed class AppFormsetFactory
    {
        public AppFormsetFactory(IFormMasterRepository repository, bool readOnly) { throw new NotImplementedException(); }
        public IFormset Create(FormsetFactoryCreateFlags flags) { throw new NotImplementedException(); }
        public IFormset Create(FormsetId id, IFormsetData data, FormsetFactoryCreateFlags flags) { throw new NotImplementedException(); }
        public void AddDefaultForms(IFormset formset) { throw new NotImplementedException(); }
    }

    public static class FormsetMetadata
    {
        public static void UpdateFormVersionsInUse(IFormsetData data) { throw new NotImplementedException(); }
    }
}

namespace Sfs.Runtime.Structure.Forms.StoredFormset.Web
{
    public interface IStoredFormset
    {
        IFormsetData Load(object options = null);
    }

    public sealed class WebBasedFormsetRepository : IDisposable
    {
        public WebBasedFormsetRepository(IDatabase database, WebDataAccessor accessor) { throw new NotImplementedException(); }
        public IItemSource<FormsetId, IStoredFormset> StoredFormsets { get { throw new NotImplementedException(); } }
        public void Save(PersistableFormsetData data) { throw new NotImplementedException(); }
        public FormsetDescriptor GetDescriptorById(FormsetId id) { throw new NotImplementedException(); }
        public void Dispose() { }
    }
}
