using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Agilent.MassSpectrometry.DataAnalysis.Quantitative;
using Microsoft.Office.Interop.Excel;
using Xunit;
using static Review.Tests.Support;

namespace Review.Tests {
    /// <summary>
    /// The report commands on a saved template. Mono's Marshal.FinalReleaseComObject refuses the
    /// Excel stand-in's objects, so each report stops in Report.FinalizeWorksheetContent; what
    /// comes before and beside it is checked.
    /// </summary>
    public class ReportTests {
        static readonly string[] Reports = {
            "btnReportPreview", "btnReportBatch", "btnReportSample", "btnReportSamples", "btnReportSampleAllInOne",
            "btnReportCompound", "btnReportCompounds", "btnReportCompoundAllInOne"
        };

        /// <summary>
        /// Excel with the batch loaded and the template saved beside the batch; returns the
        /// template's report folder.
        /// </summary>
        static string Template(out ApplicationClass excel, Action<QuantitationDataSet, string> change = null) {
            var batch = CopyBatch(change);
            excel = Excel(batch, 1, 2);
            var folder = Path.GetDirectoryName(Path.GetDirectoryName(batch));
            excel.At("A1").Value = "Report";
            excel.ActiveWorkbook.SaveAs(Path.Combine(folder, "Template.xlsx"));
            return Path.Combine(folder, "QuantReview", "Template_Example");
        }

        [Fact]
        public void ReportRulesNameTheFilesAndChooseTheSheets() {
            Assert.Equal("a⁄b_c", Report.MakeValidFileName("a/b\0c"));
            Assert.Equal("_", Report.MakeValidFileName("\0", null));
            Assert.Equal("Sheet_with_brackets_and_", Report.MakeValidSheetName("Sheet[with]brackets/and/more"));
            Template(out var excel);
            var wb = excel.ActiveWorkbook;
            var row = ReviewEx.DataSet.Ds.Tables["Batch"].Select("SampleID=4").Single();
            Assert.Equal(Path.Combine("/r", "Group A_Sample 1_Sample1.xlsx"), Report.GetSampleReportFileName("/r", wb, row));
            // A dot in a name stays.
            row["SampleName"] = "Sample 1.5";
            Assert.Equal(Path.Combine("/r", "Group A_Sample 1.5_Sample1.xlsx"), Report.GetSampleReportFileName("/r", wb, row));
            // A sheet goes into the report unless its ADDTOREPORT name says false, in any language.
            var ws = excel.Sheet();
            Assert.True(Report.AddToReport(ws, wb));
            ws.Names.Add("ADDTOREPORT", "=FALSCH");
            Assert.False(Report.AddToReport(ws, wb));
            // A REPORTSHEETNAME on the first sheet names the report.
            excel.At("B2").Value = "Run 7.5";
            ws.Names.Add("REPORTSHEETNAME", excel.At("B2"));
            Assert.Equal(Path.Combine("/r", "Run 7.5.xlsx"), Report.GetCompoundReportFileName("/r", wb, row));
        }

        [Fact]
        public void ReportsAskForASavedTemplate() {
            var excel = Excel(CopyBatch(), 1, 2);
            foreach (var report in Reports)
                Assert.Equal(new[] { "Review for MassHunter" }, Answering(() => excel.PressRibbonControl(report)));
        }

        [Fact]
        public void SingleReportsTellTheirStopAndCopyNoUnfinishedReport() {
            // Toluene becomes compound 0.
            var folder = Template(out var excel, (ds, f) => {
                ds.EnforceConstraints = false;
                foreach (var table in ds.Tables.Cast<DataTable>().Where(t => t.Columns.Contains("CompoundID")))
                    foreach (var row in table.Select("CompoundID=3")) row["CompoundID"] = (short) 0;
            });
            // Each report stops at Mono's Marshal call, which it tells; the copy it was making
            // does not reach the report folders.
            foreach (var report in new[] { "btnReportBatch", "btnReportSample", "btnReportCompound" })
                Assert.Equal(new[] { "Review for MassHunter" }, Answering(() => excel.PressRibbonControl(report)));
            Assert.False(File.Exists(Path.Combine(folder, "Example.xlsx")));
            Assert.False(File.Exists(Path.Combine(folder, "Samples", "Group A_Cal L1_Cal1.xlsx")));
            Assert.False(File.Exists(Path.Combine(folder, "Compounds", "Aromatics_Benzene.xlsx")));
            Assert.Empty(Answering(() => excel.PressRibbonControl("btnExploreReports")));
            // A CompoundID name that refers to a cell names no compound, not compound 0.
            excel.ActiveWorkbook.Names.Add("CompoundID", excel.At("B3"));
            Assert.Empty(Answering(() => excel.PressRibbonControl("btnReportCompound")));
            // The preview stops at Mono's Marshal call, which the ribbon tells in a message, after
            // its copy of the template is made.
            Assert.Single(Answering(() => excel.PressRibbonControl("btnReportPreview")));
            Assert.Single(Directory.GetFiles(Path.Combine(Path.GetTempPath(), "Review"), "*.xlsx"));
            // The report copies are opened and closed again; the template stays active.
            Assert.Equal("Template.xlsx", excel.ActiveWorkbook.Name);
            Assert.Equal(1, excel.Workbooks.Count);
        }

        [Fact]
        public void ReportsPerRowShowTheirProgress() {
            var folder = Template(out var excel);
            EndPrograms("ProgressMonitor.exe");
            // The reports stop at Mono's Marshal call, which they tell.
            Assert.Equal(new[] { "Review for MassHunter" }, Answering(() => excel.PressRibbonControl("btnReportSamples")));
            Assert.True(Directory.Exists(Path.Combine(folder, "Samples")));
            Assert.True(Eventually(() => EndPrograms("ProgressMonitor.exe") > 0));
            Assert.Equal(new[] { "Review for MassHunter" }, Answering(() => excel.PressRibbonControl("btnReportCompounds")));
            Assert.True(Directory.Exists(Path.Combine(folder, "Compounds")));
            Assert.True(Eventually(() => EndPrograms("ProgressMonitor.exe") > 0));
            Assert.Equal("Review", excel.Caption);
            // With no compound selected the report copy cannot take its compound's name; it is
            // closed again.
            excel.Run("MH.OnSelectionChanged", (short) 1, (short) -1);
            Assert.Equal(new[] { "Review for MassHunter" }, Answering(() => excel.PressRibbonControl("btnReportSamples")));
            Assert.Equal(1, excel.Workbooks.Count);
        }

        [Fact]
        public void AllInOneReportsAskForTheCompoundOrder() {
            Template(out var excel);
            var start = DateTime.Now.AddSeconds(-1);
            var windows = Answering(() => excel.PressRibbonControl("btnReportCompoundAllInOne"), form => {
                form.Controls.OfType<ComboBox>().Single().SelectedItem = CompoundOrder.ISTDCompoundID;
                Ok(form);
            });
            Assert.Equal(CompoundOrder.ISTDCompoundID, CompoundReportAllInOneForm.CompoundOrder);
            Assert.Equal("Compound report all in one", windows[0]);
            // The ISTD has no ISTDCompoundID; the ordering takes it all the same, so the combined
            // workbook, saved after it, is written. The report stops at Mono's Marshal call, which
            // the next window tells, and closes the workbooks it opened.
            Assert.Contains(Directory.GetFiles(Path.Combine(Path.GetTempPath(), "Review"), "Example-Sheet1-Compounds.xlsb", SearchOption.AllDirectories),
                file => File.GetLastWriteTime(file) >= start);
            Assert.Equal(2, windows.Count);
            Assert.Equal(1, excel.Workbooks.Count);
            Assert.Equal(XlCalculation.xlCalculationAutomatic, excel.Calculation);
            Assert.Single(Answering(() => excel.PressRibbonControl("btnReportCompoundAllInOne"), Cancel));
            Assert.NotEmpty(Answering(() => excel.PressRibbonControl("btnReportSampleAllInOne")));
        }
    }
}
