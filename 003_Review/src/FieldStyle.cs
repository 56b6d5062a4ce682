/*
 * Colours a range green when the Fields table has a row whose Field equals the range text and
 * whose Table contains the given table name. Both values are escaped for the DataTable.Select
 * filter expression.
 */
using System.Data;
using System.Drawing;
using FastColoredTextBoxNS;

namespace Review {
  public class FieldStyle : TextStyle {
    static readonly Style Style = new FieldStyle();

    static readonly DataTable Fieldstable = ReviewEx.DataSet.Fds.Tables["Fields"];

    public FieldStyle() : base(Brushes.Green, null, FontStyle.Regular) {
    }

    public static bool Matched(string tablename, Range range) {
      char ca = range.CharAfterEnd();
      if (Fieldstable.Select(string.Format("Table LIKE '%{0}%' AND Field='{1}'", EscapeLike(tablename), EscapeValue(range.Text))).Length == 0) {
        return false;
      }
      range.SetStyle(Style);
      return true;
    }

    static string EscapeValue(string value) {
      return value == null ? value : value.Replace("'", "''");
    }

    static string EscapeLike(string value) {
      if (value == null) {
        return value;
      }
      // After the first two replacements a "[" has become "[[[]]", and the third turns it back
      // into "[[]". "*" and "%" are bracketed as literals, and quotes are doubled.
      return value.Replace("[", "[[]").Replace("]", "[]]").Replace("[[[]]", "[[]").Replace("*", "[*]").Replace("%", "[%]").Replace("'", "''");
    }
  }
}
