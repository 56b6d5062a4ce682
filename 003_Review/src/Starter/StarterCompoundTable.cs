/*
 * Writes two blocks relative to the active Excel selection. The first is six sample rows laid out
 * like the compound header: field key, title and formula. Row 1 calls MH.DataFileName, and each
 * later row calls MH.Batch with its own key cell and the row-1 formula cell. One row further down
 * is a horizontal compound table: a key row, a title row, then one row per sorted dataset
 * compound. Each of that row's cells calls MH.TargetCompound with the column's key cell, the first
 * block's row-1 cell and the row's compound-name cell.
 */
using Microsoft.Office.Interop.Excel;
using System.Collections.Generic;
using System.Linq;

namespace Review.Starter
{
    public static class StarterCompoundTable
    {
        public static void Insert(ReviewDataSet dataset, Application oXl)
        {
            var r = oXl.Selection as Range;
            if (r == null)
                return;

            var cells = new List<CellItem>();
            cells.Add(new CellItem("DataFileName", "Sample"));
            cells.Add(new CellItem("SampleName", "Sample"));
            cells.Add(new CellItem("SampleType", "Type"));
            cells.Add(new CellItem("SampleInformation", "Info"));
            cells.Add(new CellItem("AcqDateTime", "Acquired", "yyyy-mm-dd HH:mm"));
            cells.Add(new CellItem("AcqMethodFileName", "Method"));
            var line = 1;
            // rv is the row-1 result cell that both the MH.Batch formulas and every compound-table
            // formula reference.
            var rv = ExcelRangeExtensions.Address(r.Cell(line, 3), true, true);
            foreach (var c in cells)
            {
                c.WriteField(r, line, 1);
                c.WriteTitle(r, line, 2);
                if (line == 1)
                    c.WriteFormula(r, line, 3, $"=MH.DataFileName");
                else
                    c.WriteFormula(r, line, 3,
                        $"=MH.Batch({ExcelRangeExtensions.Address(r.Cell(line, 1), true, false)},{rv})");
                line++;
            }

            // After six items line is 7, so the origin moves to r.Cell(8, 2), past the sample
            // block and one column right. All later Cell calls are relative to this new r, while
            // rv still addresses the first block.
            r = r.Cell(line + 1, 2);
            var cells2 = new List<CellItem>();
            cells2.Add(new CellItem("CompoundName", "Compound"));
            cells2.Add(new CellItem("CompoundType", "Type"));
            cells2.Add(new CellItem("RetentionTime", "ExpRT", "0.00", XlHAlign.xlHAlignRight));
            cells2.Add(new CellItem("P.RetentionTime", "ActRT", "0.00", XlHAlign.xlHAlignRight));
            cells2.Add(new CellItem("P.TargetResponse", "Response", "0", XlHAlign.xlHAlignRight));
            cells2.Add(new CellItem("P.Qualified", "Confirmed", "", XlHAlign.xlHAlignCenter));
            cells2.Add(new CellItem("P.FinalConcentration", "Amount", "0.0000", XlHAlign.xlHAlignRight));
            cells2.Add(new CellItem("I.CompoundName", "ISTD"));
            cells2.Add(new CellItem("IP.TargetResponse", "ISTD Resp", "0", XlHAlign.xlHAlignRight));
            cells2.Add(new CellItem("Q1.RelativeResponse", "Q1Exp", "0", XlHAlign.xlHAlignRight));
            cells2.Add(new CellItem("Q1P.QualifierResponseRatio", "Q1Act", "0", XlHAlign.xlHAlignRight));
            cells2.Add(new CellItem("Q1P.OutlierQualifierOutOfLimits", "Q1Out", "", XlHAlign.xlHAlignCenter));
            cells2.Add(new CellItem("Q2.RelativeResponse", "Q2Exp", "0", XlHAlign.xlHAlignRight));
            cells2.Add(new CellItem("Q2P.QualifierResponseRatio", "Q2Act", "0", XlHAlign.xlHAlignRight));
            cells2.Add(new CellItem("Q2P.OutlierQualifierOutOfLimits", "Q2Out", "", XlHAlign.xlHAlignCenter));
            // Row 1 of the new origin receives the fifteen field keys and row 2 their titles, one
            // item per column.
            line = 1;
            var cell = 1;
            foreach (var c in cells2)
                c.WriteField(r, line, cell++);
            line++;
            cell = 1;
            foreach (var c in cells2)
                c.WriteTitle(r, line, cell++);
            line++;
            // The keys are copied and sorted with the default string comparer, so compounds appear
            // in that order. An empty CompoundNames leaves only the key and title rows.
            var compounds = dataset.CompoundNames.Keys.ToList();
            compounds.Sort();
            foreach (var comp in compounds)
            {
                cell = 1;
                // cell2 is never incremented, so every formula in a row refers to column 1 of that
                // row, where the compound name sits.
                var cell2 = 1;
                foreach (var c in cells2)
                {
                    string formula;
                    // Column 1 receives the compound name itself as a literal value, not a
                    // formula.
                    if (cell == 1)
                        formula = comp;
                    else
                        formula = $"=MH.TargetCompound({ExcelRangeExtensions.Address(r.Cell(1, cell), false, true)},{rv}," +
                            ExcelRangeExtensions.Address(r.Cell(line, cell2), true, false) + ")";
                    c.WriteFormula(r, line, cell++, formula);
                }
                line++;
            }
        }
    }
}
