// Stand-in of ATX's client-side form services: the web-based master repository, the formset
// factory and the formset metadata the forms determine.
using System.Linq;
using Sfs.Core.Metadata;
using Sfs.Core.Values;
using Sfs.Runtime;
using Sfs.Runtime.Structure.Forms.ActiveMasters;
using Sfs.Runtime.Structure.Forms.Data;
using Sfs.Runtime.Structure.Forms.Masters;
using Sfs.Runtime.Structure.Manifests;
using Sfs.ServerHost.Client.Data;

namespace Sfs.Runtime.Structure.Forms.Client
{
    public static class AppFormMasterRepository
    {
        /// <summary>The masters the manifest lists, loaded from "{mastersPath}/{name}.json" through the accessor.</summary>
        public static IFormMasterRepository CreateWebBasedRepo(string mastersPath, WebDataAccessor accessor,
            IFormMasterChangeMonitor monitor, ManifestServer manifest)
        {
            return new WebFormMasterRepository(mastersPath, accessor.Get, () => manifest.Masters);
        }
    }

    public sealed class AppFormsetFactory
    {
        private readonly WebFormMasterRepository _repository;

        public AppFormsetFactory(IFormMasterRepository repository, bool readOnly) { _repository = (WebFormMasterRepository)repository; }

        public IFormset Create(FormsetFactoryCreateFlags flags) { return new RuntimeFormset(_repository, FormsetId.NewId()); }

        public IFormset Create(FormsetId id, IFormsetData data, FormsetFactoryCreateFlags flags)
        {
            return RuntimeFormset.Load(_repository, id, (FormsetData)data);
        }

        /// <summary>Adds each default form of the manifest that the formset does not hold yet.</summary>
        public void AddDefaultForms(IFormset formset)
        {
            foreach (var m in _repository.ManifestMasters.Where(m => m.IsDefault).ToList())
                if (!formset.Forms.Any(f => string.Equals(f.MasterName, m.Name, System.StringComparison.OrdinalIgnoreCase)))
                    formset.AddForm(FormMasterId.Create(_repository.TaxYear, m.Name, m.Version), null);
        }
    }

    public static class FormsetMetadata
    {
        /// <summary>Sets FormVersionsInUse to "MASTER=version,..." of the formset's forms.</summary>
        public static void UpdateFormVersionsInUse(IFormsetData data)
        {
            var versions = ((FormsetData)data).Forms.Select(f => f.Master + "=" + f.Version).Distinct();
            data.MetadataValues[StandardMetadataTypes.FormVersionsInUse] = Variant.Create(string.Join(",", versions));
        }
    }
}
