/*
 * Bolds a range in blue when its text is one of a fixed list of MH function names and a
 * parenthesis follows it. The list is built once, in the static constructor, and is kept sorted
 * for binary search.
 */
using System;
using System.Drawing;
using System.Text.RegularExpressions;
using FastColoredTextBoxNS;

namespace Review {
  public class MhFunctionStyle : TextStyle {
    static readonly Style Style = new MhFunctionStyle();
    static readonly string[] Keys;
    const string Delimiters = "(";

    static MhFunctionStyle() {
      Keys = Regex.Split(@"MH.Batch
MH.BatchInfo
MH.CalculateConcentration
MH.CalculatedLevelConcentration
MH.CalculatePeakConcentration
MH.CalculationCount
MH.Calibration
MH.CalibrationPlotPoints
MH.ColumnNames
MH.CompoundIDByName
MH.CompoundIDByUserDefined
MH.CompoundNames
MH.HideIfBlank
MH.HideIfError
MH.HideIfFalse
MH.Interval
MH.LevelIDByName
MH.LevelNames
MH.Lookup
MH.Match
MH.MatchEx
MH.Peak
MH.PeakChrom
MH.PeakQualifier
MH.Request
MH.Retrieve
MH.SampleIDByName
MH.SampleIDByUserDefined
MH.SampleNames
MH.SheetName
MH.TableNames
MH.TargetCompound
MH.TargetQualifier
MH.Unique
MH.Version
MH.WorkbookFile", @"\s+");
      // Array.BinarySearch assumes ascending order under the same default comparer, so without
      // this sort lookups could miss names.
      Array.Sort(Keys);
    }

    public MhFunctionStyle() : base(Brushes.Blue, null, FontStyle.Bold) {
    }


    public static bool Matched(Range range) {
      char ca = range.CharAfterEnd();
      // The match is exact and whole. "MH.Peak(" is styled, but "MH.PeakX(" is not, and neither is
      // "MH.Peak" at the end of the text.
      if (Array.BinarySearch(Keys, range.Text) > -1 && Delimiters.Contains(ca)) {
        range.SetStyle(Style);
        return true;
      }
      return false;
    }
  }
}
