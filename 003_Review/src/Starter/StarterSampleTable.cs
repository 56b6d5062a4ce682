/*
 * Writes a compound header block and, below it, a per-sample results table at the active
 * selection, all as MH worksheet formulas. The header block reads compound details from the first
 * data file. The table has one row per matched batch sample and one column per field, fetching
 * sample fields with MH.Batch and compound results with MH.TargetCompound.
 */
using System;
using System.Collections.Generic;
using Microsoft.Office.Interop.Excel;

namespace Review.Starter {
    public static class StarterSampleTable {

        // In ReviewEx, with a selection on a sample worksheet...
        public static void Insert(ReviewDataSet dataset, Microsoft.Office.Interop.Excel.Application oXl) {

            Range selection = oXl.Selection as Range;
            if (selection == null)
                return;

            var compoundCell = new List<CellItem>();
            compoundCell.Add(new CellItem("CompoundName", "Compound"));
            compoundCell.Add(new CellItem("CompoundGroup", "Group"));
            compoundCell.Add(new CellItem("CompoundType", "Type", "yyyy-mm-dd HH:mm"));
            compoundCell.Add(new CellItem("I.CompoundName", "ISTD"));

            // COMPOUND DATA 
            var row = 1;

            // Row one, column three shows the current compound; rows two to four look their field
            // up for that compound through this absolute reference.
            var refCompound = selection.Cell(row, 3).Address(true, true);
            foreach (var item in compoundCell) {
                item.WriteField(selection, row, 1);
                item.WriteTitle(selection, row, 2);
                item.WriteFormula(selection, row, 3, row == 1
                        ? "=MH.CompoundName"
                        : "=MH.TargetCompound(" + selection.Cell(row, 1).Address(true, false) + ",MH.FirstDataFileName," + refCompound + ")");
                row++;
            }


            // MAIN SAMPLE TABLE
            selection = selection.Cell(row + 1, 2);


            List<CellItem> sampleCell = new List<CellItem>();
            sampleCell.Add(new CellItem("DataFileName", "File"));
            sampleCell.Add(new CellItem("SampleType", "Type"));
            sampleCell.Add(new CellItem("SampleName", "Sample"));
            sampleCell.Add(new CellItem("AcqDateTime", "Acquired", "yyyy-mm-dd HH:mm"));
            sampleCell.Add(new CellItem("RetentionTime", "ExpRT", "0.00", XlHAlign.xlHAlignRight));
            sampleCell.Add(new CellItem("P.RetentionTime", "ActRT", "0.00", XlHAlign.xlHAlignRight));
            sampleCell.Add(new CellItem("P.TargetResponse", "Response", "0", XlHAlign.xlHAlignRight));
            sampleCell.Add(new CellItem("P.Qualified", "Confirmed", "", XlHAlign.xlHAlignCenter));
            sampleCell.Add(new CellItem("P.FinalConcentration", "Amount", "0.0000", XlHAlign.xlHAlignRight));
            sampleCell.Add(new CellItem("IP.TargetResponse", "ISTD Resp", "0", XlHAlign.xlHAlignRight));
            sampleCell.Add(new CellItem("Q1.RelativeResponse", "Q1Exp", "0", XlHAlign.xlHAlignRight));
            sampleCell.Add(new CellItem("Q1P.QualifierResponseRatio", "Q1Act", "0", XlHAlign.xlHAlignRight));
            sampleCell.Add(new CellItem("Q1P.OutlierQualifierOutOfLimits", "Q1Out", "", XlHAlign.xlHAlignCenter));
            sampleCell.Add(new CellItem("Q2.RelativeResponse", "Q2Exp", "0", XlHAlign.xlHAlignRight));
            sampleCell.Add(new CellItem("Q2P.QualifierResponseRatio", "Q2Act", "0", XlHAlign.xlHAlignRight));
            sampleCell.Add(new CellItem("Q2P.OutlierQualifierOutOfLimits", "Q2Out", "", XlHAlign.xlHAlignCenter));

            // HEADERS
            row = 1;
            var col = 1;
            foreach (var item in sampleCell) {
                item.WriteField(selection, row, col++);
            }
            row++;
            col = 1;
            foreach (var item in sampleCell) {
                item.WriteTitle(selection, row, col++);
            }
            row++;

            // Only the number of matched rows is taken from this result; the file names in column
            // one come from the array formula below.
            var data = ReviewEx.Match(false, "Batch", "SampleID", "AcqDateTime") as object[,];
            if (data == null)
                return;

            col = 1;
            selection.Cell(row, col).Resize(data.GetLength(0), 1).FormulaArray = "=MH.Match('Batch','DataFileName','AcqDateTime')".Replace('\'', '"');

            // Each row i lines up with row i of the array formula's output, starting at table row
            // three.
            for (int i = 0; i < data.GetLength(0); i++) {
                col = 1;
                foreach (var item in sampleCell) {
                    var formula = "";
                    switch (item.Field) {
                        // The file name column is left to the array formula, but col still
                        // advances so later fields stay in their own columns.
                        case "DataFileName":
                            col++;
                            continue;
                        case "SampleName":
                        case "SampleType":
                        case "AcqDateTime":
                            formula = String.Format("=MH.Batch({0},{1})", selection.Cell(1, col).Address(false, true), selection.Cell(row, 1).Address(true, false));
                            break;
                        default:
                            // Peak, qualifier and other compound fields pass CompoundID exactly as
                            // written rather than a cell address built here.
                            formula = String.Format("=MH.TargetCompound({0},{1},CompoundID)", selection.Cell(1, col).Address(false, true), selection.Cell(row, 1).Address(true, false));
                            break;
                    }
                    item.WriteFormula(selection, row, col++, formula);
                }
                row++;
            }
        }

    }
}
