// Stand-in of ATX's Check Return provider (placeholder).
using System;
using System.Collections.Generic;
using Sfs.Runtime.Structure.Forms;
using Sfs.Taxes.Diagnostics;

namespace Sfs.Max.LegacyCompatibility
{
    public sealed class MaxDiagnosticsProvider : IDiagnosticsProvider<IEnumerable<IForm>, DiagnosticItem>
    {
        public IEnumerable<DiagnosticItem> RunDiagnostics(IEnumerable<IForm> forms) { throw new NotImplementedException(); }
    }
}
