// Stand-in of ATX's Sfs.Core value type: a Variant compared by value. The stand-in wraps no
// values, so IsEnhancedValue is always false and Origin is 0.
using System;
using System.Globalization;

namespace Sfs.Core
{
    public interface IValue<T>
    {
        T Value { get; }
    }
}

namespace Sfs.Core.Values
{
    public enum VariantType { Unset, Empty, StickyEmpty, Bool, Int32, Double, Decimal, String, DateTime, Array, Error }

    /// <summary>An enhanced value wraps another value; the stand-in never makes one.</summary>
    public sealed class EnhancedValue
    {
        public EnhancedValue(Variant value) { Value = value; }
        public Variant Value { get; }
    }

    public sealed class Variant : IEquatable<Variant>
    {
        private readonly object _value;

        private Variant(VariantType type, object value) { Type = type; _value = value; }

        public VariantType Type { get; }

        public static readonly Variant Unset = new Variant(VariantType.Unset, null);
        public static readonly Variant Empty = new Variant(VariantType.Empty, null);
        public static readonly Variant StickyEmpty = new Variant(VariantType.StickyEmpty, null);

        public static Variant Create(bool value) { return new Variant(VariantType.Bool, value); }
        public static Variant Create(int value) { return new Variant(VariantType.Int32, value); }
        public static Variant Create(double value) { return new Variant(VariantType.Double, value); }
        public static Variant Create(decimal value) { return new Variant(VariantType.Decimal, value); }
        public static Variant Create(DateTime value) { return new Variant(VariantType.DateTime, value); }
        public static Variant Create(string value) { return value == null ? Empty : new Variant(VariantType.String, value); }
        /// <summary>A formula error such as "#VALUE!" or "#REF!".</summary>
        public static Variant CreateError(string error) { return new Variant(VariantType.Error, error); }
        /// <summary>An array value: the array object itself (a cell data array, value array or table).</summary>
        public static Variant CreateArray(object array) { return new Variant(VariantType.Array, array); }

        public static Variant CreateFromObject(object value)
        {
            if (value == null) return Empty;
            if (value is Variant v) return v;
            if (value is bool b) return Create(b);
            if (value is int i) return Create(i);
            if (value is short s) return Create((int)s);
            if (value is long l) return l >= int.MinValue && l <= int.MaxValue ? Create((int)l) : Create((double)l);
            if (value is double d) return Create(d);
            if (value is float f) return Create((double)f);
            if (value is decimal m) return Create(m);
            if (value is DateTime dt) return Create(dt);
            if (value is string str) return Create(str);
            return CreateArray(value);
        }

        public static implicit operator Variant(string value) { return Create(value); }

        public bool IsUnset { get { return Type == VariantType.Unset; } }
        /// <summary>True for the empty and the sticky-empty value.</summary>
        public bool IsEmpty { get { return Type == VariantType.Empty || Type == VariantType.StickyEmpty; } }
        public bool IsStickyEmpty { get { return Type == VariantType.StickyEmpty; } }
        public bool IsBool { get { return Type == VariantType.Bool; } }
        public bool IsInt32 { get { return Type == VariantType.Int32; } }
        public bool IsDouble { get { return Type == VariantType.Double; } }
        public bool IsDecimal { get { return Type == VariantType.Decimal; } }
        public bool IsNumeric { get { return IsInt32 || IsDouble || IsDecimal; } }
        public bool IsString { get { return Type == VariantType.String; } }
        public bool IsDateTime { get { return Type == VariantType.DateTime; } }
        public bool IsArray { get { return Type == VariantType.Array; } }
        public bool IsError { get { return Type == VariantType.Error; } }
        public bool IsAppDefinedValue { get { return false; } }
        public bool IsEnhancedValue { get { return false; } }
        public EnhancedValue AsEnhancedValue { get { throw new InvalidCastException("not an enhanced value"); } }
        /// <summary>Where the value came from; the stand-in keeps none.</summary>
        public ulong Origin { get { return 0; } }
        public string CalculationFormula { get { return null; } }

        public object AsObject { get { return _value; } }
        public object AsArray { get { return IsArray ? _value : null; } }
        public bool AsBool { get { return IsBool ? (bool)_value : AsDouble != 0; } }
        public string AsString { get { return IsEmpty || IsUnset ? "" : Convert.ToString(_value, CultureInfo.InvariantCulture); } }

        public double AsDouble
        {
            get
            {
                switch (Type)
                {
                    case VariantType.Int32: return (int)_value;
                    case VariantType.Double: return (double)_value;
                    case VariantType.Decimal: return (double)(decimal)_value;
                    case VariantType.Bool: return (bool)_value ? 1 : 0;
                    case VariantType.DateTime: return ((DateTime)_value).ToOADate();
                    case VariantType.String:
                        double d;
                        return double.TryParse((string)_value, NumberStyles.Any, CultureInfo.InvariantCulture, out d) ? d : 0;
                    default: return 0;
                }
            }
        }

        public decimal AsDecimal { get { return IsDecimal ? (decimal)_value : (decimal)AsDouble; } }
        public int AsInt32 { get { return IsInt32 ? (int)_value : (int)Math.Round(AsDouble); } }

        /// <summary>The held value as its own .NET type; null when unset or empty.</summary>
        public object GetValueAsDotNetType() { return IsEmpty || IsUnset ? null : _value; }

        public bool Equals(Variant other)
        {
            if (ReferenceEquals(other, null)) return false;
            if (IsNumeric && other.IsNumeric) return IsDecimal && other.IsDecimal ? AsDecimal == other.AsDecimal : AsDouble == other.AsDouble;
            return Type == other.Type && Equals(_value, other._value);
        }

        public override bool Equals(object obj) { return Equals(obj as Variant); }
        public override int GetHashCode() { return IsNumeric ? AsDouble.GetHashCode() : (int)Type ^ (_value == null ? 0 : _value.GetHashCode()); }
        public override string ToString() { return AsString; }
    }
}
