using System;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ExcelDna.Integration;
using Microsoft.Office.Interop.Excel;
using Xunit;
using static Review.Tests.Support;

namespace Review.Tests {
    /// <summary>
    /// The Excel add-in as Excel loads it: ribbon, commands, worksheet functions and reports.
    /// </summary>
    public class ExcelAddInTests {
        /// <summary>
        /// Gives the text a workbook name refers to, such as "=2" for a number or "=\"Cal1.d\"" for
        /// a string; Single fails the test when the name is missing or appears twice.
        /// </summary>
        static string NameValue(Workbook wb, string name) {
            return wb.Names.Cast<Name>().Single(n => n.Name == name).Value;
        }

        [Fact]
        public void RibbonLoadsItsTabAndImages() {
            var excel = Excel();
            Assert.Equal("tabMHReview", excel.RibbonActiveTab);
            // The count pins the ribbon's image set, so adding or dropping an image means changing
            // this 9.
            Assert.Equal(9, excel.RibbonImages.Count);
            Assert.All(excel.RibbonImages.Values, image => Assert.IsType<Bitmap>(image));
            Assert.NotNull(ReviewEx.ReviewRibbon);
        }

        [Fact]
        public void BatchChangeLoadsTheBatchAndWritesTheNames() {
            // Excel(batch, 2, 3) opens the copy with sample 2 and compound 3 current; as this
            // class's asserts read the test batch, samples 1 to 4 are Cal1.d, Cal2.d, QC1.d and
            // Sample1.d, and compounds 1 to 3 are Fluorobenzene, Benzene and Toluene.
            var batch = CopyBatch();
            var excel = Excel(batch, 2, 3);
            Assert.Equal(batch, ReviewEx.BatchFile);
            Assert.Equal("Cal1.d", ReviewEx.FirstDataFileName);
            // DataFileNames holds one sample id per data file, so its values are the four ids.
            Assert.Equal(new short[] { 1, 2, 3, 4 }, ReviewEx.DataSet.DataFileNames.Values.OrderBy(v => v));
            var wb = excel.ActiveWorkbook;
            Assert.Equal("=2", NameValue(wb, "SampleID"));
            Assert.Equal("=3", NameValue(wb, "CompoundID"));
            // The first data file name stays Cal1.d whatever sample is current, while
            // MH.DataFileName follows sample 2 to Cal2.d.
            Assert.Equal("=\"Cal1.d\"", NameValue(wb, "MH.FirstDataFileName"));
            Assert.Equal("=\"Cal2.d\"", NameValue(wb, "MH.DataFileName"));
            Assert.Equal("=\"Toluene\"", NameValue(wb, "MH.CompoundName"));
        }

        [Fact]
        public void SelectionChangeRewritesTheNamesAndTheFieldCatalogue() {
            var excel = Excel(CopyBatch(), 2, 3);
            // Sample 4 and compound 2 are Sample1.d and Benzene, and both the names and the field
            // catalogue follow the new selection.
            excel.Run("MH.OnSelectionChanged", (short) 4, (short) 2);
            var wb = excel.ActiveWorkbook;
            Assert.Equal(4, ReviewEx.SampleId);
            Assert.Equal("=\"Sample1.d\"", NameValue(wb, "MH.DataFileName"));
            Assert.Equal("=\"Benzene\"", NameValue(wb, "MH.CompoundName"));
            // Fds holds a Fields table whose rows are picked by Table and Field and carry the
            // current selection's Value.
            var fields = ReviewEx.DataSet.Fds.Tables["Fields"];
            Assert.Equal("Sample 1", fields.Select("Table='Batch' AND Field='SampleName'").Single()["Value"]);
            Assert.Equal("Benzene", fields.Select("Table='TargetCompound' AND Field='CompoundName'").Single()["Value"]);
            // -1 clears the selection.
            excel.Run("MH.OnSelectionChanged", (short) -1, (short) -1);
            // Clearing leaves the name in place with an empty string rather than removing it.
            Assert.Equal("=\"\"", NameValue(wb, "MH.DataFileName"));
        }

        [Fact]
        public void WorksheetFunctionsServeTheBatch() {
            var excel = Excel(CopyBatch(), 1, 2);
            // A sample is given by its data file name or by its id: Cal2.d and 3 pick samples 2
            // and 3.
            Assert.Equal("Cal L2", excel.Evaluate("=MH.Batch(\"SampleName\",\"Cal2.d\")"));
            Assert.Equal("QC", excel.Evaluate("=MH.Batch(\"SampleType\",3)"));
            Assert.Equal("Benzene", excel.Evaluate("=MH.TargetCompound(\"CompoundName\",\"QC1.d\",2)"));
            // A compound is given by id or by name; I. reads the field of the compound's ISTD, P.
            // its peak 1, and IP. the ISTD's peak 1, which for Toluene is compound 1's peak.
            Assert.Equal("Fluorobenzene", excel.Evaluate("=MH.TargetCompound(\"I.CompoundName\",\"QC1.d\",\"Benzene\")"));
            var peak = ReviewEx.DataSet.Ds.Tables["Peak"].Select("SampleID=3 AND CompoundID=2 AND PeakID=1").Single();
            Assert.Equal(peak["FinalConcentration"], excel.Evaluate("=MH.TargetCompound(\"P.FinalConcentration\",\"QC1.d\",\"Benzene\")"));
            var istd = ReviewEx.DataSet.Ds.Tables["Peak"].Select("SampleID=3 AND CompoundID=1 AND PeakID=1").Single();
            Assert.Equal(istd["TargetResponse"], excel.Evaluate("=MH.TargetCompound(\"IP.TargetResponse\",\"QC1.d\",\"Toluene\")"));
            Assert.Equal(20.0, excel.Evaluate("=MH.TargetCompound(\"Q2.Uncertainty\",\"QC1.d\",\"Benzene\")"));
            // Numbers come back as doubles, as Excel keeps them, so level id 2 is 2.0.
            Assert.Equal(2.0, excel.Evaluate("=MH.LevelIDByName(\"L2\")"));
            // Match takes the table, the field to return, the field to sort by, and optionally a
            // field with values split on |; sorted by AcqDateTime, the Calibration and QC files
            // come out Cal1.d, Cal2.d, QC1.d, and Cast reads the two-dimensional result row by
            // row.
            var files = (object[,]) excel.Evaluate("=MH.Match(\"Batch\",\"DataFileName\",\"AcqDateTime\",\"SampleType\",\"Calibration|QC\")");
            Assert.Equal(new object[] { "Cal1.d", "Cal2.d", "QC1.d" }, files.Cast<object>());
            // With true the same sort runs from the latest AcqDateTime down and, with no filter,
            // covers all four files.
            Assert.Equal(new object[] { "Sample1.d", "QC1.d", "Cal2.d", "Cal1.d" }, ReviewEx.Match(true, "Batch", "DataFileName", "AcqDateTime").Cast<object>());
            // What the batch does not hold is an error value.
            Assert.Equal(ExcelError.ExcelErrorNA, excel.Evaluate("=MH.Batch(\"SampleName\",\"Nothing.d\")"));
            Assert.Equal(ExcelError.ExcelErrorNA, excel.Evaluate("=MH.Batch(\"NoSuchField\",1)"));
            Assert.Equal(ExcelError.ExcelErrorNA, excel.Evaluate("=MH.LevelIDByName(\"L9\")"));
            Assert.Equal(ExcelError.ExcelErrorNA, excel.Evaluate("=MH.Match(\"Batch\",\"DataFileName\",\"AcqDateTime\",\"SampleType\",\"Blank\")"));
        }

        [Fact]
        public void HideFunctionsMarkWhatTheyTest() {
            var excel = Excel();
            Assert.Equal("HIDE", excel.Run("MH.HideIfBlank", ""));
            Assert.Equal("", excel.Run("MH.HideIfBlank", "x"));
            Assert.Equal("HIDE", excel.Run("MH.HideIfFalse", false));
            Assert.Equal("", excel.Run("MH.HideIfFalse", true));
            Assert.Equal("HIDE", excel.Run("MH.HideIfError", ExcelError.ExcelErrorNA));
            Assert.Equal("", excel.Run("MH.HideIfError", 1.0));
            // A range counts when each of its cells does.
            Assert.Equal("", excel.Run("MH.HideIfBlank", new object[,] { { "", "x" } }));
            Assert.Equal("HIDE", excel.Run("MH.HideIfBlank", new object[,] { { "", "" } }));
            // Excel's empty cells count as blank just as empty strings do.
            Assert.Equal("HIDE", excel.Run("MH.HideIfBlank", new object[,] { { ExcelEmpty.Value, ExcelEmpty.Value } }));
        }

        [Fact]
        public void BatchLoadComputesQualifiersCurvesAndOverRange() {
            var excel = Excel(CopyBatch(), 4, 2);
            // y = 2.5 * x + 0.1 gives the curve's coefficients.
            Assert.Equal(0.0, excel.Evaluate("=MH.TargetCompound(\"CurveA\",1,\"Benzene\")"));
            Assert.Equal(2.5, excel.Evaluate("=MH.TargetCompound(\"CurveB\",1,\"Benzene\")"));
            Assert.Equal(0.1, excel.Evaluate("=MH.TargetCompound(\"CurveC\",1,\"Benzene\")"));
            // A missing concentration beyond the calibration range counts as over range.
            Assert.Equal(double.PositiveInfinity, excel.Evaluate("=MH.TargetCompound(\"P.FinalConcentration\",\"Sample1.d\",\"Toluene\")"));
            // The ratio of each qualifier on a peak other than the primary one is computed and judged.
            var ds = ReviewEx.DataSet.Ds;
            var qualifier = ds.Tables["PeakQualifier"].Select("SampleID=4 AND CompoundID=2 AND PeakID=2 AND QualifierID=0").Single();
            var peak = ds.Tables["Peak"].Select("SampleID=4 AND CompoundID=2 AND PeakID=2").Single();
            // The ratio is the qualifier's area over the peak's area in percent, compared to six
            // decimal places; areas 30 and 120, for example, would give 25.
            Assert.Equal((double) qualifier["Area"] / (double) peak["Area"] * 100, (double) qualifier["QualifierResponseRatio"], 6);
            Assert.False(qualifier.IsNull("OutlierQualifierOutOfLimits"));
            var second = ds.Tables["PeakQualifier"].Select("SampleID=4 AND CompoundID=2 AND PeakID=2 AND QualifierID=1").Single();
            Assert.Equal((double) second["Area"] / (double) peak["Area"] * 100, (double) second["QualifierResponseRatio"], 6);
            // A compound is qualified when no qualifier of its first peak is out of limits.
            Assert.Equal(true, excel.Evaluate("=MH.TargetCompound(\"P.Qualified\",\"QC1.d\",\"Benzene\")"));
            Assert.Equal(false, excel.Evaluate("=MH.TargetCompound(\"P.Qualified\",\"QC1.d\",\"Toluene\")"));
        }

        [Fact]
        public void BatchLoadTellsWhatItCannotLoad() {
            var excel = Excel();
            // The folder does not exist; the load raises one dialog and no exception reaches the
            // test.
            var missing = Path.Combine(Path.GetTempPath(), "ReviewTests", "Missing", "QuantResults", "Missing.batch.bin");
            Assert.Equal(new[] { "Review for MassHunter" }, Answering(() => excel.Run("MH.OnBatchFileChanged", missing, (short) 1, (short) 2)));
            // A step of the batch's extension that fails leaves the rest undone, which is told.
            var noArea = CopyBatch((ds, folder) => ds.Tables["PeakQualifier"].Select("SampleID=4 AND CompoundID=2 AND PeakID=2 AND QualifierID=0").Single()["Area"] = DBNull.Value);
            Assert.Equal(new[] { "Review for MassHunter" }, Answering(() => excel.Run("MH.OnBatchFileChanged", noArea, (short) 1, (short) 2)));
            // Fds stays null, so building the field catalogue is among the steps left undone.
            Assert.Null(ReviewEx.DataSet.Fds);
            // A curve formula that cannot be read is only logged, at the frame that threw it, and
            // its curve stays 0.
            var noEquals = CopyBatch((ds, folder) => ds.Tables["TargetCompound"].Select("CompoundID=3").Single(r => (short) r["SampleID"] == 1)["CurveFitFormula"] = "1.8*x+0.05");
            // Only Toluene's formula in sample 1 loses its "y =", and the empty list shows that no
            // dialog was raised.
            Assert.Empty(Answering(() => excel.Run("MH.OnBatchFileChanged", noEquals, (short) 1, (short) 2)));
            Assert.NotNull(ReviewEx.DataSet.Fds);
            Assert.Equal(0.0, excel.Evaluate("=MH.TargetCompound(\"CurveB\",1,\"Toluene\")"));
            // Each compound's curve is read on its own, so Benzene's formula still gives 2.5.
            Assert.Equal(2.5, excel.Evaluate("=MH.TargetCompound(\"CurveB\",1,\"Benzene\")"));
        }

        [Fact]
        public void UnlicensedInstrumentOnRecentDataBlocksTheFunctions() {
            // A fresh serial on each run, so the Contains check below passes only on a line this
            // run wrote.
            var serial = "US" + Guid.NewGuid().ToString("N").Substring(0, 8);
            var batch = CopyBatch((ds, folder) => {
                // Dating every sample now makes the data recent, which turns an unlicensed serial
                // from listed into blocking; the next test keeps the stored dates.
                foreach (DataRow row in ds.Tables["Batch"].Rows) row["AcqDateTime"] = DateTime.Now;
                var devices = Path.Combine(folder, "Cal1.d", "AcqData");
                Directory.CreateDirectory(devices);
                File.WriteAllText(Path.Combine(devices, "Devices.xml"), $"<Devices><Device><Name>Q-TOF</Name><SerialNumber>{serial}</SerialNumber></Device></Devices>");
            });
            try {
                ApplicationClass excel = null;
                // Excel is built inside Answering because the license dialog appears during the
                // batch load.
                var messages = Answering(() => excel = Excel(batch, 1, 2));
                Assert.Single(messages);
                Assert.True(LicenseForm.BlockUsage);
                Assert.Equal(ExcelError.ExcelErrorNA, excel.Evaluate("=MH.Batch(\"SampleName\",\"Cal2.d\")"));
                // While blocked, Match gives null rather than an array.
                Assert.Null(ReviewEx.Match(false, "Batch", "DataFileName", "AcqDateTime"));
                Assert.Contains(serial, File.ReadAllLines(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Review", "withoutlicense.txt")));
            }
            finally {
                // BlockUsage and the license form outlive this test, so without this reset every
                // later test would find the functions blocked.
                LicenseForm.BlockUsage = false;
                LicenseForm.GetInstance().Hide();
            }
        }

        [Fact]
        public void UnlicensedInstrumentsOnOldDataAreListedNotBlocked() {
            // The serial comes from PRE_POST.INI, or else from the acquisition method's instrument
            // configuration.
            var sources = new[] {
                ("PRE_POST.INI", "[x]\nSerial_N=US99999991\n", "US99999991"),
                (Path.Combine("ACQ.M", "RapidControl.InstrumentConfig.xml"), "<c>&lt;strSerialNumber&gt;SG99999992&lt;/strSerialNumber&gt;</c>", "SG99999992")
            };
            // Each source goes into Cal1.d of its own copy; the XML source holds the tag as
            // escaped text inside <c>, so the serial has to be found in that text, not as an
            // element.
            foreach (var (file, text, serial) in sources) {
                var batch = CopyBatch((ds, folder) => {
                    var path = Path.Combine(folder, "Cal1.d", file);
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    File.WriteAllText(path, text);
                });
                // With the stored acquisition dates there is no dialog and no block, yet the
                // serial is still listed.
                Assert.Empty(Answering(() => Excel(batch, 1, 2)));
                Assert.False(LicenseForm.BlockUsage);
                Assert.Contains(serial, File.ReadAllLines(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Review", "withoutlicense.txt")));
            }
        }

        [Fact]
        public void ShowLicenseOpensTheLicenseForm() {
            var excel = Excel();
            excel.PressRibbonControl("btnLicense");
            Assert.True(LicenseForm.GetInstance().Visible);
            // Hidden again so that later tests start without the form shown.
            LicenseForm.GetInstance().Hide();
        }

        [Fact]
        public void HideCommandsMarkHeadersThatReportsActOn() {
            var excel = Excel(CopyBatch(), 1, 2);
            var ws = excel.Sheet();
            // B7 holds a value on an unmarked row, to follow where it goes after
            // DeleteHiddenCells.
            excel.At("B7").Value = "kept";
            excel.At("B5:C6").Select();
            // btnHide writes HIDE into column A of each selected row, here rows 5 and 6.
            excel.PressRibbonControl("btnHide");
            Assert.Equal("HIDE", excel.At("A5").Value);
            Assert.Equal("HIDE", excel.At("A6").Value);
            excel.At("D9:E9").Select();
            // The conditional commands write a formula over the selection into column A of its
            // row; the whole-column selection F:F gets its formula in F1 instead.
            excel.PressRibbonControl("btnHideIfBlank");
            Assert.Equal("=MH.HideIfBlank(D9:E9)", excel.At("A9").Formula);
            excel.At("F:F").Select();
            excel.PressRibbonControl("btnHideIfError");
            Assert.StartsWith("=MH.HideIfError(", (string) excel.At("F1").Formula);
            excel.At("G10").Select();
            excel.PressRibbonControl("btnHideIfFalse");
            Assert.Equal("=MH.HideIfFalse(G10)", excel.At("A10").Formula);

            var wb = excel.ActiveWorkbook;
            // Row 5 carries HIDE and is hidden; row 7 carries no mark and stays shown.
            ReviewEx.HideColumnsAndRows(wb, true);
            Assert.True((bool) excel.At("A5").EntireRow.Hidden);
            Assert.False((bool) excel.At("A7").EntireRow.Hidden);
            ReviewEx.ShowColumnsAndRows(wb, true);
            Assert.False((bool) excel.At("A5").EntireRow.Hidden);
            excel.At("A12").EntireRow.Hidden = true;
            // Rows 5 and 6, marked HIDE though shown again, are removed, so "kept" moves from B7
            // to B5 and the row-9 formula to A7.
            ReviewEx.DeleteHiddenCells(ws);
            Assert.Equal("kept", excel.At("B5").Value);
            Assert.Equal("=MH.HideIfBlank(D9:E9)", excel.At("A7").Formula);
        }

        [Fact]
        public void LinkCommandsNameTheSelection() {
            var excel = Excel();
            excel.At("B2:B5").Select();
            excel.PressRibbonControl("btnLinkSample");
            excel.At("C2:C5").Select();
            excel.PressRibbonControl("btnLinkCompound");
            // Both names refer to their selections with absolute addresses on Sheet1.
            Assert.Equal("=Sheet1!$B$2:$B$5", NameValue(excel.ActiveWorkbook, "SampleIDs"));
            Assert.Equal("=Sheet1!$C$2:$C$5", NameValue(excel.ActiveWorkbook, "CompoundIDs"));
        }

        [Fact]
        public void InsertCommandsWriteTheStarterTables() {
            var excel = Excel(CopyBatch(), 1, 2);
            // Past column Z too, a row's field keeps its column fixed and its row relative.
            excel.At("AA1").Select();
            excel.PressRibbonControl("btnInsertSampleHeader");
            Assert.Equal("DataFileName", excel.At("AA1").Value);
            Assert.Equal("=MH.DataFileName", excel.At("AC1").Formula);
            // AC2 reads the row's field from AA2 with $AA2 and the sample from the header formula
            // with $AC$1; AC is two columns right of the selected AA1.
            Assert.Equal("=MH.Batch($AA2,$AC$1)", excel.At("AC2").Formula);

            // The accuracy formulas read their field from the P.Accuracy cell, whatever the
            // selection's size.
            excel.At("A20:B21").Select();
            excel.PressRibbonControl("btnInsertLevelTable");
            Assert.Equal("=Transpose(MH.Match(\"Batch\",\"DataFileName\",\"AcqDateTime\",\"SampleType\",\"Calibration|QC\"))", excel.At("D20").FormulaArray);
            // Transposed, the three Calibration and QC files run across D20:F20, three columns
            // right of the selection's first cell A20.
            Assert.Equal("$D$20:$F$20", excel.At("D20").CurrentArray.get_Address(true, true, XlReferenceStyle.xlA1));
            Assert.Equal("Benzene", excel.At("C26").Value);
            // Compound rows start at row 26 with Benzene; each formula joins the field cell A20,
            // the file header in row 20 and the compound in column C.
            Assert.Equal("=MH.TargetCompound($A$20,D$20,$C26)", excel.At("D26").Formula);

            excel.At("A40").Select();
            excel.PressRibbonControl("btnInsertMatrixTable");
            Assert.Equal("P.FinalConcentration", excel.At("A40").Value);
            Assert.Equal(new object[] { "Benzene", "Fluorobenzene", "Toluene" }, new[] { "E42", "F42", "G42" }.Select(a => excel.At(a).Value));
            // The matrix puts the field in A40, the compounds in name order across row 42 from E,
            // and the four files down A43:A46.
            Assert.Equal("$A$43:$A$46", excel.At("A43").CurrentArray.get_Address(true, true, XlReferenceStyle.xlA1));

            excel.At("J1").Select();
            excel.PressRibbonControl("btnInsertCompoundHeader");
            Assert.Equal("=MH.CompoundName", excel.At("L1").Formula);

            excel.At("J60").Select();
            excel.PressRibbonControl("btnInsertSampleTable");
            Assert.Equal("=MH.CompoundName", excel.At("L60").Formula);
            // K67 lists the files sorted by AcqDateTime, with no filter.
            Assert.Equal("=MH.Match(\"Batch\",\"DataFileName\",\"AcqDateTime\")", excel.At("K67").FormulaArray);

            excel.At("J100").Select();
            excel.PressRibbonControl("btnInsertCompoundTable");
            Assert.Equal("=MH.DataFileName", excel.At("L100").Formula);
            Assert.Equal("Benzene", excel.At("K109").Value);
        }

        [Fact]
        public void ArrayCommandsFitAndSelectTheArray() {
            var excel = Excel(CopyBatch(), 1, 2);
            // The array starts two rows high though Match returns four files.
            excel.At("D1:D2").FormulaArray = "=MH.Match(\"Batch\",\"DataFileName\",\"AcqDateTime\")";
            excel.At("D1").Select();
            excel.PressRibbonControl("btnArrayFitData");
            // Fit data resizes the array to the four rows of its result.
            Assert.Equal("$D$1:$D$4", excel.At("D1").CurrentArray.get_Address(true, true, XlReferenceStyle.xlA1));
            excel.At("D1:D6").Select();
            excel.PressRibbonControl("btnArrayFitSelection");
            // Fit selection takes the six selected rows, beyond the data's four.
            Assert.Equal("$D$1:$D$6", excel.At("D6").CurrentArray.get_Address(true, true, XlReferenceStyle.xlA1));
            excel.At("D3").Select();
            excel.PressRibbonControl("btnArraySelect");
            // From a single cell of the array, the command selects the whole D1:D6.
            Assert.Equal("$D$1:$D$6", excel.Selection.get_Address(true, true, XlReferenceStyle.xlA1));
        }

        [Fact]
        public void DesignModeSwitchesTheWorkbookProtectionWithThePassword() {
            var excel = Excel();
            var wb = excel.ActiveWorkbook;
            // A new workbook starts in design mode.
            Assert.True(ReviewEx.ReviewRibbon.MhGetDesignMode(null));
            // Cancelling the password prompt raises one window and leaves the structure
            // unprotected.
            Assert.Single(Answering(() => excel.PressRibbonControl("tglDesignMode"), Cancel));
            Assert.False(wb.ProtectStructure);
            // The password Review protects the structure and ends design mode, after which writing
            // a cell throws.
            Answering(() => excel.PressRibbonControl("tglDesignMode"), Type("Review"));
            Assert.True(wb.ProtectStructure);
            Assert.False(ReviewEx.ReviewRibbon.MhGetDesignMode(null));
            Assert.ThrowsAny<Exception>(() => excel.At("A1").Value = 1);
            // A wrong password changes nothing.
            var windows = Answering(() => excel.PressRibbonControl("tglDesignMode"), Type("wrong"));
            // A wrong password raises two windows, one more than the prompt alone.
            Assert.Equal(2, windows.Count);
            Assert.True(wb.ProtectStructure);
            // The report copies unprotect with the add-in's own call.
            ReviewEx.Unprotect(wb);
            // Unprotect runs without any prompt.
            Assert.False(wb.ProtectStructure);
            excel.At("A1").Value = 1;
        }

        [Fact]
        public void FieldBrowserCommandWritesTheCatalogueAndStartsTheBrowser() {
            var excel = Excel(CopyBatch(), 4, 2);
            var catalogue = Path.Combine(Path.GetTempPath(), "ReviewFields.xml");
            // Deleted first, so the file read below can only be the one this press wrote.
            File.Delete(catalogue);
            excel.PressRibbonControl("btnFieldBrowser");
            var fields = new DataSet();
            fields.ReadXml(catalogue);
            Assert.Equal("Sample 1", fields.Tables["Fields"].Select("Table='Batch' AND Field='SampleName'").Single()["Value"]);
            // The browser starts as a separate program, so the check is retried until EndPrograms
            // reports at least one FieldBrowser.exe.
            Assert.True(Eventually(() => EndPrograms("FieldBrowser.exe") > 0));
        }

        [Fact]
        public void MissingCompoundsGoToTheClipboard() {
            var excel = Excel(CopyBatch(), 1, 2);
            excel.At("C3").Value = "Benzene";
            excel.PressRibbonControl("btnMissingCompounds");
            // C3 names Benzene, so the batch's other two compounds are copied in name order,
            // joined by CRLF with no trailing line break.
            Assert.Equal("Fluorobenzene\r\nToluene", Clipboard.GetText());
        }
    }
}
