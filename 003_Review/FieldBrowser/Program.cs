using System;
using System.Data;
using System.Runtime.Serialization;
using System.Windows.Forms;

namespace Review {
    /// <summary>
    /// FieldBrowser.exe "fields xml" excel-window-handle: shows the FieldBrowser form over the field
    /// catalogue that ReviewDataSet.RunFieldBrowser wrote.
    /// </summary>
    static class FieldBrowserProgram {
        private class ExcelWindow : IWin32Window {
            public IntPtr Handle { get; set; }
        }

        [STAThread]
        static void Main(string[] args) {
            var fields = new DataSet();
            fields.ReadXml(args[0]);
            // The form reads the catalogue from the add-in's data set. The catalogue file is no
            // batch, so the data set is made without loading one and holds the catalogue alone.
            ReviewEx.DataSet = (ReviewDataSet) FormatterServices.GetUninitializedObject(typeof(ReviewDataSet));
            ReviewEx.DataSet.Fds = fields;
            var browser = new FieldBrowser();
            // Excel's window, where one exists, owns the browser so it stays over Excel.
            if (args.Length > 1 && long.TryParse(args[1], out var handle) && handle != 0)
                browser.Show(new ExcelWindow { Handle = new IntPtr(handle) });
            Application.Run(browser);
        }
    }
}
