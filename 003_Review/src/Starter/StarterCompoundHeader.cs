/*
 * Reads the active Excel selection and writes four rows below it, each with a field key, a title
 * and a formula in columns 1 to 3. The first row's formula is a fixed MH.CompoundName call. Each
 * later row calls MH.TargetCompound with its own column-1 key cell and the first row's formula
 * cell, so every later row depends on the first.
 */
using Microsoft.Office.Interop.Excel;
using System.Collections.Generic;

namespace Review.Starter
{
    public static class StarterCompoundHeader
    {
        public static void Insert(ReviewDataSet dataset, Application oXl)
        {
            // When the selection is not a Range, the cast yields null and nothing is written.
            var r = oXl.Selection as Range;
            if (r == null)
                return;

            var cells = new List<CellItem>();
            cells.Add(new CellItem("CompoundName", "Compound"));
            cells.Add(new CellItem("CompoundGroup", "Group"));
            cells.Add(new CellItem("CompoundType", "Type", "yyyy-mm-dd HH:mm"));
            cells.Add(new CellItem("I.CompoundName", "ISTD"));
            var line = 1;
            // rv is fixed to row 1, column 3 before the loop, so every later formula points back
            // at the first row's result.
            var rv = ExcelRangeExtensions.Address(r.Cell(line, 3), true, true);
            foreach (var c in cells)
            {
                c.WriteField(r, line, 1);
                c.WriteTitle(r, line, 2);
                if (line == 1)
                    c.WriteFormula(r, line, 3, $"=MH.CompoundName");
                else
                    c.WriteFormula(r, line, 3,
                        $"=MH.TargetCompound({ExcelRangeExtensions.Address(r.Cell(line, 1), true, false)},MH.FirstDataFileName," +
                        rv + ")");
                line++;
            }
        }
    }
}
