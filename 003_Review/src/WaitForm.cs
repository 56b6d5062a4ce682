/*
 * Shows a single topmost progress window with a log of timed steps, and closes it the first time
 * the application goes idle. Show restarts the stopwatch and pushes a start time. Each AppendStart
 * logs a line, pushes the elapsed time and deepens the indent, and the matching AppendDone pops
 * that time and logs the duration, so starts and dones must pair in nesting order. Once the form
 * has been closed, _enabled stays false and every later call returns at once.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace Review {
    public class WaitForm : Form {
        /// <summary>
        /// Cleared by the first Close of a shown form and never set again.
        /// </summary>
        private static bool _enabled = true;
        private static WaitForm _instance;
        private static Stopwatch _stopWatch;
        /// <summary>
        /// Start times in milliseconds, one for each step that is still open.
        /// </summary>
        private static readonly Stack<long> _times = new Stack<long>();
        private IContainer components;
        private TextBox logging;

        private WaitForm() {
            _instance = this;
            Application.Idle += ApplicationOnIdle;
            InitializeComponent();
        }

        private void ApplicationOnIdle(object sender, EventArgs e) {
            Close();
        }

        public new static void Show() {
            if (! _enabled) return;
            Close();
            _instance = new WaitForm();
            _instance.TopMost = true;
            ((Control) _instance).Show();
            _stopWatch = Stopwatch.StartNew();
            _times.Push(_stopWatch.ElapsedMilliseconds);
        }

        public new static void Close() {
            if (!_enabled) return;
            if (_instance == null)
                return;
            try {
                _stopWatch.Stop();
                ((Form) _instance).Close();
            } catch { }
            _enabled = false;
        }

        private static string Indent;
        public static void AppendStart(string text) {
            if (! _enabled) return;
            _instance.logging.AppendText($"{Indent}{0:D5} {text} start" + "\r\n");
            _instance.Refresh();
            _times.Push(_stopWatch.ElapsedMilliseconds);
            Indent += "  ";
        }

        public static void AppendDone(string text) {
            if (! _enabled) return;
            // Removes two spaces, undoing the indent added by the matching AppendStart.
            if (Indent?.Length > 1) 
                Indent = Indent.Substring(0, Indent.Length - 2);
            _instance.logging.AppendText($"{Indent}{_stopWatch.ElapsedMilliseconds - _times.Pop():D5} {text} done" + "\r\n");
            _instance.Refresh();
        }

        protected override void Dispose(bool disposing) {
            // The static idle event would keep the closed form and go on calling it.
            Application.Idle -= ApplicationOnIdle;
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent() {
            logging = new TextBox();
            SuspendLayout();
            // logging
            logging.Dock = DockStyle.Fill;
            logging.Location = new Point(0, 0);
            logging.Multiline = true;
            logging.Name = "logging";
            logging.ReadOnly = true;
            logging.ScrollBars = ScrollBars.Vertical;
            logging.Size = new Size(233, 254);
            logging.TabIndex = 0;
            logging.WordWrap = false;
            // WaitForm
            AutoScaleDimensions = new SizeF(6f, 13f);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(233, 254);
            ControlBox = false;
            Controls.Add(logging);
            Name = "WaitForm";
            StartPosition = FormStartPosition.CenterParent;
            Text = "Review progress";
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
