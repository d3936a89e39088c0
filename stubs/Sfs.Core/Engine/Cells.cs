// Stand-in of ATX's calculation objects: form cells (entered over calculated over constant values)
// and arrays (tables) whose rows hold cells of the same kind.
using System;
using System.Collections.Generic;
using System.Linq;
using Sfs.Core.Matrix;
using Sfs.Core.Values;
using Sfs.Runtime.Calculation;
using Sfs.Runtime.Calculation.Values;
using Sfs.Runtime.Calculation.Values.Arrays;
using Sfs.Runtime.Calculation.Values.Tables;
using Sfs.Runtime.Storage;
using Sfs.Runtime.Structure.Forms;
using Sfs.Runtime.Structure.Forms.Designing;
using Sfs.Runtime.UniformIds;

namespace Sfs.Runtime.DepObjects
{
    /// <summary>A cell of a form: a named cell, a label, or the cell an array sits in.</summary>
    internal sealed class RuntimeCell : ICell
    {
        private readonly RuntimeForm _form;
        private readonly RuntimeSheet _sheet;
        private readonly MatrixPos _position;
        private readonly Variant _constant;
        private readonly FormulaNode _formula;
        private Variant _calculated = Variant.Unset;

        internal RuntimeCell(RuntimeForm form, RuntimeSheet sheet, MatrixPos position, string name,
            Variant constant, string formulaText, FormulaNode formula, CellArray array)
        {
            _form = form; _sheet = sheet; _position = position; Name = name;
            _constant = constant ?? Variant.Empty; Formula = formulaText; _formula = formula; Array = array;
            Entered = Variant.Unset;
        }

        internal string Name { get; }
        internal CellArray Array { get; }
        internal Variant Entered { get; set; }
        /// <summary>The cell's name, or "Sheet!A1" for a cell without one.</summary>
        internal string Reference { get { return Name ?? _sheet.Name + "!" + _position; } }

        internal Variant Current
        {
            get
            {
                if (Array != null) return Array.AsValue;
                if (!Entered.IsUnset) return Entered;
                if (_formula != null) return _calculated.IsUnset ? Variant.Empty : _calculated;
                return _constant;
            }
        }

        public RuntimeValue Value
        {
            get { _form.Owner.EnsureCalculated(); return RuntimeValue.Create(Current); }
            set
            {
                if (Array != null) throw new InvalidOperationException("cell '" + Name + "' is an array: write its rows");
                var v = value == null ? Variant.Empty : value.AsVariant;
                Entered = _formula != null && v.IsEmpty ? Variant.StickyEmpty : v;
                _form.Owner.Changed();
            }
        }

        public RuntimeValue EnteredValue { get { return RuntimeValue.Create(Entered); } }
        public bool IsOverridden() { return _formula != null && !Entered.IsUnset; }

        public void ClearOverride()
        {
            Entered = Variant.Unset;
            _form.Owner.Changed();
        }

        public IUniformId UniformId { get { return new NamedUniformId(Reference); } }
        public bool HasFormula { get { return _formula != null; } }
        public string Formula { get; }
        public string UnparseFormula() { return Formula; }
        public string GetCellName() { return Name; }
        public ISheet Sheet { get { return _sheet; } }
        public int Row { get { return _position.Row; } }
        public int Col { get { return _position.Column; } }

        /// <summary>Evaluates the cell's formula; true when its calculated value changed.</summary>
        internal bool Recalculate()
        {
            if (_formula == null) return false;
            var v = FormulaNode.EvaluateCell(_formula, new FormulaContext(_form, null, 0));
            bool changed = !v.Equals(_calculated);
            _calculated = v;
            return changed;
        }
    }

    /// <summary>A cell of an array row, as the sheet shows it below the array's own cell.</summary>
    internal sealed class ArrayElementCell : ICell
    {
        private readonly CellArray _array;
        private readonly RuntimeSheet _sheet;
        private readonly int _row, _column;

        internal ArrayElementCell(CellArray array, RuntimeSheet sheet, int row, int column)
        {
            _array = array; _sheet = sheet; _row = row; _column = column;
        }

        private ICellData Item { get { return _array.GetItem(new MatrixPos(_row, _column)); } }

        public RuntimeValue Value
        {
            get { return RuntimeValue.Create(Item.Value); }
            set { Item.Value = value == null ? Variant.Empty : value.AsVariant; }
        }

        public RuntimeValue EnteredValue { get { return Item.EnteredValue; } }
        public bool IsOverridden() { return Item.IsOverridden(); }
        public void ClearOverride() { Item.ClearOverride(); }
        public IUniformId UniformId { get { return new NamedUniformId(_sheet.Name + "!" + new MatrixPos(Row, Col)); } }
        public bool HasFormula { get { return _array.Definition.Formulas[_column - 1] != null; } }
        public string Formula { get { return _array.Definition.FormulaTexts[_column - 1]; } }
        public string UnparseFormula() { return Formula; }
        /// <summary>The column's name.</summary>
        public string GetCellName() { return _array.Columns[_column - 1]; }
        public ISheet Sheet { get { return _sheet; } }
        public int Row { get { return _array.Definition.At.Row + _row; } }
        public int Col { get { return _array.Definition.At.Column + _column - 1; } }
    }

    internal sealed class ArrayRow
    {
        public ArrayRow(string id, ArrayCellData[] cells) { Id = id; Cells = cells; }
        /// <summary>The persistent row id.</summary>
        public string Id { get; }
        public ArrayCellData[] Cells { get; }
    }

    /// <summary>One cell of an array row.</summary>
    internal sealed class ArrayCellData : ICellData, ITableElement
    {
        private readonly CellArray _array;
        private readonly int _column;
        private readonly Variant _constant;
        private Variant _calculated = Variant.Unset;

        internal ArrayCellData(CellArray array, int column, Variant constant)
        {
            _array = array; _column = column; _constant = constant; Entered = Variant.Unset;
        }

        internal Variant Entered { get; set; }
        private bool HasFormula { get { return _array.Definition.Formulas[_column] != null; } }
        private bool IsText { get { return _array.Definition.TextColumns[_column]; } }

        internal Variant Current
        {
            get
            {
                if (!Entered.IsUnset) return Entered;
                if (HasFormula) return _calculated.IsUnset ? Variant.Empty : _calculated;
                return _constant;
            }
        }

        public Variant Value
        {
            get { _array.Form.Owner.EnsureCalculated(); return Current; }
            set
            {
                var v = value ?? Variant.Empty;
                if (HasFormula && v.IsEmpty) v = Variant.StickyEmpty;
                else if (IsText && v.IsNumeric) v = Variant.Create(v.AsString);
                Entered = v;
                _array.Form.Owner.Changed();
            }
        }

        RuntimeValue ITableElement.Value { get { return RuntimeValue.Create(Value); } }
        public VariantType DataType { get { return IsText ? VariantType.String : Value.Type; } }
        public bool IsCalculationText { get { return IsText && HasFormula && Entered.IsUnset; } }
        public RuntimeValue EnteredValue { get { return RuntimeValue.Create(Entered); } }
        public bool IsOverridden() { return HasFormula && !Entered.IsUnset; }

        public void ClearOverride()
        {
            Entered = Variant.Unset;
            _array.Form.Owner.Changed();
        }

        internal bool SetCalculated(Variant v)
        {
            bool changed = !v.Equals(_calculated);
            _calculated = v;
            return changed;
        }
    }

    /// <summary>An array (table) of a form: named columns, rows with a persistent id each, column
    /// formulas, and optionally a driver array whose rows it follows.</summary>
    internal sealed class CellArray : ICellDataArray, IValueArray, ITable
    {
        private List<ArrayRow> _rows;

        internal CellArray(RuntimeForm form, ArrayDefinition definition)
        {
            Form = form; Definition = definition;
            AsValue = Variant.CreateArray(this);
            _rows = definition.ConstantRows != null
                ? definition.ConstantRows.Select(r => NewRow(null, r)).ToList()
                : Enumerable.Range(0, definition.MinRows).Select(i => NewRow(null, null)).ToList();
        }

        internal RuntimeForm Form { get; }
        internal ArrayDefinition Definition { get; }
        internal string Name { get { return Definition.Name; } }
        internal List<string> Columns { get { return Definition.Columns; } }
        internal Variant AsValue { get; }
        internal CellArray Driver { get { return Definition.Driver == null ? null : Form.FindArray(Definition.Driver); } }
        internal int RowCount { get { return _rows.Count; } }
        internal IEnumerable<Variant> AllValues { get { return _rows.SelectMany(r => r.Cells.Select(c => c.Current)); } }
        internal Variant ValueAt(int row, int column) { return _rows[row - 1].Cells[column - 1].Current; }

        private ArrayRow NewRow(string id, Variant[] constants)
        {
            return new ArrayRow(id ?? Guid.NewGuid().ToString(), Enumerable.Range(0, Columns.Count)
                .Select(c => new ArrayCellData(this, c, constants != null && c < constants.Length ? constants[c] : Variant.Empty)).ToArray());
        }

        /// <summary>Sizes the array to its driver's rows, each keeping the driver row's id; true when it changed.</summary>
        internal bool FollowDriver()
        {
            var driver = Driver;
            if (driver == null || _rows.Select(r => r.Id).SequenceEqual(driver._rows.Select(r => r.Id))) return false;
            var byId = _rows.GroupBy(r => r.Id).ToDictionary(g => g.Key, g => g.First());
            _rows = driver._rows.Select(d => { ArrayRow row; return byId.TryGetValue(d.Id, out row) ? row : NewRow(d.Id, null); }).ToList();
            return true;
        }

        /// <summary>Evaluates the column formulas of every row; true when a value changed.</summary>
        internal bool Recalculate()
        {
            bool changed = false;
            for (int c = 0; c < Columns.Count; c++)
            {
                var formula = Definition.Formulas[c];
                if (formula == null) continue;
                for (int r = 0; r < _rows.Count; r++)
                    changed |= _rows[r].Cells[c].SetCalculated(FormulaNode.EvaluateCell(formula, new FormulaContext(Form, this, r + 1)));
            }
            return changed;
        }

        /// <summary>The rows with their ids and entered values, for storage.</summary>
        internal List<RowData> Save()
        {
            return _rows.Select(r => new RowData
            {
                RowId = r.Id,
                Values = Enumerable.Range(0, Columns.Count).Where(c => !r.Cells[c].Entered.IsUnset)
                    .ToDictionary(c => Columns[c], c => r.Cells[c].Entered, StringComparer.OrdinalIgnoreCase),
            }).ToList();
        }

        internal void Restore(List<RowData> rows)
        {
            _rows = rows.Select(d =>
            {
                var row = NewRow(d.RowId, null);
                foreach (var kv in d.Values)
                {
                    int c = FindColumn(kv.Key);
                    if (c > 0) row.Cells[c - 1].Entered = kv.Value;
                }
                return row;
            }).ToList();
        }

        public int NumRows { get { Form.Owner.EnsureCalculated(); return _rows.Count; } }
        public int NumColumns { get { return Columns.Count; } }
        public IEnumerable<string> ColumnNames { get { return Columns; } }
        public int FindColumn(string name) { return Columns.FindIndex(c => string.Equals(c, name, StringComparison.OrdinalIgnoreCase)) + 1; }

        public ICellData GetItem(MatrixPos pos)
        {
            Form.Owner.EnsureCalculated();
            return pos.Row < 1 || pos.Row > _rows.Count || pos.Column < 1 || pos.Column > Columns.Count ? null : _rows[pos.Row - 1].Cells[pos.Column - 1];
        }

        Variant IValueArray.GetItem(MatrixPos pos)
        {
            var item = GetItem(pos);
            return item == null ? Variant.Empty : item.Value;
        }

        public ICellData GetOrCreateItem(MatrixPos pos, ref bool wasUnset)
        {
            if (pos.Column < 1 || pos.Column > Columns.Count) throw new ArgumentOutOfRangeException("pos", "no column " + pos.Column + " in array " + Name);
            if (pos.Row > _rows.Count) InsertRows(_rows.Count + 1, pos.Row - _rows.Count);
            var item = _rows[pos.Row - 1].Cells[pos.Column - 1];
            wasUnset = item.Entered.IsUnset;
            return item;
        }

        public void InsertRows(int start, int count)
        {
            _rows.InsertRange(start - 1, Enumerable.Range(0, count).Select(i => NewRow(null, null)).ToList());
            Form.Owner.Changed();
        }

        public void DeleteRows(int start, int count)
        {
            _rows.RemoveRange(start - 1, count);
            Form.Owner.Changed();
        }

        /// <summary>True for a column of a driven array that its formula fills from the driver row.</summary>
        public bool IsRowDrivingColumn(int column) { return Definition.Driver != null && Definition.Formulas[column - 1] != null; }

        public Variant GetRowId(int row)
        {
            Form.Owner.EnsureCalculated();
            return Variant.Create(_rows[row - 1].Id);
        }

        public ITableElement GetElement(int row, string column)
        {
            int c = FindColumn(column);
            return c == 0 ? null : (ArrayCellData)GetItem(new MatrixPos(row, c));
        }

        public override string ToString() { return Name + "[" + _rows.Count + "x" + Columns.Count + "]"; }
    }
}
