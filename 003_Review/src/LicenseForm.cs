/*
 * Keeps one license window that tracks which serial numbers are covered by ".lic" files in a
 * configurable folder, and flags blocked use once the trial period has run out while unlicensed
 * serials remain. CheckSerialNumber is the main entry point: it creates the shared instance, calls
 * RereadLicenseFiles to rebuild the two serial sets and fill the text boxes, then may set
 * BlockUsage. The static sets, _company, Title and _instance are shared by all methods.
 * RereadLicenseFiles writes to _instance, so the instance has to exist before it runs. A user
 * close only hides the window, so one instance is reused.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using ReviewSheet.Utilities;

namespace Review
{
    public partial class LicenseForm : Form
    {
        /// <summary>
        /// The company name is taken from the first row of the first license table that supplies
        /// one, and it is kept for later rereads.
        /// </summary>
        private static string _company = "";

        /// <summary>
        /// Serials seen without a license. Entries from withoutlicense.txt are added to this set on
        /// each reread and it is never cleared, so it only shrinks when a serial turns up in
        /// Withlicense.
        /// </summary>
        private static readonly HashSet<string> Withoutlicense = new HashSet<string>();
        /// <summary>
        /// Serials with a current license. It is cleared and rebuilt from the ".lic" files on every
        /// reread.
        /// </summary>
        private static readonly HashSet<string> Withlicense = new HashSet<string>();

        /// <summary>
        /// Set to true only by CheckSerialNumber, and nothing here sets it back to false.
        /// </summary>
        public static bool BlockUsage = false;
        /// <summary>
        /// Holds the base caption so later captions can be built from it without repeating the
        /// company or expiry suffix.
        /// </summary>
        private static string Title;
        private static LicenseForm _instance;

        [DllImport("user32.dll")]
        private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);

        /// <summary>
        /// These are the Win32 SetWindowPos flags that keep the current size and position and show
        /// the window.
        /// </summary>
        private const uint SWP_NOSIZE = 0x0001;
        private const uint SWP_NOMOVE = 0x0002;
        private const uint SWP_SHOWWINDOW = 0x0040;
        /// <summary>
        /// The Win32 value -1 makes SetWindowPos place the window above all windows that are not
        /// topmost.
        /// </summary>
        private static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern void SwitchToThisWindow(IntPtr hWnd, bool turnOn);
        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr GetWindow(IntPtr hWnd, GetWindow_Cmd uCmd);

        private enum GetWindow_Cmd : uint
        {
            GW_HWNDFIRST = 0,
            GW_HWNDLAST = 1,
            GW_HWNDNEXT = 2,
            GW_HWNDPREV = 3,
            GW_OWNER = 4,
            GW_CHILD = 5,
            GW_ENABLEDPOPUP = 6
        }

        public LicenseForm()
        {
            // The InitializeComponent() call is required for Windows Forms designer support.
            InitializeComponent();

            var assembly = Assembly.GetExecutingAssembly();
            // The caption becomes the designer text plus the assembly name and file version.
            Text = Text + " " + assembly.GetName().Name + " " + FileVersionInfo.GetVersionInfo(assembly.Location).FileVersion;
            Title = Text;

            // This carries user settings over from an earlier installed version once, then clears
            // the flag so the copy is not repeated.
            if (Settings.Default.UpgradeRequired)
            {
                Settings.Default.Upgrade();
                Settings.Default.UpgradeRequired = false;
                Settings.Default.Save();
            }
            
            var licensefolder = Settings.Default.LicenseFolder;
            if (string.IsNullOrWhiteSpace(licensefolder))
            {
                // An empty setting falls back to a "Review" folder under the roaming application
                // data folder, and that choice is saved.
                licensefolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Review");
                Settings.Default.LicenseFolder = licensefolder;
                Settings.Default.Save();
            }

            if (!Directory.Exists(licensefolder))
            {
                try
                {
                    Directory.CreateDirectory(licensefolder);
                }
                catch
                {
                    // _instance is set before ShowText is called, because ShowText calls
                    // GetInstance, which would otherwise construct a second form. The early return
                    // leaves the folder box empty.
                    _instance = this;
                    ShowText("Unable to find the license folder");
                    return;
                }
            }

            // Gives FirstUseDate a floor: an earlier stored value is raised to this start date,
            // and if reading the value fails it is reset to it.
            var firstUseDateStart = new DateTime(2024, 8, 1);
            try
            {
                if (Settings.Default.FirstUseDate < firstUseDateStart)
                {
                    Settings.Default.FirstUseDate = firstUseDateStart;
                    Settings.Default.Save();
                }
            }
            catch(Exception)
            {
                Settings.Default.FirstUseDate = firstUseDateStart;
                Settings.Default.Save();
            }

            tbLicenseFolder.Text = Settings.Default.LicenseFolder;
        }

        public static LicenseForm GetInstance()
        {
            if (_instance == null)
            {
                _instance = new LicenseForm();
            }
            return _instance;
        }

        public static void ShowText(string text)
        {
            GetInstance();
            // The caption shows the expiry as FirstUseDate plus 30 days. For example, a first use
            // 10 days ago gives an expiry 20 days from now.
            _instance.Text = string.Format("{0} Demo expired {1:yyyy-MM-dd}", Title, Settings.Default.FirstUseDate.AddDays(30));
            _instance.lbText.Text = text;
            _instance.lbText.Visible = true;
            _instance.Show();
            _instance.PlaceFormWithinDesktop();
        }

        public static void BringToFront(IntPtr handle)
        {
            // The window is switched to first and then made topmost without moving or resizing it.
            SwitchToThisWindow(handle, true);
            SetWindowPos(handle, HWND_TOPMOST, 0, 0, 0, 0, SWP_NOSIZE | SWP_NOMOVE | SWP_SHOWWINDOW);
        }

        public static void RereadLicenseFiles(string serialNumber = null)
        {
            var withoutLicenseFileName = Path.Combine(Settings.Default.LicenseFolder, "withoutlicense.txt");
            try
            {
                if (File.Exists(withoutLicenseFileName))
                {
                    // Blank lines are skipped. Any read error only shows a message, so the sets
                    // still get rebuilt from the ".lic" files.
                    foreach (var l in File.ReadLines(withoutLicenseFileName).Where(l => !string.IsNullOrWhiteSpace(l)))
                    {
                        Withoutlicense.Add(l);
                    }
                }
            }
            catch { ShowText("Unable to read: withoutlicense.txt"); }

            Withlicense.Clear();
            foreach (var f in Directory.GetFiles(Settings.Default.LicenseFolder, "*.lic"))
            {
                try
                {
                    // Each ".lic" file is read as a zipped DataSet. A failure to open it is
                    // reported by file name and the loop goes on to the next file.
                    var ds = ReviewSheet.Utilities.ZipDataSet.ReadFromZip(f);
                    var licensetable = ds.Tables["License"];
                    if (licensetable != null)
                    {
                        try
                        {
                            // A serial counts only if its Product starts with "Review", ignoring
                            // case, and its ExpireDate is later than now. A null Product or a
                            // missing column throws, and that is reported as an invalid table.
                            Withlicense.UnionWith(licensetable.AsEnumerable().ToList().Where(r => r.Field<string>("Product").StartsWith("Review", StringComparison.InvariantCultureIgnoreCase) && r.Field<DateTime>("ExpireDate") > DateTime.Now).Select(r => r.Field<string>("SerialNumber")).ToList());
                            if (string.IsNullOrWhiteSpace(_company))
                            {
                                var row = licensetable.AsEnumerable().FirstOrDefault();
                                if (row != null)
                                {
                                    _company = row.Field<string>("Company");
                                }
                            }
                        }
                        catch(Exception)
                        {
                            ShowText("Invalid table: " + Path.GetFileName(f));
                        }
                    }
                }
                catch(Exception)
                {
                    ShowText("Invalid file: " + Path.GetFileName(f));
                }
            }

            if (!string.IsNullOrWhiteSpace(serialNumber))
            {
                // Update list of missing licenses
                if (!Withlicense.Contains(serialNumber))
                {
                    // The file is rewritten only when the serial is new to the set, so a serial
                    // that repeats causes no write.
                    if (Withoutlicense.Add(serialNumber))
                    {
                        try
                        {
                            File.WriteAllLines(withoutLicenseFileName, Withoutlicense.ToArray());
                        }
                        catch(Exception)
                        {
                            ShowText("Unable to write: withoutlicense.txt");
                        }
                    }
                }
            }

            // Licensed serials are removed from the unlicensed set after the file write, so the
            // file can still list serials that are now licensed.
            foreach(var s in Withlicense)
            {
                Withoutlicense.Remove(s);
            }

            if (!string.IsNullOrWhiteSpace(_company))
            {
                // Building the caption from Title stops the company name from being added more
                // than once.
                _instance.Text = Title + " - " + _company;
            }

            _instance.tbWithLicense.Clear();
            _instance.tbWithoutLicense.Clear();
            _instance.tbWithLicense.Lines = Withlicense.ToArray();
            _instance.tbWithoutLicense.Lines = Withoutlicense.ToArray();
        }

        public static void CheckSerialNumber(string serialNumber, bool oldDataFile = false)
        {
            GetInstance();
            // Clearing the message first means a stale error is dropped before the reread and only
            // new errors show.
            _instance.lbText.Text = "";
            RereadLicenseFiles(serialNumber);
            // An old data file updates the lists but skips the trial check, so it never sets
            // BlockUsage.
            if(oldDataFile)
            {
                return;
            }

            if (Withoutlicense.Count > 0)
            {
                // Normally use is blocked when first use is more than 31 days ago. For example, 40
                // days ago blocks and 10 days ago does not. When the assembly file is named
                // LicenseEditor the offset is +1, so almost any first use date blocks.
                var daysStart = -31;
                if(Path.GetFileNameWithoutExtension(Assembly.GetExecutingAssembly().CodeBase).Equals("LicenseEditor", StringComparison.InvariantCultureIgnoreCase))
                {
                    daysStart = 1;
                }

                if(Settings.Default.FirstUseDate < DateTime.Now.AddDays(daysStart))
                {

                    _instance.Show();
                    _instance.PlaceFormWithinDesktop();
                    _instance.BringToFront();
                    _instance.Activate();

                    MessageBox.Show("Please obtain a valid license for each instrument\nEmail: licensing@vendor.example", "Review for MassHunter", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    BlockUsage = true;
                }
            }
        }

        private void PlaceFormWithinDesktop()
        {
            // The form is moved onto the primary screen's working area. The right and bottom
            // checks come after the left and top checks, so a form larger than that area ends up
            // aligned to the right and bottom edges.
            var workingArea = Screen.PrimaryScreen.WorkingArea;

            if (Left < workingArea.Left)
            {
                Left = workingArea.Left;
            }

            if (Right > workingArea.Right)
            {
                Left = workingArea.Right - Width;
            }

            if (Top < workingArea.Top)
            {
                Top = workingArea.Top;
            }

            if (Bottom > workingArea.Bottom)
            {
                Top = workingArea.Bottom - Height;
            }
            
            BringToFront();
        }

        private void BtCloseClick(object sender, EventArgs e)
        {
            Hide();
        }

        private void BtSelectLicenseFolderClick(object sender, EventArgs e)
        {
            fbLicenseFolder.SelectedPath = Settings.Default.LicenseFolder;
            if(fbLicenseFolder.ShowDialog() == DialogResult.OK)
            {
                Settings.Default.LicenseFolder = fbLicenseFolder.SelectedPath;
                tbLicenseFolder.Text = Settings.Default.LicenseFolder;
                Settings.Default.Save();
                // An empty serial rereads the new folder and runs the trial check without adding
                // anything to the unlicensed list.
                CheckSerialNumber("");
            }
        }

        private void BtDefaultLicenseFolderClick(object sender, EventArgs e)
        {
            Settings.Default.LicenseFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Review");
            Settings.Default.Save();
            tbLicenseFolder.Text = Settings.Default.LicenseFolder;
            // The default folder is created here, because RereadLicenseFiles lists its files.
            Directory.CreateDirectory(Settings.Default.LicenseFolder);
            CheckSerialNumber("");
        }

        private void BtExploreClick(object sender, EventArgs e)
        {
            if (Directory.Exists(Settings.Default.LicenseFolder))
            {
                Process.Start(
                    new ProcessStartInfo
                    {
                        FileName = Settings.Default.LicenseFolder,
                        UseShellExecute = true,
                        Verb = "explore"
                    });
            }
        }

        private void BtCopyClick(object sender, EventArgs e)
        {
            // The clipboard text holds three bracketed sections in the order company, unlicensed
            // and licensed, with CRLF line breaks, for pasting into a license request.
            Clipboard.SetText("[Company]\r\n" + _company + "\r\n" 
                + "[WithoutLicense]\r\n" + tbWithoutLicense.Text + "\r\n" 
                + "[WithLicense]\r\n" + tbWithLicense.Text + "\r\n");
        }

		private void LicenseFormFormClosed(object sender, FormClosedEventArgs e)
        {
            // Clearing the instance makes the next GetInstance build a new form. It is only
            // reached for closes that are not cancelled.
            _instance = null;
        }

        private void LicenseFormFormClosing(object sender, FormClosingEventArgs e)
        {
            // A close by the user is cancelled and the form is hidden instead, so the singleton
            // and its lists stay alive.
            if(e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
            }
        }

        private void LicenseForm_Activated(object sender, EventArgs e)
        {
            // The lists are reread every time the window gets focus, so files added to the folder
            // show up without a restart.
            RereadLicenseFiles();
        }
    }
}
