// Stand-in of ATX's Sfs.Core matrix types: 1-based cell positions and ranges in A1 notation.
using System;
using System.Text.RegularExpressions;

namespace Sfs.Core.Matrix
{
    public struct MatrixPos : IEquatable<MatrixPos>
    {
        public MatrixPos(int row, int column) { Row = row; Column = column; }

        public int Row { get; }
        public int Column { get; }

        public static MatrixPos Create(int row, int column) { return new MatrixPos(row, column); }

        /// <summary>"B4" or "$B$4" gives row 4, column 2.</summary>
        public static MatrixPos Parse(string a1)
        {
            var m = Regex.Match(a1 ?? "", @"^\s*\$?([A-Za-z]+)\$?(\d+)\s*$");
            if (!m.Success) throw new FormatException("not a cell address: '" + a1 + "'");
            int col = 0;
            foreach (char ch in m.Groups[1].Value.ToUpperInvariant()) col = col * 26 + (ch - 'A' + 1);
            return new MatrixPos(int.Parse(m.Groups[2].Value), col);
        }

        public static string ColumnName(int column)
        {
            string s = "";
            for (int c = column; c > 0; c = (c - 1) / 26) s = (char)('A' + (c - 1) % 26) + s;
            return s;
        }

        public bool Equals(MatrixPos other) { return Row == other.Row && Column == other.Column; }
        public override bool Equals(object obj) { return obj is MatrixPos && Equals((MatrixPos)obj); }
        public override int GetHashCode() { return Row * 397 ^ Column; }
        public override string ToString() { return ColumnName(Column) + Row; }
    }

    public sealed class MatrixRange
    {
        public MatrixRange(MatrixPos cell) : this(cell, cell) { }

        public MatrixRange(MatrixPos cell1, MatrixPos cell2)
        {
            Cell1 = new MatrixPos(Math.Min(cell1.Row, cell2.Row), Math.Min(cell1.Column, cell2.Column));
            Cell2 = new MatrixPos(Math.Max(cell1.Row, cell2.Row), Math.Max(cell1.Column, cell2.Column));
        }

        public MatrixPos Cell1 { get; }
        public MatrixPos Cell2 { get; }
        public int Row1 { get { return Cell1.Row; } }
        public int Column1 { get { return Cell1.Column; } }
        public int Row2 { get { return Cell2.Row; } }
        public int Column2 { get { return Cell2.Column; } }
        public bool IsSingleCell { get { return Cell1.Equals(Cell2); } }

        public bool Contains(MatrixPos p) { return p.Row >= Row1 && p.Row <= Row2 && p.Column >= Column1 && p.Column <= Column2; }

        /// <summary>"A1:F40" or "B4".</summary>
        public static MatrixRange Parse(string text)
        {
            var parts = text.Split(':');
            return new MatrixRange(MatrixPos.Parse(parts[0]), MatrixPos.Parse(parts.Length > 1 ? parts[1] : parts[0]));
        }

        public override string ToString() { return IsSingleCell ? Cell1.ToString() : Cell1 + ":" + Cell2; }
    }

    public interface IHasRowsAndColumns
    {
        int NumRows { get; }
        int NumColumns { get; }
    }
}
