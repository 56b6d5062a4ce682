// Stand-in for Excel (host program, not served here): workbooks, their sheet and name collections,
// protection, and the stand-in's own file format (XML, whatever the file extension) and text "PDF" export.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using ExcelDna.Integration;

namespace Microsoft.Office.Interop.Excel;

public class _Workbook {
    internal readonly _Application App;
    internal readonly List<Worksheet> SheetList = new List<Worksheet>();
    internal readonly List<NameImpl> NameList = new List<NameImpl>();
    internal Worksheet Active;
    string _password;

    internal _Workbook(_Application app, string name) {
        App = app;
        Name = FullName = name;
    }

    /// <summary>The file name once saved, else "Book1" and so on.</summary>
    public string Name { get; private set; }
    /// <summary>The full path once saved, else the same as Name.</summary>
    public string FullName { get; private set; }
    public bool Saved { get; set; } = true;
    public Sheets Worksheets => new Sheets(() => SheetList);
    public Sheets Sheets => Worksheets;
    public Worksheet ActiveSheet => Active;
    public Names Names => new Names((Workbook)this, null);
    public bool ProtectStructure { get; private set; }
    public bool ForceFullCalculation { get; set; }
    public XlUpdateLinks UpdateLinks { get; set; }
    public bool UpdateRemoteReferences { get; set; } = true;

    public void Activate() => App.Active = (Workbook)this;

    /// <summary>
    /// Windows is ignored here, whereas Excel also protects the workbook's windows when it is true.
    /// </summary>
    public void Protect(object Password = null, object Structure = null, object Windows = null) {
        _password = Password as string;
        ProtectStructure = Structure is bool b && b;
        Saved = false;
    }

    /// <summary>Throws when the structure is protected with another password.</summary>
    public void Unprotect(object Password = null) {
        if (ProtectStructure && (_password ?? "") != ((Password as string) ?? "")) throw A1.Err("The password you supplied is not correct.");
        ProtectStructure = false;
        _password = null;
        Saved = false;
    }

    public void SaveAs(object Filename, object FileFormat = null, object Password = null, object WriteResPassword = null,
        object ReadOnlyRecommended = null, object CreateBackup = null, XlSaveAsAccessMode AccessMode = XlSaveAsAccessMode.xlNoChange,
        object ConflictResolution = null, object AddToMru = null, object TextCodepage = null, object TextVisualLayout = null, object Local = null) {
        var path = Path.GetFullPath((string)Filename);
        if (Path.GetExtension(path) == "") path += ".xlsx";
        Write(path);
        FullName = path;
        Name = Path.GetFileName(path);
        Saved = true;
    }

    public void SaveCopyAs(object Filename) => Write(Path.GetFullPath((string)Filename));

    /// <summary>Closes without saving.</summary>
    public void Close(object SaveChanges = null, object Filename = null, object RouteWorkbook = null) {
        // SaveChanges and Filename are ignored here; in Excel, SaveChanges true saves the workbook
        // before it closes.
        App.Books.Remove((Workbook)this);
        if (App.Clipboard?.Sheet.Book == this) App.Clipboard = null;
        if (App.Active == this) App.Active = App.Books.LastOrDefault();
    }

    /// <summary>Writes a plain text rendering: each sheet's visible rows and columns, as cell texts.</summary>
    public void ExportAsFixedFormat(XlFixedFormatType Type, object Filename = null) {
        // The output is plain text even under a .pdf name, unlike Excel, which writes a real PDF
        // document.
        var text = new StringBuilder();
        foreach (var ws in SheetList) {
            text.AppendLine("=== " + ws.Name + " ===");
            var u = ws.UsedRange.A[0];
            for (var r = u[0]; r <= u[2]; r++) {
                if (ws.HiddenRows.Contains(r)) continue;
                var cols = Enumerable.Range(u[1], u[3] - u[1] + 1).Where(c => !ws.HiddenCols.Contains(c));
                text.AppendLine(string.Join("\t", cols.Select(c => A1.Show(ws.Find(r, c)))).TrimEnd());
            }
        }
        File.WriteAllText(Filename as string ?? Path.ChangeExtension(FullName, ".pdf"), text.ToString());
    }

    internal void CheckStructure() {
        if (ProtectStructure) throw A1.Err("The workbook structure is protected.");
    }

    internal Worksheet FindSheet(string name) => SheetList.FirstOrDefault(s => s.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

    internal Worksheet AddSheet(string name) {
        var ws = new Worksheet((Workbook)this, name);
        SheetList.Add(ws);
        if (Active == null) ws.Activate();
        return ws;
    }

    /// <summary>The context sheet's name, else the workbook-level one.</summary>
    internal NameImpl FindName(string text, Worksheet context) =>
        NameList.Where(n => n.Local.Equals(text, StringComparison.OrdinalIgnoreCase)).OrderBy(n => n.Scope == context ? 0 : 1).FirstOrDefault(n => n.Scope == context || n.Scope == null);

    /// <summary>Resolves names and A1 references, comma-separated, to (sheet, rectangle) areas; throws when it cannot.</summary>
    internal List<Tuple<Worksheet, int[]>> Resolve(string text, Worksheet context) {
        var list = new List<Tuple<Worksheet, int[]>>();
        foreach (var raw in text.Trim().TrimStart('=').Split(',')) {
            var part = raw.Trim();
            var name = FindName(part, context);
            if (name != null) {
                if (name.Refs == null) throw A1.Err($"The name '{part}' refers to no range.");
                list.AddRange(name.Refs.Select(r => Tuple.Create(r.Item1, (int[])r.Item2.Clone())));
                continue;
            }
            var bang = part.LastIndexOf('!');
            var ws = bang < 0 ? context : FindSheet(A1.Unquote(part.Substring(0, bang)));
            var rect = A1.Parse(part.Substring(bang + 1));
            if (ws == null || rect == null) throw A1.Err($"'{part}' is no name or reference.");
            list.Add(Tuple.Create(ws, rect));
        }
        return list;
    }

    internal Name AddName(string name, object refersTo, Worksheet scope) {
        if (name.Length == 0 || refersTo == null) throw A1.Err("A name needs a name and what it refers to.");
        var n = NameList.FirstOrDefault(x => x.Scope == scope && x.Local.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (n == null) NameList.Add(n = new NameImpl((Workbook)this, scope, name));
        n.SetRefersTo(refersTo, scope ?? Active);
        Saved = false;
        return n;
    }

    internal void Write(string path) {
        new XElement("Workbook",
            new XAttribute("active", SheetList.IndexOf(Active)),
            ProtectStructure ? new XAttribute("structure", true) : null,
            _password == null ? null : new XAttribute("password", _password),
            SheetList.Select(s => s.ToXml()),
            NameList.Select(n => new XElement("Name", new XAttribute("name", n.Local),
                n.Scope == null ? null : new XAttribute("sheet", n.Scope.Name), new XAttribute("refersTo", n.Value))))
            .Save(path);
    }

    internal static Workbook Read(_Application app, string path) {
        XElement x;
        try { x = XElement.Load(path); }
        catch (Exception e) { throw A1.Err($"'{path}' is not a workbook file of this Excel stand-in: {e.Message}"); }
        var wb = new Workbook(app, Path.GetFileName(path)) { FullName = path, ProtectStructure = (bool?)x.Attribute("structure") ?? false, _password = (string)x.Attribute("password") };
        foreach (var s in x.Elements("Sheet")) wb.SheetList.Add(Worksheet.FromXml(wb, s));
        foreach (var e in x.Elements("Name")) {
            var scope = e.Attribute("sheet") == null ? null : wb.FindSheet((string)e.Attribute("sheet"));
            var n = new NameImpl(wb, scope, (string)e.Attribute("name"));
            n.SetRefersTo((string)e.Attribute("refersTo"), scope ?? wb.SheetList.FirstOrDefault());
            wb.NameList.Add(n);
        }
        wb.SheetList.ElementAtOrDefault((int?)x.Attribute("active") ?? 0)?.Activate();
        wb.Saved = true;
        return wb;
    }
}

public sealed class Workbook : _Workbook {
    internal Workbook(_Application app, string name) : base(app, name) { }
}

/// <summary>A workbook's sheets (Worksheets, Sheets) or the selected sheets; indexed 1-based or by name.</summary>
public class Sheets : IEnumerable<Worksheet> {
    readonly Func<List<Worksheet>> _list;
    internal Sheets(Func<List<Worksheet>> list) { _list = list; }

    public int Count => _list().Count;
    public Worksheet this[object Index] => Index is string s
        ? _list().FirstOrDefault(w => w.Name.Equals(s, StringComparison.OrdinalIgnoreCase)) ?? throw A1.Err("No sheet " + s)
        : _list()[Convert.ToInt32(Index) - 1];

    public IEnumerator<Worksheet> GetEnumerator() => _list().ToList().GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>Workbook.Names holds all names (sheet-level ones named "Sheet!Name"); Worksheet.Names that sheet's.</summary>
public class Names : IEnumerable<Name> {
    readonly Workbook _book;
    readonly Worksheet _scope;
    internal Names(Workbook book, Worksheet scope) { _book = book; _scope = scope; }

    IEnumerable<NameImpl> List => _book.NameList.Where(n => _scope == null || n.Scope == _scope);

    /// <summary>RefersTo: a Range, a number, a bool, text (stored as ="text") or a formula text starting with "=".</summary>
    public Name Add(string Name, object RefersTo) => _book.AddName(Name, RefersTo, _scope);

    public IEnumerator<Name> GetEnumerator() => List.ToList<Name>().GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public interface Name {
    /// <summary>"Name", or "Sheet!Name" for a sheet-level name.</summary>
    string Name { get; }
    /// <summary>The RefersTo text, e.g. "=Sheet1!$A$1:$B$2", "=12" or "=\"abc\"".</summary>
    string Value { get; }
    /// <summary>Throws for a name that holds a constant.</summary>
    Range RefersToRange { get; }
}

internal sealed class NameImpl : Name {
    readonly Workbook _book;
    internal readonly Worksheet Scope;
    internal readonly string Local;
    internal List<Tuple<Worksheet, int[]>> Refs;
    internal string Constant;

    internal NameImpl(Workbook book, Worksheet scope, string local) {
        _book = book;
        Scope = scope;
        Local = local;
    }

    public string Name => Scope == null ? Local : A1.Quote(Scope.Name) + "!" + Local;
    public string Value => Refs == null ? Constant
        : Refs.Count == 0 || Refs.Any(r => r.Item1.Book == null) ? "=#REF!"
        : "=" + string.Join(",", Refs.Select(r => A1.Quote(r.Item1.Name) + "!" + A1.Format(r.Item2, true, true)));

    public Range RefersToRange => Refs != null && Value != "=#REF!" && Refs.All(r => r.Item1 == Refs[0].Item1)
        ? new Range(Refs[0].Item1, Refs.Select(r => r.Item2))
        : throw A1.Err($"The name {Name} refers to no range.");

    internal void SetRefersTo(object value, Worksheet context) {
        Refs = null;
        Constant = null;
        switch (value) {
            case Range r:
                Refs = r.A.Select(a => Tuple.Create(r.Sheet, (int[])a.Clone())).ToList();
                break;
            case string s when s.StartsWith("="):
                try { Refs = _book.Resolve(s, context); }
                catch (Exception) { Constant = s; }
                break;
            case string s:
                Constant = "=\"" + s.Replace("\"", "\"\"") + "\"";
                break;
            default:
                Constant = "=" + A1.Text(A1.Normalize(value));
                break;
        }
    }
}
