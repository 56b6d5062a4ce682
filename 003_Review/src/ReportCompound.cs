/*
 * Builds a report for the compound chosen by the template's CompoundID name, within the current
 * sample, in a Compounds subfolder of the batch's report folder. The matching TargetCompound row
 * names the file. Old files are removed with the user's consent, SaveAndClose processes a copy in
 * a temp folder, and the result is copied over. The open workbooks' Saved flags are then restored.
 */
using System;
using System.Data;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Office.Interop.Excel;

namespace Review {
    public class ReportCompound: Report {
        public static void Do() {
            if (!IsSavedAsFile(ReviewEx.OXl.ActiveWorkbook)) {
                MessageBox.Show("First save the template", "Review for MassHunter", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return;
            }
            // Stops before any folder is created when the template has no visible sheet.
            if (Report.GetFirstVisibleWorksheet(ReviewEx.OXl.ActiveWorkbook) == null) return;
            // Flags are stored by position and written back at the end, in the same enumeration
            // order.
            var savedStates = new bool[ReviewEx.OXl.Workbooks.Count];
            int index = 0;
            foreach (Workbook wb in ReviewEx.OXl.Workbooks) {
                savedStates[index++] = wb.Saved;
            }

            var folder = Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(ReviewEx.BatchFile)), "QuantReview", $"{Path.GetFileNameWithoutExtension(ReviewEx.OXl.ActiveWorkbook.Name)}_{Path.GetFileNameWithoutExtension(Path.GetFileNameWithoutExtension(ReviewEx.BatchFile))}", "Compounds");
            Directory.CreateDirectory(folder);
            var folderTemp = GetTempFolder();
            var dt = ReviewEx.DataSet.Ds.Tables["TargetCompound"];
            short compoundId = -1;
            foreach (Microsoft.Office.Interop.Excel.Name name in ReviewEx.OXl.ActiveWorkbook.Names) {
                // Name.Value is the name's formula text, so "=12" becomes "12" once "=" is removed
                // and parses to 12.
                if (name.Name.Equals("CompoundID", StringComparison.InvariantCultureIgnoreCase) && Int16.TryParse(name.Value.Replace("=", ""), out var id)) {
                    compoundId = id;
                    break;
                }
            }
            // Stays at -1 unless a CompoundID name parses, so a template without one, or with one
            // that refers to a cell, does nothing.
            if (compoundId < 0) return;
            // CompoundID 12 and SampleId 3 give the filter "CompoundID=12 AND SampleID=3". Only
            // the first match is used. With no match nothing is written, but the flags are still
            // restored and the temp folder is still copied.
            var drs = dt.Select($"CompoundID={compoundId} AND SampleID={ReviewEx.SampleId}");
            if (drs.Length > 0) {
                DataRow dr = drs[0];
                // The name is built here for the final folder, to find old files, and again below
                // for the temp folder where the copy is made.
                var fileName = Report.GetCompoundReportFileName(folder, ReviewEx.OXl.ActiveWorkbook, dr);
                var filePdf = Path.ChangeExtension(fileName, ".pdf");
                int filesExisting = 0;
                if (File.Exists(fileName)) filesExisting++;
                if (File.Exists(filePdf)) filesExisting++;
                if (filesExisting > 0) {
                    if (MessageBox.Show($"Remove {filesExisting} old report files?", "Review for MassHunter", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) {
                        return;
                    }
                }

                filesExisting = 0;
                // Deleting a missing file does not throw, so only existing files that could not be
                // removed are counted.
                try { File.Delete(fileName); } catch { filesExisting++; }
                try { File.Delete(filePdf); } catch { filesExisting++; }
                if (filesExisting > 0) {
                    MessageBox.Show($"Unable to remove {filesExisting} old report files", "Review for MassHunter", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    return;
                }
                fileName = Report.GetCompoundReportFileName(folderTemp, ReviewEx.OXl.ActiveWorkbook, dr);
                ReviewEx.ExcelUpdateOff();
                ReviewEx.OXl.DisplayAlerts = false;
                ReviewEx.OXl.Visible = true;
                ReviewEx.OXl.Caption = "[REPORTING]";
                try {
                    ReviewEx.OXl.ActiveWorkbook.SaveCopyAs(fileName);
                    Report.SaveAndClose(ReviewEx.Wbs.Open(fileName));
                }
                catch (Exception e) {
                    try {
                        ReviewEx.OXl.Caption = "Review";
                    }
                    catch { }
                    Logger.Write(e);
                    ReportFailed(fileName, e);
                }
                finally {
                    ReviewEx.OXl.Caption = "Review";
                    ReviewEx.OXl.Visible = true;
                    ReviewEx.ExcelUpdateOn();
                    ReviewEx.OXl.DisplayAlerts = true;
                }
            }

            index = 0;
            foreach (Workbook wb in ReviewEx.OXl.Workbooks) {
                wb.Saved = savedStates[index++];
            }
            // Copies only what the temp folder holds; old files in the final folder were deleted
            // above.
            Report.CopyTempToFinal(folderTemp, folder);
        }
    }
}
