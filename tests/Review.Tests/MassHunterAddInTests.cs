/*
 * Drives the MassHunter add-in from the host side. Host builds a MainForm, loads Review.dll by
 * path, initializes the add-in while answering its dialogs, and opens a copied batch. Tests then
 * click items of the Review menu and check what reaches the Excel side: the ReviewEx statics, the
 * DDE service ReviewMH with topic Selection, and the add-in's settings, which are read by
 * reflection. Each test calls Uninitialize at its end, and the first test shows that this takes
 * the DDE server down.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Agilent.MassSpectrometry.DataAnalysis.Quantitative.UIUtils2;
using Microsoft.Office.Interop.Excel;
using NDde;
using NDde.Client;
using Xunit;
using static Review.Tests.Support;

namespace Review.Tests {
    /// <summary>
    /// The MassHunter add-in as the host loads it, driving the Excel add-in.
    /// </summary>
    public class MassHunterAddInTests {
        /// <summary>
        /// The host's part: the main window with the batch open and the add-in loaded through
        /// IAddIn. On Mono ReviewMh's constructor stops at its Marshal call and says so in a
        /// message box.
        /// </summary>
        static (MainForm, IAddIn) Host(string batch) {
            var main = new MainForm();
            // The add-in is created by type name from the test output folder and cast to IAddIn,
            // as a host would see it.
            var addIn = (IAddIn) Assembly.LoadFrom(Path.Combine(Bin, "Review.dll")).CreateInstance("Review.MhAddIn");
            // Answering returns the captions of the modal windows it closed, so exactly one window
            // titled Review must appear during Initialize.
            Assert.Equal(new[] { "Review" }, Answering(() => addIn.Initialize(main)));
            // OpenBatch takes the batch folder and the file name. Two GetDirectoryName calls climb
            // from folder/QuantResults/Example.batch.bin up to folder.
            main._AppCommandContext.OpenBatch(Path.GetDirectoryName(Path.GetDirectoryName(batch)), Path.GetFileName(batch));
            return (main, addIn);
        }

        static ToolStripMenuItem Menu(Form main, string text) {
            // Single throws on zero matches or on more than one, so a missing or duplicated Review
            // menu fails the test.
            var review = main.MainMenuStrip.Items.OfType<ToolStripMenuItem>().Single(i => i.Text == "Review");
            return review.DropDownItems.OfType<ToolStripMenuItem>().Single(i => i.Text == text);
        }

        static object Settings(string name, object value = null) {
            // The Default instance of Review.Settings is looked up in ReviewMh's assembly, because
            // the test has no compile-time reference to it.
            var settings = typeof(ReviewMh).Assembly.GetType("Review.Settings").GetProperty("Default").GetValue(null);
            var property = settings.GetType().GetProperty(name);
            // A null value means read only, so this helper can never set a setting to null.
            if (value != null) property.SetValue(settings, value);
            return property.GetValue(settings);
        }

        [Fact]
        public void InitializeOpensExcelWithTheAddInAndAddsItsMenu() {
            var (main, addIn) = Host(CopyBatch());
            Assert.Equal("tabMHReview", ((_Application) ReviewEx.OXl).RibbonActiveTab);
            Assert.NotNull(Menu(main, "New workbook"));
            Assert.NotNull(Menu(main, "Open template"));
            Assert.Equal(Settings("LinkedNavigation"), Menu(main, "Linked navigation").Checked);
            Menu(main, "New workbook").PerformClick();
            // Connect succeeds only while the add-in serves DDE.
            using (var client = new DdeClient("ReviewMH", "Selection")) client.Connect();
            addIn.Uninitialize(main);
            // After Uninitialize the server is gone, so a new connection throws.
            Assert.Throws<DdeException>(() => new DdeClient("ReviewMH", "Selection").Connect());
        }

        [Fact]
        public void NewWorkbookSendsTheOpenBatchAndTheSelection() {
            var batch = CopyBatch();
            var (main, addIn) = Host(batch);
            // Selecting sample 3 and compound 2 before the click lets the test check that exactly
            // these IDs reach ReviewEx.
            main.Navigate(3, 2);
            Menu(main, "New workbook").PerformClick();
            Assert.Equal(batch, ReviewEx.BatchFile);
            Assert.Equal("Cal1.d", ReviewEx.FirstDataFileName);
            Assert.Equal(3, ReviewEx.SampleId);
            Assert.Equal(2, ReviewEx.CompoundId);
            addIn.Uninitialize(main);
        }

        [Fact]
        public void SelectingALinkedCellInExcelNavigatesMassHunterWhileLinked() {
            var (main, addIn) = Host(CopyBatch());
            Menu(main, "New workbook").PerformClick();
            var excel = (_Application) ReviewEx.OXl;
            excel.Workbooks.Add();
            // Rows 2 to 5 get sample IDs 1 to 4 in column B and compound 2 in column C; for
            // example, row 3 holds sample 2 and compound 2.
            for (var row = 2; row <= 5; row++) {
                excel.At("B" + row).Value = row - 1;
                excel.At("C" + row).Value = 2;
            }
            excel.At("B2:B5").Select();
            excel.PressRibbonControl("btnLinkSample");
            excel.At("C2:C5").Select();
            excel.PressRibbonControl("btnLinkCompound");
            var link = Menu(main, "Linked navigation");
            // The item starts checked or not depending on the saved setting, so it is clicked only
            // when it is off.
            if (!link.Checked) link.PerformClick();
            try {
                // E3 lies outside the linked columns, but its row points to B3 = 2 and C3 = 2.
                excel.At("E3").Select();
                Assert.True(Eventually(() => main.CurrentSampleId == 2 && main.CurrentCompoundId == 2));
                link.PerformClick();
                Assert.False(link.Checked);
                Assert.Equal(false, Settings("LinkedNavigation"));
                // Row 5 would mean sample 4. After a second with linking off, the sample must
                // still be 2.
                excel.At("E5").Select();
                Thread.Sleep(1000);
                Assert.Equal(2, main.CurrentSampleId);
            }
            finally {
                // Linking is turned back on so that the saved setting does not carry into later
                // tests.
                if (!link.Checked) link.PerformClick();
                addIn.Uninitialize(main);
            }
        }

        [Fact]
        public void OpenTemplateOpensTheWorkbookRemembersItAndPlacesExcel() {
            var (main, addIn) = Host(CopyBatch());
            var excel = (_Application) ReviewEx.OXl;
            var template = Path.Combine(Path.GetTempPath(), "ReviewTests", Path.GetRandomFileName() + ".xlsx");
            var wb = excel.Workbooks.Add();
            wb.SaveAs(template);
            wb.Close();
            Settings("DefaultWorkbook", template);
            // Moving Excel away first shows that Open template really places the window at
            // ReportPos.
            excel.Left = 500;
            Menu(main, "Open template").PerformClick();
            Assert.Equal(template, excel.ActiveWorkbook.FullName);
            Assert.Equal(template, Settings("DefaultWorkbook"));
            Assert.NotNull(ReviewEx.DataSet);
            // The window goes where it was kept and shows.
            Assert.Equal((double) ((System.Drawing.Point) Settings("ReportPos")).X, excel.Left);
            Assert.True(excel.Visible);
            addIn.Uninitialize(main);
        }
    }
}
