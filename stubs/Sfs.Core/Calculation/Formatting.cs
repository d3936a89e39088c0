// Stand-in of ATX's value formatting contracts.
using Sfs.Core.Collections.Spans;
using Sfs.Core.Values;
using Sfs.Runtime.Presentation;

namespace Sfs.Runtime.Calculation.Formatting
{
    /// <summary>A cell's value format: a pattern such as "#,##0", "mm/dd/yyyy" or a rule name.</summary>
    public sealed class ValueFormat
    {
        public ValueFormat(string format) { Format = format; }
        public string Format { get; }
    }

    public sealed class FormattedValue
    {
        public FormattedValue(string text, IFormatSpans<TextFormat> formatting) { Text = text; Formatting = formatting; }
        public string Text { get; }
        public IFormatSpans<TextFormat> Formatting { get; }
    }

    public interface IValueFormattingServices
    {
        FormattedValue FormatValue(string formatRule, Variant value);
        FormattedValue FormatValue(ValueFormat format, Variant value);
    }

    public interface IFormattingEngine
    {
        void DefineRule(string name, string rule);
        /// <summary>The rule text of a defined rule; null when none is defined by that name.</summary>
        string GetRule(string name);
    }
}
