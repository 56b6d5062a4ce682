/*
 * Builds a level-accuracy table of Excel formulas at the active selection. Columns one to three
 * hold field names, labels and the compound names in key order. From column four on, each matched
 * calibration or QC sample gets a column whose formulas read its details and each compound's
 * accuracy through MH worksheet functions. The cells written for the P.Accuracy and LevelID fields
 * are kept, since later formulas take their addresses from them.
 */
using System;
using System.Linq;
using Microsoft.Office.Interop.Excel;

namespace Review.Starter {
    public static class StarterLevelTable {

        // In ReviewEx, with a selection on a sample worksheet...
        public static void Insert(ReviewDataSet dataset, Microsoft.Office.Interop.Excel.Application oXl) {

            // Returns without writing anything when the selection is not a cell range.
            Range selection = oXl.Selection as Range;
            if (selection == null)
                return;

            string f;
            int col = 1;
            int row = 1;

            // Column one, rows one to six, holds the field names that formulas in later columns
            // read by reference; xLevelAccuracy marks row one and xLevelID row five.
            var xLevelAccuracy = selection.SetFormula(row++, col, "P.Accuracy", "", "", XlHAlign.xlHAlignLeft);
            selection.SetFormula(row++, col, "SampleName", "", "", XlHAlign.xlHAlignLeft);
            selection.SetFormula(row++, col, "SampleType", "", "", XlHAlign.xlHAlignLeft);
            selection.SetFormula(row++, col, "AcqDateTime", "", "", XlHAlign.xlHAlignLeft);
            var xLevelID = selection.SetFormula(row++, col, "LevelID", "", "", XlHAlign.xlHAlignLeft);
            selection.SetFormula(row, col, "LevelName", "", "", XlHAlign.xlHAlignLeft);
            col++;
            row = 1;

            selection.SetFormula(row++, col, "", "", "", XlHAlign.xlHAlignLeft);
            selection.SetFormula(row++, col, "Accuracy", "BOLD", "", XlHAlign.xlHAlignLeft);
            selection.SetFormula(row++, col, "", "", "", XlHAlign.xlHAlignLeft);
            selection.SetFormula(row++, col, "", "", "", XlHAlign.xlHAlignLeft);
            selection.SetFormula(row++, col, "CompoundType", "", "", XlHAlign.xlHAlignLeft);
            selection.SetFormula(row, col, "", "", "", XlHAlign.xlHAlignLeft);
            col++;
            row = 1;

            selection.SetFormula(row++, col, "DataFileName", "", "", XlHAlign.xlHAlignLeft);
            selection.SetFormula(row++, col, "Sample", "BOLD", "", XlHAlign.xlHAlignRight);
            selection.SetFormula(row++, col, "Type", "BOLD", "", XlHAlign.xlHAlignRight);
            selection.SetFormula(row++, col, "Acquired", "BOLD", "", XlHAlign.xlHAlignRight);
            selection.SetFormula(row++, col, "CompoundName", "", "", XlHAlign.xlHAlignLeft);
            selection.SetFormula(row++, col, "Level", "BOLD", "", XlHAlign.xlHAlignRight);
            // Sorting by key fixes the row order; the first compound lands on row seven, just
            // after the six header rows.
            var names = dataset.CompoundNames.OrderBy(kv => kv.Key)
                                             .ToArray();


            foreach (var pair in names) {
                col = 1;
                var xCompoundName = selection.SetFormula(row, col + 2, pair.Key, "", "", XlHAlign.xlHAlignLeft);
                col++;
                // MH.TargetCompound($N$6,MH.FirstDataFileName,G1086)
                f = String.Format("=MH.TargetCompound({0},{1},{2})", xLevelID.Cell(1, col).Address(true, false), "MH.FirstDataFileName", xCompoundName.Address(false, true));
                selection.SetFormula(row, col, f, "", "", XlHAlign.xlHAlignLeft);
                row++;
            }

            row = 1;
            col = 4;
            var data = ReviewEx.Match(false, "Batch", "DataFileName", "AcqDateTime", "SampleType", "Calibration|QC") as object[,];
            if (data != null) {
                // Writes the transposed match as an array formula along row one from column four;
                // single quotes become double quotes so the C# string needs no escaped quotes.
                selection.Cell(row, col).Resize(1, data.Length).FormulaArray = "=Transpose(MH.Match('Batch','DataFileName','AcqDateTime','SampleType','Calibration|QC'))".Replace('\'', '"');

                for (int i = 0; i < data.GetLength(0); i++) {
                    // Each sample column restarts at row two; rows two to four read the sample
                    // name, type and acquisition time for the file that row one of this column
                    // holds.
                    row = 2;
                    f = String.Format("=MH.Batch({0},{1})", xLevelAccuracy.Cell(row, 1).Address(true, false), selection.Cell(1, col).Address(false, true));
                    selection.SetFormula(row, col, f, "", "", XlHAlign.xlHAlignLeft);
                    row++;
                    f = String.Format("=MH.Batch({0},{1})", xLevelAccuracy.Cell(row, 1).Address(true, false), selection.Cell(1, col).Address(false, true));
                    selection.SetFormula(row, col, f, "", "", XlHAlign.xlHAlignLeft);
                    row++;
                    f = String.Format("=MH.Batch({0},{1})", xLevelAccuracy.Cell(row, 1).Address(true, false), selection.Cell(1, col).Address(false, true));
                    selection.SetFormula(row, col, f, "", "yyyy-mm-dd HH:mm", XlHAlign.xlHAlignLeft);
                    row++;
                    // Row five finds the level ID from the level name that the row-six formula
                    // below fetches; with row at five, row + 1 points at row six of this same
                    // column.
                    f = String.Format("=MH.LevelIDByName({0})", xLevelAccuracy.Cell(row + 1, col).Address(true, false));
                    selection.SetFormula(row, col, f, "", "", XlHAlign.xlHAlignRight);
                    row++;
                    f = String.Format("=MH.Batch({0},{1})", xLevelAccuracy.Cell(row, 1).Address(true, false), selection.Cell(1, col).Address(false, true));
                    selection.SetFormula(row, col, f, "BOLD", "", XlHAlign.xlHAlignRight);
                    row++;

                    // One accuracy cell per compound; the formula reads the field from the
                    // P.Accuracy cell and the compound name from column three of the same row.
                    for (int j = 0; j < names.Count(); j++) {
                        selection.SetFormula(row, col, f, "", "", XlHAlign.xlHAlignLeft);
                        f = String.Format("=MH.TargetCompound({0},{1},{2})", xLevelAccuracy.Address(true, true), selection.Cell(1, col).Address(false, true), selection.Cell(row, 3).Address(true, false));
                        selection.SetFormula(row, col, f, "", "0", XlHAlign.xlHAlignRight);
                        row++;
                    }

                    col++;
                }

            }
        }
    }
}
