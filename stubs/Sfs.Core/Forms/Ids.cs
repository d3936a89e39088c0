// Stand-in of ATX's ids: formsets by Guid, masters by year and name, forms by master and instance.
using System;

namespace Sfs.Runtime.Structure.Forms.Data
{
    public sealed class FormsetId : IEquatable<FormsetId>
    {
        public FormsetId(Guid id) { Id = id; }
        public Guid Id { get; }
        public static FormsetId NewId() { return new FormsetId(Guid.NewGuid()); }
        public bool Equals(FormsetId other) { return other != null && other.Id == Id; }
        public override bool Equals(object obj) { return Equals(obj as FormsetId); }
        public override int GetHashCode() { return Id.GetHashCode(); }
        public override string ToString() { return Id.ToString(); }
    }
}

namespace Sfs.Runtime.Structure.Forms.Masters
{
    public sealed class FormMasterId : IEquatable<FormMasterId>
    {
        private FormMasterId(int taxYear, string name, int? version) { TaxYear = taxYear; Name = name; Version = version; }

        public int TaxYear { get; }
        public string Name { get; }
        public int? Version { get; }

        public static FormMasterId Create(int taxYear, string name, int? version = null, string locale = null)
        {
            return new FormMasterId(taxYear, name, version);
        }

        public bool Equals(FormMasterId other)
        {
            return other != null && other.TaxYear == TaxYear && other.Version == Version
                && string.Equals(other.Name, Name, StringComparison.OrdinalIgnoreCase);
        }

        public override bool Equals(object obj) { return Equals(obj as FormMasterId); }
        public override int GetHashCode() { return StringComparer.OrdinalIgnoreCase.GetHashCode(Name ?? "") ^ TaxYear; }
        public override string ToString() { return TaxYear + "/" + Name + (Version == null ? "" : "@" + Version); }
    }
}

namespace Sfs.Runtime.Structure.Forms.Common
{
    public sealed class FormKey : IEquatable<FormKey>
    {
        private FormKey(string masterName, int instanceId) { MasterName = masterName; InstanceId = instanceId; }

        public string MasterName { get; }
        public int InstanceId { get; }

        public static FormKey Create(string masterName, int instanceId) { return new FormKey(masterName, instanceId); }

        public bool Equals(FormKey other)
        {
            return other != null && other.InstanceId == InstanceId && string.Equals(other.MasterName, MasterName, StringComparison.OrdinalIgnoreCase);
        }

        public override bool Equals(object obj) { return Equals(obj as FormKey); }
        public override int GetHashCode() { return StringComparer.OrdinalIgnoreCase.GetHashCode(MasterName ?? "") ^ InstanceId; }
        public override string ToString() { return MasterName + ":" + InstanceId; }
    }
}
