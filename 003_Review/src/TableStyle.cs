/*
 * Bolds a range in red when its text names a table in ReviewEx.DataSet.Ds and a comma or double
 * quote sits on each side, as with a quoted table name.
 */
using System.Drawing;
using FastColoredTextBoxNS;

namespace Review {
  public class TableStyle : TextStyle {
    static readonly Style Style = new TableStyle();
    static readonly string Delimiters = ",\"";

    public TableStyle() : base(Brushes.Red, null, FontStyle.Bold) {
    }

    public static bool Matched(Range range) {
      char cb = range.CharBeforeStart;
      char ca = range.CharAfterEnd();
      if (ReviewEx.DataSet.Ds.Tables.Contains(range.Text) && Delimiters.Contains(cb) && Delimiters.Contains(ca)) {
        range.SetStyle(Style);
        return true;
      }
      return false;
    }
  }
}
