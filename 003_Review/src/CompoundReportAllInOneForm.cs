/*
 * Shows a modal dialog listing every CompoundOrder value and keeps the chosen one in a static
 * field that outlives the dialog. ShowForm builds the form, which preselects the stored value, and
 * copies the selection back only when OK closes it, so Cancel keeps the earlier choice.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Review {
    /// <summary>
    /// Asks in which order the compound all-in-one report lists its compounds; the choice is kept
    /// for the next report.
    /// </summary>
    public class CompoundReportAllInOneForm : Form {
        /// <summary>
        /// Static, so it lasts across dialogs; it stays at CompoundName until a dialog is confirmed
        /// with OK.
        /// </summary>
        public static CompoundOrder CompoundOrder = CompoundOrder.CompoundName;
        private IContainer components;
        private Label lbOrder;
        private ComboBox cbOrder;
        private Button btOk;
        private Button btCancel;

        private CompoundReportAllInOneForm() {
            InitializeComponent();
            cbOrder.DataSource = Enum.GetValues(typeof(CompoundOrder));
            cbOrder.SelectedItem = CompoundOrder;
        }

        public static DialogResult ShowForm() {
            using (var form = new CompoundReportAllInOneForm()) {
                var result = form.ShowDialog();
                // The unboxing holds because the drop-down's data source is Enum.GetValues of
                // CompoundOrder.
                if (result == DialogResult.OK) CompoundOrder = (CompoundOrder) form.cbOrder.SelectedItem;
                return result;
            }
        }

        protected override void Dispose(bool disposing) {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent() {
            lbOrder = new Label();
            cbOrder = new ComboBox();
            btOk = new Button();
            btCancel = new Button();
            SuspendLayout();
            // lbOrder
            lbOrder.Location = new Point(12, 12);
            lbOrder.Name = "lbOrder";
            lbOrder.Size = new Size(260, 18);
            lbOrder.Text = "Order compounds by";
            // cbOrder
            cbOrder.DropDownStyle = ComboBoxStyle.DropDownList;
            cbOrder.Location = new Point(12, 34);
            cbOrder.Name = "cbOrder";
            cbOrder.Size = new Size(260, 21);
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
            // CompoundReportAllInOneForm
            AcceptButton = btOk;
            CancelButton = btCancel;
            AutoScaleDimensions = new SizeF(6f, 13f);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(284, 97);
            Controls.Add(lbOrder);
            Controls.Add(cbOrder);
            Controls.Add(btOk);
            Controls.Add(btCancel);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "CompoundReportAllInOneForm";
            StartPosition = FormStartPosition.CenterScreen;
            Text = "Compound report all in one";
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
