/*
 * Runs a separate Excel instance with the Review add-in and keeps its selection in step with
 * MassHunter's current sample and compound, in both directions. The constructor opens Excel, hooks
 * the batch-saved and batch-opened events, and starts three timers: a one-shot window restore, a
 * watchdog that closes a hidden Excel, and a thread-pool poll. The poll notices selection changes
 * and sends them to Excel's macros after a 200 ms delay. The poll and batch changes share a static
 * deadline and the last-sent ids, guarded by NavigateLock. Selections made in Excel come back
 * through NavigateFromExcel, which reads the ids from named ranges next to the active cell.
 */
using System;
using System.Linq;
using System.IO;
using System.Runtime.InteropServices;
using System.Reflection;

using Microsoft.Office.Interop.Excel;
using Agilent.MassSpectrometry.DataAnalysis.Quantitative.UIUtils;
using System.Windows.Forms;

namespace Review
{
    public class ReviewMh
    {
        public Microsoft.Office.Interop.Excel.Application OXl;
        public Workbooks Wbs;
        public static AddIn AddIn;
        const string Addinfile32 = "ReviewEX32-packed.xll";
        const string Addinfile64 = "ReviewEX64-packed.xll";
        bool _loadedPos = false;
        System.Windows.Forms.Timer _timerLoadPos;
        [DllImport("user32.dll", SetLastError = true)]
        static extern void SwitchToThisWindow(IntPtr hWnd, bool turnOn);

        public ReviewMh(AddIn pAddIn)
        {
            if (pAddIn.MainFrame != null)
            {
                pAddIn.MainFrame.Cursor = Cursors.WaitCursor;
            }
            try
            {
                // UpgradeRequired defaults to true, so on a fresh settings file the user settings
                // of an earlier installed version are carried over once and the flag is saved as
                // false.
                if (Settings.Default.UpgradeRequired)
                {
                    Settings.Default.Upgrade();
                    Settings.Default.UpgradeRequired = false;
                    Settings.Default.Save();
                }
                AddIn = pAddIn;

                try
                {
                    // The timer must exist before OpenExcel, because OpenExcel starts it. Its
                    // first tick stops it, so LoadPos runs exactly once on the UI thread after the
                    // constructor returns to the message loop.
                    this._timerLoadPos = new System.Windows.Forms.Timer();
                    this._timerLoadPos.Interval = 1;
                    this._timerLoadPos.Tick += delegate
                    {
                        this._timerLoadPos.Stop();
                        this.LoadPos("Report");
                    };
                    OpenExcel();

                    // An Excel whose caption contains "[REPORTING]" is left hidden.
                    this.OXl.Visible = !this.OXl.Caption.Contains("[REPORTING]");
                    // After a batch is saved or opened, the batch is sent to Excel at once, and a
                    // selection navigation is scheduled for 200 ms later. Exceptions are dropped
                    // so a failing Excel call cannot reach the MassHunter event.
                    AddIn.IuiState._AppCommandContext.BatchFileSaved += (object a, Agilent.MassSpectrometry.DataAnalysis.Quantitative.BatchEventArgs b) => { try { this.ChangeBatchFromMassHunter();this.NavigateFromMassHunterLater(); } catch { } };
                    AddIn.IuiState._AppCommandContext.BatchFileOpened += (object a, Agilent.MassSpectrometry.DataAnalysis.Quantitative.BatchEventArgs b) => { try { this.ChangeBatchFromMassHunter(); this.NavigateFromMassHunterLater(); } catch { } };

                    // Tag counts hidden ticks down from 10 every 500 ms and is reset to 10
                    // whenever Excel is visible or reporting. Starting at 10, the eleventh hidden
                    // tick in a row takes it to -1, so Excel is closed after about 5.5 s hidden.
                    var timerClose = new System.Windows.Forms.Timer() { Interval = 500, Tag = 10 };
                    timerClose.Tick += (a, b) =>
                    {
                        try
                        {
                            if (this.OXl != null)
                            {
                                if (this.OXl.Visible || OXl.Caption.Contains("[REPORTING]"))
                                {
                                    timerClose.Tag = 10;
                                }
                                else
                                {
                                    timerClose.Tag = ((int)timerClose.Tag) - 1;
                                    if (((int)timerClose.Tag) < 0)
                                    {
                                        CloseExcel();
                                    }
                                }
                            }
                        }
                        catch { }
                    };
                    timerClose.Start();

                    // A deadline a year ahead means no navigation is pending.
                    _navigateMassHunterTime = DateTime.Now.AddYears(1);

                    // A System.Timers.Timer raises Elapsed on thread-pool threads rather than the
                    // UI thread, which is why the shared state is locked.
                    var timerUpdate = new System.Timers.Timer() { Interval = 50 };
                    timerUpdate.Elapsed += (a, b) =>
                    {
                        // A tick that finds an earlier tick or a batch change still at work is
                        // skipped, so the deadline and the ids are read and written by one at a
                        // time.
                        if (!System.Threading.Monitor.TryEnter(NavigateLock))
                        {
                            return;
                        }
                        try
                        {
                            if (AddIn.IuiState._AppCommandContext != null)
                            {
                                // Each change re-arms the 200 ms deadline, so rapid changes are
                                // sent only once they stop. For example, changes at t=0 and t=150
                                // ms lead to a single send at about 350 ms, with the latest ids.
                                if (this._toExcelCompoundId != Review.AddIn.IuiState.CurrentCompoundId || this._toExcelSampleId != Review.AddIn.IuiState.CurrentSampleId)
                                {
                                    this._toExcelCompoundId = AddIn.IuiState.CurrentCompoundId;
                                    this._toExcelSampleId = AddIn.IuiState.CurrentSampleId;
                                    _navigateMassHunterTime = DateTime.Now.AddMilliseconds(200);
                                    this.SavePos("Report");
                                }
                                // The deadline is pushed a year ahead before the call, so one
                                // expiry sends once.
                                if (DateTime.Now > _navigateMassHunterTime)
                                {
                                    _navigateMassHunterTime = DateTime.Now.AddYears(1);
                                    NavigateFromMassHunterNow(AddIn.IuiState.CurrentSampleId, AddIn.IuiState.CurrentCompoundId);
                                }
                            }
                        }
                        finally
                        {
                            System.Threading.Monitor.Exit(NavigateLock);
                        }
                    };
                    timerUpdate.Start();
                    
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Navigator " + ex.Message, "Review");
                }
            }
            finally
            {
                pAddIn.MainFrame?.ResetCursor();
                Logger.MethodFinish();

            }
        }
        /// <summary>
        /// When the collector finalizes this object, the Excel instance it opened is shut down.
        /// </summary>
        ~ReviewMh()
        {
            CloseExcel();
        }
        /// <summary>
        /// Shared by every instance because it is static. Written by the poll tick, by
        /// NavigateFromMassHunterLater and by the constructor.
        /// </summary>
        static DateTime _navigateMassHunterTime;
        /// <summary>
        /// Held by the selection timer's tick and by a batch change, which run on different
        /// threads.
        /// </summary>
        static readonly object NavigateLock = new object();
        /// <summary>
        /// Sets the deadline only. The poll tick that passes it sends MassHunter's ids as they are
        /// at that moment, not the ids that were current when this ran.
        /// </summary>
        void NavigateFromMassHunterLater()
        {
            try
            {
                lock (NavigateLock)
                {
                    _navigateMassHunterTime = DateTime.Now.AddMilliseconds(200);
                }
            }
            catch { }
        }
        /// <summary>
        /// Application.Run takes the macro name plus 30 optional arguments, so the unused ones are
        /// filled with Type.Missing. Nothing is sent when both ids are negative, and failures are
        /// dropped.
        /// </summary>
        void NavigateFromMassHunterNow(short sampleId, short compoundId)
        {
            try
            {
                if (sampleId > -1 || compoundId > -1)
                {
                    this.OXl.Run("MH.OnSelectionChanged", sampleId, compoundId,
                        Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                        Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                        Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                        Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
                }
            }
            catch { }
        }
        /// <summary>
        /// Holding NavigateLock makes the poll tick skip until the batch is loaded in Excel.
        /// Monitor locks are re-entrant, so the nested NavigateFromMassHunterNow call is
        /// unaffected.
        /// </summary>
        void ChangeBatchFromMassHunter()
        {
            // The selection timer's ticks wait until the batch is in Excel.
            lock (NavigateLock)
            {
                try
                {
                    if (string.IsNullOrWhiteSpace(AddIn.BatchFile))
                    {
                        return;
                    }
                    AddIn.RegisterDdeServer();
                    // The batch file and current ids go to the add-in. The selection is then
                    // cleared with -1, -1 and sent again through NavigateFromMassHunterNow.
                    this.OXl.Run("MH.OnBatchFileChanged", AddIn.BatchFile, AddIn.IuiState.CurrentSampleId, AddIn.IuiState.CurrentCompoundId,
                        Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                        Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                        Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
                    this.OXl.Run("MH.OnSelectionChanged", -1, -1,
                        Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                        Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                        Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                        Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
                    NavigateFromMassHunterNow(AddIn.IuiState.CurrentSampleId, AddIn.IuiState.CurrentCompoundId);
                }
                catch { }
            }
        }
        /// <summary>
        /// The ids last compared against MassHunter. Starting at -1 means the first poll that sees
        /// any other id treats it as a change.
        /// </summary>
        short _toExcelCompoundId = -1;
        short _toExcelSampleId = -1;
        public static void ToggleLink()
        {
            AddIn.LinkedNavigation = !AddIn.LinkedNavigation;
            Settings.Default.Save();
        }
        /// <summary>
        /// Setting Saved to true lets the first workbook close without a save prompt.
        /// </summary>
        public void NewWorkBook()
        {
            ChangeBatchFromMassHunter();
            try
            {
                this.OXl.Workbooks[1].Saved = true;
            }
            catch { }
        }
        /// <summary>
        /// When fn does not exist, Excel's own open dialog is shown, starting at the stored default
        /// workbook. Returns "" if there is still no file. Otherwise the path becomes the new
        /// default, and fn is returned even when there is no Excel to open it in.
        /// </summary>
        public string OpenTemplate(string fn)
        {
            if (!File.Exists(fn))
            {
                ChangeBatchFromMassHunter();
                Microsoft.Office.Core.FileDialog fileDialog = this.OXl.FileDialog[Microsoft.Office.Core.MsoFileDialogType.msoFileDialogOpen];
                fileDialog.AllowMultiSelect = false;
                fileDialog.Title = "Select default Review Workbook";
                fileDialog.InitialFileName = Settings.Default.DefaultWorkbook;
                // Makes Excel visible and brings it to the front before the dialog is shown.
                LoadPos("Report");
                // FileDialog.Show returns 0 when the user cancels, keeping the old fn.
                if (fileDialog.Show() != 0)
                {
                    fn = fileDialog.SelectedItems.Item(1);
                }
            }
            if (!File.Exists(fn))
            {
                return "";
            }

            Settings.Default.DefaultWorkbook = fn;
            Settings.Default.Save();

            if (this.OXl == null)
            {
                return fn;
            }
            this.OXl.Workbooks.Open(fn, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
            // Workbooks[1] is the workbook that was open before, such as the blank one from
            // OpenExcel, and it is closed without saving.
            if (this.OXl.Workbooks.Count > 1)
            {
                this.OXl.Workbooks[1].Close(false, Type.Missing, Type.Missing);
            }
            LoadPos("Report");
            ChangeBatchFromMassHunter();
            try
            {
                this.OXl.Workbooks[1].Saved = true;
            }
            catch { }
            return fn;
        }
        /// <summary>
        /// Restores Excel's window from the settings named context + "Pos" and context + "Size". It
        /// sets _loadedPos first, so SavePos writes nothing until a restore has been attempted. It
        /// shows and focuses Excel even when the settings can't be read.
        /// </summary>
        void LoadPos(string context)
        {
            Logger.MethodStart();
            _loadedPos = true;
            try
            {
                System.Drawing.Point p = (System.Drawing.Point)Settings.Default[context + "Pos"];
                System.Drawing.Size s = (System.Drawing.Size)Settings.Default[context + "Size"];
                OXl.Left = p.X;
                OXl.Top = p.Y;
                // The default size "0, 0" is empty, so a window size never saved leaves Excel's
                // own size in place.
                if (!s.IsEmpty)
                {
                    OXl.Width = s.Width;
                    OXl.Height = s.Height;
                }
            }
            catch { }
            finally
            {
                try
                {
                    OXl.Visible = true;
                    SwitchToThisWindow(new IntPtr(OXl.Hwnd), true);
                }
                catch { }
            }
            Logger.MethodFinish();
        }
        void SavePos(string context)
        {
            // Placement is not recorded until LoadPos has run once.
            if(!_loadedPos)
            {
                return;
            }
            Logger.MethodStart();
            try
            {
                // A window 100 points tall or less is not recorded. Adding 0.5 before the int cast
                // rounds positive values to the nearest whole number; for example, Left 10.6
                // becomes 11.
                if(OXl.Height > 100)
                {
                    Settings.Default[context + "Pos"] = new System.Drawing.Point((int)(OXl.Left + 0.5), (int)(OXl.Top + 2.5));
                    Settings.Default[context + "Size"] = new System.Drawing.Size((int)(OXl.Width + 0.5), (int)(OXl.Height + 0.5));
                    Settings.Default.Save();
                }
            }
            catch { }
            finally
            {
                Logger.MethodFinish();
            }
        }
        /// <summary>
        /// Called when the Excel add-in reports a newly selected cell: the sample and compound of
        /// that cell are read through the names SampleIDs and CompoundIDs, keeping the current ones
        /// where none is found, and made current in MassHunter while navigation is linked.
        /// </summary>
        public void NavigateFromExcel()
        {
            try
            {
                Worksheet ws = (Worksheet)this.OXl.ActiveSheet;
                Range cell = this.OXl.ActiveCell;
                // Where a name is missing or no area matches, MassHunter's current id is kept, so
                // only the dimensions that were found change.
                short sampleId = MyIntersect(ws, cell, "SampleIDs", AddIn.IuiState.CurrentSampleId);
                short compoundId = MyIntersect(ws, cell, "CompoundIDs", AddIn.IuiState.CurrentCompoundId);
                if (AddIn.LinkedNavigation)
                {
                    AddIn.IuiState.Navigate(sampleId, compoundId);
                }
            }
            catch { }
        }
        /// <summary>
        /// First looks in the named range for areas that span the cell's row and lie to its left,
        /// and takes the nearest one's first column on the cell's row. If none is found, it looks
        /// for areas that span the cell's column above it, and takes the nearest one's first row in
        /// the cell's column. For example, with area B2:B20, cell E5 reads B5. Returns def when the
        /// name does not exist or nothing matches.
        /// </summary>
        short MyIntersect(Worksheet ws, Range cell, string name, short def)
        {
            try
            {
                Range rangeAll = ws.Range[name];
                Range closestBefore = null;
                foreach (Range item in rangeAll.Areas)
                {
                    if (cell.Row >= item.Row && cell.Row < item.Row + item.Rows.Count && item.Column < cell.Column)
                    {
                        if (closestBefore == null || cell.Column - item.Column < cell.Column - closestBefore.Column)
                        {
                            closestBefore = item;
                        }
                    }
                }
                if (closestBefore != null)
                {
                    // Excel gives numbers as double, and the cast to short drops the fraction. An
                    // empty cell gives 0, and a non-numeric value throws and falls through to def.
                    return (short)(double)(((Range)ws.Cells[cell.Row, closestBefore.Column])?.Value ?? 0);
                }
                // closestBefore is still null here, because a match in the first pass has already
                // returned.
                foreach (Range item in rangeAll.Areas)
                {
                    if (cell.Column >= item.Column && cell.Column < item.Column + item.Columns.Count && item.Row < cell.Row)
                    {
                        if (closestBefore == null || cell.Row - item.Row < cell.Row - closestBefore.Row)
                        {
                            closestBefore = item;
                        }
                    }
                }
                if (closestBefore != null)
                {
                    return (short)(double)(((Range)ws.Cells[closestBefore.Row, cell.Column])?.Value ?? 0);
                }
            }
            catch { }
            return def;
        }
        public void OpenExcel()
        {
            Logger.MethodStart();
            try
            {
                // Starts a new Excel instance of its own rather than attaching to one already
                // running.
                OXl = new ApplicationClass();
                OXl.DefaultFilePath = Path.Combine(FileUtilities.SharedCustomerHome, @"Review Templates");

                Wbs = OXl.Workbooks;

                var slocation = AppDomain.CurrentDomain.BaseDirectory;
                OXl.RegisterXLL(Path.Combine(slocation, Addinfile32));
                OXl.RegisterXLL(Path.Combine(slocation, Addinfile64));

                // IgnoreRemoteRequests is set to true on this instance. A second instance is then
                // started with it set to false, quit, released and collected at once.
                OXl.IgnoreRemoteRequests = true;
                var oxlDummy = new ApplicationClass { IgnoreRemoteRequests = false };
                oxlDummy.Quit();
                Marshal.FinalReleaseComObject(oxlDummy);
                GC.Collect();
                OXl.ScreenUpdating = false;
                OXl.EnableEvents = false;

                // Adds a blank workbook, then sets manual calculation. Starting _timerLoadPos here
                // queues the window restore.
                Wbs.Add(Type.Missing);
                OXl.Calculation = XlCalculation.xlCalculationManual;
                OXl.Caption = "Review";
                _timerLoadPos.Start();
            }
            finally
            {
                Logger.MethodFinish();
            }
        }
        /// <summary>
        /// Each step has its own try, so a failed step does not stop the later ones from running.
        /// The order is: re-enable remote requests, release Workbooks, quit, release the
        /// application, then collect so the remaining COM references are freed.
        /// </summary>
        public void CloseExcel()
        {
            Logger.MethodStart();
            try
            {
                try
                {
                    OXl.IgnoreRemoteRequests = false;
                }
                catch { }
                try
                {
                    Marshal.FinalReleaseComObject(Wbs);
                }
                catch { }
                try
                {
                    OXl.Quit();
                }
                catch { }
                try
                {
                    Marshal.FinalReleaseComObject(OXl);
                }
                catch { }
                GC.Collect();
            }
            catch { }
            finally
            {
                Logger.MethodFinish();
            }
        }
    }
}
