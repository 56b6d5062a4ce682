/*
 * Shows the rows of a shared Fields table in a read-only grid, sorted by table then field, and
 * narrows them as the user types. The row filter combines the current table name with the filter
 * box text, both escaped for LIKE, and is rebuilt whenever either one changes. Buttons and
 * double-clicks copy the current row's table, field or clicked cell to the clipboard, and a
 * double-click also stores that value in a hidden text box.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

namespace Review {
    /// <summary>
    ///     Browser for the fields of the loaded tables
    /// </summary>
    public class FieldBrowser : Form {
        /// <summary>
        /// Table name substring used by the filter; null or empty matches any table.
        /// </summary>
        private string _tablename;
        private readonly DataView _view;
        private IContainer components;
        private Panel pnButtons;
        private Button btnCopyTableName;
        private Button btnClose;
        private Button btCopyFieldName;
        private Label label1;
        private TextBox tbxFilter;
        private DataGridView fieldsgrid;
        private Button btClear;
        protected internal TextBox SelectedFieldName;

        /// <summary>
        ///     CTOR
        /// </summary>
        public FieldBrowser(string tablename = null) {
            // Controls must exist before UpdateRowFilter reads the filter box text.
            InitializeComponent();
            _tablename = tablename;
            var fieldstable = ReviewEx.DataSet.Fds.Tables["Fields"];
            // The view filters and sorts rows without changing the table itself.
            _view = new DataView(fieldstable, "", "", DataViewRowState.CurrentRows) {Sort = "Table,Field"};
            UpdateRowFilter();
            // Binding after the filter is set means the grid never shows the unfiltered list.
            fieldsgrid.DataSource = _view;
        }

        protected override void OnShown(EventArgs e) {
            CenterToParent();
            base.OnShown(e);
        }

        private void BtnCloseClick(object sender, EventArgs e) {
            Close();
        }

        private void TbFilterTextChanged(object sender, EventArgs e) {
            UpdateRowFilter();
        }

        private void UpdateRowFilter() {
            // Both columns are matched as substrings, so table "ord" and filter "id" give Table
            // LIKE '%ord%' AND Field LIKE '%id%'. A null value formats as empty, which leaves
            // '%%'.
            _view.RowFilter = string.Format("Table LIKE '%{0}%' AND Field LIKE '%{1}%'", EscapeLikeValue(_tablename), EscapeLikeValue(tbxFilter.Text.Trim()));
        }

        /// <summary>
        /// Makes text literal inside a quoted LIKE pattern. Wildcard and bracket characters are
        /// wrapped in brackets and quotes are doubled, so "a%b'c" becomes "a[%]b''c".
        /// </summary>
        private static string EscapeLikeValue(string value) {
            if (string.IsNullOrEmpty(value))
                return value;
            var sb = new StringBuilder(value.Length);
            foreach (var c in value) {
                switch (c) {
                    case '[':
                    case ']':
                    case '*':
                    case '%':
                        sb.Append('[').Append(c).Append(']');
                        break;
                    case '\'':
                        sb.Append("''");
                        break;
                    default:
                        sb.Append(c);
                        break;
                }
            }
            return sb.ToString();
        }

        public void ChangeTable(string tablename) {
            _tablename = tablename;
            UpdateRowFilter();
        }

        private void BtClearClick(object sender, EventArgs e) {
            tbxFilter.Clear();
        }

        private void BtnCopyTableNameClick(object sender, EventArgs e) {
            if (fieldsgrid.CurrentRow == null)
                return;
            if (!(fieldsgrid.CurrentRow.DataBoundItem is DataRowView row))
                return;
            Clipboard.SetText(row.Row["Table"].ToString());
        }

        private void BtCopyFieldNameClick(object sender, EventArgs e) {
            if (fieldsgrid.CurrentRow == null)
                return;
            if (!(fieldsgrid.CurrentRow.DataBoundItem is DataRowView row))
                return;
            Clipboard.SetText(row.Row["Field"].ToString());
        }

        private void GridCellMouseDoubleClick(object sender, DataGridViewCellMouseEventArgs e) {
            if (fieldsgrid.CurrentRow == null)
                return;
            if (fieldsgrid.CurrentRow.DataBoundItem is DataRowView row) {
                var x = row.Row[e.ColumnIndex].ToString();
                if (string.IsNullOrWhiteSpace(x))
                    return;
                Clipboard.SetText(x);
                SelectedFieldName.Text = x;
            }
        }

        protected override void Dispose(bool disposing) {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent() {
            pnButtons = new Panel();
            btClear = new Button();
            label1 = new Label();
            tbxFilter = new TextBox();
            btCopyFieldName = new Button();
            btnCopyTableName = new Button();
            btnClose = new Button();
            SelectedFieldName = new TextBox();
            fieldsgrid = new DataGridView();
            pnButtons.SuspendLayout();
            ((ISupportInitialize) fieldsgrid).BeginInit();
            SuspendLayout();
            // pnButtons
            pnButtons.Controls.Add(btClear);
            pnButtons.Controls.Add(label1);
            pnButtons.Controls.Add(tbxFilter);
            pnButtons.Controls.Add(btCopyFieldName);
            pnButtons.Controls.Add(btnCopyTableName);
            pnButtons.Controls.Add(btnClose);
            pnButtons.Dock = DockStyle.Bottom;
            pnButtons.Location = new Point(0, 352);
            pnButtons.Name = "pnButtons";
            pnButtons.Size = new Size(612, 37);
            pnButtons.TabIndex = 3;
            // btClear
            btClear.Location = new Point(402, 8);
            btClear.Name = "btClear";
            btClear.Size = new Size(19, 21);
            btClear.TabIndex = 5;
            btClear.Text = "X";
            btClear.UseVisualStyleBackColor = true;
            btClear.Click += BtClearClick;
            // label1
            label1.Location = new Point(222, 12);
            label1.Name = "label1";
            label1.Size = new Size(35, 17);
            label1.TabIndex = 4;
            label1.Text = "Filter";
            // tbxFilter
            tbxFilter.Location = new Point(263, 9);
            tbxFilter.Name = "tbxFilter";
            tbxFilter.Size = new Size(138, 20);
            tbxFilter.TabIndex = 3;
            tbxFilter.WordWrap = false;
            tbxFilter.TextChanged += TbFilterTextChanged;
            // btCopyFieldName
            btCopyFieldName.Location = new Point(113, 7);
            btCopyFieldName.Name = "btCopyFieldName";
            btCopyFieldName.Size = new Size(100, 23);
            btCopyFieldName.TabIndex = 2;
            btCopyFieldName.Text = "Copy field name";
            btCopyFieldName.UseVisualStyleBackColor = true;
            btCopyFieldName.Click += BtCopyFieldNameClick;
            // btnCopyTableName
            btnCopyTableName.Location = new Point(7, 7);
            btnCopyTableName.Name = "btnCopyTableName";
            btnCopyTableName.Size = new Size(100, 23);
            btnCopyTableName.TabIndex = 1;
            btnCopyTableName.Text = "Copy table name";
            btnCopyTableName.UseVisualStyleBackColor = true;
            btnCopyTableName.Click += BtnCopyTableNameClick;
            // btnClose
            btnClose.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btnClose.Location = new Point(533, 7);
            btnClose.Name = "btnClose";
            btnClose.Size = new Size(75, 23);
            btnClose.TabIndex = 0;
            btnClose.Text = "Close";
            btnClose.UseVisualStyleBackColor = true;
            btnClose.Click += BtnCloseClick;
            // SelectedFieldName
            SelectedFieldName.Location = new Point(0, 0);
            SelectedFieldName.Name = "SelectedFieldName";
            SelectedFieldName.Size = new Size(25, 20);
            SelectedFieldName.TabIndex = 5;
            SelectedFieldName.Visible = false;
            // fieldsgrid
            fieldsgrid.AllowUserToAddRows = false;
            fieldsgrid.AllowUserToDeleteRows = false;
            fieldsgrid.AllowUserToResizeRows = false;
            fieldsgrid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.AllCells;
            fieldsgrid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            fieldsgrid.Dock = DockStyle.Fill;
            fieldsgrid.Location = new Point(0, 0);
            fieldsgrid.Name = "fieldsgrid";
            fieldsgrid.ReadOnly = true;
            fieldsgrid.RowHeadersVisible = false;
            fieldsgrid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            fieldsgrid.Size = new Size(612, 352);
            fieldsgrid.TabIndex = 4;
            fieldsgrid.CellMouseDoubleClick += GridCellMouseDoubleClick;
            // FieldBrowser
            AutoScaleDimensions = new SizeF(6f, 13f);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(612, 389);
            Controls.Add(SelectedFieldName);
            Controls.Add(fieldsgrid);
            Controls.Add(pnButtons);
            FormBorderStyle = FormBorderStyle.SizableToolWindow;
            MaximizeBox = false;
            MinimizeBox = false;
            MinimumSize = new Size(581, 423);
            Name = "FieldBrowser";
            ShowIcon = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = "FieldBrowser";
            pnButtons.ResumeLayout(false);
            pnButtons.PerformLayout();
            ((ISupportInitialize) fieldsgrid).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
