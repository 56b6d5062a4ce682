/*
 * Builds a concentration matrix at the active selection, with one row per matched batch sample and
 * one column per compound, each cell an MH.TargetCompound formula for the final-concentration
 * field. Row two holds field names; row three holds titles and compound names. The field cell
 * written at the top left is the absolute anchor for every compound formula.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.Interop.Excel;

namespace Review.Starter {
    public class StarterMatrixTable {

        // In ReviewEx, with a selection on a sample worksheet...
        public static void Insert(ReviewDataSet dataset, Microsoft.Office.Interop.Excel.Application oXl) {

            Range selection = oXl.Selection as Range;
            if (selection == null)
                return;

            // The order of these items sets columns one to four; the first, DataFileName, is
            // filled by the array formula below, not row by row.
            List<CellItem> sampleCell = new List<CellItem>{
                new CellItem("DataFileName", "File"),
                new CellItem("SampleName", "Sample"),
                new CellItem("SampleType", "Type"),
                new CellItem("AcqDateTime", "Acquired", "yyyy-mm-dd HH:mm")
            };

            // MAIN MATRIX

            var target = selection.Cell(1, 1);
            target.SetFormula(1, 1, "P.FinalConcentration");

            // DATA FIELDS 
            var row = 2;
            var col = 1;

            foreach (var item in sampleCell) {
                item.WriteField(selection, row, col);
                item.WriteTitle(selection, row + 1, col);
                col++;
            }

            var names = dataset.CompoundNames.OrderBy(cp => cp.Key)
                                             .ToArray();

            foreach (var pair in names) {
                selection.SetFormula(row + 1, col, pair.Key);
                col++;
            }


            // DATA
            row += 2;
            col = 1;
            var data = ReviewEx.Match(false, "Batch", "DataFileName", "AcqDateTime") as object[,];
            if (data != null) {
                // Column one, from row four, gets a single array formula spanning one row per
                // match; it reads the field cell in row two, column one.
                selection.Cell(row, col).Resize(data.GetLength(0), 1).FormulaArray = ("=MH.Match('Batch'," + selection.Cell(2, col).Address(false, true) + ",'AcqDateTime')").Replace('\'', '"');

                for (int i = 0; i < data.GetLength(0); i++) {
                    col = 1;
                    foreach (var item in sampleCell) {
                        // Column one is skipped because the array formula already holds the file
                        // name each row refers to.
                        if (col > 1)
                            item.WriteFormula(selection, row, col, String.Format("=MH.Batch({0},{1})", selection.Cell(2, col).Address(false, true), selection.Cell(row, 1).Address(true, false)));
                        col++;
                    }

                    // Compound columns start at five; with two compounds and three samples, rows
                    // four to six get formulas in columns five and six.
                    for (int j = 0; j < dataset.CompoundNames.Count; j++) {
                        selection.SetFormula(row, col,
                            String.Format("=MH.TargetCompound({0},{1},{2})", target.Address(true, true), selection.Cell(row, 1).Address(true, false), selection.Cell(3, col).Address(false, true)),
                            "", "", XlHAlign.xlHAlignRight
                        );
                        col++;
                    }
                    row++;

                }
            }

        }
    }
}
