// Stand-in for Excel (host program, not served here): ranges (values, formulas, array formulas,
// formats, hidden rows/columns, delete, copy/paste, addresses) and A1-reference helpers.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using ExcelDna.Integration;

namespace Microsoft.Office.Interop.Excel;

/// <summary>Rectangular areas of a sheet. Kind 'x' is cells, 'r' rows (Rows, EntireRow), 'c' columns (for Count, Hidden).</summary>
public class Range {
    internal readonly Worksheet Sheet;
    internal readonly List<int[]> A; // areas: r1, c1, r2, c2
    readonly char _kind;

    internal Range(Worksheet sheet, IEnumerable<int[]> areas, char kind = 'x') {
        Sheet = sheet;
        A = areas.Select(a => (int[])a.Clone()).ToList();
        _kind = kind;
    }

    internal Range(Worksheet sheet, int r1, int c1, int r2, int c2, char kind = 'x') : this(sheet, new[] { new[] { r1, c1, r2, c2 } }, kind) {
        if (r1 < 1 || c1 < 1 || r2 > A1.MaxRow || c2 > A1.MaxCol || r1 > r2 || c1 > c2) throw A1.Err("The range is outside the sheet.");
    }

    int[] F => A[0];
    int Height => F[2] - F[0] + 1;
    int Width => F[3] - F[1] + 1;

    public Worksheet Worksheet => Sheet;
    public int Row => F[0];
    public int Column => F[1];
    public Range Cells => new Range(Sheet, A);
    public Range Rows => new Range(Sheet, A, 'r');
    public Range Columns => new Range(Sheet, A, 'c');
    public Range EntireRow => new Range(Sheet, A.Select(a => new[] { a[0], 1, a[2], A1.MaxCol }), 'r');
    public Range EntireColumn => new Range(Sheet, A.Select(a => new[] { 1, a[1], A1.MaxRow, a[3] }), 'c');
    public IEnumerable<Range> Areas => A.Select(a => new Range(Sheet, new[] { a })).ToList();

    public int Count => _kind == 'r' ? Height : _kind == 'c' ? Width : checked((int)A.Sum(a => (long)(a[2] - a[0] + 1) * (a[3] - a[1] + 1)));

    /// <summary>The cell at row, column relative to the first cell (1-based; may lie outside the range).</summary>
    public Range this[int row, int column] => new Range(Sheet, F[0] + row - 1, F[1] + column - 1, F[0] + row - 1, F[1] + column - 1);

    /// <summary>Resize[rows, columns].</summary>
    public IndexedProperty<Range> Resize => new IndexedProperty<Range>((rows, cols) =>
        new Range(Sheet, F[0], F[1], F[0] + Convert.ToInt32(rows) - 1, F[1] + Convert.ToInt32(cols) - 1));

    /// <summary>One cell's value, or a 1-based object[,] of the first area. Numbers are doubles; a formula cell gives what it holds (nothing is computed).</summary>
    public object Value {
        get => Get();
        set => Put(value);
    }

    /// <summary>The first cell's formula, or its value as text. Setting text without "=" enters a value.</summary>
    public string Formula {
        get => A1.Text(Sheet.Find(F[0], F[1]));
        set => Put(value);
    }

    /// <summary>Enters one array formula over the first area.</summary>
    public string FormulaArray {
        get => Formula;
        set {
            if (value == null || !value.StartsWith("=")) { Put(value); return; }
            var block = (int[])F.Clone();
            Write(new[] { block }, (a, r, c) => {
                var cell = Sheet.Get(r, c);
                cell.Value = null;
                cell.Formula = value;
                cell.Array = block;
            });
        }
    }

    public bool HasArray => Sheet.Find(F[0], F[1])?.Array != null;

    public Range CurrentArray => Sheet.Find(F[0], F[1])?.Array is int[] b
        ? new Range(Sheet, b[0], b[1], b[2], b[3])
        : throw A1.Err("The cell is not part of an array.");

    public string NumberFormat {
        get => Sheet.Find(F[0], F[1])?.NumberFormat ?? "General";
        set => Format(c => c.NumberFormat = value);
    }

    public XlHAlign HorizontalAlignment {
        get => Sheet.Find(F[0], F[1])?.HAlign ?? XlHAlign.xlHAlignGeneral;
        set => Format(c => c.HAlign = value);
    }

    public Font Font => new Font(this);

    /// <summary>Of whole rows (Rows, EntireRow, full-width areas) or whole columns.</summary>
    public bool Hidden {
        get => Lines().All(Hiding().Contains);
        set {
            var set = Hiding();
            Sheet.CheckProtection();
            foreach (var i in Lines()) if (value) set.Add(i); else set.Remove(i);
            Sheet.Touch();
        }
    }

    /// <summary>Deletes whole rows (EntireRow) or columns (EntireColumn); the rest moves up or left.</summary>
    public void Delete() {
        foreach (var a in A.OrderByDescending(a => a[0] + a[1])) {
            if (a[1] == 1 && a[3] == A1.MaxCol) Sheet.DeleteSpan(true, a[0], a[2]);
            else if (a[0] == 1 && a[2] == A1.MaxRow) Sheet.DeleteSpan(false, a[1], a[3]);
            else throw A1.Err("Only whole rows or columns are deleted here.");
        }
    }

    /// <summary>Clears values and formulas, keeping formats.</summary>
    public void ClearContents() {
        Sheet.CheckProtection();
        Sheet.GuardArrays(A);
        foreach (var cell in Sheet.Map.Where(kv => A.Any(a => A1.Inside(A1.RowOf(kv.Key), A1.ColOf(kv.Key), a))).Select(kv => kv.Value)) {
            cell.Value = cell.Formula = null;
            cell.Array = null;
        }
        Sheet.Touch();
    }

    /// <summary>Selects the range, activating its sheet and workbook.</summary>
    public void Select() {
        Sheet.Select();
        Sheet.SelectionRange = new Range(Sheet, A);
    }

    /// <summary>Copies to the application's clipboard, for PasteSpecial.</summary>
    public void Copy() => Sheet.Book.App.Clipboard = this;

    /// <summary>Pastes the clipboard's values and number formats at the first cell: formulas become the values their cells hold.</summary>
    public void PasteSpecial(XlPasteType Paste, XlPasteSpecialOperation Operation) =>
        PasteFrom(Sheet.Book.App.Clipboard ?? throw A1.Err("Nothing to paste."));

    public string get_Address(object RowAbsolute = null, object ColumnAbsolute = null, XlReferenceStyle ReferenceStyle = XlReferenceStyle.xlA1) =>
        string.Join(",", A.Select(a => A1.Format(a, !(RowAbsolute is bool r) || r, !(ColumnAbsolute is bool c) || c)));

    void PasteFrom(Range source) {
        var s = source.F;
        var snapshot = new Cell[s[2] - s[0] + 1, s[3] - s[1] + 1];
        for (var r = s[0]; r <= s[2]; r++)
            for (var c = s[1]; c <= s[3]; c++)
                snapshot[r - s[0], c - s[1]] = source.Sheet.Find(r, c)?.Clone();
        var target = new[] { F[0], F[1], F[0] + snapshot.GetLength(0) - 1, F[1] + snapshot.GetLength(1) - 1 };
        Write(new[] { target }, (a, r, c) => {
            var from = snapshot[r - a[0], c - a[1]] ?? new Cell();
            var cell = Sheet.Get(r, c);
            cell.Value = from.Value;
            cell.Formula = null;
            cell.Array = null;
            cell.NumberFormat = from.NumberFormat;
        });
    }

    object Get() {
        if (Height == 1 && Width == 1) return Sheet.Find(F[0], F[1])?.Value;
        var result = Array.CreateInstance(typeof(object), new[] { Height, Width }, new[] { 1, 1 });
        for (var r = 0; r < Height; r++)
            for (var c = 0; c < Width; c++)
                result.SetValue(Sheet.Find(F[0] + r, F[1] + c)?.Value, r + 1, c + 1);
        return result;
    }

    /// <summary>Enters the value into every cell.</summary>
    void Put(object value) => Write(A, (a, r, c) => A1.Enter(Sheet.Get(r, c), value));

    void Write(IEnumerable<int[]> areas, Action<int[], int, int> write) {
        var list = areas.ToList();
        Sheet.CheckProtection();
        Sheet.GuardArrays(list);
        foreach (var a in list)
            for (var r = a[0]; r <= a[2]; r++)
                for (var c = a[1]; c <= a[3]; c++)
                    write(a, r, c);
        Sheet.Touch();
    }

    internal void Format(Action<Cell> set) {
        Sheet.CheckProtection();
        foreach (var a in A)
            for (var r = a[0]; r <= a[2]; r++)
                for (var c = a[1]; c <= a[3]; c++)
                    set(Sheet.Get(r, c));
        Sheet.Touch();
    }

    bool RowKind => _kind == 'r' || _kind == 'x' && F[1] == 1 && F[3] == A1.MaxCol;
    HashSet<int> Hiding() => RowKind ? Sheet.HiddenRows : _kind == 'c' || F[0] == 1 && F[2] == A1.MaxRow ? Sheet.HiddenCols : throw A1.Err("Hidden applies to whole rows or columns only.");
    IEnumerable<int> Lines() => A.SelectMany(a => RowKind ? Enumerable.Range(a[0], a[2] - a[0] + 1) : Enumerable.Range(a[1], a[3] - a[1] + 1));
}

public class Font {
    readonly Range _range;
    internal Font(Range range) { _range = range; }

    public string FontStyle {
        get => _range.Sheet.Find(_range.Row, _range.Column)?.FontStyle ?? "Regular";
        set => _range.Format(c => c.FontStyle = value);
    }
}

/// <summary>A1 references, cell keys, value entry and display.</summary>
internal static class A1 {
    internal const int MaxRow = 1048576, MaxCol = 16384;

    internal static Exception Err(string message) => new COMException(message, unchecked((int)0x800A03EC));

    internal static long Key(int r, int c) => ((long)r << 16) | (uint)c;
    internal static int RowOf(long key) => (int)(key >> 16);
    internal static int ColOf(long key) => (int)(key & 0xFFFF);
    internal static bool Inside(int r, int c, int[] a) => r >= a[0] && r <= a[2] && c >= a[1] && c <= a[3];

    internal static string Letters(int col) {
        var s = "";
        for (; col > 0; col = (col - 1) / 26) s = (char)('A' + (col - 1) % 26) + s;
        return s;
    }

    internal static string Format(int[] a, bool rowAbs, bool colAbs) {
        string R(int r) => (rowAbs ? "$" : "") + r;
        string C(int c) => (colAbs ? "$" : "") + Letters(c);
        if (a[1] == 1 && a[3] == MaxCol) return R(a[0]) + ":" + R(a[2]);
        if (a[0] == 1 && a[2] == MaxRow) return C(a[1]) + ":" + C(a[3]);
        var first = C(a[1]) + R(a[0]);
        return a[0] == a[2] && a[1] == a[3] ? first : first + ":" + C(a[3]) + R(a[2]);
    }

    /// <summary>"A1", "$A$1:$B$2", "A:C" or "2:5" as (r1, c1, r2, c2); null when it is none of these.</summary>
    internal static int[] Parse(string text) {
        var parts = text.Trim().Split(':');
        if (parts.Length > 2) return null;
        var a = Part(parts[0]);
        var b = parts.Length == 2 ? Part(parts[1]) : a;
        if (a == null || b == null || (a[0] == 0) != (b[0] == 0) || (a[1] == 0) != (b[1] == 0) || parts.Length == 1 && (a[0] == 0 || a[1] == 0)) return null;
        return new[] {
            a[0] == 0 ? 1 : Math.Min(a[0], b[0]), a[1] == 0 ? 1 : Math.Min(a[1], b[1]),
            a[0] == 0 ? MaxRow : Math.Max(a[0], b[0]), a[1] == 0 ? MaxCol : Math.Max(a[1], b[1]),
        };
    }

    static int[] Part(string s) {
        var m = Regex.Match(s.Trim(), @"^(?:\$?([A-Za-z]{1,3}))?(?:\$?([0-9]{1,7}))?$");
        if (!m.Success || !m.Groups[1].Success && !m.Groups[2].Success) return null;
        var col = m.Groups[1].Value.ToUpperInvariant().Aggregate(0, (n, ch) => n * 26 + ch - 'A' + 1);
        var row = m.Groups[2].Success ? int.Parse(m.Groups[2].Value) : 0;
        return col > MaxCol || row > MaxRow || m.Groups[2].Success && row == 0 ? null : new[] { row, col };
    }

    internal static string Quote(string sheet) => Regex.IsMatch(sheet, @"^[A-Za-z_][A-Za-z0-9_.]*$") ? sheet : "'" + sheet.Replace("'", "''") + "'";

    internal static string Unquote(string sheet) => sheet.StartsWith("'") ? sheet.Substring(1, sheet.Length - 2).Replace("''", "'") : sheet;

    /// <summary>Rows or columns from..to deleted: false when the area goes entirely, else it moves or shrinks.</summary>
    internal static bool Cut(int[] a, bool rows, int from, int to) {
        int lo = rows ? 0 : 1, n = to - from + 1;
        if (a[lo + 2] < from) return true;
        if (a[lo] >= from && a[lo + 2] <= to) return false;
        a[lo] = a[lo] > to ? a[lo] - n : Math.Min(a[lo], from);
        a[lo + 2] = a[lo + 2] > to ? a[lo + 2] - n : from - 1;
        return true;
    }

    /// <summary>Numbers become double (DateTime stays), Missing becomes null.</summary>
    internal static object Normalize(object v) {
        if (v is System.Reflection.Missing) return null;
        var code = v == null || v is Enum ? TypeCode.Empty : Type.GetTypeCode(v.GetType());
        return code >= TypeCode.SByte && code <= TypeCode.Decimal ? Convert.ToDouble(v, CultureInfo.InvariantCulture) : v;
    }

    /// <summary>Enters a value as Excel does: "=..." is a formula, "" empties, numeric text a number, TRUE/FALSE a bool.</summary>
    internal static void Enter(Cell cell, object v) {
        cell.Formula = null;
        cell.Array = null;
        if (v is string s) {
            if (s.Length > 1 && s[0] == '=') { cell.Value = null; cell.Formula = s; return; }
            if (s.StartsWith("'")) v = s.Substring(1);
            else if (s.Length == 0) v = null;
            else if (s.Equals("TRUE", StringComparison.OrdinalIgnoreCase)) v = true;
            else if (s.Equals("FALSE", StringComparison.OrdinalIgnoreCase)) v = false;
            else if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) && !double.IsNaN(d) && !double.IsInfinity(d)) v = d;
        }
        cell.Value = Normalize(v);
    }

    /// <summary>The formula text of a cell: its formula, or its value as Excel writes it.</summary>
    internal static string Text(Cell cell) => cell == null ? "" : cell.Formula ?? Text(cell.Value);

    internal static string Text(object v) =>
        v is double d ? d.ToString("R", CultureInfo.InvariantCulture)
        : v is bool b ? (b ? "TRUE" : "FALSE")
        : v is DateTime t ? t.ToOADate().ToString("R", CultureInfo.InvariantCulture)
        : Convert.ToString(v, CultureInfo.InvariantCulture) ?? "";

    /// <summary>What a cell shows: its value in its number format (a formula cell shows what it holds).</summary>
    internal static string Show(Cell cell) {
        var v = cell?.Value is DateTime t ? t.ToOADate() : cell?.Value;
        if (!(v is double n)) return v is ExcelError e ? (e == ExcelError.ExcelErrorNA ? "#N/A" : "#VALUE!") : Text(v);
        var nf = cell.NumberFormat;
        try {
            if (nf == "General") return n.ToString("G10", CultureInfo.InvariantCulture);
            if (!Regex.IsMatch(nf, "[ydhms]")) return n.ToString(nf, CultureInfo.InvariantCulture);
            // A date: m is minutes after h or before s, else months; hours are 24-hour.
            var f = Regex.Replace(nf.Replace('h', 'H'), "(?<!m)(?<!H[^a-zA-Z]*)m+(?!m)(?![^a-zA-Z]*s)", m => m.Value.ToUpperInvariant());
            return DateTime.FromOADate(n).ToString(f, CultureInfo.InvariantCulture);
        }
        catch (Exception) {
            return n.ToString("G10", CultureInfo.InvariantCulture);
        }
    }
}
