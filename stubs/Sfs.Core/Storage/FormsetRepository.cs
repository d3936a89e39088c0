// Stand-in of ATX's web-based formset repository: encrypted formset data on the data endpoint, descriptors in the document store.
using System;
using System.IO;
using System.Linq;
using Sfs.Core.Data;
using Sfs.Core.Metadata;
using Sfs.Core.Security;
using Sfs.Core.Storage;
using Sfs.Runtime.Structure.Forms.Client;
using Sfs.Runtime.Structure.Forms.Data;
using Sfs.Runtime.Structure.Forms.Data.Standard;
using Sfs.Runtime.Structure.Forms.Masters;
using Sfs.ServerHost.Client.Data;
using Sfs.StorageServices.Raven;

namespace Sfs.Runtime.Structure.Forms.Data.Standard
{
    /// <summary>The stand-in builds FormsetData from its JSON only; the factory is a marker.</summary>
    public sealed class FormsetDataFactory { }

    /// <summary>Formset data as stored: its UTF-8 JSON, encrypted with the key provider's key when encrypt is set.</summary>
    public sealed class FormsetDataSerializer : Sfs.Core.Data.Accessor.IDataSerializer
    {
        private readonly ICipherKeyProvider _keys;
        private readonly bool _encrypt;

        public FormsetDataSerializer(ICipherKeyProvider keys, FormsetDataFactory factory, bool encrypt)
        {
            _keys = keys;
            _encrypt = encrypt;
        }

        public byte[] Serialize(IFormsetData data)
        {
            byte[] json;
            using (var ms = new MemoryStream())
            {
                FormsetDataExtensions.WriteToStream(data, ms, true);
                json = ms.ToArray();
            }
            return _encrypt ? new CipherOperation(_keys, true).Execute(json) : json;
        }

        public FormsetData Deserialize(byte[] bytes)
        {
            byte[] json = _encrypt ? new CipherOperation(_keys, false).Execute(bytes) : bytes;
            using (var ms = new MemoryStream(json))
                return FormsetDataExtensions.ReadFromStream(ms);
        }
    }
}

namespace Sfs.Runtime.Structure.Forms.StoredFormset.Web
{
    public interface IStoredFormset
    {
        IFormsetData Load(object options = null);
    }

    /// <summary>Formset data lives at "FormsetData/{guid}" on the data endpoint (through the accessor's
    /// FormsetDataSerializer), its descriptor at "FormsetDescriptors/{guid}" in the document store.</summary>
    public sealed class WebBasedFormsetRepository : IDisposable
    {
        private readonly IDatabase _database;
        private readonly WebDataAccessor _accessor;

        public WebBasedFormsetRepository(IDatabase database, WebDataAccessor accessor)
        {
            _database = database;
            _accessor = accessor;
            StoredFormsets = new StoredFormsetSource(this);
        }

        public IItemSource<FormsetId, IStoredFormset> StoredFormsets { get; }

        /// <summary>Stamps the metadata for the save, writes the data, then the descriptor (SavedCount one higher).</summary>
        public void Save(PersistableFormsetData data)
        {
            FormsetMetadata.UpdateFormVersionsInUse(data.Data);
            MetadataSynchronizer.PrepareForSave(data.Data);
            _accessor.Put(DataPathOf(data.Id), Serializer.Serialize(data.Data));

            IMetadata metadata = data.Data.MetadataValues;
            using (IDatabaseSession session = _database.OpenSession())
            {
                FormsetDescriptor descriptor = session.Load<FormsetDescriptor>(data.Id.Id) ?? new FormsetDescriptor();
                descriptor.Id = data.Id;
                descriptor.Name = Text(metadata, StandardMetadataTypes.Name.Name);
                descriptor.Type = Text(metadata, "ReturnType");
                descriptor.Forms = ((FormsetData)data.Data).FormKeys.ToList();
                descriptor.SavedCount++;
                descriptor.Metadata = new DictionaryMetadata();
                foreach (IMetadataValue item in metadata.Where(m => m.Key.PersistValue))
                    descriptor.Metadata[item.Key] = item.Value;
                session.Store(descriptor, data.Id.Id);
                session.SaveChanges();
            }
        }

        /// <summary>The stored descriptor; null when the return has none.</summary>
        public FormsetDescriptor GetDescriptorById(FormsetId id)
        {
            using (IDatabaseSession session = _database.OpenSession())
                return session.Load<FormsetDescriptor>(id.Id);
        }

        public void Dispose() { }

        private FormsetDataSerializer Serializer
        {
            get { return _accessor.Serializers.OfType<FormsetDataSerializer>().First(); }
        }

        private static string DataPathOf(FormsetId id)
        {
            DataAccessAttribute where = DataAccessAttribute.ResolveAttribute(typeof(FormsetData), id.ToString());
            return where.CollectionName + "/" + where.PrimaryKey;
        }

        private static string Text(IMetadata metadata, string name)
        {
            IMetadataValue item = metadata.FirstOrDefault(m => string.Equals(m.Key.Name, name, StringComparison.OrdinalIgnoreCase));
            return item == null || item.Value == null || item.Value.IsUnset ? null : item.Value.AsString;
        }

        private sealed class StoredFormsetSource : IItemSource<FormsetId, IStoredFormset>
        {
            private readonly WebBasedFormsetRepository _repository;

            public StoredFormsetSource(WebBasedFormsetRepository repository) { _repository = repository; }

            public IStoredFormset GetItem(FormsetId key) { return new StoredFormset(_repository, key); }
        }

        private sealed class StoredFormset : IStoredFormset
        {
            private readonly WebBasedFormsetRepository _repository;
            private readonly FormsetId _id;

            public StoredFormset(WebBasedFormsetRepository repository, FormsetId id)
            {
                _repository = repository;
                _id = id;
            }

            /// <summary>Reads and decrypts the stored data; a return without data throws InvalidOperationException.</summary>
            public IFormsetData Load(object options = null)
            {
                byte[] bytes = _repository._accessor.Get(DataPathOf(_id));
                if (bytes == null)
                    throw new InvalidOperationException("Return " + _id + " has no stored data on the ATX server.");
                return _repository.Serializer.Deserialize(bytes);
            }
        }
    }
}
