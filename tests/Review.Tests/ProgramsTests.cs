using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;
using static Review.Tests.Support;

namespace Review.Tests {
    /// <summary>
    /// The two programs the Excel add-in starts by file name, run in this process.
    /// </summary>
    public class ProgramsTests {
        /// <summary>
        /// Runs a program's Main while the check looks at its window, then closes the window.
        /// </summary>
        static void Run(string exe, string[] args, string window, Action<Form> check) {
            Exception failed = null;
            // This Windows Forms timer ticks on this thread, and only while a message loop pumps,
            // which here means inside the program's Main.
            var timer = new Timer { Interval = 300 };
            timer.Tick += (sender, e) => {
                var form = System.Windows.Forms.Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && f.Name == window);
                // While no visible window has the expected name, the timer waits for the next
                // tick.
                if (form == null) return;
                // Stopping before the check keeps a slow check from being entered again on a later
                // tick.
                timer.Stop();
                try { check(form); }
                catch (Exception ex) { failed = ex; }
                // The window is closed even when the check failed, so Main can return.
                form.Close();
            };
            timer.Start();
            // This call blocks until the program's Main returns.
            Assembly.LoadFrom(Path.Combine(Bin, exe)).EntryPoint.Invoke(null, new object[] { args });
            timer.Dispose();
            if (failed != null) throw failed;
        }

        [Fact]
        public void FieldBrowserShowsTheCatalogueAndFiltersIt() {
            // The batch is loaded so that ReviewEx.DataSet.Fds is filled; it is then written as
            // the XML catalogue passed as FieldBrowser's first argument.
            Excel(CopyBatch(), 4, 2);
            var catalogue = Path.Combine(Path.GetTempPath(), "ReviewTests", Path.GetRandomFileName() + ".xml");
            ReviewEx.DataSet.Fds.WriteXml(catalogue);
            Run("FieldBrowser.exe", new[] { catalogue, "0" }, "FieldBrowser", form => {
                var grid = (DataGridView) form.Controls.Find("fieldsgrid", true).Single();
                var all = grid.Rows.Count;
                Assert.True(all > 50);
                form.Controls.Find("tbxFilter", true).Single().Text = "SampleName";
                // The rows are read after the filter text is set, so they are the filtered rows.
                var fields = grid.Rows.Cast<DataGridViewRow>().Select(r => ((DataRowView) r.DataBoundItem)["Field"]).ToList();
                Assert.Contains("SampleName", fields);
                Assert.All(fields, f => Assert.Contains("SampleName", (string) f));
            });
        }

        [Fact]
        public void ProgressMonitorFollowsTheFileAndItsCloseCancels() {
            var progress = Path.GetTempFileName();
            File.WriteAllText(progress, "Creating reports per compound, 25%");
            var texts = new string[2];
            Run("ProgressMonitor.exe", new[] { progress }, "ProgressMonitor", form => {
                texts[0] = form.Text;
                // Rewriting the file mid-check tests whether the title follows it. The loop below
                // pumps messages for up to about a second, in ten steps of 100 ms.
                File.WriteAllText(progress, "Creating reports per compound, 50%");
                for (var i = 0; i < 10 && form.Text == texts[0]; i++) {
                    System.Threading.Thread.Sleep(100);
                    System.Windows.Forms.Application.DoEvents();
                }
                texts[1] = form.Text;
            });
            Assert.Equal(new[] { "Creating reports per compound, 25%", "Creating reports per compound, 50%" }, texts);
            // Closing the monitor removes its progress file.
            Assert.False(File.Exists(progress));
        }

        [Fact]
        public void ProgressMonitorClosesWhenTheCallerDeletesTheFile() {
            var progress = Path.GetTempFileName();
            File.WriteAllText(progress, "Creating reports per sample");
            var ticks = 0;
            // The first tick, after 500 ms, deletes the file, and every tick is counted.
            var timer = new Timer { Interval = 500 };
            timer.Tick += (sender, e) => {
                File.Delete(progress);
                // A monitor still open after five seconds fails the test.
                if (++ticks > 10) System.Windows.Forms.Application.OpenForms.Cast<Form>().ToList().ForEach(f => f.Close());
            };
            timer.Start();
            // Main is expected to return on its own once the file is gone.
            Assembly.LoadFrom(Path.Combine(Bin, "ProgressMonitor.exe")).EntryPoint.Invoke(null, new object[] { new[] { progress } });
            timer.Dispose();
            // Ten ticks or fewer means the monitor closed before the fallback closed it.
            Assert.True(ticks <= 10);
        }
    }
}
