// Stand-in for Excel (host program, not served here): worksheets with their cells, hidden rows and
// columns, sheet names, protection, selection, copy/delete, and empty chart and shape collections.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using ExcelDna.Integration;

namespace Microsoft.Office.Interop.Excel;

/// <summary>One cell's content and format. A formula cell holds its formula; nothing computes its Value.</summary>
internal sealed class Cell {
    internal object Value;
    internal string Formula;
    internal int[] Array; // the array formula block (r1, c1, r2, c2) the cell belongs to, shared by its cells
    internal string NumberFormat = "General";
    internal string FontStyle = "Regular";
    internal XlHAlign HAlign = XlHAlign.xlHAlignGeneral;

    internal Cell Clone() => (Cell)MemberwiseClone();
}

public class Worksheet {
    internal Workbook Book;
    internal Dictionary<long, Cell> Map = new Dictionary<long, Cell>();
    internal readonly HashSet<int> HiddenRows = new HashSet<int>(), HiddenCols = new HashSet<int>();
    internal Range SelectionRange;
    string _name, _password;
    bool _protected;

    internal Worksheet(Workbook book, string name) {
        Book = book;
        _name = name;
        SelectionRange = new Range(this, 1, 1, 1, 1);
    }

    public string Name {
        get => _name;
        set {
            if (value == _name) return;
            Book.CheckStructure();
            // Only empty, over-31-character or already used names are refused here; Excel also
            // refuses sheet names that contain any of the characters : \ / ? * [ ].
            if (string.IsNullOrEmpty(value) || value.Length > 31 || Book.FindSheet(value) != null) throw A1.Err($"'{value}' cannot be used as a sheet name.");
            _name = value;
            Touch();
        }
    }

    /// <summary>No sheet is hidden here.</summary>
    public XlSheetVisibility Visible => XlSheetVisibility.xlSheetVisible;

    public Range Cells => new Range(this, 1, 1, A1.MaxRow, A1.MaxCol);
    public Range Rows => new Range(this, 1, 1, A1.MaxRow, A1.MaxCol, 'r');
    public Range Columns => new Range(this, 1, 1, A1.MaxRow, A1.MaxCol, 'c');
    public IndexedProperty<Range> Range => new IndexedProperty<Range>(GetRange);
    public Names Names => new Names(Book, this);
    public Shapes Shapes => new Shapes();

    /// <summary>From the first to the last cell that holds anything (A1 on an empty sheet).</summary>
    public Range UsedRange {
        get {
            if (Map.Count == 0) return new Range(this, 1, 1, 1, 1);
            var rows = Map.Keys.Select(A1.RowOf).ToList();
            var cols = Map.Keys.Select(A1.ColOf).ToList();
            return new Range(this, rows.Min(), cols.Min(), rows.Max(), cols.Max());
        }
    }

    /// <summary>
    /// Index is ignored and an empty collection comes back even when an index is passed, unlike
    /// Excel, where passing an index returns the single ChartObject it names.
    /// </summary>
    public object ChartObjects(object Index = null) => new ChartObjects();

    /// <summary>
    /// Only a password is taken here and the whole sheet is locked; Excel's Protect has further
    /// optional arguments that choose what the protection covers.
    /// </summary>
    public void Protect(object Password) {
        _password = Password as string;
        _protected = true;
        Touch();
    }

    /// <summary>Throws when the sheet is protected with another password.</summary>
    public void Unprotect(object Password = null) {
        if (_protected && (_password ?? "") != ((Password as string) ?? "")) throw A1.Err("The password you supplied is not correct.");
        _protected = false;
        _password = null;
        Touch();
    }

    public void Activate() => Select();

    public void Select() {
        Book.Active = this;
        Book.App.Active = Book;
    }

    public void Delete() {
        Book.CheckStructure();
        if (Book.SheetList.Count == 1) throw A1.Err("A workbook must contain at least one sheet.");
        var book = Book;
        book.SheetList.Remove(this);
        book.NameList.RemoveAll(n => n.Scope == this);
        if (book.Active == this) book.SheetList[0].Select();
        book.Saved = false;
        Book = null;
    }

    /// <summary>Copies the sheet (cells, hidden rows/columns, protection, sheet-level names) after a sheet of any open workbook.</summary>
    public void Copy(object After) {
        // Only the After form exists here, and After must be a Worksheet; Excel's Copy also
        // accepts Before, and with neither argument puts the copy in a new workbook.
        var at = (Worksheet)After;
        var book = at.Book;
        book.CheckStructure();
        var name = _name;
        for (var i = 2; book.FindSheet(name) != null; i++)
            name = (_name.Length > 25 ? _name.Substring(0, 25) : _name) + $" ({i})";
        var copy = new Worksheet(book, name) { _password = _password, _protected = _protected };
        var blocks = new Dictionary<int[], int[]>();
        foreach (var kv in Map) {
            var c = kv.Value.Clone();
            if (c.Array != null && !blocks.TryGetValue(c.Array, out c.Array)) blocks[kv.Value.Array] = c.Array = (int[])kv.Value.Array.Clone();
            copy.Map[kv.Key] = c;
        }
        copy.HiddenRows.UnionWith(HiddenRows);
        copy.HiddenCols.UnionWith(HiddenCols);
        book.SheetList.Insert(book.SheetList.IndexOf(at) + 1, copy);
        foreach (var n in Book.NameList.Where(n => n.Scope == this).ToList())
            book.NameList.Add(new NameImpl(book, copy, n.Local) { Constant = n.Constant, Refs = n.Refs?.Select(r => Tuple.Create(r.Item1 == this ? copy : r.Item1, (int[])r.Item2.Clone())).ToList() });
        copy.Select();
        book.Saved = false;
    }

    /// <summary>Pastes a chart's picture; there are no charts here, so nothing.</summary>
    public void Paste() { }

    internal void Touch() {
        if (Book != null) Book.Saved = false;
    }

    /// <summary>Cells, formats, hidden marks and rows of a protected sheet cannot be changed.</summary>
    internal void CheckProtection() {
        // Here no cell is ever unlocked, so every change this guards is refused; on a protected
        // Excel sheet, cells whose Locked property is off can still be edited.
        if (_protected) throw A1.Err("The cell you're trying to change is on a protected sheet.");
    }

    internal Cell Find(int r, int c) => Map.TryGetValue(A1.Key(r, c), out var cell) ? cell : null;

    internal Cell Get(int r, int c) {
        var key = A1.Key(r, c);
        if (!Map.TryGetValue(key, out var cell)) Map[key] = cell = new Cell();
        return cell;
    }

    Range GetRange(object cell1, object cell2) {
        Range Resolve(object o) {
            if (o is Range r) return r;
            var refs = Book.Resolve((string)o, this);
            if (refs.Any(x => x.Item1 != this)) throw A1.Err($"'{o}' is not on sheet {_name}.");
            return new Range(this, refs.Select(x => x.Item2));
        }
        var a = Resolve(cell1);
        if (cell2 == null || cell2 is System.Reflection.Missing) return a;
        var b = Resolve(cell2).A[0];
        var f = a.A[0];
        return new Range(this, Math.Min(f[0], b[0]), Math.Min(f[1], b[1]), Math.Max(f[2], b[2]), Math.Max(f[3], b[3]));
    }

    /// <summary>Throws when a write to these areas would change only part of an array formula block.</summary>
    internal void GuardArrays(IEnumerable<int[]> areas) {
        foreach (var a in areas)
            foreach (var cell in (long)(a[2] - a[0] + 1) * (a[3] - a[1] + 1) < Map.Count
                ? from r in Enumerable.Range(a[0], a[2] - a[0] + 1) from c in Enumerable.Range(a[1], a[3] - a[1] + 1) select Find(r, c)
                : Map.Where(kv => A1.Inside(A1.RowOf(kv.Key), A1.ColOf(kv.Key), a)).Select(kv => kv.Value))
                if (cell?.Array != null && !(A1.Inside(cell.Array[0], cell.Array[1], a) && A1.Inside(cell.Array[2], cell.Array[3], a)))
                    throw A1.Err("You can't change part of an array.");
    }

    /// <summary>Deletes rows (or columns) from..to; cells, array blocks, hidden marks and names behind them move up (left).</summary>
    internal void DeleteSpan(bool rows, int from, int to) {
        CheckProtection();
        int n = to - from + 1, lo = rows ? 0 : 1;
        var blocks = Map.Values.Select(c => c.Array).Where(b => b != null && b[lo + 2] >= from).Distinct().ToList();
        if (blocks.Any(b => b[lo] <= to && (b[lo] < from || b[lo + 2] > to))) throw A1.Err("You can't change part of an array.");
        var next = new Dictionary<long, Cell>();
        foreach (var kv in Map) {
            int r = A1.RowOf(kv.Key), c = A1.ColOf(kv.Key), d = rows ? r : c;
            if (d < from) next[kv.Key] = kv.Value;
            else if (d > to) next[rows ? A1.Key(r - n, c) : A1.Key(r, c - n)] = kv.Value;
        }
        Map = next;
        foreach (var b in blocks.Where(b => b[lo] > to)) {
            b[lo] -= n;
            b[lo + 2] -= n;
        }
        var set = rows ? HiddenRows : HiddenCols;
        var kept = set.Where(i => i < from || i > to).Select(i => i > to ? i - n : i).ToList();
        set.Clear();
        set.UnionWith(kept);
        foreach (var name in Book.NameList) name.Refs?.RemoveAll(r => r.Item1 == this && !A1.Cut(r.Item2, rows, from, to));
        Touch();
    }

    internal XElement ToXml() {
        XAttribute At(string name, object value, object unset = null) => value == null || value.Equals(unset) ? null : new XAttribute(name, value);
        XElement CellXml(long key, Cell c) => new XElement("C", At("r", A1.RowOf(key)), At("c", A1.ColOf(key)),
            At("t", c.Value == null ? null : c.Value is double ? "n" : c.Value is bool ? "b" : c.Value is DateTime ? "d" : c.Value is ExcelError ? "e" : "s"),
            At("v", c.Value), At("f", c.Formula), At("a", c.Array == null ? null : string.Join(" ", c.Array)),
            At("nf", c.NumberFormat, "General"), At("font", c.FontStyle, "Regular"), At("ha", (int)c.HAlign, (int)XlHAlign.xlHAlignGeneral));
        return new XElement("Sheet", At("name", _name), At("protected", _protected, false), At("password", _password),
            At("hiddenRows", string.Join(" ", HiddenRows.OrderBy(i => i))), At("hiddenColumns", string.Join(" ", HiddenCols.OrderBy(i => i))),
            Map.OrderBy(kv => kv.Key).Select(kv => CellXml(kv.Key, kv.Value)));
    }

    internal static Worksheet FromXml(Workbook book, XElement x) {
        var ws = new Worksheet(book, (string)x.Attribute("name")) {
            _protected = (bool?)x.Attribute("protected") ?? false,
            _password = (string)x.Attribute("password"),
        };
        IEnumerable<int> Numbers(string s) => (s ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(int.Parse);
        ws.HiddenRows.UnionWith(Numbers((string)x.Attribute("hiddenRows")));
        ws.HiddenCols.UnionWith(Numbers((string)x.Attribute("hiddenColumns")));
        var blocks = new Dictionary<string, int[]>();
        foreach (var e in x.Elements("C")) {
            var cell = ws.Get((int)e.Attribute("r"), (int)e.Attribute("c"));
            var v = e.Attribute("v");
            var t = (string)e.Attribute("t");
            cell.Value = t == "n" ? (double)v : t == "b" ? (bool)v : t == "d" ? (DateTime)v : t == "e" ? Enum.Parse(typeof(ExcelError), (string)v) : (object)(string)v;
            cell.Formula = (string)e.Attribute("f");
            var a = (string)e.Attribute("a");
            if (a != null && !blocks.TryGetValue(a, out cell.Array)) blocks[a] = cell.Array = Numbers(a).ToArray();
            cell.NumberFormat = (string)e.Attribute("nf") ?? "General";
            cell.FontStyle = (string)e.Attribute("font") ?? "Regular";
            cell.HAlign = (XlHAlign?)(int?)e.Attribute("ha") ?? XlHAlign.xlHAlignGeneral;
        }
        return ws;
    }
}

/// <summary>Charts are not kept here: always empty.</summary>
public class ChartObjects {
    public int Count => 0;
    public ChartObject Item(object Index) => throw A1.Err("No chart " + Index);
}

public class ChartObject {
    /// <summary>
    /// These have no setter and always read 0 here; in Excel they give the chart's position and
    /// size in points and can be set.
    /// </summary>
    public double Left { get; }
    public double Top { get; }
    public double Width { get; }
    public double Height { get; }
    /// <summary>
    /// Both bodies are empty: Excel's CopyPicture puts a picture of the chart on the clipboard and
    /// Delete removes the chart, while here neither does anything.
    /// </summary>
    public void CopyPicture(XlPictureAppearance Appearance, XlCopyPictureFormat Format) { }
    public void Delete() { }
}

/// <summary>Shapes are not kept here: always empty.</summary>
public class Shapes {
    public int Count => 0;
    public Shape Item(object Index) => throw A1.Err("No shape " + Index);
}

public class Shape {
    public float Left { get; set; }
    public float Top { get; set; }
    public float Width { get; set; }
    public float Height { get; set; }
}
