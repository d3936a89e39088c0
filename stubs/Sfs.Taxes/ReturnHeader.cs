// Stand-in of ATX's Sfs.Taxes.dll: return header metadata keys and the updaters that copy header
// values (names, Over65, filing status) from the return's MAININFO form into its metadata.
using System.Linq;
using Sfs.Core.Metadata;
using Sfs.Core.Values;
using Sfs.Runtime.Structure.Forms;

namespace Sfs.Taxes
{
    public enum FilingType { Federal, State }
}

namespace Sfs.Taxes.Structure.Forms.Returns
{
    public static class ReturnHeaderMetadata
    {
        public static readonly MetadataKey Type = new MetadataKey("ReturnType", typeof(string));
        public static readonly MetadataKey Over65 = new MetadataKey("Over65", typeof(bool));
        public static readonly MetadataKey TaxpayerFirstName = new MetadataKey("TaxpayerFirstName", typeof(string));
        public static readonly MetadataKey TaxpayerLastName = new MetadataKey("TaxpayerLastName", typeof(string));
        public static readonly MetadataKey SpouseFirstName = new MetadataKey("SpouseFirstName", typeof(string));
        public static readonly MetadataKey SpouseLastName = new MetadataKey("SpouseLastName", typeof(string));
        public static readonly MetadataKey FilingStatus = new MetadataKey("FilingStatus", typeof(int));
    }
}

namespace Sfs.Taxes.Structure.Forms.Returns.PropertyUpdaters
{
    internal static class MainInfo
    {
        /// <summary>The value of a cell of the return's MAININFO form; empty when the form or cell is missing.</summary>
        public static Variant Read(IFormset formset, string cellName)
        {
            var form = formset.Forms.FirstOrDefault(f => f.MasterName == "MAININFO");
            var cell = form == null ? null : form.GetCellByName(cellName);
            return cell == null ? Variant.Empty : cell.Value.AsVariant;
        }

        /// <summary>Sets the key to the value, or removes it when the value is empty.</summary>
        public static void Set(IMetadata metadata, MetadataKey key, Variant value)
        {
            if (value.IsEmpty || value.IsUnset) metadata.Delete(key);
            else metadata[key] = value;
        }
    }

    /// <summary>Copies the taxpayer's and the spouse's names into the return's header.</summary>
    public sealed class GenericMetadataUpdater
    {
        public void UpdateFormDescriptorProperties(IMetadata metadata, IFormset formset)
        {
            Copy(metadata, formset, ReturnHeaderMetadata.TaxpayerFirstName, "FName");
            Copy(metadata, formset, ReturnHeaderMetadata.TaxpayerLastName, "LName");
            Copy(metadata, formset, ReturnHeaderMetadata.SpouseFirstName, "SFName");
            Copy(metadata, formset, ReturnHeaderMetadata.SpouseLastName, "SLName");
        }

        private static void Copy(IMetadata metadata, IFormset formset, MetadataKey key, string cellName)
        {
            var text = MainInfo.Read(formset, cellName).AsString.Trim();
            MainInfo.Set(metadata, key, text.Length == 0 ? Variant.Empty : Variant.Create(text));
        }
    }

    /// <summary>Copies an individual return's Over65 and filing status into its header.</summary>
    public sealed class IndividualMetadataUpdater
    {
        public void UpdateFormDescriptorProperties(IMetadata metadata, IFormset formset)
        {
            var over65 = MainInfo.Read(formset, "Over65");
            MainInfo.Set(metadata, ReturnHeaderMetadata.Over65, over65.IsBool ? over65 : Variant.Empty);
            var status = MainInfo.Read(formset, "Status");
            MainInfo.Set(metadata, ReturnHeaderMetadata.FilingStatus, status.IsNumeric ? Variant.Create(status.AsInt32) : Variant.Empty);
        }
    }
}
