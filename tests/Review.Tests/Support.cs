using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Agilent.MassSpectrometry.DataAnalysis.Quantitative;
using Microsoft.Office.Interop.Excel;
using Xunit;

// The add-ins keep their state in statics, as in their hosts, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Review.Tests {
    /// <summary>
    /// What the tests share: a copy of the example batch, Excel with the add-in registered the way
    /// ReviewMh registers it, and the answering of the modal windows a command opens.
    /// </summary>
    static class Support {
        public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        static readonly string Root = Path.GetFullPath(Path.Combine(Bin, ".."));

        static Support() {
            // The reports open their folder with explorer.exe, which the stand-in serves.
            var path = Environment.GetEnvironmentVariable("PATH");
            Environment.SetEnvironmentVariable("PATH", Path.Combine(Root, "stubs", "explorer") + Path.PathSeparator + path);
        }

        /// <summary>
        /// A new batch folder holding the example batch; returns the batch file's path. The change,
        /// if given, is made to the stored batch first.
        /// </summary>
        public static string CopyBatch(Action<QuantitationDataSet, string> change = null) {
            var folder = Path.Combine(Path.GetTempPath(), "ReviewTests", Guid.NewGuid().ToString("N"));
            var file = Path.Combine(folder, "QuantResults", "Example.batch.bin");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.Copy(Path.Combine(Root, "stubs", "MassHunter", "ExampleBatch", "QuantResults", "Example.batch.bin"), file);
            if (change != null) {
                var batch = new BatchDataSet(new AppCommandContext());
                batch.OpenBatchTable(folder, "Example.batch.bin", false);
                change(batch, folder);
                batch.WriteXml(file);
            }
            return file;
        }

        /// <summary>
        /// Excel with the add-in XLL registered and a workbook, with the batch loaded as MassHunter
        /// sends it.
        /// </summary>
        public static ApplicationClass Excel(string batchFile = null, short sampleId = -1, short compoundId = -1) {
            var excel = new ApplicationClass();
            Assert.True(excel.RegisterXLL(Path.Combine(Bin, "ReviewEX64-packed.xll")));
            excel.Workbooks.Add();
            if (batchFile != null) excel.Run("MH.OnBatchFileChanged", batchFile, sampleId, compoundId);
            return excel;
        }

        public static Worksheet Sheet(this _Application excel) {
            return excel.ActiveSheet;
        }

        public static Range At(this _Application excel, string address) {
            return excel.ActiveSheet.Range[address];
        }

        /// <summary>
        /// Runs the action while answering, in turn, each modal window it opens; returns the
        /// captions of the windows answered.
        /// </summary>
        public static List<string> Answering(Action action, params Action<Form>[] answers) {
            var captions = new List<string>();
            var answered = new HashSet<Form>();
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += (sender, e) => {
                foreach (var form in System.Windows.Forms.Application.OpenForms.Cast<Form>().ToList()) {
                    if (!form.Modal || !form.Visible || !answered.Add(form)) continue;
                    captions.Add(form.Text);
                    var answer = captions.Count <= answers.Length ? answers[captions.Count - 1] : Ok;
                    answer(form);
                }
            };
            timer.Start();
            try {
                action();
            }
            finally {
                timer.Dispose();
            }
            return captions;
        }

        public static void Ok(Form form) {
            form.DialogResult = DialogResult.OK;
        }

        public static void Cancel(Form form) {
            form.DialogResult = DialogResult.Cancel;
        }

        /// <summary>
        /// Types the text into the window's first text box and confirms.
        /// </summary>
        public static Action<Form> Type(string text) {
            return form => {
                form.Controls.OfType<TextBox>().First().Text = text;
                Ok(form);
            };
        }

        /// <summary>
        /// Waits, pumping window messages, until the condition holds or a few seconds pass.
        /// </summary>
        public static bool Eventually(Func<bool> condition) {
            for (var i = 0; i < 50; i++) {
                if (condition()) return true;
                System.Windows.Forms.Application.DoEvents();
                Thread.Sleep(100);
            }
            return condition();
        }

        /// <summary>
        /// Ends the programs a command started by file name, found by their command line.
        /// </summary>
        public static int EndPrograms(string exe) {
            var ended = 0;
            foreach (var dir in Directory.GetDirectories("/proc")) {
                try {
                    if (!File.ReadAllText(Path.Combine(dir, "cmdline")).Contains(exe)) continue;
                    System.Diagnostics.Process.GetProcessById(int.Parse(Path.GetFileName(dir))).Kill();
                    ended++;
                }
                catch { }
            }
            return ended;
        }
    }
}
