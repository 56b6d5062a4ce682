/*
 * Builds one report workbook per sample of the loaded batch from the active template workbook,
 * which must already be saved. Do derives a Samples output folder next to the batch, counts report
 * and PDF files already there for the current samples, and deletes them only after the user
 * confirms. For each sample it saves a copy of the template into a temp folder, adds workbook
 * names that identify the sample and compound, saves it and passes its file name to
 * CopyTempToFinal with the output folder. Excel's display state and the Saved flags of open
 * workbooks are changed during the run and set back afterwards, while a temp text file feeds a
 * separate ProgressMonitor process.
 */
using Microsoft.Office.Interop.Excel;
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace Review
{
    public class ReportSamples : Report
    {
        /// <summary>
        /// Returns without making any change when the template has never been saved, when no
        /// visible worksheet exists, when the user declines the removal, or when any old file
        /// cannot be deleted.
        /// </summary>
        public static void Do()
        {
            if (!IsSavedAsFile(ReviewEx.OXl.ActiveWorkbook))
            {
                MessageBox.Show("First save the template", "Review for MassHunter", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            if (GetFirstVisibleWorksheet(ReviewEx.OXl.ActiveWorkbook) == null)
            {
                return;
            }

            // The folder lies two levels above the batch file, and the batch name loses two
            // extensions: for batch X\Y\b.batch.bin and template T.xlsx it is
            // X\QuantReview\T_b\Samples.
            string sampleReportsFolder = Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(ReviewEx.BatchFile)), "QuantReview", $"{Path.GetFileNameWithoutExtension(ReviewEx.OXl.ActiveWorkbook.Name)}_{Path.GetFileNameWithoutExtension(Path.GetFileNameWithoutExtension(ReviewEx.BatchFile))}", "Samples");
            Directory.CreateDirectory(sampleReportsFolder);

            string reportTempFolder = GetTempFolder();

            // Samples are handled in acquisition order, and the same list drives the counting,
            // deleting and reporting loops, so all three build identical file names.
            var dataFiles = ReviewEx.DataSet.Ds.Tables["Batch"].AsEnumerable().OrderBy(dr => dr.Field<DateTime>("AcqDateTime")).ToList();

            int removedFiles = 0;

            foreach (System.Data.DataRow dataFile in dataFiles)
            {
                string path = GetSampleReportFileName(sampleReportsFolder, ReviewEx.OXl.ActiveWorkbook, dataFile);
                string pdfPath = Path.ChangeExtension(path, ".pdf");

                if (File.Exists(path))
                {
                    // Each existing report and each existing PDF counts separately, so one sample
                    // can add two.
                    removedFiles++;
                }
                if (File.Exists(pdfPath))
                {
                    removedFiles++;
                }
            }

            if (removedFiles > 0 && MessageBox.Show($"Remove {removedFiles} old report files?", "Review for MassHunter", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK)
            {
                return;
            }

            // The counter is reused for delete failures; File.Delete does not throw for a missing
            // file, so only files that exist but cannot be removed are counted.
            removedFiles = 0;
            foreach (System.Data.DataRow dataFile in dataFiles)
            {
                string path = GetSampleReportFileName(sampleReportsFolder, ReviewEx.OXl.ActiveWorkbook, dataFile);
                string pdfPath = Path.ChangeExtension(path, ".pdf");

                try { File.Delete(path); }
                catch { removedFiles++; }
                try { File.Delete(pdfPath); }
                catch { removedFiles++; }
            }

            if (removedFiles > 0)
            {
                MessageBox.Show($"Unable to remove {removedFiles} old report files", "Review for MassHunter", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // Saved flags are stored by position in the Workbooks collection and restored by the
            // same position at the end, so the open workbooks must then be the same in number and
            // order.
            var wasSaved = new bool[ReviewEx.OXl.Workbooks.Count];
            int iw = 0;
            foreach (Workbook wb in ReviewEx.OXl.Workbooks) { wasSaved[iw++] = wb.Saved; }

            ReviewEx.ExcelUpdateOff();

            ReviewEx.OXl.DisplayAlerts = false;
            ReviewEx.OXl.Visible = true;
            ReviewEx.OXl.Caption = "[REPORTING]";

            // The path is passed quoted to ProgressMonitor.exe and is rewritten with a percentage
            // for each sample; the finally block deletes it.
            string progressMonitorFile = Path.GetTempFileName();
            Workbook child = null;
            try
            {
                int i = 0;
                int sampleCount = dataFiles.Count;
                string executionPath = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                WriteAllTextRetry(progressMonitorFile, "Creating reports per sample");
                Process.Start(Path.Combine(executionPath, @"ProgressMonitor.exe"), $"\"{progressMonitorFile}\"");
                foreach (System.Data.DataRow dataFile in dataFiles)
                {
                    System.Windows.Forms.Application.DoEvents();
                    // Progress is written before the sample is built: with 4 samples the first
                    // pass shows 25% and the last 100%.
                    double progress = (i + 1) / (double)sampleCount * 100.0;

                    WriteAllTextRetry(progressMonitorFile, $"Creating reports per sample, {progress:0}%");

                    string path = GetSampleReportFileName(reportTempFolder, ReviewEx.OXl.ActiveWorkbook, dataFile);
                    ReviewEx.OXl.ActiveWorkbook.SaveCopyAs(path);
                    child = ReviewEx.Wbs.Open(path);
                    ReviewEx.Unprotect(child);

                    var sampleId = dataFile.Field<short>("SampleID");
                    // Workbook-level names carry the sample and compound identity into each copy.
                    child.Names.Add("SampleID", sampleId);
                    child.Names.Add("CompoundID", ReviewEx.CompoundId);

                    child.Names.Add("MH.FirstDataFileName", ReviewEx.FirstDataFileName);
                    // The data file name is the key whose value equals this SampleID; with no
                    // match, FirstOrDefault yields a default pair whose key is null.
                    child.Names.Add("MH.DataFileName", ReviewEx.DataSet.DataFileNames.FirstOrDefault(sm => sm.Value == sampleId).Key);
                    child.Names.Add("MH.CompoundName", ReviewEx.DataSet.CompoundNames.FirstOrDefault(cp => cp.Value == ReviewEx.CompoundId).Key);

                    SaveAndClose(child);
                    System.Threading.Thread.Sleep(1000);
                    CopyTempToFinal(reportTempFolder, sampleReportsFolder, Path.GetFileName(path));

                    i++;
                }

                ExploreReports(sampleReportsFolder);
            }
            catch (Exception error)
            {
                // On error the child workbook is closed and the user told; the finally block
                // still ends the progress monitor and restores Excel's caption, visibility,
                // updates and alerts.
                try { child?.Close(false); } catch { }
                try { ReviewEx.OXl.Caption = "Review"; } catch { }

                Logger.Write(error);
                MessageBox.Show($"The reports are incomplete: {error.Message}", "Review for MassHunter", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                try
                {
                    if (File.Exists(progressMonitorFile))
                    {
                        File.Delete(progressMonitorFile);
                    }
                }
                catch { }

                try { ReviewEx.OXl.Caption = "Review"; } catch { }
                try { ReviewEx.OXl.Visible = true; } catch { }
                try { ReviewEx.ExcelUpdateOn(); } catch { }
                try { ReviewEx.OXl.DisplayAlerts = true; } catch { }
            }

            // This also runs after a caught error, setting every workbook back to the Saved flag
            // recorded before reporting.
            iw = 0;
            foreach (Workbook wb in ReviewEx.OXl.Workbooks) { wb.Saved = wasSaved[iw++]; }
        }
    }
}
