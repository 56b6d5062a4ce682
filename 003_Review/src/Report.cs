/*
 * Turns an open Excel template into report files. A copy of the active workbook is saved, reopened
 * and passed to SaveAndClose, which recalculates it, turns charts into pictures and formulas into
 * values, drops sheets not meant for the report, protects the rest, saves it and exports a PDF
 * beside it. Settings such as ADDTOREPORT and REPORTSHEETNAME come from defined names read through
 * GetValueByNamePreferSheet. File names come from those settings or from a data row, cleaned by
 * MakeValidFileName. Reports are built in a timestamped temp folder from GetTempFolder, moved by
 * CopyTempToFinal and pruned by CleanupTempFolder; Preview runs the same path on a scratch copy
 * and opens its PDF.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using Microsoft.Office.Interop.Excel;

namespace Review {
    public class Report {
        /// <summary>
        /// Used with GetForegroundWindow to find the process that owns the window in front; the
        /// process id comes back through the out parameter.
        /// </summary>
        [DllImport("user32.dll")] public static extern IntPtr GetWindowThreadProcessId(IntPtr hWnd, out uint ProcessId);

        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        /// <summary>
        /// Drops or replaces each character that Path.GetInvalidFileNameChars lists. With fancy
        /// set, an invalid quote or slash becomes a look-alike typographic character instead of the
        /// replacement, so "a/b:c" gives "a⁄b_c". A null replacement deletes the other invalid
        /// characters.
        /// </summary>
        public static string MakeValidFileName(string text, char? replacement = '_', bool fancy = true) {
            var sb = new StringBuilder(text.Length);
            var invalids = Path.GetInvalidFileNameChars();
            bool changed = false;
            for (int i = 0; i < text.Length; i++) {
                char c = text[i];
                if (invalids.Contains(c)) {
                    changed = true;
                    // '\0' stands for "append nothing", which is what a null replacement means.
                    char rep = replacement ?? '\0';
                    if (fancy) {
                        if (c == '\"') rep = '”';
                        else if (c == '\'') rep = '’';
                        else if (c == '/') rep = '⁄';
                    }
                    if (rep != '\0') sb.Append(rep);
                }
                else {
                    sb.Append(c);
                }
            }

            // Input that was empty, or that lost every character, comes out as "_", so callers
            // never get an empty name. Unchanged input is returned as the same string.
            return sb.Length == 0 ? "_" : changed ? sb.ToString() : text;
        }
        
        /// <summary>
        /// Same scheme for sheet names, using the characters Excel rejects there and no typographic
        /// substitutes. The cleaned name is then cut to 24 characters, so a 30-character name keeps
        /// its first 24. An empty result still gives "_".
        /// </summary>
        public static string MakeValidSheetName(string text, char? replacement = '_') {
            var sb = new StringBuilder(text.Length);
            string invalids = ":][\\/?*";
            bool changed = false;
            for (int i = 0; i < text.Length; i++) {
                char c = text[i];
                if (invalids.Contains(c)) {
                    changed = true;
                    char rep = replacement ?? '\0';
                    if (rep != '\0') sb.Append(rep);
                }
                else {
                    sb.Append(c);
                }
            }

            if (sb.Length == 0) return "_";
            text = changed ? sb.ToString() : text;
            if (text.Length > 24) text = text.Substring(0, 24);
            return text;
        }
    
        public static bool IsSavedAsFile(Workbook wb) {
            // A workbook that was never saved has no path, so FullName equals Name, both "Book1"
            // for example; once saved, FullName also carries the folder.
            return !wb.FullName.Equals(wb.Name);
        }

        public static void ExploreReports() {
            // Two levels above the batch file, then QuantReview, then "template_batch". Both the
            // template and the batch name lose their extension; the batch name loses two.
            var folder = Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(ReviewEx.BatchFile)), "QuantReview", $"{Path.GetFileNameWithoutExtension(ReviewEx.OXl.ActiveWorkbook.Name)}_{Path.GetFileNameWithoutExtension(Path.GetFileNameWithoutExtension(ReviewEx.BatchFile))}");
            // Climbs at most three levels until an existing folder is found, so Explorer opens the
            // nearest folder that exists. GetDirectoryName gives null above a root, which ends the
            // loop.
            for (int i = 0; i < 3; i++) {
                if (folder == null || Directory.Exists(folder)) break;
                folder = Path.GetDirectoryName(folder);
            }
                
            ExploreReports(folder);
        }

        public static void ExploreReports(string folder) {
            // /e opens the folder view and /root makes the folder the top of Explorer's tree.
            Process.Start("explorer.exe", $"/e /root,{folder}");
        }

        /// <summary>
        /// Returns null when no sheet is visible; GetReportName then finds no setting, and
        /// ReportCompound stops.
        /// </summary>
        public static Worksheet GetFirstVisibleWorksheet(Workbook wb) {
            foreach (Worksheet ws in wb.Worksheets) {
                if (ws.Visible == XlSheetVisibility.xlSheetVisible) {
                    return ws;
                }
            }
            return null;
        }

        /// <summary>
        /// Reads a text setting but recognises only false values. Every "=" is removed, spaces are
        /// trimmed and case is ignored. The FALSE keyword in several Excel display languages, or
        /// "0", gives false, so "=falsch " becomes FALSCH and yields false. Null and any other
        /// text, TRUE included, give def.
        /// </summary>
        static bool ExcelStringToBool(string text, bool def) {
            if (text == null) return def;
            text = text.Replace("=", "");
            text = text.Trim().ToUpperInvariant();
            switch (text) {
                case "FALSE":
                case "FALSO":
                case "FALSK":
                case "FAŁSZ":
                case "USANN":
                case "HAMIS":
                case "FALSCH":
                case "FALSKT":
                case "ONWAAR":
                case "YANLIŞ":
                case "FALTSUA":
                case "EPÄTOSI":
                case "FALS":
                case "FAUX":
                case "ЛОЖЬ":
                case "0": return false;
                default: return def;
            }
        }

        /// <summary>
        /// Only a false ADDTOREPORT removes a sheet from the report: boolean false, a number equal
        /// to zero, or text that ExcelStringToBool reads as false. A cell holding 0 arrives as a
        /// double and excludes the sheet. A missing name, any other type or a failed lookup keeps
        /// the sheet; failures are logged.
        /// </summary>
        public static bool AddToReport(Worksheet ws, Workbook wb) {
            try {
                object addToReport = GetValueByNamePreferSheet(ws, wb, "ADDTOREPORT");
                if (addToReport == null) return true;
                if (addToReport is bool) return (bool) addToReport;
                if (addToReport is int) return ((int) addToReport) != 0;
                if (addToReport is double) return ((double) addToReport) != 0;
                if (addToReport is string) return ExcelStringToBool((string) addToReport, true);
            }
            catch (Exception e) {
                Logger.Write(e);
            }
            return true;
        }

        public static void FinalizeWorksheetContent(Worksheet ws) {
            // Replaces every embedded chart with a picture of itself. It then turns the used range
            // into plain values, so the saved report no longer depends on source data or formulas.
            var co = (ChartObjects) ws.ChartObjects(Type.Missing);
            // Counts down, so deleting the chart at index i leaves the lower indexes pointing at
            // the same charts.
            for (int i = co.Count; i > 0; i--) {
                var chart = (ChartObject) co.Item(i);
                chart.CopyPicture(XlPictureAppearance.xlPrinter, XlCopyPictureFormat.xlPicture);
                ws.Paste();
                // The picture just pasted is taken as the last shape on the sheet. It gets the
                // chart's position and size before the chart is deleted.
                Shape s = ws.Shapes.Item(ws.Shapes.Count);
                s.Left = (float) chart.Left;
                s.Top = (float) chart.Top;
                s.Width = (float) chart.Width;
                s.Height = (float) chart.Height;
                chart.Delete();
                // Releases the COM wrappers at once rather than leaving them to the garbage
                // collector.
                Marshal.FinalReleaseComObject(chart);
                Marshal.FinalReleaseComObject(s);
            }
            Marshal.FinalReleaseComObject(co);
            try {
                // Copying the used range onto itself as values and number formats replaces
                // formulas with their results. A used range of a single cell is skipped. Errors
                // are swallowed so the report carries on.
                if (ws.UsedRange.Columns.Count * ws.UsedRange.Rows.Count <= 1) return;
                ws.UsedRange.Copy();
                (ws.UsedRange[1, 1] as Range)?.PasteSpecial(XlPasteType.xlPasteValuesAndNumberFormats, XlPasteSpecialOperation.xlPasteSpecialOperationNone);
            }
            catch (Exception) {
            }
        }

        /// <summary>
        /// Looks for the name at sheet level first, then in any name ending with the given text,
        /// the sheet's names before the workbook-level ones (the workbook's names without a
        /// "Sheet!" part). A name that refers to no range returns its formula text, such as "=FALSE".
        /// </summary>
        public static object GetValueByNamePreferSheet(Worksheet ws, Workbook wb, string name) {
            if (ws == null) return null;
            try {
                // Range[name] throws when the text resolves to no range on this sheet; the name
                // search below then takes over.
                return ws.Range[name].Value;
            }
            catch { }
            // A sheet-scoped name reads like "Sheet1!ADDTOREPORT", hence the match on the ending.
            // In each pass the first match, in collection order, wins.
            foreach (var names in new []{ws.Names.Cast<Microsoft.Office.Interop.Excel.Name>(), wb.Names.Cast<Microsoft.Office.Interop.Excel.Name>().Where(n => !n.Name.Contains("!"))}) {
                foreach (Microsoft.Office.Interop.Excel.Name n in names) {
                    if (n.Name.EndsWith(name, StringComparison.InvariantCultureIgnoreCase)) {
                        try {
                            // RefersToRange throws when the name holds a constant or formula
                            // rather than cells.
                            return n.RefersToRange.Value;
                        }
                        catch {
                            return n.Value;
                        }
                    }
                }
            }
            return null;
        }

        public static string GetReportName(Workbook wb) {
            Worksheet ws = GetFirstVisibleWorksheet(wb);
            object obj = Report.GetValueByNamePreferSheet(ws, wb, "REPORTSHEETNAME");
            // A missing setting gives "", which the file-name builders read as "use the default
            // name".
            return obj != null ? obj.ToString() : "";
        }

        /// <summary>
        /// A REPORTSHEETNAME on the template overrides the default name "group_sample_datafile".
        /// The group part and its underscore are left out when the group is empty. The extension
        /// of the active template is appended, so a dot in the name stays.
        /// </summary>
        public static string GetSampleReportFileName(string folder, Workbook wb, DataRow dr) {
            var name = GetReportName(wb);
            if (String.IsNullOrWhiteSpace(name)) {
                // Null cells become "". If group and sample are both empty, MakeValidFileName("")
                // still supplies "_", so data file "run1.d" gives "__run1".
                var sampleGroup = dr.IsNull("SampleGroup") ? "" : dr.Field<string>("SampleGroup") ?? "";
                var sampleName = dr.IsNull("SampleName") ? "" : dr.Field<string>("SampleName") ?? "";
                var dataFile = dr.Field<string>("DataFileName");
                // Group "G1", sample "S 1" and data file "run1.d" give "G1_S 1_run1".
                name = $"{(sampleGroup == "" ? "" : MakeValidFileName(sampleGroup) + "_")}{MakeValidFileName(sampleName)}_{Path.GetFileNameWithoutExtension(dataFile)}";
            }
            else {
                name = MakeValidFileName(name);
            }

            // The extension comes from the active workbook, the template, so a ".xlsm" template
            // yields ".xlsm" reports.
            return Path.Combine(folder, name + Path.GetExtension(ReviewEx.OXl.ActiveWorkbook.Name));
        }

        /// <summary>
        /// Same rule as GetSampleReportFileName, but the default is "group_name" with no data-file
        /// part. Group "" and name "C1" give "C1" plus the template extension; an empty name gives
        /// "_".
        /// </summary>
        public static string GetCompoundReportFileName(string folder, Workbook wb, DataRow dr) {
            var name = GetReportName(wb);
            if (String.IsNullOrWhiteSpace(name)) {
                var compoundGroup = dr.IsNull("CompoundGroup") ? "" : dr.Field<string>("CompoundGroup") ?? "";
                var compoundName = dr.IsNull("CompoundName") ? "" : dr.Field<string>("CompoundName") ?? "";
                name = $"{(compoundGroup == "" ? "" : MakeValidFileName(compoundGroup) + "_")}{MakeValidFileName(compoundName)}";
            }
            else {
                name = MakeValidFileName(name);
            }

            return Path.Combine(folder, name + Path.GetExtension(ReviewEx.OXl.ActiveWorkbook.Name));
        }

        /// <summary>
        /// Builds a scratch report from the active template and opens its PDF. Each open workbook's
        /// Saved flag is put back afterwards.
        /// </summary>
        public static void Preview() {
            if (!IsSavedAsFile(ReviewEx.OXl.ActiveWorkbook)) {
                MessageBox.Show("First save the template", "Review for MassHunter", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return;
            }

            // Flags are stored by position and written back in the same enumeration order once the
            // copy has been closed.
            var savedStates = new bool[ReviewEx.OXl.Workbooks.Count];
            int index = 0;
            foreach (Workbook wb in ReviewEx.OXl.Workbooks) {
                savedStates[index++] = wb.Saved;
            }

            ReviewEx.ExcelUpdateOff();
            // Alerts are off so sheet deletion and saving do not stop for confirmation.
            ReviewEx.OXl.DisplayAlerts = false;
            try {
                var tempFolder = Path.Combine(Path.GetTempPath(), "Review");
                Directory.CreateDirectory(tempFolder);
                // Clears earlier preview files lying directly in the folder and skips any that are
                // locked, such as a PDF still open in a viewer. Subfolders from GetTempFolder are
                // left to CleanupTempFolder.
                foreach (var oldFile in Directory.GetFiles(tempFolder)) {
                    try {
                        File.Delete(oldFile);
                    }
                    catch { }
                }
                // A random name keeps this preview apart from leftovers that could not be deleted.
                // SaveAndClose writes the PDF beside the copy under the same base name, which is
                // tempFilePdf.
                var tempFile = Path.Combine(tempFolder, Path.GetRandomFileName());
                var tempFileXlsx = Path.ChangeExtension(tempFile, Path.GetExtension(ReviewEx.OXl.ActiveWorkbook.FullName));
                var tempFilePdf = Path.ChangeExtension(tempFile, ".pdf");
                ReviewEx.OXl.ActiveWorkbook.SaveCopyAs(tempFileXlsx);
                SaveAndClose(ReviewEx.Wbs.Open(tempFileXlsx));
                // With every sheet hidden or excluded no PDF is written.
                if (File.Exists(tempFilePdf)) System.Diagnostics.Process.Start(tempFilePdf);
            }
            finally {
                // Runs even when the report throws, so screen updating and alerts are always
                // restored.
                ReviewEx.ExcelUpdateOn();
                ReviewEx.OXl.DisplayAlerts = true;
            }

            index = 0;
            foreach (Workbook wb in ReviewEx.OXl.Workbooks) {
                wb.Saved = savedStates[index++];
            }
        }

        public static void PerformanceLog(string text) {
        }

        /// <summary>
        /// Turns an opened copy into the finished report and always closes it. The steps run in a
        /// fixed order: unprotect, full recalculation, unhide rows and columns, recalculate,
        /// finalize every sheet, delete sheets left out of the report, tidy and protect the rest,
        /// protect the workbook, save in place and export a PDF. If no sheet qualifies, the copy is
        /// deleted and no PDF is made.
        /// </summary>
        public static void SaveAndClose(Workbook wb) {
            PerformanceLog("SC 0");
            // Read up front because the path is still needed after wb is closed and released.
            String reportXlsxFile = wb.FullName;
            bool deleteFileAfterReport = false;
            try {
                PerformanceLog("SC 1");
                ReviewEx.Unprotect(wb);
                PerformanceLog("SC 2");
                ReviewEx.OXl.CalculateFull();
                PerformanceLog("SC 3");
                ReviewEx.ShowColumnsAndRows(wb, true);
                PerformanceLog("SC 4");
                ReviewEx.OXl.Calculate();
                PerformanceLog("SC 5");
                // Copy charts and finalize worksheets.
                int reportSheetCount = 0;
                foreach (Worksheet ws in wb.Worksheets) {
                    // Decided before FinalizeWorksheetContent replaces formulas with values. Every
                    // sheet is finalized, whether it counts or not.
                    var addToReport = ws.Visible == XlSheetVisibility.xlSheetVisible && AddToReport(ws, wb);
                    PerformanceLog("SC 6");
                    ((_Workbook) wb).Activate();
                    // The workbook and then the sheet are activated, since chart pictures are
                    // pasted through Excel's active sheet.
                    ws.Activate();
                    PerformanceLog("SC 7");
                    Report.FinalizeWorksheetContent(ws);
                    PerformanceLog("SC 8");
                    if (addToReport) reportSheetCount++;
                }
                // Returning here runs the finally block, which closes the workbook and deletes its
                // file.
                if (reportSheetCount == 0) {
                    deleteFileAfterReport = true;
                    return;
                }

                // Delete non-visible sheets.
                PerformanceLog("SC 9");
                foreach (Worksheet ws in wb.Worksheets) {
                    // Deletes hidden sheets and sheets whose ADDTOREPORT is false; errors from
                    // Delete are ignored.
                    if (ws.Visible != XlSheetVisibility.xlSheetVisible || !AddToReport(ws, wb)) {
                        try {
                            ws.Delete();
                        }
                        catch {
                        }
                    }
                }
                PerformanceLog("SC 10");
                // Remembered because the Goto calls below activate each sheet in turn.
                var activeSheet = (Worksheet) wb.ActiveSheet;
                foreach (Worksheet ws in wb.Worksheets) {
                    ReviewEx.DeleteHiddenCells(ws);
                    PerformanceLog("SC 11");
                    try {
                        // Going to B2 and then to A1 with scrolling leaves each sheet scrolled to
                        // its top-left cell with A1 selected.
                        ReviewEx.OXl.Goto(ws.Cells[2, 2], true);
                        ReviewEx.OXl.Goto(ws.Cells[1, 1], true);
                        PerformanceLog("SC 12");
                    }
                    catch {
                    }
                    ReviewEx.ProtectSheet(ws);
                    PerformanceLog("SC 13");
                }
                // Reselect visible sheet.
                ((Worksheet) wb.Worksheets[activeSheet.Name]).Activate();
                PerformanceLog("SC 14");
                ReviewEx.HideColumnsAndRows(wb, true);
                PerformanceLog("SC 15");
                // Protect workbook
                wb.Protect(Guid.NewGuid().ToString(), true);
                PerformanceLog("SC 16");
                // The workbook structure is locked with a fresh GUID password that this code does
                // not keep. The file is saved under its own path, and the PDF takes the same base
                // name, "r.xlsx" and "r.pdf" for example, which Preview relies on.
                wb.SaveAs(reportXlsxFile);
                PerformanceLog("SC 17");
                wb.ExportAsFixedFormat(XlFixedFormatType.xlTypePDF, Path.ChangeExtension(reportXlsxFile, ".pdf"));
                PerformanceLog("SC 18");
            }
            finally {
                // Runs on every path, the empty-report return and exceptions included; an
                // exception then reaches the caller after the workbook is closed.
                wb.Close();
                try {
                    Marshal.FinalReleaseComObject(wb);
                }
                catch {
                }
                // The file can only be deleted once Excel has closed it.
                if (deleteFileAfterReport) File.Delete(reportXlsxFile);
            }
        }

        public static string GetTempFolder() {
            // Named by the local time to the second, so two calls within the same second share one
            // folder.
            var folderTemp = Path.Combine(Path.GetTempPath(), "Review", $"{DateTime.Now:yyyyMMddHHmmss}");
            Directory.CreateDirectory(folderTemp);
            return folderTemp;
        }

        /// <summary>
        /// Copies only the temp files whose base name matches, so "r1.xlsx" selects "r1.xlsx" and
        /// "r1.pdf". It then refreshes an Explorer window in front and prunes old temp folders.
        /// </summary>
        public static void CopyTempToFinal(string folderTemp, string folderFinal, string fileName) {
            Directory.CreateDirectory(folderFinal);
            fileName = Path.GetFileNameWithoutExtension(fileName);
            foreach (var tempFile in Directory.GetFiles(folderTemp, fileName + ".*")) {
                try {
                    // File.Copy does not overwrite, so when a file is already in the final folder
                    // that copy fails silently and the old file stays.
                    File.Copy(tempFile, Path.Combine(folderFinal, Path.GetFileName(tempFile)));
                }
                catch { }
            }
            try {
                // F5 goes to whatever window is in front, so it is sent only when that window
                // belongs to explorer.exe.
                if (GetActiveProcessFileName().Contains("explorer.exe")) {
                    SendKeys.SendWait("{F5}");
                }
            }
            catch { }
            CleanupTempFolder();
        }

        /// <summary>
        /// Returns "" when the foreground process cannot be read, for example with no foreground
        /// window or when access to the process's module is denied.
        /// </summary>
        private static string GetActiveProcessFileName() {
            try {
                GetWindowThreadProcessId(GetForegroundWindow(), out uint activeProcId);
                return Process.GetProcessById((int)activeProcId).MainModule.FileName;
            }
            catch {
                return "";
            }
        }

        /// <summary>
        /// Same as the overload above, but copies every temp file and sends no refresh.
        /// </summary>
        public static void CopyTempToFinal(string folderTemp, string folderFinal) {
            Directory.CreateDirectory(folderFinal);
            foreach (var tempFile in Directory.GetFiles(folderTemp)) {
                try {
                    File.Copy(tempFile, Path.Combine(folderFinal, Path.GetFileName(tempFile)));
                }
                catch { }
            }
            CleanupTempFolder();
        }

        /// <summary>
        /// Deletes Review temp subfolders created more than 100 seconds ago, so a folder that a run
        /// made moments earlier survives. Folders that cannot be deleted are retried on a later
        /// call. Files directly in the Review folder are not touched.
        /// </summary>
        public static void CleanupTempFolder() {
            foreach (var dir in Directory.GetDirectories(Path.Combine(Path.GetTempPath(), "Review"))) {
                var info = new DirectoryInfo(dir);
                if ((DateTime.Now - info.CreationTime).TotalSeconds > 100) {
                    try {
                        info.Delete(true);
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Ends a single report that failed: the copy it was making is no report, so it is deleted
        /// before the temp folder is copied to the reports folder, and the user is told.
        /// </summary>
        protected static void ReportFailed(string copy, Exception e) {
            try {
                File.Delete(copy);
            }
            catch { }
            MessageBox.Show($"The report failed: {e.Message}", "Review for MassHunter", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        /// <summary>
        /// Tries up to five times, 50 ms apart. After the fifth failure it returns without writing
        /// and without throwing.
        /// </summary>
        protected static void WriteAllTextRetry(string file, string text) {
            for (int i = 0; i < 5; i++) {
                try {
                    File.WriteAllText(file, text);
                    break;
                }
                catch {
                    System.Threading.Thread.Sleep(50);
                }
            }
        }
    }
}
