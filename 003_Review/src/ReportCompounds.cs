using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Office.Interop.Excel;

namespace Review
{
  /// <summary>
  /// Builds one workbook per target compound of the current sample from the saved template, then
  /// opens the folder holding the reports.
  /// </summary>
  public class ReportCompounds : Report
  {
    /// <summary>
    /// This method performs the actual creation of the reports, one report per target compound.
    /// </summary>
    public static void Do()
    {
      // The first check, that should be performed, is whether the template file has been saved
      // to the disk. If not the user should be informed to do so first.
      if (!IsSavedAsFile(ReviewEx.OXl.ActiveWorkbook))
      {
        MessageBox.Show("First save the template", "Review for MassHunter", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        return;
      }

      // A second check should be performed on the template file. There should be at least one
      // visible worksheet. If the template file does not contain any visible worksheets, then it
      // cannot be used to prepare the reports from.
      // However if the file has been saved by the user when no visible worksheets are included then
      // this file cannot be opened for report generation. Report generation should cancel gracefully.
      if (GetFirstVisibleWorksheet(ReviewEx.OXl.ActiveWorkbook) == null)
        return;

      // The reports go two levels above the batch file, under QuantReview, in a folder named after
      // the template and the batch file with two extensions stripped, e.g. Batch.batch.bin gives
      // Batch.
      var reportsFolder = Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(ReviewEx.BatchFile)), "QuantReview", string.Format("{0}_{1}", Path.GetFileNameWithoutExtension(ReviewEx.OXl.ActiveWorkbook.Name), Path.GetFileNameWithoutExtension(Path.GetFileNameWithoutExtension(ReviewEx.BatchFile))), "Compounds");
      Directory.CreateDirectory(reportsFolder);

      // This string contains the temporary folder name where the reports are created.
      var tempFolder = GetTempFolder();

      // Grab the list of target compounds.
      var compoundRows = ReviewEx.DataSet.Ds.Tables["TargetCompound"].AsEnumerable().Where(dr => dr.Field<short>("SampleID") == ReviewEx.SampleId).OrderBy(dr => dr.IsNull("CompoundName") ? "" : dr.Field<string>("CompoundName")).ToList();

      // Remove any old reports that exists with these names.
      var removeCount = 0;

      // Counting happens in its own pass, so that the user is asked once for all compounds and
      // nothing is deleted before the answer.
      foreach (var compoundRow in compoundRows)
      {
        var reportName = GetCompoundReportFileName(reportsFolder, ReviewEx.OXl.ActiveWorkbook, compoundRow);
        var pdfReportName = Path.ChangeExtension(reportName, ".pdf");

        if (File.Exists(reportName))
          removeCount++;
        if (File.Exists(pdfReportName))
          removeCount++;
      }

      if (removeCount > 0)
      {
        if (MessageBox.Show(string.Format("Remove {0} old report files?", removeCount), "Review for MassHunter", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK)
          return;
      }

      // The counter is reused here to count files that could not be deleted; File.Delete does not
      // throw for a missing file, so only locked or protected files add to it.
      removeCount = 0;

      foreach (var compoundRow in compoundRows)
      {
        var reportName = GetCompoundReportFileName(reportsFolder, ReviewEx.OXl.ActiveWorkbook, compoundRow);
        var pdfReportName = Path.ChangeExtension(reportName, ".pdf");

        try
        {
          File.Delete(reportName);
        }
        catch
        {
          removeCount++;
        }

        try
        {
          File.Delete(pdfReportName);
        }
        catch
        {
          removeCount++;
        }
      }

      // Generation stops if any old file remains, so an old report is never left beside a new one.
      if (removeCount > 0)
      {
        MessageBox.Show(string.Format("Unable to remove {0} old report files", removeCount), "Review for MassHunter", MessageBoxButtons.OK, MessageBoxIcon.Error);
        return;
      }

      // When the reports are generated there could be messages on the screen.
      // So the reporting should inform the user that the batch processing is ongoing.
      var saved = new bool[ReviewEx.OXl.Workbooks.Count];
      // The Saved flags of all open workbooks are captured here and put back at the end, because
      // saving copies and opening reports can change them. The restore relies on the number and
      // order of workbooks being the same afterwards.
      var n = 0;
      foreach (Workbook item in ReviewEx.OXl.Workbooks)
        saved[n++] = item.Saved;

      ReviewEx.ExcelUpdateOff();
      // Alerts are off so that overwrite and save prompts do not block the unattended loop.
      ReviewEx.OXl.DisplayAlerts = false;
      ReviewEx.OXl.Visible = true;
      ReviewEx.OXl.Caption = "[REPORTING]";
      // The temporary file is the channel to ProgressMonitor: its text is the progress caption,
      // and its deletion by the monitor signals a cancel.
      var progressFile = Path.GetTempFileName();
      Workbook report = null;
      try
      {
        var reportIndex = 0;
        var reportCount = compoundRows.Count;
        var executionPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

        // Write a message to the progress file. This is
        // the percentage that should be shown on the progress bar.
        WriteAllTextRetry(progressFile, "Creating reports per compound");
        // Inform the user by the progress bar. The progress bar is placed where the
        // user is working with Excel.
        Process.Start(Path.Combine(executionPath, @"ProgressMonitor.exe"), "\"" + progressFile + "\"");

        // With no target compounds the loop does nothing and only the empty folder is opened.
        foreach (var compoundRow in compoundRows)
        {
          PerformanceLog("RC 0"); // Start

          // The percentage counts the report being started, e.g. the first of 4 compounds shows
          // 25%.
          var percentage = ((((double)reportIndex + 1) / reportCount) * 100);
          WriteAllTextRetry(progressFile, string.Format("Creating reports per compound, {0:0}%", percentage));

          PerformanceLog("RC 1"); // Progress bar created

          // Save the current file as a temporary file, so that any information in the
          // workbook that could not be saved anywhere else could be copied, e.g. the
          // data directory and all the data file names.
          var reportName = GetCompoundReportFileName(tempFolder, ReviewEx.OXl.ActiveWorkbook, compoundRow);
          PerformanceLog("RC 2"); // Report name determined

          // A copy is saved and reopened rather than editing the template, so the template in the
          // active workbook stays unchanged.
          ReviewEx.OXl.ActiveWorkbook.SaveCopyAs(reportName);
          PerformanceLog("RC 3"); // Copy saved

          report = ReviewEx.Wbs.Open(reportName);
          PerformanceLog("RC 4"); // Opened reports (explore)

          // Save the row number of the row pertaining to this target compound.
          var compoundId = compoundRow.Field<short>("CompoundID");

          // These workbook names let the copied template find its compound and sample;
          // FirstOrDefault gives a null name when no mapping matches.
          report.Names.Add("CompoundID", compoundId);
          report.Names.Add("SampleID", ReviewEx.SampleId);

          report.Names.Add("MH.FirstDataFileName", ReviewEx.FirstDataFileName);
          report.Names.Add("MH.DataFileName", ReviewEx.DataSet.DataFileNames.FirstOrDefault(sm => sm.Value == ReviewEx.SampleId).Key);
          report.Names.Add("MH.CompoundName", ReviewEx.DataSet.CompoundNames.FirstOrDefault(cp => cp.Value == compoundId).Key);

          // Save the report files and close the Excel file.
          PerformanceLog("RC 5"); // Names added
          SaveAndClose(report);
          PerformanceLog("RC 6"); // Saved
          // Each report is moved to the final folder right after saving, so reports already
          // finished survive a cancel.
          CopyTempToFinal(tempFolder, reportsFolder, Path.GetFileName(reportName));
          PerformanceLog("RC 7"); // Copied

          // The cancel check comes after the report is copied, so the report in progress is always
          // completed.
          reportIndex++;

          // Check whether the ProgressMonitor is still there.
          if (!File.Exists(progressFile))
            // If the process monitor is *NOT* available, then the user has aborted the process by closing the ProgressMonitor windows.
            // THEREFORE cancel any further steps to be taken.
            break;

          // DoEvents keeps the form responsive between reports.
          System.Windows.Forms.Application.DoEvents();
          PerformanceLog("RC 8"); // Processed event
        }

        // Errors are logged and told, not rethrown, and the folder is not opened when one occurs.
        ExploreReports(reportsFolder);
      }
      catch (Exception ex)
      {
        // The report being made is closed, so the Saved flags below line up again.
        try
        {
          report?.Close(false);
        }
        catch { }
        // Avoid second exception, maybe a COM error for cancelling.
        try
        {
          ReviewEx.OXl.Caption = "Review";
        }
        catch { }
        Logger.Write(ex);
        MessageBox.Show($"The reports are incomplete: {ex.Message}", "Review for MassHunter", MessageBoxButtons.OK, MessageBoxIcon.Error);
      }
      finally
      {
        // Remove the temporary file, the ProgressMonitor cannot do that.
        try
        {
          if (File.Exists(progressFile))
          {
            File.Delete(progressFile);
          }
        }
        catch
        {
        }

        // Avoid second exception, maybe a COM error for cancelling.
        try
        {
          // Each restore step has its own try, so one COM failure does not skip the steps after
          // it.
          ReviewEx.OXl.Caption = "Review";
        }
        catch { }
        try
        {
          ReviewEx.OXl.Visible = true;
        }
        catch { }
        try
        {
          ReviewEx.ExcelUpdateOn();
        }
        catch { }
        try
        {
          ReviewEx.OXl.DisplayAlerts = true;
        }
        catch { }
      }

      // This restore also runs after an error, because the catch above swallows the exception.
      n = 0;
      foreach (Workbook item in ReviewEx.OXl.Workbooks)
        item.Saved = saved[n++];
    }
  }
}
