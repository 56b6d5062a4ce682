/*
 * Writes labelled values into an Excel worksheet through the interop `Range` type. `CellItem`
 * keeps a field, a title, a number format and an alignment, and hands them to the `SetFormula`
 * extension. The title is written in bold. Only computed formulas get the stored number format.
 * The other extensions wrap the `Cells` indexer, `Resize` and `get_Address` with plain parameters.
 */
using Microsoft.Office.Interop.Excel;

namespace Review {
    public class CellItem {
        private readonly string _format;
        private readonly XlHAlign _halign;

        private readonly string _title;

        public string Field;

        /// <summary>
        /// With no format given, `WriteFormula` passes an empty number format, just as `WriteField`
        /// and `WriteTitle` always do.
        /// </summary>
        public CellItem(string field, string title, string format = "", XlHAlign halign = XlHAlign.xlHAlignGeneral) {
            Field = field;
            _title = title;
            _format = format;
            _halign = halign;
        }

        public void WriteField(Range cell, int row, int column) {
            // `Field` is put into the cell as formula text, so text starting with "=" is evaluated
            // by Excel.
            cell.SetFormula(row, column, Field, "", "", _halign);
        }

        public void WriteTitle(Range cell, int row, int column) {
            cell.SetFormula(row, column, _title, "Bold", "", _halign);
        }

        public void WriteFormula(Range cell, int row, int column, string formula) {
            cell.SetFormula(row, column, formula, "", _format, _halign);
        }
    }

    public static class ExcelRangeExtensions {
        public static Range Cell(this Range range, int row, int column) {
            // Row and column are 1-based and relative to the range's top-left cell, as in Excel's
            // `Cells` indexer.
            return range.Cells[row, column] as Range;
        }

        public static Range Resize(this Range range, int rows, int columns) {
            return range.Resize[rows, columns];
        }

        /// <summary>
        /// The first flag keeps the column's "$", the second the row's, as the starter tables use
        /// them: Address(true, false) of B5 gives "$B5".
        /// </summary>
        public static string Address(this Range range, bool fixedColumn, bool fixedRow) {
            // A1 style is forced, so the result never depends on the workbook's R1C1 setting.
            return range.get_Address(
                    RowAbsolute: fixedRow,
                    ColumnAbsolute: fixedColumn,
                    ReferenceStyle: XlReferenceStyle.xlA1);
        }

        public static Range SetFormula(this Range range, int row, int column,
            string formula, string fontStyle = "", string numberFormat = "", XlHAlign halign = XlHAlign.xlHAlignGeneral) {
            var cell = range.Cells[row, column] as Range;
            // Callers of `SetFormula` get null back when the indexer yields no `Range`, and must
            // check for it.
            if (cell == null)
                return null;
            
            // Each call sets the number format, font style and alignment to the given values,
            // defaults included.
            cell.NumberFormat = numberFormat;

            cell.Font.FontStyle = fontStyle;
            cell.HorizontalAlignment = halign;
            cell.Formula = formula;

            return cell;
        }
    }

}
