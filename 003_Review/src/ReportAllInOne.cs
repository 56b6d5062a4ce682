/*
 * Builds one combined report workbook and PDF from the active Excel workbook, with one copy of the
 * selected sheets for each data row. Do picks rows from the review dataset: the current sample's
 * compounds, or every sample in acquisition order. For each row it reopens a saved copy of the
 * workbook, sets workbook names to that row's IDs, recalculates, and appends the selected sheets
 * to a combined workbook. The combined workbook's starting sheets are then removed, its hidden
 * cells deleted and its sheets protected, and it is saved as .xlsb and PDF. A temporary progress
 * file feeds an external monitor, and if that file disappears the work stops early.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using ExcelDna.Integration;
using DataTable = System.Data.DataTable;
using Microsoft.Office.Interop.Excel;
using Process = System.Diagnostics.Process;
using Excel = Microsoft.Office.Interop.Excel;

namespace Review
{
    public class ReportAllInOne : Report
    {
        /// <summary>
        /// reportType "Compound" selects compound mode and the TargetCompound table; any other
        /// value selects batch mode and the Batch table.
        /// </summary>
        public static void Do(string reportType)
        {
            var dataTableName = reportType == "Compound" ? "TargetCompound" : "Batch";

            var wb = ReviewEx.OXl.ActiveWorkbook;
            // The workbook must exist as a file, because its name shapes the output paths and
            // SaveCopyAs later makes the per-row copy from it.
            if (!Report.IsSavedAsFile(wb))
            {
                MessageBox.Show("First save the template",@"Review for MassHunter",MessageBoxButtons.OK,MessageBoxIcon.Exclamation);
                return;
            }

            // Two extensions are stripped, so a batch file named "a.b.c" gives "a".
            var batchName = Path.GetFileNameWithoutExtension(Path.GetFileNameWithoutExtension(ReviewEx.BatchFile));
            // The folder goes two levels up from the batch file, so for D:\X\Q\a.b.c it is
            // D:\X\QuantReview\<workbook name>_a.
            var destPathName = Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(ReviewEx.BatchFile)), "QuantReview",
                $"{Path.GetFileNameWithoutExtension(wb.Name)}_{batchName}");
            Directory.CreateDirectory(destPathName);

            // The sheets selected in the active window decide which sheets go into the report, and
            // their names also go into the file name.
            var necessarySheets = ReviewEx.OXl.ActiveWindow.SelectedSheets.OfType<Excel.Worksheet>()
                .Select(w => w.Name).ToArray();
            var sheetNames = string.Join("_", necessarySheets);

            // For batch "a", sheets "Cal" and "Peak" and type "Compound", this gives
            // "a-Cal_Peak-Compounds".
            var filePart1 = $"{batchName}-{sheetNames}-{reportType}s";
            var tempPath = Report.GetTempFolder();

            var dt = ReviewEx.DataSet.Ds.Tables[dataTableName];
            var tempReportName = Path.Combine(tempPath, filePart1);
            var tempReportNameXlsb = tempReportName + ".xlsb";
            var tempReportNamePdf = tempReportName + ".pdf";

            var reportName = Path.Combine(destPathName, filePart1);
            var destReportNameXlsb = reportName + ".xlsb";
            var destReportNamePdf = reportName + ".pdf";

            // Each row reopens this copy, so every row starts from the same saved state and not
            // from the previous row's calculated values.
            var currentFileTemp = Path.Combine(tempPath, Path.GetFileNameWithoutExtension(wb.Name) + "_temp" + Path.GetExtension(wb.Name));

            // Existing outputs are counted so the user is asked once before both are overwritten.
            var reportsToRemove = 0;
            if (File.Exists(destReportNameXlsb))
                reportsToRemove++;
            if (File.Exists(destReportNamePdf))
                reportsToRemove++;
            if (reportsToRemove > 0)
                if (MessageBox.Show(string.Format("Remove {0} old report files?", reportsToRemove), @"Review for MassHunter",
                        MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK)
                    return;

            // The counter is reused to count deletions that threw; deleting a file that does not
            // exist raises no error.
            reportsToRemove = 0;

            try
            {
                File.Delete(destReportNameXlsb);
            }
            catch
            {
                reportsToRemove++;
            }
            try
            {
                File.Delete(destReportNamePdf);
            }
            catch
            {
                reportsToRemove++;
            }

            if (reportsToRemove > 0)
            {
                MessageBox.Show(string.Format("Unable to remove {0} old report files", reportsToRemove),
                    @"Review for MassHunter", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                return;
            }

            List<DataRow> reportRows;
            if (reportType == "Compound")
            {
                if (CompoundReportAllInOneForm.ShowForm() != DialogResult.OK)
                    return;

                // The chosen order field is turned into a string and used as a column name of the
                // table.
                var orderFieldName = string.Format("{0}", CompoundReportAllInOneForm.CompoundOrder);
                // Compound mode takes only the rows of the current sample, ordered by the user's
                // chosen field with empty values first, then by compound name. Batch mode takes every
                // row in acquisition order.
                reportRows = dt.AsEnumerable().Where(dr => dr.Field<short>("SampleID") == ReviewEx.SampleId)
                    .OrderBy(dr => !dr.IsNull(orderFieldName) ? dr.Field<object>(orderFieldName) : null)
                    .ThenBy(dr => dr.IsNull("CompoundName") ? "" : dr.Field<string>("CompoundName")).ToList();
            }
            else
            {
                // Field<DateTime> throws on a null AcqDateTime, so batch mode needs that column
                // filled in every row.
                reportRows = dt.AsEnumerable().OrderBy(dr => dr.Field<DateTime>("AcqDateTime")).ToList();
            }

            // The flags are stored by enumeration position and written back in the same order at
            // the end.
            var workbookSaved = new bool[ReviewEx.OXl.Workbooks.Count];

            {
                var i = 0;
                foreach (Excel.Workbook o in ReviewEx.OXl.Workbooks)
                {
                    workbookSaved[i++] = o.Saved;
                }
            }

            // GetTempFileName creates the file, and the loops below only continue while it exists.
            var progressFile = Path.GetTempFileName();
            Excel.Workbook combinedWb = null, newWb = null;
            ReviewEx.ExcelUpdateOff();
            // Alerts are off so the SaveAs and Close calls below run without prompts.
            ReviewEx.OXl.DisplayAlerts = false;
            ReviewEx.OXl.Caption = "[REPORTING]"; 
            ReviewEx.OXl.Visible = true; 
            try
            {
                wb.SaveCopyAs(currentFileTemp);

                // A new workbook starts with default sheets, and numSheets records how many so
                // they can be removed after the report sheets are appended behind them.
                combinedWb = ReviewEx.Wbs.Add();
                combinedWb.SaveAs(tempReportNameXlsb, XlFileFormat.xlExcel12, Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                    XlSaveAsAccessMode.xlNoChange, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);

                var numSheets = combinedWb.Worksheets.Count;

                var reportAdd = 0;
                var reportTotal = reportRows.Count;
                var reportCount = 0;

                var myPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

                Report.WriteAllTextRetry(progressFile, $"Creating multi {reportType.ToLower()} report");
                Process.Start(Path.Combine(myPath, "ProgressMonitor.exe"), $"\"{progressFile}\"");

                foreach (var dr in reportRows)
                {
                    // The value is the share for the row about to be processed: with 4 rows, the
                    // first pass gives (0+1)/4*100 = 25. The cast comes before the division so it
                    // is not integer division.
                    var dPercentage = (double) (reportAdd + 1)/reportTotal*100;
                    Report.WriteAllTextRetry(progressFile,
                        $"Creating multi {reportType.ToLower()} report, {dPercentage:0}%");
                    ReviewEx.OXl.Calculation = XlCalculation.xlCalculationManual;
                    newWb = ReviewEx.Wbs.Open(currentFileTemp);
                    var view = newWb.ActiveSheet as Excel.Worksheet;
                    if (view != null)
                    {
                        view.Select();
                    }
                    ReviewEx.Unprotect(newWb);
                    // In compound mode the sample stays the current one and the compound changes
                    // per row; in batch mode the compound stays fixed and the sample changes. The
                    // display names come from the first dictionary key whose value matches the ID.
                    if (reportType == "Compound")
                    {
                        var cid = dr.Field<short>("CompoundID");
                        newWb.Names.Add("SampleID", ReviewEx.SampleId);
                        newWb.Names.Add("CompoundID", cid);
                        newWb.Names.Add("MH.FirstDataFileName", ReviewEx.FirstDataFileName);
                        newWb.Names.Add("MH.DataFileName", ReviewEx.DataSet.DataFileNames.FirstOrDefault(sm => sm.Value == ReviewEx.SampleId).Key);
                        newWb.Names.Add("MH.CompoundName", ReviewEx.DataSet.CompoundNames.FirstOrDefault(cp => cp.Value == cid).Key);
                    }
                    else
                    {
                        var sid = dr.Field<short>("SampleID");
                        newWb.Names.Add("SampleID", sid);
                        newWb.Names.Add("CompoundID", ReviewEx.CompoundId);
                        newWb.Names.Add("MH.FirstDataFileName", ReviewEx.FirstDataFileName);
                        newWb.Names.Add("MH.DataFileName", ReviewEx.DataSet.DataFileNames.FirstOrDefault(sm => sm.Value == sid).Key);
                        newWb.Names.Add("MH.CompoundName", ReviewEx.DataSet.CompoundNames.FirstOrDefault(cp => cp.Value == ReviewEx.CompoundId).Key);
                    }
                    newWb.ForceFullCalculation = true;
                    ReviewEx.ShowColumnsAndRows(newWb, true);
                    ReviewEx.OXl.Calculate();
                    foreach (Excel.Worksheet ws in newWb.Sheets)
                    {
                        // Only sheets that were selected in the original workbook are considered.
                        if (!necessarySheets.Contains(ws.Name))
                            continue;

                        Report.FinalizeWorksheetContent(ws);

                        // The name from GetReportName wins. Otherwise compound mode uses the
                        // compound name or "Compound <id>", and batch mode uses the sample name or
                        // the data file name.
                        var name = Report.GetReportName(newWb);
                        if (string.IsNullOrWhiteSpace(name))
                        {
                            if (reportType == "Compound")
                            {
                                name = dr.IsNull("CompoundName")
                                    ? "Compound " + dr.Field<short>("CompoundID")
                                    : dr.Field<string>("CompoundName");
                            }
                            else
                            {
                                name = dr.IsNull("SampleName")
                                    ? dr.Field<string>("DataFileName")
                                    : dr.Field<string>("SampleName");
                            }
                        }

                        if (Report.AddToReport(ws, newWb))
                        {
                            // The sheet is renamed before copying so the copy carries the name.
                            // Copies go after the last sheet, which keeps the default sheets at
                            // the front.
                            ws.Name = MakeValidSheetName(name, '_');
                            ws.Copy(
                                After: combinedWb.Sheets[combinedWb.Sheets.Count]);

                            reportCount++;
                        }

                        Marshal.FinalReleaseComObject(ws);
                    }

                    // The copy is closed without saving, so the temporary file stays unchanged for
                    // the next row.
                    newWb.Close(false);
                    try
                    {
                        Marshal.FinalReleaseComObject(newWb);
                    }
                    catch { }

                    reportAdd++;

                    // A missing progress file stops the remaining rows, but the sheets gathered so
                    // far are still processed below.
                    if (!File.Exists(progressFile))
                        break;
                }

                if (reportCount > 0)
                {
                    ReviewEx.HideColumnsAndRows(combinedWb, true);

                    Report.WriteAllTextRetry(progressFile, $"Creating multi {reportType.ToLower()} report, cleaning sheets");

                    // Deleting sheet 1 shifts the others down, so deleting index 1 numSheets times
                    // removes exactly the starting sheets at the front.
                    for (var i = 0; i < numSheets; i++)
                    {
                        if (combinedWb.Worksheets[1] is Excel.Worksheet s)
                        {
                            s.Delete();
                            Marshal.FinalReleaseComObject(s);
                        }
                    }

                    combinedWb.UpdateLinks = XlUpdateLinks.xlUpdateLinksNever;
                    combinedWb.UpdateRemoteReferences = false;

                    ReviewEx.ExcelUpdateOff();

                    foreach (Excel.Worksheet ws in combinedWb.Worksheets)
                    {
                        if (!File.Exists(progressFile))
                            break;

                        ReviewEx.DeleteHiddenCells(ws);
                        try
                        {
                            // Going to B2 and then A1 with scrolling leaves each sheet showing its
                            // top-left corner; failures here are ignored.
                            ReviewEx.OXl.Goto(ws.Cells[2, 2], true);
                            ReviewEx.OXl.Goto(ws.Cells[1, 1], true);
                        }
                        catch
                        {
                        }

                        ReviewEx.ProtectSheet(ws);

                        Marshal.FinalReleaseComObject(ws);
                    }

                    // The .xlsb is saved only if the progress file still exists after the cleanup
                    // loop.
                    if (File.Exists(progressFile))
                    {
                        Report.WriteAllTextRetry(progressFile,
                            $"Creating multi {reportType.ToLower()} report, publishing pdf");
                        if (combinedWb.Worksheets[1] is Excel.Worksheet w)
                        {
                            w.Activate();
                            Marshal.FinalReleaseComObject(w);
                        }

                        // The structure is protected with a fresh random GUID that is not kept
                        // anywhere in this code.
                        combinedWb.Protect(Guid.NewGuid().ToString(), true, false);
                        combinedWb.SaveAs(destReportNameXlsb, XlFileFormat.xlExcel12, Type.Missing, Type.Missing, Type.Missing,
                            Type.Missing, XlSaveAsAccessMode.xlNoChange, Type.Missing, Type.Missing, Type.Missing,
                            Type.Missing, Type.Missing);
                    }
                }

                File.Delete(currentFileTemp);

                // The PDF is exported from the combined workbook whenever it has at least one
                // report sheet.
                if (reportCount > 0)
                    combinedWb.ExportAsFixedFormat(XlFixedFormatType.xlTypePDF, destReportNamePdf);

                combinedWb.Close();
                try
                {
                    Marshal.FinalReleaseComObject(combinedWb);
                }
                catch
                {
                }

                try
                {
                    // Only the COM reference is released here; the user's workbook itself is not
                    // closed.
                    Marshal.FinalReleaseComObject(wb);
                }
                catch
                {
                }

                File.Delete(tempReportNameXlsb);

                if (reportCount > 0)
                {
                    // Final copying and opening the destination folder happen only when at least
                    // one sheet was added.
                    Report.CopyTempToFinal(tempPath, destPathName, Path.GetFileName(reportName));
                    Report.ExploreReports(destPathName);
                }

            }
            catch (Exception exception)
            {
                try
                {
                    // The caption is reset here before the message box, and again in finally.
                    ReviewEx.OXl.Caption = @"Review";
                }
                catch
                {
                }

                MessageBox.Show(exception.ToString());
                Logger.Write(exception);
                // The workbooks opened here are closed, so the Saved flags below line up again.
                try
                {
                    newWb?.Close(false);
                }
                catch
                {
                }

                try
                {
                    combinedWb?.Close(false);
                }
                catch
                {
                }
            }
            finally
            {
                // Each restore step has its own try, so one failing call does not skip the rest.
                try
                {
                    if (File.Exists(progressFile))
                        File.Delete(progressFile);
                }
                catch
                {
                }

                try
                {
                    ReviewEx.OXl.Caption = @"Review";
                }
                catch
                {
                }

                try
                {
                    ReviewEx.OXl.Visible = true;
                }
                catch
                {
                }

                try
                {
                    ReviewEx.ExcelUpdateOn();
                }
                catch
                {
                }

                try
                {
                    ReviewEx.OXl.DisplayAlerts = true;
                }
                catch
                {
                }
            }

            {
                // Restoring the earlier Saved flags stops the opening, saving and closing done
                // during reporting from leaving workbooks marked as changed.
                var i = 0;
                foreach (Excel.Workbook o in ReviewEx.OXl.Workbooks)
                {
                    o.Saved = workbookSaved[i++];
                }
            }

            // Calculation goes back to automatic even after a failure, because this line runs
            // after the try block rather than inside it.
            ReviewEx.OXl.Calculation = XlCalculation.xlCalculationAutomatic;
            try
            {
                // A forced full collection lets released runtime wrappers for Excel objects be
                // cleaned up now rather than later.
                GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced);
            }
            catch
            {
            }
        }
    }
}
