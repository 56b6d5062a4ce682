// Stand-in for MassHunter (host program, not served here): shows the main window, loads the add-in
// Review.MhAddIn from Review.dll beside it, opens the batch given, and unloads the add-in on close.
// Usage: MassHunterHost.exe <batchFolder> <batchFile>
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Agilent.MassSpectrometry.DataAnalysis.Quantitative.UIUtils2;

static class Program {
    [STAThread]
    static int Main(string[] args) {
        Application.EnableVisualStyles();
        var form = new MainForm();
        IAddIn addIn = null;
        try {
            string dll = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Review.dll");
            addIn = (IAddIn)Activator.CreateInstance(Assembly.LoadFrom(dll).GetType("Review.MhAddIn", true));
            addIn.Initialize(form);
            form.FormClosed += (s, e) => addIn.Uninitialize(form);
        }
        catch (Exception ex) {
            Console.Error.WriteLine("Add-in not loaded: " + ex);
        }
        if (args.Length >= 2) {
            try { form._AppCommandContext.OpenBatch(args[0], args[1]); }
            catch (Exception ex) {
                Console.Error.WriteLine("Batch not opened: " + ex.Message);
                return 1;
            }
        }
        Application.Run(form);
        return 0;
    }
}
