/*
 * Peeks at the text just past a FastColoredTextBox range, for the style matchers that test what
 * follows a word.
 */
using FastColoredTextBoxNS;

namespace Review {
  public static class ExtensionMethods {
    public static bool Contains(this string text, char c) {
      return text.IndexOf(c) > -1;
    }

    public static string GetCharsAfterEnd(this Range range, int charsCount) {
      string s = range.GetCharsAfterStart(range.Text.Length + charsCount);
      s = s.Substring(range.Text.Length, s.Length - range.Text.Length);
      return s;
    }

    public static char CharAfterEnd(this Range range) {
      string t = range.GetCharsAfterStart(range.Text.Length + 1);
      if (t.Length > range.Text.Length) {
        return t[t.Length - 1];
      }
      // Nothing follows the range, so a newline is returned and end of text behaves like a line
      // break.
      return '\n';
    }
  }
}
