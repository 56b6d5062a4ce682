using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace Review {
    /// <summary>
    /// ProgressMonitor.exe "progress file": a small window, placed where the user works, showing
    /// the progress file's text as its caption. It follows the file while it exists and closes
    /// when the caller deletes it; closing the window deletes the file, which the caller reads as
    /// cancel.
    /// </summary>
    public class ProgressMonitor : Form {
        private readonly string _file;
        private IContainer components;
        private Timer timer;

        private ProgressMonitor(string file) {
            _file = file;
            InitializeComponent();
            Location = Cursor.Position;
        }

        [STAThread]
        static void Main(string[] args) {
            Application.Run(new ProgressMonitor(args[0]));
        }

        private void FollowFile(object sender, EventArgs e) {
            if (!File.Exists(_file)) {
                Close();
                return;
            }
            // The caller rewrites the file while reporting, so a read can fail now and then.
            try {
                Text = File.ReadAllText(_file);
            }
            catch { }
        }

        private void ProgressMonitorFormClosed(object sender, FormClosedEventArgs e) {
            timer.Stop();
            try {
                File.Delete(_file);
            }
            catch { }
        }

        protected override void Dispose(bool disposing) {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent() {
            components = new Container();
            timer = new Timer(components);
            SuspendLayout();
            // timer
            timer.Interval = 250;
            timer.Tick += FollowFile;
            timer.Start();
            // ProgressMonitor
            AutoScaleDimensions = new SizeF(6f, 13f);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(360, 0);
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "ProgressMonitor";
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            Text = "Review progress";
            TopMost = true;
            Load += FollowFile;
            FormClosed += ProgressMonitorFormClosed;
            ResumeLayout(false);
        }
    }
}
