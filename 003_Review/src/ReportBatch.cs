/*
 * Builds one report for the whole batch from the active template. After checking that the template
 * is saved and removing old reports with the user's consent, it has SaveAndClose process a copy in
 * a temp folder. It then copies the result to the batch's report folder and opens that folder in
 * Explorer.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Microsoft.Office.Interop.Excel;

namespace Review {
    public class ReportBatch: Report {
        public static void Do() {
            if (!IsSavedAsFile(ReviewEx.OXl.ActiveWorkbook)) {
                System.Windows.Forms.MessageBox.Show("First save the template", "Review for MassHunter", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return;
            }
            var batchTitle = Path.GetFileNameWithoutExtension(Path.GetFileNameWithoutExtension(ReviewEx.BatchFile));
            // For a batch file at R\X\B1.a.b and a template Tpl.xlsx, batchTitle is "B1" and the
            // folder is R\QuantReview\Tpl_B1.
            var folder = Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(ReviewEx.BatchFile)), "QuantReview", $"{Path.GetFileNameWithoutExtension(ReviewEx.OXl.ActiveWorkbook.Name)}_{batchTitle}");
            Directory.CreateDirectory(folder);
            var folderTemp = GetTempFolder();
            var fileName = Path.Combine(folder, batchTitle);
            var fileXlsx = fileName + Path.GetExtension(ReviewEx.OXl.ActiveWorkbook.FullName);
            var filePdf = fileName + ".pdf";
            int filesExisting = 0;
            if (File.Exists(fileXlsx)) filesExisting++;
            if (File.Exists(filePdf)) filesExisting++;
            if (filesExisting > 0) {
                if (MessageBox.Show($"Remove {filesExisting} old report files?", "Review for MassHunter", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) {
                    return;
                }
            }
            
            // Deleting a missing file does not throw, so this count covers only existing files
            // that could not be removed, such as locked ones.
            filesExisting = 0;
            try { File.Delete(fileXlsx); } catch { filesExisting++; }
            try { File.Delete(filePdf); } catch { filesExisting++; }
            if (filesExisting > 0) {
                MessageBox.Show($"Unable to remove {filesExisting} old report files", "Review for MassHunter", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                return;
            }
            // The copy is built in the temp folder, so the final folder only receives files
            // through CopyTempToFinal.
            fileXlsx = Path.Combine(folderTemp, batchTitle + Path.GetExtension(ReviewEx.OXl.ActiveWorkbook.FullName));
            ReviewEx.ExcelUpdateOff();
            ReviewEx.OXl.DisplayAlerts = false;
            ReviewEx.OXl.Caption = "[REPORTING]";
            try {
                ReviewEx.OXl.ActiveWorkbook.SaveCopyAs(fileXlsx);
                Report.SaveAndClose(ReviewEx.Wbs.Open(fileXlsx));
            }
            catch (Exception e) {
                try {
                    // Resets the caption before ReportFailed shows its message box.
                    ReviewEx.OXl.Caption = "Review";
                }
                catch { }
                Logger.Write(e);
                ReportFailed(fileXlsx, e);
            }
            finally {
                ReviewEx.OXl.Caption = "Review";
                ReviewEx.OXl.Visible = true;
                ReviewEx.ExcelUpdateOn();
                ReviewEx.OXl.DisplayAlerts = true;
            }
            // Also runs after a failure, copying whatever is left in the temp folder.
            Report.CopyTempToFinal(folderTemp, folder);
            Report.ExploreReports(folder);
        }
    }
}
