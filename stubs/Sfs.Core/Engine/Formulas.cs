// Stand-in of ATX's formula engine: parses a form master's formulas and evaluates them over a
// form's cells and arrays. A formula that cannot be evaluated gives an error value.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Sfs.Core.Matrix;
using Sfs.Core.Values;
using Sfs.Runtime.DepObjects;

namespace Sfs.Runtime.Calculation
{
    /// <summary>Where a formula is evaluated: a form, and in a column formula also the array and its 1-based row.</summary>
    internal sealed class FormulaContext
    {
        public FormulaContext(RuntimeForm form, CellArray array, int row) { Form = form; Array = array; Row = row; }
        public RuntimeForm Form { get; }
        public CellArray Array { get; }
        public int Row { get; }
    }

    /// <summary>One column of an array as a formula value (ARRAY.COLUMN outside a column formula).</summary>
    internal sealed class ColumnRef
    {
        public ColumnRef(CellArray array, int column) { Array = array; Column = column; }
        public CellArray Array { get; }
        public int Column { get; }
        public IEnumerable<Variant> Values { get { return Enumerable.Range(1, Array.RowCount).Select(r => Array.ValueAt(r, Column)); } }
    }

    internal abstract class FormulaNode
    {
        public abstract Variant Evaluate(FormulaContext context);

        /// <summary>The parsed formula; a formula that does not parse evaluates to #NAME?.</summary>
        public static FormulaNode Parse(string text)
        {
            try { return new FormulaParser(text).Parse(); }
            catch (Exception e) when (e is FormatException || e is OverflowException) { return new ConstantNode(Variant.CreateError("#NAME?")); }
        }

        /// <summary>The value a cell takes from its formula; a whole column or a failure gives an error.</summary>
        public static Variant EvaluateCell(FormulaNode node, FormulaContext context)
        {
            try
            {
                var v = node.Evaluate(context);
                if (v.IsDecimal) return Variant.Create(Operations.ToDouble(v.AsDecimal));
                return v.AsArray is ColumnRef ? Variant.CreateError("#VALUE!") : v;
            }
            catch (Exception) { return Variant.CreateError("#VALUE!"); }
        }
    }

    internal sealed class ConstantNode : FormulaNode
    {
        private readonly Variant _value;
        public ConstantNode(Variant value) { _value = value; }
        public override Variant Evaluate(FormulaContext context) { return _value; }
    }

    /// <summary>A cell name, or ARRAY.COLUMN.</summary>
    internal sealed class NameNode : FormulaNode
    {
        private readonly string _name;
        public NameNode(string name) { _name = name; }

        public override Variant Evaluate(FormulaContext context)
        {
            int dot = _name.IndexOf('.');
            if (dot < 0)
            {
                var cell = context.Form.FindCell(_name);
                return cell == null ? Variant.CreateError("#NAME?") : cell.Current;
            }
            var array = context.Form.FindArray(_name.Substring(0, dot));
            int column = array == null ? 0 : array.FindColumn(_name.Substring(dot + 1));
            if (column == 0) return Variant.CreateError("#NAME?");
            // In a column formula the array itself or its driver gives the value of the same row.
            if (context.Array != null && (array == context.Array || array == context.Array.Driver))
                return context.Row <= array.RowCount ? array.ValueAt(context.Row, column) : Variant.Empty;
            return Variant.CreateArray(new ColumnRef(array, column));
        }
    }

    /// <summary>Sheet!A1 (a cell of this form) or MASTER!CELL (that cell over every instance of the master).</summary>
    internal sealed class QualifiedNode : FormulaNode
    {
        private static readonly Regex Address = new Regex(@"^\$?[A-Za-z]+\$?\d+$");
        private readonly string _prefix, _name;
        public QualifiedNode(string prefix, string name) { _prefix = prefix; _name = name; }

        public override Variant Evaluate(FormulaContext context)
        {
            var sheet = context.Form.FindSheet(_prefix);
            if (sheet != null && Address.IsMatch(_name))
            {
                var cell = sheet.CellAt(MatrixPos.Parse(_name));
                return cell == null ? Variant.Empty : cell.Current;
            }
            var cells = context.Form.Owner.FormsOf(_prefix).Select(f => f.FindCell(_name)).ToList();
            if (cells.Count == 0) return Variant.Empty;
            if (cells.Any(c => c == null)) return Variant.CreateError("#NAME?");
            var values = cells.Select(c => c.Current).ToList();
            if (values.All(v => v.IsEmpty || v.IsUnset)) return Variant.Empty;
            if (values.All(v => v.IsEmpty || v.IsUnset || v.IsNumeric))
                return Operations.Number(values.Sum(v => v.IsNumeric ? v.AsDecimal : 0m));
            return values[0];
        }
    }

    internal sealed class UnaryNode : FormulaNode
    {
        private readonly string _op;
        private readonly FormulaNode _operand;
        public UnaryNode(string op, FormulaNode operand) { _op = op; _operand = operand; }

        public override Variant Evaluate(FormulaContext context)
        {
            decimal d; Variant error;
            if (!Operations.TryNumber(_operand.Evaluate(context), out d, out error)) return error;
            return Operations.Number(_op == "-" ? -d : d);
        }
    }

    internal sealed class BinaryNode : FormulaNode
    {
        private readonly string _op;
        private readonly FormulaNode _left, _right;
        public BinaryNode(string op, FormulaNode left, FormulaNode right) { _op = op; _left = left; _right = right; }

        public override Variant Evaluate(FormulaContext context)
        {
            var a = _left.Evaluate(context);
            var b = _right.Evaluate(context);
            switch (_op)
            {
                case "&":
                    if (a.IsError) return a;
                    if (b.IsError) return b;
                    if (a.IsArray || b.IsArray) return Variant.CreateError("#VALUE!");
                    return Variant.Create(Operations.Text(a) + Operations.Text(b));
                case "+": case "-": case "*": case "/":
                    return Operations.Arithmetic(_op, a, b);
                default:
                    return Operations.Compare(_op, a, b);
            }
        }
    }

    internal sealed class CallNode : FormulaNode
    {
        private readonly string _function;
        private readonly List<FormulaNode> _args;
        public CallNode(string function, List<FormulaNode> args) { _function = function.ToUpperInvariant(); _args = args; }

        public override Variant Evaluate(FormulaContext context)
        {
            switch (_function)
            {
                case "SUM": case "MIN": case "MAX":
                {
                    var numbers = new List<decimal>();
                    var error = Operations.Collect(_args.Select(a => a.Evaluate(context)), numbers);
                    if (error != null) return error;
                    if (_function == "SUM") return Operations.Number(numbers.Sum());
                    if (numbers.Count == 0) return Operations.Number(0);
                    return Operations.Number(_function == "MIN" ? numbers.Min() : numbers.Max());
                }
                case "ROUND":
                {
                    decimal x, digits; Variant error;
                    if (_args.Count != 2) return Variant.CreateError("#VALUE!");
                    if (!Operations.TryNumber(_args[0].Evaluate(context), out x, out error)) return error;
                    if (!Operations.TryNumber(_args[1].Evaluate(context), out digits, out error)) return error;
                    int n = (int)digits;
                    if (n >= 0) return Operations.Number(Math.Round(x, Math.Min(n, 28), MidpointRounding.AwayFromZero));
                    decimal scale = (decimal)Math.Pow(10, -n);
                    return Operations.Number(Math.Round(x / scale, MidpointRounding.AwayFromZero) * scale);
                }
                case "ROWS":
                {
                    if (_args.Count != 1) return Variant.CreateError("#VALUE!");
                    var v = _args[0].Evaluate(context);
                    if (v.IsError) return v;
                    var column = v.AsArray as ColumnRef;
                    var array = column != null ? column.Array : v.AsArray as CellArray;
                    return array == null ? Variant.CreateError("#VALUE!") : Variant.Create(array.RowCount);
                }
                case "INDEX":
                {
                    if (_args.Count != 3) return Variant.CreateError("#VALUE!");
                    var v = _args[0].Evaluate(context);
                    if (v.IsError) return v;
                    var array = v.AsArray as CellArray;
                    if (array == null) return Variant.CreateError("#VALUE!");
                    decimal row; Variant error;
                    if (!Operations.TryNumber(_args[1].Evaluate(context), out row, out error)) return error;
                    var c = _args[2].Evaluate(context);
                    if (c.IsError) return c;
                    decimal number;
                    int column = c.IsString ? array.FindColumn(c.AsString) : Operations.TryNumber(c, out number, out error) ? (int)number : 0;
                    if (column < 1 || column > array.Columns.Count) return Variant.CreateError("#REF!");
                    // A record that does not exist (yet) shows blank.
                    return row < 1 || row > array.RowCount ? Variant.Empty : array.ValueAt((int)row, column);
                }
                case "REFLECT":
                {
                    if (_args.Count < 1) return Variant.CreateError("#VALUE!");
                    var v = _args[0].Evaluate(context);
                    if (v.IsError) return v;
                    var array = v.AsArray as CellArray;
                    return array == null ? Variant.CreateError("#REF!") : Variant.Create(array.RowCount);
                }
                case "ENV":
                {
                    if (_args.Count != 1) return Variant.CreateError("#VALUE!");
                    var v = _args[0].Evaluate(context);
                    if (v.IsError) return v;
                    return context.Form.Owner.RequestEnvironment(v.AsString) ?? Variant.CreateError("#N/A");
                }
                default:
                    return Variant.CreateError("#NAME?");
            }
        }
    }

    /// <summary>Arithmetic, comparison and text rules of formulas: empty counts as 0 in arithmetic and "" in text.</summary>
    internal static class Operations
    {
        /// <summary>A number within a formula: decimal, so sums of amounts stay exact.</summary>
        public static Variant Number(decimal d) { return Variant.Create(d); }

        /// <summary>A cell's number: a double of the decimal's 15 significant digits (1/3*3 gives 1).</summary>
        public static double ToDouble(decimal d)
        {
            int decimals = d == 0 ? 0 : 14 - (int)Math.Floor(Math.Log10((double)Math.Abs(d)));
            return (double)(decimals > 0 ? Math.Round(d, Math.Min(decimals, 28), MidpointRounding.AwayFromZero) : d);
        }

        public static bool TryNumber(Variant v, out decimal d, out Variant error)
        {
            d = 0; error = null;
            if (v.IsError) { error = v; return false; }
            if (v.IsEmpty || v.IsUnset) return true;
            if (v.IsArray) { error = Variant.CreateError("#VALUE!"); return false; }
            if (v.IsString)
            {
                var s = v.AsString.Trim();
                if (s.Length == 0 || decimal.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return true;
                error = Variant.CreateError("#VALUE!");
                return false;
            }
            try { d = v.IsDecimal ? v.AsDecimal : (decimal)v.AsDouble; return true; }
            catch (OverflowException) { error = Variant.CreateError("#NUM!"); return false; }
        }

        public static string Text(Variant v)
        {
            if (v.IsDecimal) return v.AsDecimal.ToString("0.############################", CultureInfo.InvariantCulture);
            return v.IsDouble ? v.AsDouble.ToString("G15", CultureInfo.InvariantCulture) : v.AsString;
        }

        public static Variant Arithmetic(string op, Variant a, Variant b)
        {
            decimal x, y; Variant error;
            if (!TryNumber(a, out x, out error) || !TryNumber(b, out y, out error)) return error;
            try
            {
                switch (op)
                {
                    case "+": return Number(x + y);
                    case "-": return Number(x - y);
                    case "*": return Number(x * y);
                    default: return y == 0 ? Variant.CreateError("#DIV/0!") : Number(x / y);
                }
            }
            catch (OverflowException) { return Variant.CreateError("#NUM!"); }
        }

        public static Variant Compare(string op, Variant a, Variant b)
        {
            if (a.IsError) return a;
            if (b.IsError) return b;
            if (a.IsArray || b.IsArray) return Variant.CreateError("#VALUE!");
            decimal x, y;
            int c = NumberLike(a, out x) && NumberLike(b, out y) ? x.CompareTo(y)
                : string.Compare(Text(a), Text(b), StringComparison.OrdinalIgnoreCase);
            switch (op)
            {
                case "=": return Variant.Create(c == 0);
                case "<>": return Variant.Create(c != 0);
                case "<": return Variant.Create(c < 0);
                case ">": return Variant.Create(c > 0);
                case "<=": return Variant.Create(c <= 0);
                default: return Variant.Create(c >= 0);
            }
        }

        private static bool IsBlankText(Variant v) { return v.IsString && v.AsString.Trim().Length == 0; }

        /// <summary>A number, bool, date or empty value, or text that reads as a number.</summary>
        private static bool NumberLike(Variant v, out decimal d)
        {
            Variant error;
            d = 0;
            return !IsBlankText(v) && TryNumber(v, out d, out error);
        }

        /// <summary>Numbers of SUM/MIN/MAX arguments: a scalar must be a number; arrays and columns give
        /// their numeric values and skip blanks and text. Returns the first error met, else null.</summary>
        public static Variant Collect(IEnumerable<Variant> args, List<decimal> numbers)
        {
            decimal d; Variant error;
            foreach (var v in args)
            {
                var column = v.AsArray as ColumnRef;
                var array = v.AsArray as CellArray;
                if (column != null || array != null)
                {
                    foreach (var x in column != null ? column.Values : array.AllValues)
                    {
                        if (x.IsError) return x;
                        if (!x.IsEmpty && !x.IsUnset && !IsBlankText(x) && TryNumber(x, out d, out error)) numbers.Add(d);
                    }
                }
                else if (TryNumber(v, out d, out error)) numbers.Add(d);
                else return error;
            }
            return null;
        }
    }

    /// <summary>Parses "=expression": numbers, "text", names, ARRAY.COLUMN, Prefix!Name, 'Sheet name'!A1,
    /// calls, ( ), unary + -, * /, + -, &amp;, comparisons.</summary>
    internal sealed class FormulaParser
    {
        // Tokens by kind: 'n' number, 's' "text", 'q' 'quoted name', 'i' name (letters, digits, _ . $), 'o' operator.
        private readonly List<KeyValuePair<char, string>> _tokens = new List<KeyValuePair<char, string>>();
        private int _pos;

        public FormulaParser(string text) { Tokenize(text ?? ""); }

        public FormulaNode Parse()
        {
            if (IsOp("=")) _pos++;
            var node = Comparison();
            if (_pos < _tokens.Count) throw new FormatException("unexpected '" + _tokens[_pos].Value + "'");
            return node;
        }

        private static bool IsRunChar(char c) { return char.IsLetterOrDigit(c) || c == '_' || c == '.' || c == '$'; }

        private void Tokenize(string s)
        {
            for (int i = 0; i < s.Length;)
            {
                char c = s[i];
                if (char.IsWhiteSpace(c)) { i++; continue; }
                if (c == '"' || c == '\'')
                {
                    var sb = new StringBuilder();
                    for (i++; ; i++)
                    {
                        if (i >= s.Length) throw new FormatException("unterminated quote");
                        if (s[i] == c && i + 1 < s.Length && s[i + 1] == c) { sb.Append(c); i++; }
                        else if (s[i] == c) { i++; break; }
                        else sb.Append(s[i]);
                    }
                    _tokens.Add(new KeyValuePair<char, string>(c == '"' ? 's' : 'q', sb.ToString()));
                }
                else if (IsRunChar(c))
                {
                    int start = i;
                    while (i < s.Length && IsRunChar(s[i])) i++;
                    var run = s.Substring(start, i - start);
                    _tokens.Add(new KeyValuePair<char, string>(Regex.IsMatch(run, @"^(\d+\.?\d*|\.\d+)$") ? 'n' : 'i', run));
                }
                else
                {
                    var two = i + 1 < s.Length ? s.Substring(i, 2) : "";
                    if (two == "<=" || two == ">=" || two == "<>") { _tokens.Add(new KeyValuePair<char, string>('o', two)); i += 2; }
                    else if ("+-*/&(),!<>=".IndexOf(c) >= 0) { _tokens.Add(new KeyValuePair<char, string>('o', c.ToString())); i++; }
                    else throw new FormatException("unexpected '" + c + "'");
                }
            }
        }

        private bool IsOp(string op) { return _pos < _tokens.Count && _tokens[_pos].Key == 'o' && _tokens[_pos].Value == op; }

        private void Expect(string op)
        {
            if (!IsOp(op)) throw new FormatException("'" + op + "' expected");
            _pos++;
        }

        private FormulaNode Binary(Func<FormulaNode> next, params string[] ops)
        {
            var node = next();
            for (string op; (op = ops.FirstOrDefault(IsOp)) != null;)
            {
                _pos++;
                node = new BinaryNode(op, node, next());
            }
            return node;
        }

        private FormulaNode Comparison() { return Binary(Concat, "=", "<>", "<=", ">=", "<", ">"); }
        private FormulaNode Concat() { return Binary(Additive, "&"); }
        private FormulaNode Additive() { return Binary(Term, "+", "-"); }
        private FormulaNode Term() { return Binary(Unary, "*", "/"); }

        private FormulaNode Unary()
        {
            if (IsOp("-") || IsOp("+")) return new UnaryNode(_tokens[_pos++].Value, Unary());
            return Primary();
        }

        private FormulaNode Primary()
        {
            if (_pos >= _tokens.Count) throw new FormatException("unexpected end");
            var t = _tokens[_pos++];
            switch (t.Key)
            {
                case 'n': return new ConstantNode(Operations.Number(decimal.Parse(t.Value, CultureInfo.InvariantCulture)));
                case 's': return new ConstantNode(Variant.Create(t.Value));
                case 'q':
                    Expect("!");
                    return new QualifiedNode(t.Value, Run());
                case 'i':
                    if (IsOp("!")) { _pos++; return new QualifiedNode(t.Value, Run()); }
                    if (!IsOp("(")) return new NameNode(t.Value);
                    _pos++;
                    var args = new List<FormulaNode>();
                    while (!IsOp(")"))
                    {
                        if (args.Count > 0) Expect(",");
                        args.Add(Comparison());
                    }
                    _pos++;
                    return new CallNode(t.Value, args);
                default:
                    if (t.Value != "(") throw new FormatException("unexpected '" + t.Value + "'");
                    var inner = Comparison();
                    Expect(")");
                    return inner;
            }
        }

        private string Run()
        {
            if (_pos >= _tokens.Count || (_tokens[_pos].Key != 'i' && _tokens[_pos].Key != 'n')) throw new FormatException("name expected after '!'");
            return _tokens[_pos++].Value;
        }
    }
}
