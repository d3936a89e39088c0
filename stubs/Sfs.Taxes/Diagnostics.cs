// Stand-in of ATX's Check Return diagnostics types (Sfs.Taxes.Diagnostics).
using System.Collections.Generic;
using Sfs.Runtime.Structure.Forms;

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

    /// <summary>A finding tied to the form, sheet and cell it is about.</summary>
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
