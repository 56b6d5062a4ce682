// Stand-in for Excel (host program, not served here): the application, its workbook list, window,
// file dialog, enums, and the loading and calling of Excel-DNA add-ins (RegisterXLL, Run, Evaluate).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using ExcelDna.Integration;

namespace Microsoft.Office.Interop.Excel;

public enum XlCalculation { xlCalculationAutomatic = -4105, xlCalculationManual = -4135 }
public enum XlHAlign { xlHAlignGeneral = 1, xlHAlignLeft = -4131, xlHAlignCenter = -4108, xlHAlignRight = -4152 }
public enum XlSheetVisibility { xlSheetVisible = -1 }
public enum XlReferenceStyle { xlA1 = 1 }
public enum XlFileFormat { xlExcel12 = 50 }
public enum XlSaveAsAccessMode { xlNoChange = 1 }
public enum XlFixedFormatType { xlTypePDF = 0 }
public enum XlPasteType { xlPasteValuesAndNumberFormats = 12 }
public enum XlPasteSpecialOperation { xlPasteSpecialOperationNone = -4142 }
public enum XlPictureAppearance { xlPrinter = 2 }
public enum XlCopyPictureFormat { xlPicture = -4147 }
public enum XlUpdateLinks { xlUpdateLinksNever = 2 }

/// <summary>An Excel indexed property, e.g. Range[cell1, cell2], Resize[rows, columns], FileDialog[type].</summary>
public sealed class IndexedProperty<T> {
    readonly Func<object, object, T> _get;
    internal IndexedProperty(Func<object, object, T> get) { _get = get; }
    public T this[object index1, object index2 = null] => _get(index1, index2);
}

public class _Application {
    internal readonly List<Workbook> Books = new List<Workbook>();
    internal Workbook Active;
    internal Range Clipboard;
    internal int BookCount;
    readonly List<AddInLoader> _addIns = new List<AddInLoader>();
    readonly SynchronizationContext _context = SynchronizationContext.Current;
    readonly Thread _thread = Thread.CurrentThread;
    XlCalculation _calculation = XlCalculation.xlCalculationAutomatic;

    public _Application() {
        Workbooks = new Workbooks(this);
        ActiveWindow = new Window(this);
        FileDialog = new IndexedProperty<Core.FileDialog>((type, _) => new Core.FileDialog());
    }

    public Workbooks Workbooks { get; }
    public Workbook ActiveWorkbook => Active;
    public Worksheet ActiveSheet => Active?.ActiveSheet;
    public Range ActiveCell => ActiveSheet?.SelectionRange.Cells[1, 1];
    public Range Selection => ActiveSheet?.SelectionRange;
    public Window ActiveWindow { get; }
    public IndexedProperty<Core.FileDialog> FileDialog { get; }
    public string Caption { get; set; } = "Excel";
    public bool Visible { get; set; }
    public bool ScreenUpdating { get; set; } = true;
    public bool EnableEvents { get; set; } = true;
    public bool DisplayAlerts { get; set; } = true;
    public bool IgnoreRemoteRequests { get; set; }
    public string DefaultFilePath { get; set; } = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
    public double Left { get; set; }
    public double Top { get; set; }
    public double Width { get; set; } = 1024;
    public double Height { get; set; } = 768;
    /// <summary>No window exists here.</summary>
    public int Hwnd => 0;

    /// <summary>As in Excel, it cannot be changed while no workbook is open.</summary>
    public XlCalculation Calculation {
        get => _calculation;
        set => _calculation = Books.Count > 0 ? value : throw A1.Err("Unable to set the Calculation property: no workbook is open");
    }

    /// <summary>No formula engine: formula cells keep what they hold.</summary>
    public void Calculate() { }
    public void CalculateFull() { }

    public void Goto(object Reference, object Scroll) => ((Range)Reference).Select();

    public void Quit() {
        foreach (var wb in Books.ToList()) wb.Close(false);
        Visible = false;
    }

    /// <summary>Loads an Excel-DNA add-in file; false when the file does not exist.</summary>
    public bool RegisterXLL(string Filename) {
        var addIn = AddInLoader.Load(Filename, this);
        if (addIn != null) _addIns.Add(addIn);
        return addIn != null;
    }

    /// <summary>Calls a registered command or function. As with COM, a call from another thread runs on the
    /// creating thread when that has a synchronization context (a WinForms UI thread).</summary>
    public object Run(object Macro, params object[] args) {
        if (_context != null && Thread.CurrentThread != _thread) {
            object result = null;
            ExceptionDispatchInfo error = null;
            _context.Send(_ => {
                try { result = Run(Macro, args); }
                catch (Exception e) { error = ExceptionDispatchInfo.Capture(e); }
            }, null);
            error?.Throw();
            return result;
        }
        var list = (args ?? new object[0]).ToList();
        while (list.Count > 0 && list[list.Count - 1] is Missing) list.RemoveAt(list.Count - 1);
        var method = Find(Convert.ToString(Macro)) ?? throw A1.Err($"Cannot run the macro '{Macro}'. It is not registered by an add-in.");
        return AddInLoader.Call(method, list.ToArray());
    }

    /// <summary>Evaluates only "=NAME(literal, ...)": one registered function with number, "string" and
    /// TRUE/FALSE arguments. Anything else, or a failing call, gives #VALUE!.</summary>
    public object Evaluate(object Name) {
        var m = Regex.Match(Convert.ToString(Name) ?? "", @"^\s*=?\s*([A-Za-z_][\w.]*)\s*\((.*)\)\s*$", RegexOptions.Singleline);
        var args = new List<object>();
        var method = m.Success ? Find(m.Groups[1].Value) : null;
        if (method == null || !ParseArgs(m.Groups[2].Value, args)) return ExcelError.ExcelErrorValue;
        try {
            return ToExcel(AddInLoader.Call(method, args.ToArray()));
        }
        catch (Exception) {
            return ExcelError.ExcelErrorValue;
        }
    }

    /// <summary>Stand-in only: clicks a ribbon control by id, calling the callbacks its ribbon XML names.</summary>
    public void PressRibbonControl(string id) {
        if (!_addIns.Any(a => a.Press(id))) throw new ArgumentException("No ribbon control with id " + id);
    }

    /// <summary>Stand-in only: the tab the ribbon's IRibbonUI.ActivateTab activated last.</summary>
    public string RibbonActiveTab => _addIns.Select(a => a.ActiveTab).LastOrDefault(t => t != null);

    /// <summary>Stand-in only: the images LoadImage returned, by image name.</summary>
    public IReadOnlyDictionary<string, object> RibbonImages => _addIns.SelectMany(a => a.Images).GroupBy(p => p.Key).ToDictionary(g => g.Key, g => g.Last().Value);

    MethodInfo Find(string name) => _addIns.Select(a => a.Methods.TryGetValue(name ?? "", out var m) ? m : null).LastOrDefault(m => m != null);

    /// <summary>Comma-separated literals: "text" ("" for a quote), TRUE/FALSE, numbers.</summary>
    static bool ParseArgs(string s, List<object> args) {
        if (s.Trim().Length == 0) return true;
        foreach (var token in Regex.Split(s, ",(?=(?:[^\"]*\"[^\"]*\")*[^\"]*$)").Select(t => t.Trim())) {
            if (Regex.IsMatch(token, "^\"(?:[^\"]|\"\")*\"$")) args.Add(token.Substring(1, token.Length - 2).Replace("\"\"", "\""));
            else if (bool.TryParse(token, out var b)) args.Add(b);
            else if (double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)) args.Add(d);
            else return false;
        }
        return true;
    }

    /// <summary>A function result as Excel hands it back: numbers as double, arrays 1-based.</summary>
    static object ToExcel(object v) {
        if (v is object[,] a) {
            var result = Array.CreateInstance(typeof(object), new[] { a.GetLength(0), a.GetLength(1) }, new[] { 1, 1 });
            for (var r = 0; r < a.GetLength(0); r++)
                for (var c = 0; c < a.GetLength(1); c++)
                    result.SetValue(ToExcel(a.GetValue(a.GetLowerBound(0) + r, a.GetLowerBound(1) + c)), r + 1, c + 1);
            return result;
        }
        return v is DateTime d ? d.ToOADate() : A1.Normalize(v);
    }
}

public class Application : _Application { }

public class ApplicationClass : Application { }

public class Workbooks : IEnumerable<Workbook> {
    readonly _Application _app;
    internal Workbooks(_Application app) { _app = app; }

    public int Count => _app.Books.Count;
    public Workbook this[int Index] => _app.Books[Index - 1];

    public Workbook Add(object Template = null) {
        var wb = new Workbook(_app, "Book" + ++_app.BookCount);
        wb.AddSheet("Sheet1");
        return Opened(wb);
    }

    /// <summary>Opens a file written by SaveAs/SaveCopyAs; a workbook already open from that file is returned as is.</summary>
    public Workbook Open(string Filename, object UpdateLinks = null, object ReadOnly = null, object Format = null, object Password = null,
        object WriteResPassword = null, object IgnoreReadOnlyRecommended = null, object Origin = null, object Delimiter = null,
        object Editable = null, object Notify = null, object Converter = null, object AddToMru = null, object Local = null, object CorruptLoad = null) {
        var path = Path.GetFullPath(Filename);
        var open = _app.Books.FirstOrDefault(b => b.FullName.Equals(path, StringComparison.OrdinalIgnoreCase));
        if (open != null) {
            open.Activate();
            return open;
        }
        if (!File.Exists(path)) throw A1.Err($"'{path}' could not be found.");
        return Opened(Workbook.Read(_app, path));
    }

    Workbook Opened(Workbook wb) {
        _app.Books.Add(wb);
        _app.Active = wb;
        return wb;
    }

    public IEnumerator<Workbook> GetEnumerator() => _app.Books.ToList().GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public class Window {
    readonly _Application _app;
    internal Window(_Application app) { _app = app; }

    /// <summary>Only one sheet is selected at a time here: the active one.</summary>
    public Sheets SelectedSheets => new Sheets(() => _app.ActiveSheet == null ? new List<Worksheet>() : new List<Worksheet> { _app.ActiveSheet });
}
