// Stand-in of ATX's runtime values: a RuntimeValue wraps one Variant; arrays of the engine are
// held in a Variant as the array object itself.
using System.Collections.Generic;
using Sfs.Core.Matrix;
using Sfs.Core.Values;
using Sfs.Runtime.Calculation.Values.Arrays;

namespace Sfs.Runtime.Calculation.Values
{
    public sealed class RuntimeValue
    {
        private RuntimeValue(Variant value) { AsVariant = value ?? Variant.Empty; }

        public static readonly RuntimeValue Empty = new RuntimeValue(Variant.Empty);

        public static RuntimeValue Create(Variant value) { return new RuntimeValue(value); }
        public static RuntimeValue Create(int value) { return new RuntimeValue(Variant.Create(value)); }
        public static RuntimeValue Create(string value) { return new RuntimeValue(Variant.Create(value)); }

        public Variant AsVariant { get; }
        public bool IsTable { get { return AsVariant.IsArray; } }
        public bool IsEmpty { get { return AsVariant.IsEmpty; } }
        public bool IsUnset { get { return AsVariant.IsUnset; } }
        public bool IsStickyEmpty { get { return AsVariant.IsStickyEmpty; } }
        public string AsString { get { return AsVariant.AsString; } }
        public int AsInt32 { get { return AsVariant.AsInt32; } }

        public override string ToString() { return AsVariant.ToString(); }
    }

    /// <summary>A place that holds an entered value over a calculated one.</summary>
    public interface IValueSlot
    {
        RuntimeValue EnteredValue { get; }
        bool IsOverridden();
    }

    public static class RuntimeValueProxy
    {
        /// <summary>The array a value holds; null when it holds none. The stand-in never parses
        /// arrays out of strings, so convertedFromString stays false.</summary>
        public static IValueArray ConvertToValueArray(Variant value, ref bool convertedFromString)
        {
            return value == null ? null : value.AsArray as IValueArray;
        }
    }
}

namespace Sfs.Runtime.Calculation.Values.Arrays
{
    /// <summary>One cell of an array row: an entered value over a calculated one.</summary>
    public interface ICellData : IValueSlot
    {
        /// <summary>The effective value; setting it stores an entered value.</summary>
        Variant Value { get; set; }
        VariantType DataType { get; }
        bool IsCalculationText { get; }
        void ClearOverride();
    }

    public interface IValueArray : IHasRowsAndColumns
    {
        Variant GetItem(MatrixPos pos);
        /// <summary>The persistent id of a 1-based row.</summary>
        Variant GetRowId(int row);
    }

    public interface ICellDataArray : IHasRowsAndColumns
    {
        IEnumerable<string> ColumnNames { get; }
        /// <summary>1-based column index; 0 when missing.</summary>
        int FindColumn(string name);
        ICellData GetItem(MatrixPos pos);
        ICellData GetOrCreateItem(MatrixPos pos, ref bool wasUnset);
        void InsertRows(int start, int count);
        void DeleteRows(int start, int count);
        bool IsRowDrivingColumn(int column);
    }

    public static class ArrayVariantExtensions
    {
        public static bool IsCellDataArray(this Variant v) { return v != null && v.AsArray is ICellDataArray; }
        public static bool IsValueArray(this Variant v) { return v != null && v.AsArray is IValueArray; }
        public static bool IsArrayRef(this Variant v) { return false; }
        public static ICellDataArray CellDataArray(this Variant v) { return v == null ? null : v.AsArray as ICellDataArray; }
    }
}

namespace Sfs.Runtime.Calculation.Values.Tables
{
    public interface ITableElement
    {
        RuntimeValue Value { get; }
    }

    public interface ITable : IHasRowsAndColumns
    {
        IEnumerable<string> ColumnNames { get; }
        /// <summary>The element at a 1-based row in the named column.</summary>
        ITableElement GetElement(int row, string column);
    }
}
