// Stand-in of ATX's Check Return provider: runs the Check Return rules of each form's master over
// the form's cells and array rows.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Sfs.Core.Values;
using Sfs.Runtime.Structure.Forms;
using Sfs.Taxes;
using Sfs.Taxes.Diagnostics;

namespace Sfs.Max.LegacyCompatibility
{
    /// <summary>
    /// Runs, for each form that exposes check rules, every JSON rule against the named cell or, for
    /// array rules, against one column in each array row, and yields one linked item per matching
    /// value. Forms without rules are skipped, and a level name that does not parse throws.
    /// </summary>
    public sealed class MaxDiagnosticsProvider : IDiagnosticsProvider<IEnumerable<IForm>, DiagnosticItem>
    {
        // A rule: {"cell", "column" (array rules), "when": empty|notEmpty|negative, "level", "message", "sheet"}.
        // The message's {value} is the checked value's display text, {row} the 1-based array row.
        public IEnumerable<DiagnosticItem> RunDiagnostics(IEnumerable<IForm> forms)
        {
            foreach (IForm form in forms)
            {
                var checkRules = form as IHasCheckRules;
                if (checkRules == null)
                    continue;
                foreach (JObject rule in checkRules.CheckRules)
                {
                    ICell cell = form.GetCellByName((string)rule["cell"]);
                    string column = (string)rule["column"];
                    string when = (string)rule["when"];
                    string sheetName = (string)rule["sheet"];
                    ISheet sheet = form.Sheets.FirstOrDefault(s => string.Equals(s.Name, sheetName, StringComparison.OrdinalIgnoreCase)) ?? cell.Sheet;
                    var level = (DiagnosticLevel)Enum.Parse(typeof(DiagnosticLevel), (string)rule["level"], true);

                    foreach (var checkedValue in Values(form, cell, column))
                    {
                        if (!Matches(when, checkedValue.Value))
                            continue;
                        yield return new LinkedDiagnosticItem
                        {
                            Level = level,
                            Message = ((string)rule["message"] ?? "")
                                .Replace("{value}", checkedValue.Value.ToString())
                                .Replace("{row}", checkedValue.Key.ToString()),
                            FilingType = FilingType.Federal,
                            OriginatingProviderName = "MaxDiagnosticsProvider",
                            Form = form,
                            Sheet = sheet,
                            Cell = cell,
                        };
                    }
                }
            }
        }

        // The cell's value (row 0), or the column's value in every row of the array the cell is.
        static IEnumerable<KeyValuePair<int, Variant>> Values(IForm form, ICell cell, string column)
        {
            if (column == null)
                return new[] { new KeyValuePair<int, Variant>(0, cell.Value.AsVariant) };
            var table = form.GetTable(cell.GetCellName());
            return Enumerable.Range(1, table.NumRows)
                .Select(r => new KeyValuePair<int, Variant>(r, table.GetElement(r, column).Value.AsVariant));
        }

        static bool Matches(string when, Variant v)
        {
            bool empty = v.IsEmpty || v.IsUnset || (v.IsString && v.AsString == "");
            switch (when)
            {
                case "empty": return empty;
                case "notEmpty": return !empty && !(v.IsNumeric && v.AsDouble == 0) && !(v.IsBool && !v.AsBool);
                case "negative": return v.IsNumeric && v.AsDouble < 0;
                default: throw new NotSupportedException("Check Return rule condition '" + when + "'");
            }
        }
    }
}
