// Replacement for Excel-DNA (not served here): the ExcelDna.Integration members the add-in calls.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("Microsoft.Office.Interop.Excel")]

namespace ExcelDna.Integration {
    /// <summary>Implemented by an add-in class; AutoOpen runs when the add-in is loaded.</summary>
    public interface IExcelAddIn {
        void AutoOpen();
        void AutoClose();
    }

    /// <summary>Registers a public static method as a worksheet function, under Name or its own name.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class ExcelFunctionAttribute : Attribute {
        public string Name;
    }

    /// <summary>Registers a public static method as a macro command, under Name or its own name.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class ExcelCommandAttribute : Attribute {
        public string Name;
    }

    public static class ExcelDnaUtil {
        /// <summary>The Excel application that loaded the add-in.</summary>
        public static object Application { get; internal set; }
    }

    public enum ExcelError {
        ExcelErrorRef = 23,
        ExcelErrorValue = 15,
        ExcelErrorNA = 42,
    }

    /// <summary>What a blank cell hands to an object parameter, alone or inside an object[,].</summary>
    public sealed class ExcelEmpty {
        public static readonly ExcelEmpty Value = new ExcelEmpty();
        ExcelEmpty() { }
    }

    /// <summary>A reference to calling cells; none exists here, as no cell calls the add-in's code.</summary>
    public sealed class ExcelReference {
        ExcelReference() { }
    }

    public static class XlCall {
        public const int xlfCaller = 89;
        public const int xlfReftext = 146;

        /// <summary>xlfCaller gives #REF!: code runs only from macros, ribbon callbacks and Evaluate, never
        /// from a cell. xlfReftext would need the ExcelReference that xlfCaller never gives.</summary>
        public static object Excel(int xlFunction, params object[] parameters) {
            if (xlFunction == xlfCaller) return ExcelError.ExcelErrorRef;
            throw new NotSupportedException("XlCall " + xlFunction + " needs a calling cell, which does not exist here");
        }
    }
}

namespace ExcelDna.Integration.CustomUI {
    /// <summary>Base class of the add-in's ribbon; its callbacks are found by the names in the ribbon XML.</summary>
    public abstract class ExcelRibbon {
        public virtual object LoadImage(string imageId) => null;
    }

    public interface IRibbonUI {
        void ActivateTab(string controlID);
        void Invalidate();
    }

    public interface IRibbonControl {
        string Id { get; }
    }
}

namespace ExcelDna.Logging {
    /// <summary>The log window: here a list of lines.</summary>
    public static class LogDisplay {
        static readonly List<string> _lines = new List<string>();

        /// <summary>Stand-in only: the lines written since the last Clear.</summary>
        public static IReadOnlyList<string> Lines => _lines;

        public static void Clear() {
            lock (_lines) _lines.Clear();
        }

        public static void WriteLine(string format, params object[] args) {
            lock (_lines) _lines.Add(string.Format(format, args));
        }
    }
}
