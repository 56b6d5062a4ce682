using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using ExcelDna.Integration;
using Microsoft.Office.Interop.Excel;
using NDde.Client;
using Review.Starter;
using Application = Microsoft.Office.Interop.Excel.Application;

namespace Review {
    /// <summary>
    /// The Excel add-in: its start, the state the ribbon, the reports and the worksheet functions
    /// share, the commands MassHunter runs, and the worksheet functions the starter tables write.
    /// </summary>
    public class ReviewEx : IExcelAddIn {
        /// <summary>
        /// Protects the template's structure and sheets outside design mode; the report copies are
        /// unprotected with it.
        /// </summary>
        internal const string DesignPassword = "Review";
        // The DDE service and topic the MassHunter add-in registers for a newly selected cell.
        const string DdeService = "ReviewMH", DdeTopic = "Selection";
        // The mark the Hide command writes and the HideIf functions return.
        const string HideMark = "HIDE";

        public static Application OXl;
        public static Workbooks Wbs;
        public static ReviewDataSet DataSet;
        public static ReviewRibbon ReviewRibbon;
        public static string BatchFile, FirstDataFileName = "";
        public static short SampleId = -1, CompoundId = -1;
        static string _selectedCell;
        static System.Timers.Timer _selectionTimer;

        public void AutoOpen() {
            OXl = (Application) ExcelDnaUtil.Application;
            Wbs = OXl.Workbooks;
            // MassHunter turns Excel's events off, so the selection is polled instead.
            _selectionTimer = new System.Timers.Timer(200);
            _selectionTimer.Elapsed += (sender, e) => ReportSelection();
            _selectionTimer.Start();
        }

        public void AutoClose() {
            _selectionTimer?.Stop();
        }

        /// <summary>
        /// Tells MassHunter through its DDE server that another cell is selected. Without MassHunter
        /// listening the connection fails and nothing happens.
        /// </summary>
        static void ReportSelection() {
            try {
                var cell = OXl.ActiveCell;
                var address = cell.Worksheet.Name + "!" + cell.Address(true, true);
                if (address == _selectedCell) return;
                _selectedCell = address;
                using (var client = new DdeClient(DdeService, DdeTopic)) {
                    client.Connect();
                    client.Execute(address, 1000);
                }
            }
            catch { }
        }

        [ExcelCommand(Name = "MH.OnBatchFileChanged")]
        public static void OnBatchFileChanged(string batchFile, short sampleId, short compoundId) {
            // The batch load logs its steps into the wait form, so the form is shown first.
            WaitForm.Show();
            BatchFile = batchFile;
            DataSet = new ReviewDataSet(batchFile);
            FirstDataFileName = NameOf(DataSet.DataFileNames, DataSet.FirstSampleId);
            OnSelectionChanged(sampleId, compoundId);
        }

        /// <summary>
        /// Writes the names the worksheet formulas and the reports read; -1 clears a selection.
        /// </summary>
        [ExcelCommand(Name = "MH.OnSelectionChanged")]
        public static void OnSelectionChanged(short sampleId, short compoundId) {
            SampleId = sampleId;
            CompoundId = compoundId;
            var wb = OXl.ActiveWorkbook;
            if (wb != null) {
                wb.Names.Add("SampleID", SampleId);
                wb.Names.Add("CompoundID", CompoundId);
                wb.Names.Add("MH.FirstDataFileName", FirstDataFileName);
                wb.Names.Add("MH.DataFileName", NameOf(DataSet?.DataFileNames, SampleId));
                wb.Names.Add("MH.CompoundName", NameOf(DataSet?.CompoundNames, CompoundId));
            }
            if (DataSet?.Fds != null) DataSet.UpdateFieldsTable();
            OXl.Calculate();
        }

        static string NameOf(Dictionary<string, short> names, short id) {
            return names?.FirstOrDefault(n => n.Value == id).Key ?? "";
        }

        /// <summary>
        /// Batch data is served only from a loaded batch, and not while an unlicensed instrument
        /// blocks the add-in.
        /// </summary>
        static bool Blocked => LicenseForm.BlockUsage || DataSet?.Ds == null || DataSet.DataFileNames == null;

        /// <summary>
        /// A sample is a data file name or a SampleID, a compound a name or a CompoundID.
        /// </summary>
        static short IdOf(object key, Dictionary<string, short> names) {
            if (key is string s) return names.TryGetValue(s, out var id) ? id : (short) -1;
            return Convert.ToInt16(key);
        }

        static object ToExcel(object value) {
            switch (value) {
                case null:
                case DBNull _:
                    return "";
                case DateTime date:
                    return date.ToOADate();
                case string _:
                case bool _:
                    return value;
                case IConvertible number:
                    return number.ToDouble(CultureInfo.InvariantCulture);
                default:
                    return value.ToString();
            }
        }

        static object Lookup(string tableName, string field, string filter) {
            var table = DataSet.Ds.Tables[tableName];
            var rows = table.Select(filter);
            if (rows.Length == 0 || !table.Columns.Contains(field)) return ExcelError.ExcelErrorNA;
            return ToExcel(rows[0][field]);
        }

        [ExcelFunction(Name = "MH.Batch")]
        public static object Batch(string field, object sample) {
            if (Blocked) return ExcelError.ExcelErrorNA;
            return Lookup("Batch", field, $"SampleID={IdOf(sample, DataSet.DataFileNames)}");
        }

        [ExcelFunction(Name = "MH.TargetCompound")]
        public static object TargetCompound(string field, object sample, object compound) {
            if (Blocked) return ExcelError.ExcelErrorNA;
            // A prefixed field such as P.FinalConcentration is merged into the compound table on
            // first use; AddPrefixFields knows the prefixes.
            var dot = field.IndexOf('.');
            if (dot > 0) {
                var fields = new PrefixedFields(field.Substring(0, dot).ToUpperInvariant());
                fields.AddFromString(field);
                DataSet.AddPrefixFields(DataSet.Ds.Tables["TargetCompound"], fields);
            }
            return Lookup("TargetCompound", field, $"SampleID={IdOf(sample, DataSet.DataFileNames)} AND CompoundID={IdOf(compound, DataSet.CompoundNames)}");
        }

        [ExcelFunction(Name = "MH.LevelIDByName")]
        public static object LevelIDByName(string levelName) {
            if (Blocked || !DataSet.LevelNames.TryGetValue(levelName ?? "", out var id)) return ExcelError.ExcelErrorNA;
            return (double) id;
        }

        [ExcelFunction(Name = "MH.Match")]
        public static object MhMatch(string table, string field, string order, string filterField = null, string filterValues = null) {
            return (object) Match(false, table, field, order, filterField, filterValues) ?? ExcelError.ExcelErrorNA;
        }

        /// <summary>
        /// One column of a table's field, a row per record, ordered by the order field (descending
        /// when asked). With a filter field only the records whose value is one of the filter
        /// values, separated by "|", are taken. Null when there is nothing to give.
        /// </summary>
        public static object[,] Match(bool descending, string table, string field, string order, string filterField = null, string filterValues = null) {
            if (Blocked) return null;
            var rows = DataSet.Ds.Tables[table].AsEnumerable();
            if (!string.IsNullOrEmpty(filterField)) {
                var values = (filterValues ?? "").Split('|');
                rows = rows.Where(r => values.Contains($"{r[filterField]}"));
            }
            Func<DataRow, object> key = r => r.IsNull(order) ? null : r[order];
            var list = (descending ? rows.OrderByDescending(key) : rows.OrderBy(key)).ToList();
            if (list.Count == 0) return null;
            var result = new object[list.Count, 1];
            for (var i = 0; i < list.Count; i++) result[i, 0] = ToExcel(list[i][field]);
            return result;
        }

        [ExcelFunction(Name = "MH.HideIfError")]
        public static object HideIfError(object value) {
            return Mark(value, v => v is ExcelError);
        }

        [ExcelFunction(Name = "MH.HideIfFalse")]
        public static object HideIfFalse(object value) {
            return Mark(value, v => v is bool b && !b);
        }

        [ExcelFunction(Name = "MH.HideIfBlank")]
        public static object HideIfBlank(object value) {
            return Mark(value, v => v is ExcelEmpty || $"{v}" == "");
        }

        // A range counts when every one of its cells does.
        static object Mark(object value, Func<object, bool> hide) {
            return (value is object[,] cells ? cells.Cast<object>().All(hide) : hide(value)) ? HideMark : "";
        }

        public static void ExcelUpdateOff() {
            OXl.ScreenUpdating = false;
        }

        public static void ExcelUpdateOn() {
            OXl.ScreenUpdating = true;
        }

        public static void Unprotect(Workbook wb) {
            wb.Unprotect(DesignPassword);
            foreach (Worksheet ws in wb.Worksheets) ws.Unprotect(DesignPassword);
        }

        public static void ProtectSheet(Worksheet ws) {
            ws.Protect(DesignPassword);
        }

        /// <summary>
        /// The header of a row is its cell in column 1, the header of a column its cell in row 1.
        /// Rows come first, from the bottom, then columns from the right, so deleting as they come
        /// keeps the rest in place.
        /// </summary>
        static IEnumerable<(Range Header, Range Line)> Headers(Worksheet ws) {
            var used = ws.UsedRange;
            var lines = new List<(Range, Range)>();
            for (var r = used.Row + used.Rows.Count - 1; r >= 1; r--) {
                var header = (Range) ws.Cells[r, 1];
                lines.Add((header, header.EntireRow));
            }
            for (var c = used.Column + used.Columns.Count - 1; c >= 1; c--) {
                var header = (Range) ws.Cells[1, c];
                lines.Add((header, header.EntireColumn));
            }
            return lines;
        }

        static bool IsHidden(Range header) {
            return string.Equals($"{header.Value}", HideMark, StringComparison.OrdinalIgnoreCase);
        }

        static IEnumerable<Worksheet> Sheets(Workbook wb, bool allSheets) {
            return allSheets ? wb.Worksheets.Cast<Worksheet>() : new[] { (Worksheet) wb.ActiveSheet };
        }

        /// <summary>
        /// Shows the rows and columns whose header holds a mark, so a new calculation decides again.
        /// </summary>
        public static void ShowColumnsAndRows(Workbook wb, bool allSheets) {
            foreach (var ws in Sheets(wb, allSheets))
                foreach (var (header, line) in Headers(ws))
                    if ($"{header.Formula}" != "") line.Hidden = false;
        }

        /// <summary>
        /// Hides the rows and columns whose header is marked HIDE.
        /// </summary>
        public static void HideColumnsAndRows(Workbook wb, bool allSheets) {
            foreach (var ws in Sheets(wb, allSheets))
                foreach (var (header, line) in Headers(ws))
                    if (IsHidden(header)) line.Hidden = true;
        }

        /// <summary>
        /// Deletes the rows and columns that are hidden or whose header is marked HIDE.
        /// </summary>
        public static void DeleteHiddenCells(Worksheet ws) {
            foreach (var (header, line) in Headers(ws).Where(h => (bool) h.Line.Hidden || IsHidden(h.Header)).ToList())
                line.Delete();
        }

        public static void SetHeaderCells(string formula) {
            MarkHeaders(part => string.Format(formula, part.get_Address(RowAbsolute: false, ColumnAbsolute: false, ReferenceStyle: XlReferenceStyle.xlA1)));
        }

        public static void SetHideCells(string text) {
            MarkHeaders(part => text);
        }

        /// <summary>
        /// Writes a mark into the header of each selected row, or of each selected column when whole
        /// columns are selected; the mark is made from the selection's part in that row or column.
        /// </summary>
        static void MarkHeaders(Func<Range, string> mark) {
            var selection = (Range) OXl.Selection;
            var ws = selection.Worksheet;
            var columns = selection.Rows.Count == ws.Rows.Count;
            foreach (Range area in selection.Areas) {
                var count = columns ? area.Columns.Count : area.Rows.Count;
                for (var i = 1; i <= count; i++) {
                    var part = columns ? area.Cell(1, i).Resize(area.Rows.Count, 1) : area.Cell(i, 1).Resize(1, area.Columns.Count);
                    var header = columns ? (Range) ws.Cells[1, part.Column] : (Range) ws.Cells[part.Row, 1];
                    header.Formula = mark(part);
                }
            }
        }

        /// <summary>
        /// Names the selection, e.g. SampleIDs or CompoundIDs, which MassHunter reads for linked
        /// navigation.
        /// </summary>
        public static void SetName(string name) {
            OXl.ActiveWorkbook.Names.Add(name, OXl.Selection);
        }

        /// <summary>
        /// Writes the array formula of the active cell's array again over the selection, or, fitted
        /// to data, over as many rows and columns as Excel's evaluation of the formula gives.
        /// </summary>
        public static void ArrayFit(bool toData) {
            var cell = OXl.ActiveCell;
            if (!(bool) cell.HasArray) return;
            var array = cell.CurrentArray;
            var formula = (string) array.FormulaArray;
            var target = (Range) OXl.Selection;
            if (toData) {
                if (!(OXl.Evaluate(formula) is object[,] result)) return;
                target = array.Resize(result.GetLength(0), result.GetLength(1));
            }
            array.ClearContents();
            target.FormulaArray = formula;
            target.Select();
        }

        public static void SelectCurrentArray() {
            var cell = OXl.ActiveCell;
            if ((bool) cell.HasArray) cell.CurrentArray.Select();
        }

        public static void ShowLicense() {
            LicenseForm.GetInstance().Show();
        }

        /// <summary>
        /// Puts on the clipboard, one a line, the batch's compound names that no cell of the active
        /// workbook holds yet.
        /// </summary>
        public static void MissingCompoundsToClipboard() {
            var listed = new HashSet<string>();
            foreach (Worksheet ws in OXl.ActiveWorkbook.Worksheets) {
                var values = ws.UsedRange.Value;
                if (values is object[,] cells) listed.UnionWith(cells.Cast<object>().Select(v => $"{v}"));
                else listed.Add($"{values}");
            }
            var missing = string.Join("\r\n", DataSet.CompoundNames.Keys.Where(n => n != "" && !listed.Contains(n)).OrderBy(n => n));
            if (missing == "") Clipboard.Clear();
            else Clipboard.SetText(missing);
        }

        public static void InsertLevelTable() {
            StarterLevelTable.Insert(DataSet, OXl);
        }

        public static void InsertMatrixTable() {
            StarterMatrixTable.Insert(DataSet, OXl);
        }

        public static void InsertSampleHeader() {
            StarterSampleHeader.Insert(DataSet, OXl);
        }

        public static void InsertSampleTable() {
            StarterSampleTable.Insert(DataSet, OXl);
        }

        public static void InsertCompoundHeader() {
            StarterCompoundHeader.Insert(DataSet, OXl);
        }

        public static void InsertCompoundTable() {
            StarterCompoundTable.Insert(DataSet, OXl);
        }
    }
}
