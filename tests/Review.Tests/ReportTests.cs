using System.IO;
using System.Linq;
using System.Windows.Forms;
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
        static string Template(out ApplicationClass excel) {
            var batch = CopyBatch();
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
            // A sheet goes into the report unless its ADDTOREPORT name says false, in any language.
            var ws = excel.Sheet();
            Assert.True(Report.AddToReport(ws, wb));
            ws.Names.Add("ADDTOREPORT", "=FALSCH");
            Assert.False(Report.AddToReport(ws, wb));
            // A REPORTSHEETNAME on the first sheet names the report.
            excel.At("B2").Value = "Run 7";
            ws.Names.Add("REPORTSHEETNAME", excel.At("B2"));
            Assert.Equal(Path.Combine("/r", "Run 7.xlsx"), Report.GetCompoundReportFileName("/r", wb, row));
        }

        [Fact]
        public void ReportsAskForASavedTemplate() {
            var excel = Excel(CopyBatch(), 1, 2);
            foreach (var report in Reports)
                Assert.Equal(new[] { "Review for MassHunter" }, Answering(() => excel.PressRibbonControl(report)));
        }

        [Fact]
        public void SingleReportsCopyTheTemplateIntoTheReportFolders() {
            var folder = Template(out var excel);
            Assert.Empty(Answering(() => excel.PressRibbonControl("btnReportBatch")));
            Assert.True(File.Exists(Path.Combine(folder, "Example.xlsx")));
            Assert.Empty(Answering(() => excel.PressRibbonControl("btnReportSample")));
            Assert.True(File.Exists(Path.Combine(folder, "Samples", "Group A_Cal L1_Cal1.xlsx")));
            Assert.Empty(Answering(() => excel.PressRibbonControl("btnReportCompound")));
            Assert.True(File.Exists(Path.Combine(folder, "Compounds", "Aromatics_Benzene.xlsx")));
            Assert.Empty(Answering(() => excel.PressRibbonControl("btnExploreReports")));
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
            Assert.Empty(Answering(() => excel.PressRibbonControl("btnReportSamples")));
            Assert.True(Directory.Exists(Path.Combine(folder, "Samples")));
            Assert.True(Eventually(() => EndPrograms("ProgressMonitor.exe") > 0));
            Assert.Empty(Answering(() => excel.PressRibbonControl("btnReportCompounds")));
            Assert.True(Directory.Exists(Path.Combine(folder, "Compounds")));
            Assert.True(Eventually(() => EndPrograms("ProgressMonitor.exe") > 0));
            Assert.Equal("Review", excel.Caption);
        }

        [Fact]
        public void AllInOneReportsAskForTheCompoundOrder() {
            Template(out var excel);
            var windows = Answering(() => excel.PressRibbonControl("btnReportCompoundAllInOne"), form => {
                form.Controls.OfType<ComboBox>().Single().SelectedItem = CompoundOrder.ISTDCompoundID;
                Ok(form);
            });
            Assert.Equal(CompoundOrder.ISTDCompoundID, CompoundReportAllInOneForm.CompoundOrder);
            Assert.Equal("Compound report all in one", windows[0]);
            // The ISTD has no ISTDCompoundID; the ordering takes it all the same, so the combined
            // workbook, added after it, is open, and the next windows tell of the stop at Mono's
            // Marshal call.
            Assert.True(excel.Workbooks.Count > 1);
            Assert.True(windows.Count > 1);
            Assert.Single(Answering(() => excel.PressRibbonControl("btnReportCompoundAllInOne"), Cancel));
            Assert.NotEmpty(Answering(() => excel.PressRibbonControl("btnReportSampleAllInOne")));
        }
    }
}
