/*
 * ShowForm runs a modal password dialog whose label depends on the current mode, and acts only
 * when OK is pressed and the typed text equals ReviewEx.DesignPassword; any other text shows a
 * warning and changes nothing. With designMode true it protects every worksheet and then the
 * workbook; with false, ReviewEx.Unprotect unprotects the workbook and all its sheets.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Office.Interop.Excel;

namespace Review {
    /// <summary>
    /// Asks for the design password and switches the active workbook: in design mode its structure
    /// and sheets are unprotected, out of it they are protected.
    /// </summary>
    public class DesignModePasswordForm : Form {
        private IContainer components;
        private Label lbText;
        private TextBox tbPassword;
        private Button btOk;
        private Button btCancel;

        private DesignModePasswordForm(bool designMode) {
            InitializeComponent();
            lbText.Text = designMode ? "Password to leave design mode" : "Password for design mode";
        }

        public static void ShowForm(bool designMode) {
            using (var form = new DesignModePasswordForm(designMode)) {
                if (form.ShowDialog() != DialogResult.OK) return;
                if (form.tbPassword.Text != ReviewEx.DesignPassword) {
                    MessageBox.Show("Wrong password", "Review for MassHunter", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                var wb = ReviewEx.OXl.ActiveWorkbook;
                if (designMode) {
                    foreach (Worksheet ws in wb.Worksheets) ReviewEx.ProtectSheet(ws);
                    // The second argument protects the workbook's structure, so sheets cannot be
                    // added, removed or moved outside design mode.
                    wb.Protect(ReviewEx.DesignPassword, true);
                }
                else {
                    ReviewEx.Unprotect(wb);
                }
            }
        }

        protected override void Dispose(bool disposing) {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent() {
            lbText = new Label();
            tbPassword = new TextBox();
            btOk = new Button();
            btCancel = new Button();
            SuspendLayout();
            // lbText
            lbText.Location = new Point(12, 12);
            lbText.Name = "lbText";
            lbText.Size = new Size(260, 18);
            // tbPassword
            tbPassword.Location = new Point(12, 34);
            tbPassword.Name = "tbPassword";
            tbPassword.Size = new Size(260, 20);
            tbPassword.UseSystemPasswordChar = true;
            // btOk
            btOk.DialogResult = DialogResult.OK;
            btOk.Location = new Point(116, 64);
            btOk.Name = "btOk";
            btOk.Size = new Size(75, 23);
            btOk.Text = "OK";
            // btCancel
            btCancel.DialogResult = DialogResult.Cancel;
            btCancel.Location = new Point(197, 64);
            btCancel.Name = "btCancel";
            btCancel.Size = new Size(75, 23);
            btCancel.Text = "Cancel";
            // DesignModePasswordForm
            AcceptButton = btOk;
            CancelButton = btCancel;
            AutoScaleDimensions = new SizeF(6f, 13f);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(284, 97);
            Controls.Add(lbText);
            Controls.Add(tbPassword);
            Controls.Add(btOk);
            Controls.Add(btCancel);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "DesignModePasswordForm";
            StartPosition = FormStartPosition.CenterScreen;
            Text = "Review design mode";
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
