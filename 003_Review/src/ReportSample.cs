using System.Linq;
using System.IO;
using System;
using System.Windows.Forms;
using Microsoft.Office.Interop.Excel;

namespace Review
{
  /// <summary>
  /// Builds a single report for the sample named by the template's SampleID workbook name.
  /// </summary>
  public class ReportSample : Report
  {
    /// <summary>
    /// This method performs the actual creation of the report for the sample.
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

      // When the reports are generated there could be messages on the screen.
      // So the reporting should inform the user that the batch processing is ongoing.
      var saved = new bool[ReviewEx.OXl.Workbooks.Count];
      var n = 0;
      foreach (Workbook item in ReviewEx.OXl.Workbooks)
        saved[n++] = item.Saved;

      // Same folder rule as the compound reports, ending in Samples instead of Compounds.
      var reportsFolder = Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(ReviewEx.BatchFile)), "QuantReview", string.Format("{0}_{1}", Path.GetFileNameWithoutExtension(ReviewEx.OXl.ActiveWorkbook.Name), Path.GetFileNameWithoutExtension(Path.GetFileNameWithoutExtension(ReviewEx.BatchFile))), "Samples");
      Directory.CreateDirectory(reportsFolder);

      // This string contains the temporary folder name where the reports are created.
      var tempFolder = GetTempFolder();

      var batchTable = ReviewEx.DataSet.Ds.Tables["Batch"];
      short sampleId = -1;
      // The SampleID name holds a formula such as =12; the equals sign is stripped before parsing,
      // and the match ignores case.
      foreach (Microsoft.Office.Interop.Excel.Name item in ReviewEx.OXl.ActiveWorkbook.Names)
      {
        if (item.Name.Equals("SampleID", StringComparison.InvariantCultureIgnoreCase)
          && short.TryParse(item.Value.Replace("=", ""), out var id))
        {
          sampleId = id;
          break;
        }
      }

      // If there is no SampleID name or it does not parse as a short, sampleId stays negative.
      if (sampleId < 0)
        return;

      // Remove any old reports that exists with these names.
      var batchRows = batchTable.Select(string.Format("SampleID={0}", sampleId));
      // When the batch has no row for this sample, nothing is created, but the Saved flags are
      // still restored and the temporary folder is still copied.
      if (batchRows.Length > 0)
      {
        var batchRow = batchRows[0];
        var reportName = GetSampleReportFileName(reportsFolder, ReviewEx.OXl.ActiveWorkbook, batchRow);
        var pdfReportName = Path.ChangeExtension(reportName, ".pdf");

        var removeCount = 0;
        if (File.Exists(reportName))
          removeCount++;
        if (File.Exists(pdfReportName))
          removeCount++;

        if (removeCount > 0)
        {
          if (MessageBox.Show(string.Format("Remove {0} old report files?", removeCount), "Review for MassHunter", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK)
            return;
        }

        // As with compounds, the counter now counts files that could not be deleted.
        removeCount = 0;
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

        if (removeCount > 0)
        {
          MessageBox.Show(string.Format("Unable to remove {0} old report files", removeCount), "Review for MassHunter", MessageBoxButtons.OK, MessageBoxIcon.Error);
          return;
        }
        // The report name is recomputed for the temporary folder, where the file is built before
        // it is copied.
        reportName = GetSampleReportFileName(tempFolder, ReviewEx.OXl.ActiveWorkbook, batchRow);

        ReviewEx.ExcelUpdateOff();
        ReviewEx.OXl.DisplayAlerts = false;
        ReviewEx.OXl.Caption = "[REPORTING]";
        try
        {
          // Save the current file as a temporary file, so that any information in the
          // workbook that could not be saved anywhere else could be copied, e.g. the
          // data directory and all the data file names.
          ReviewEx.OXl.ActiveWorkbook.SaveCopyAs(reportName);

          // Open the report template file.
          var report = ReviewEx.Wbs.Open(reportName);

          // Save the report files and close the Excel file.
          SaveAndClose(report);
        }
        catch (Exception ex)
        {
          try
          {
            ReviewEx.OXl.Caption = "Review";
          }
          catch { }
          Logger.Write(ex);
          ReportFailed(reportName, ex);
        }
        finally
        {
          // Unlike the compound reports, these restore steps are not guarded, so a COM error here
          // stops the method before the Saved flags are restored.
          ReviewEx.OXl.Caption = "Review";
          ReviewEx.OXl.Visible = true;
          ReviewEx.ExcelUpdateOn();
          ReviewEx.OXl.DisplayAlerts = true;
        }
      }
      n = 0;
      foreach (Workbook item in ReviewEx.OXl.Workbooks)
        item.Saved = saved[n++];

      // The whole temporary folder is copied after the workbooks are restored, not file by file.
      CopyTempToFinal(tempFolder, reportsFolder);
    }
  }
}
