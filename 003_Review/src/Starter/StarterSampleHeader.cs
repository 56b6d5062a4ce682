/*
 * Writes a sample header block at the active selection; for each of six fields, column one holds
 * the field name, column two its title and column three a formula.
 */
using System;
using System.Collections.Generic;
using Microsoft.Office.Interop.Excel;

namespace Review.Starter {
    public static class StarterSampleHeader {

        // In ReviewEx, with a selection on a sample worksheet...
        // Run this against a selection in the upper left corner of a range
        public static void Insert(ReviewDataSet dataset, Microsoft.Office.Interop.Excel.Application oXl) {

            Range selection = oXl.Selection as Range;
            if (selection == null)
                return;

            var sampleCell = new List<CellItem>();
            sampleCell.Add(new CellItem("DataFileName", "Sample"));
            sampleCell.Add(new CellItem("SampleName", "Sample"));
            sampleCell.Add(new CellItem("SampleType", "Type"));
            sampleCell.Add(new CellItem("SampleInformation", "Info"));
            sampleCell.Add(new CellItem("AcqDateTime", "Acquired", "yyyy-mm-dd HH:mm"));
            sampleCell.Add(new CellItem("AcqMethodFileName", "Method"));

            // SAMPLE DATA 
            var row = 1;

            // Taken before the loop so every later row points at the same cell.
            var refFile = selection.Cell(row, 3).Address(true, true);
            foreach (var item in sampleCell) {
                item.WriteField(selection, row, 1);
                item.WriteTitle(selection, row, 2);
                // Row one shows the current data file; rows two to six ask MH.Batch for their
                // field from that file through the absolute reference to row one, column three.
                item.WriteFormula(selection, row, 3, row == 1
                        ? "=MH.DataFileName"
                        : "=MH.Batch(" + selection.Cell(row, 1).Address(true, false) + "," + refFile + ")");
                row++;
            }

        }
    }
}
