// Host example standing in for Excel's part (Excel is not served here): starts the Excel stand-in,
// registers the add-in XLL beside it, opens or adds a workbook, sends a batch and a selection the
// way the MassHunter add-in does, presses ribbon controls and saves the workbook.
using System;
using System.IO;
using System.Linq;
using Microsoft.Office.Interop.Excel;

static class ExcelHost
{
    [STAThread]
    static int Main(string[] args)
    {
        if (args.Length < 4)
        {
            Console.Error.WriteLine("usage: ExcelHost.exe <batch file> <sample id> <compound id> <workbook> [ribbon control id ...]");
            return 2;
        }
        var excel = new ApplicationClass();
        if (!excel.RegisterXLL(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ReviewEX64-packed.xll")))
        {
            Console.Error.WriteLine("The add-in XLL did not load");
            return 1;
        }
        Console.WriteLine("Ribbon tab: " + excel.RibbonActiveTab);
        var workbook = Path.GetFullPath(args[3]);
        if (File.Exists(workbook)) excel.Workbooks.Open(workbook);
        else excel.Workbooks.Add();
        short sample = short.Parse(args[1]), compound = short.Parse(args[2]);
        excel.Run("MH.OnBatchFileChanged", Path.GetFullPath(args[0]), sample, compound);
        foreach (var control in args.Skip(4))
        {
            Console.WriteLine("Pressing " + control);
            excel.PressRibbonControl(control);
        }
        excel.ActiveWorkbook.SaveAs(workbook);
        Console.WriteLine("Saved " + workbook);
        excel.Quit();
        return 0;
    }
}
