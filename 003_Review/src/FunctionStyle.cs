/*
 * Bolds a range in black when the single character directly after it is an opening parenthesis,
 * marking a function call.
 */
using System.Drawing;
using FastColoredTextBoxNS;

namespace Review {
  class FunctionStyle : TextStyle {
    static readonly Style Style = new FunctionStyle();

    public FunctionStyle() : base(Brushes.Black, null, FontStyle.Bold) {
    }

    public static bool Matched(Range range) {
      Place p = range.End;
      p.Offset(1, 0);
      if (new Range(range.tb, range.End, p).Text.Equals("(")) {
        range.SetStyle(Style);
        return true;
      }
      return false;
    }
  }
}
