/*
 * Turns a value into compact JSON using reflection alone. Serialize creates one StringBuilder, and
 * Write recurses through the value, picking a form by its runtime type and sending every string
 * and property name through WriteString to be quoted and escaped. Nested sequences and objects
 * reuse the same builder, a per-level first flag places the commas, and no whitespace is written.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Reflection;
using System.Text;

namespace AtxBridge
{
    /// <summary>
    /// Compact JSON of plain objects without Newtonsoft.Json, for the commands that must answer
    /// before any other assembly loads (version, detect, init-config).
    /// </summary>
    public static class MiniJson
    {
        public static string Serialize(object value)
        {
            var sb = new StringBuilder();
            Write(sb, value);
            return sb.ToString();
        }

        private static void Write(StringBuilder sb, object value)
        {
            // The order of the tests matters: string is tested before IEnumerable because a string
            // also enumerates as chars.
            if (value == null) sb.Append("null");
            else if (value is string s) WriteString(sb, s);
            else if (value is bool b) sb.Append(b ? "true" : "false");
            else if (value is char c) WriteString(sb, c.ToString());
            else if (value is IFormattable f && (value.GetType().IsPrimitive || value is decimal))
                sb.Append(f.ToString(null, CultureInfo.InvariantCulture));
            else if (value is IEnumerable items)
            {
                sb.Append('[');
                bool first = true;
                foreach (object item in items)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    Write(sb, item);
                }
                sb.Append(']');
            }
            else
            {
                // Objects are written property by property, in declaration order.
                sb.Append('{');
                bool first = true;
                foreach (PropertyInfo p in value.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
                {
                    // Indexers are skipped because GetValue with no index arguments would throw
                    // for them.
                    if (p.GetIndexParameters().Length > 0) continue;
                    if (!first) sb.Append(',');
                    first = false;
                    WriteString(sb, p.Name);
                    sb.Append(':');
                    Write(sb, p.GetValue(value, null));
                }
                sb.Append('}');
            }
        }

        private static void WriteString(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }
    }
}
