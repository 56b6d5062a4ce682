/*
 * Writes timestamped lines to the Excel-DNA log display, tagged with the calling cell and source
 * location. A shared counter, raised by Enable and lowered by Disable, gates output. Exceptions
 * are reduced to the first line of their text.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
// ReSharper disable ExplicitCallerInfoArgument

namespace Review {
  static class Logger {
    /// <summary>
    /// Starts at zero, and logging stops only when Disable calls outnumber Enable calls, so paired
    /// calls nest.
    /// </summary>
    static int _enabled;
    static int _count;

    public static void Write(Exception ex) {
      StackTrace st = new StackTrace(ex, true);
      // Frame 1 is used when the trace has more than one frame, else frame 0, the method that
      // threw and caught.
      int n = st.FrameCount > 1 ? 1 : 0;
      StackFrame stackFrame = st.GetFrame(n);
      DoWrite(ex.ToString().Split('\r')[0], stackFrame.GetMethod().Name, stackFrame.GetFileName(),
        stackFrame.GetFileLineNumber());
    }

    public static void Write(string text, [CallerMemberName] string callingMethod = "",
      [CallerFilePath] string callingFilePath = "", [CallerLineNumber] int callingFileLineNumber = 0) {
      DoWrite(text, callingMethod, callingFilePath, callingFileLineNumber);
    }

    static void DoWrite(string text, string callingMethod, string callingFilePath, int callingFileLineNumber) {
      if (_enabled < 0) {
        return;
      }
      if (ReviewEx.OXl == null) {
        return;
      }
      // Only the first three writes clear the display, while _count reads 0, 1 and 2.
      if (_count++ < 3) {
        ExcelDna.Logging.LogDisplay.Clear();
      }
      string reference = "";
      if (ExcelDna.Integration.XlCall.Excel(ExcelDna.Integration.XlCall.xlfCaller) is ExcelDna.Integration.ExcelReference er) {
        reference = string.Format("{0}", ((string)ExcelDna.Integration.XlCall.Excel(ExcelDna.Integration.XlCall.xlfReftext, er, true)).Replace("$", ""));
        // For example "[Book1]Sheet1!A1" plus "]" splits into "[Book1", "Sheet1!A1" and "", and
        // element 1 keeps the sheet and cell.
        reference = ", Cell: " + (reference + "]").Split(']')[1];
      }
      string details = string.Format(", Code: {0}:{1}:{2}", Path.GetFileNameWithoutExtension(callingFilePath), callingFileLineNumber, callingMethod);
      text = ", Info: " + text;
      // A line reads like "Time 12:00:00, Cell: Sheet1!A1, Code: File:10:Method, Info: text". The
      // Cell part is dropped when the caller is not a cell reference.
      ExcelDna.Logging.LogDisplay.WriteLine("Time {0:HH:mm:ss}{1}{2}{3}", DateTime.Now, reference, details, text);
    }

    public static void Enable() {
      _enabled = _enabled + 1;
    }

    public static void Disable() {
      _enabled = _enabled - 1;
    }
  } // class Logger
}
