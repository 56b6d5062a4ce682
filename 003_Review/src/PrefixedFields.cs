/*
 * Collects distinct identifiers of the form PREFIX.NAME from text. For example, prefix "MH" and
 * "=mh.peak(x)" add "MH.PEAK".
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Review {
  public class PrefixedFields : HashSet<string> {
    public string Prefix;

    public PrefixedFields(string prefix) {
      Prefix = prefix;
    }

    public void AddFromString(string text) {
      // Upper-casing first means names that differ only in case become one set entry.
      text = text.ToUpper();
      Regex r = new Regex("\\b(" + Prefix + "\\.[A-Z][A-Z0-9]*)", RegexOptions.IgnoreCase);
      foreach (Match match in r.Matches(text)) {
        Add(match.Groups[0].Value);
      }
    }
  } // class PrefixedFields
}
