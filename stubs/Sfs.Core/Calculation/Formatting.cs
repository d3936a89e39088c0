// Stand-in of ATX's value formatting: the contracts, the rule engine and the formatting services.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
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

    public sealed class FormattingEngine : IFormattingEngine
    {
        private readonly Dictionary<string, string> _rules = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public void DefineRule(string name, string rule) { _rules[name] = rule; }

        public string GetRule(string name)
        {
            string rule;
            return name != null && _rules.TryGetValue(name, out rule) ? rule : null;
        }
    }

    /// <summary>Formats a value with a pattern of the cell, a rule of the engine, or the engine's Default rule.</summary>
    public sealed class ValueFormattingServices : IValueFormattingServices
    {
        private readonly IFormattingEngine _engine;

        public ValueFormattingServices(IFormattingEngine engine) { _engine = engine; }

        public FormattedValue FormatValue(string formatRule, Variant value)
        {
            return new FormattedValue(ValueFormatter.Format(_engine, formatRule, value ?? Variant.Empty), null);
        }

        public FormattedValue FormatValue(ValueFormat format, Variant value) { return FormatValue(format == null ? null : format.Format, value); }
    }

    /// <summary>
    /// Patterns are number patterns ("#,##0.00") or date patterns ("mm/dd/yyyy", applied to a date or
    /// an OLE serial number). A rule is "[cond?result,...]": the first alternative whose condition holds
    /// gives the text. A condition is a type letter (N number, D date, E error), "_" (any value), the
    /// name of another rule (holds when that rule gives a text) or a literal compared with the value's
    /// text. A result is 'pattern', "literal", a nested [...] list, or "_": the text of the condition's
    /// rule, else the value's own text.
    /// </summary>
    internal static class ValueFormatter
    {
        private static readonly Regex Literals = new Regex("\"[^\"]*\"|'[^']*'|\\\\.");

        public static string Format(IFormattingEngine engine, string format, Variant value)
        {
            string rule = string.IsNullOrEmpty(format) ? null : engine.GetRule(format);
            if (rule == null && format != null && format.StartsWith("[")) rule = format;
            if (rule == null && !string.IsNullOrEmpty(format) && Fits(format, value)) return Pattern(format, value);
            if (rule == null) rule = engine.GetRule("Default");
            return (rule == null ? null : Apply(engine, rule, value)) ?? Plain(value);
        }

        /// <summary>The value's own text, culture-invariant.</summary>
        public static string Plain(Variant value)
        {
            if (value.IsDateTime) return ((DateTime)value.AsObject).ToString("MM/dd/yyyy", CultureInfo.InvariantCulture);
            if (value.IsArray) return "";
            return value.AsString;
        }

        static bool IsDatePattern(string pattern) { return Regex.IsMatch(Literals.Replace(pattern, ""), "[dmyDMY]"); }

        static bool Fits(string pattern, Variant value)
        {
            return value.IsNumeric || value.IsDateTime && IsDatePattern(pattern);
        }

        static string Pattern(string pattern, Variant value)
        {
            if (!IsDatePattern(pattern))
                return value.IsDecimal ? value.AsDecimal.ToString(pattern, CultureInfo.InvariantCulture)
                                       : value.AsDouble.ToString(pattern, CultureInfo.InvariantCulture);
            double serial = value.AsDouble;
            if (!value.IsDateTime && (serial < -657434 || serial > 2958465)) return Plain(value);
            var date = value.IsDateTime ? (DateTime)value.AsObject : DateTime.FromOADate(serial);
            // Spreadsheet patterns write the month as m; .NET reads m as minutes.
            string net = pattern.IndexOfAny(new[] { 'h', 'H', 's' }) >= 0 ? pattern : pattern.Replace('m', 'M');
            return date.ToString(net, CultureInfo.InvariantCulture);
        }

        static string Apply(IFormattingEngine engine, string rule, Variant value)
        {
            foreach (var alt in Parse(rule))
            {
                string condText;
                if (!Holds(engine, alt[0], value, out condText)) continue;
                string result = alt[1];
                if (result == "_") return condText ?? Plain(value);
                if (result.StartsWith("'")) return Pattern(result.Substring(1, result.Length - 2), value);
                if (result.StartsWith("\"")) return result.Substring(1, result.Length - 2);
                if (result.StartsWith("["))
                {
                    string nested = Apply(engine, result, value);
                    if (nested != null) return nested;
                }
            }
            return null;
        }

        static bool Holds(IFormattingEngine engine, string cond, Variant value, out string text)
        {
            text = null;
            switch (cond)
            {
                case "_": return true;
                case "N": return value.IsNumeric;
                case "D": return value.IsDateTime;
                case "E": return value.IsError;
            }
            string rule = engine.GetRule(cond);
            if (rule == null) return string.Equals(cond, Plain(value), StringComparison.OrdinalIgnoreCase);
            text = Apply(engine, rule, value);
            return text != null;
        }

        /// <summary>"[a?b,c?d]" as its (condition, result) pairs.</summary>
        static List<string[]> Parse(string rule)
        {
            var alts = new List<string[]>();
            int i = 1;
            while (i < rule.Length && rule[i] != ']')
            {
                int q = rule.IndexOf('?', i);
                int end = ResultEnd(rule, q + 1);
                alts.Add(new[] { rule.Substring(i, q - i).Trim(), rule.Substring(q + 1, end - q - 1).Trim() });
                i = end < rule.Length && rule[end] == ',' ? end + 1 : end;
            }
            return alts;
        }

        /// <summary>The ',' or ']' that ends a result, past quoted text and nested lists.</summary>
        static int ResultEnd(string s, int i)
        {
            int depth = 0;
            for (; i < s.Length; i++)
            {
                char ch = s[i];
                if (ch == '\'' || ch == '"') i = s.IndexOf(ch, i + 1);
                else if (ch == '[') depth++;
                else if (ch == ']') { if (depth == 0) return i; depth--; }
                else if (ch == ',' && depth == 0) return i;
            }
            return i;
        }
    }
}

namespace Sfs.Runtime.UI.ViewModel.Sheet
{
    using Sfs.Runtime.Calculation.Formatting;

    /// <summary>Formats every value as its own culture-invariant text.</summary>
    public sealed class DefaultValueFormattingServices : IValueFormattingServices
    {
        public FormattedValue FormatValue(string formatRule, Variant value) { return new FormattedValue(ValueFormatter.Plain(value ?? Variant.Empty), null); }
        public FormattedValue FormatValue(ValueFormat format, Variant value) { return FormatValue((string)null, value); }
    }
}
