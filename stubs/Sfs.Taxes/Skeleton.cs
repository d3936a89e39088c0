// Stand-in of ATX's Sfs.Taxes.dll (placeholder signatures).
using System;
using System.Collections.Generic;
using Sfs.Core.Metadata;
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
    }
}

namespace Sfs.Taxes.Structure.Forms.Returns.PropertyUpdaters
{
    public sealed class GenericMetadataUpdater
    {
        public void UpdateFormDescriptorProperties(IMetadata metadata, IFormset formset) { throw new NotImplementedException(); }
    }

    public sealed class IndividualMetadataUpdater
    {
        public void UpdateFormDescriptorProperties(IMetadata metadata, IFormset formset) { throw new NotImplementedException(); }
    }
}

namespace Sfs.Taxes.Diagnostics
{
    public enum DiagnosticLevel { Error, Warning, Information }

    public class DiagnosticItem
    {
        public DiagnosticLevel Level { get; set; }
        public string Message { get; set; }
        public FilingType FilingType { get; set; }
        public string OriginatingProviderName { get; set; }
    }

    public class LinkedDiagnosticItem : DiagnosticItem
    {
        public IForm Form { get; set; }
        public ISheet Sheet { get; set; }
        public ICell Cell { get; set; }
    }

    public interface IDiagnosticsProvider<TInput, TItem>
    {
        IEnumerable<TItem> RunDiagnostics(TInput input);
    }
}
