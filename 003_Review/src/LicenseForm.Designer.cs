using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Review
{
    partial class LicenseForm
    {
        private IContainer components;
        private Button btClose;
        private Button btCopy;
        private TextBox tbLicenseFolder;
        private Label label1;
        private LinkLabel llEmailAddress;
        private Button btSelectLicenseFolder;
        private Button btDefaultLicenseFolder;
        private FolderBrowserDialog fbLicenseFolder;
        private Button btExplore;
        private Label lbText;
        private TextBox tbWithLicense;
        private Label lbWithLicense;
        private Label lbWithoutLicense;
        private TextBox tbWithoutLicense;
        private Label lbLicense;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            var resources = new ComponentResourceManager(typeof(LicenseForm));
            this.btClose = new Button();
            this.btCopy = new Button();
            this.tbLicenseFolder = new TextBox();
            this.label1 = new Label();
            this.llEmailAddress = new LinkLabel();
            this.btSelectLicenseFolder = new Button();
            this.btDefaultLicenseFolder = new Button();
            this.fbLicenseFolder = new FolderBrowserDialog();
            this.lbText = new Label();
            this.btExplore = new Button();
            this.tbWithLicense = new TextBox();
            this.lbWithLicense = new Label();
            this.lbWithoutLicense = new Label();
            this.tbWithoutLicense = new TextBox();
            this.lbLicense = new Label();
            this.SuspendLayout();
            // 
            // btClose
            // 
            this.btClose.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.btClose.Location = new Point(347, 276);
            this.btClose.Name = "btClose";
            this.btClose.Size = new Size(75, 23);
            this.btClose.TabIndex = 2;
            this.btClose.Text = "Close";
            this.btClose.UseVisualStyleBackColor = true;
            this.btClose.Click += new EventHandler(this.BtCloseClick);
            // 
            // btCopy
            // 
            this.btCopy.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.btCopy.Location = new Point(266, 276);
            this.btCopy.Name = "btCopy";
            this.btCopy.Size = new Size(75, 23);
            this.btCopy.TabIndex = 3;
            this.btCopy.Text = "Copy";
            this.btCopy.UseVisualStyleBackColor = true;
            this.btCopy.Click += new EventHandler(this.BtCopyClick);
            // 
            // tbLicenseFolder
            // 
            this.tbLicenseFolder.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.tbLicenseFolder.Location = new Point(12, 32);
            this.tbLicenseFolder.Name = "tbLicenseFolder";
            this.tbLicenseFolder.ReadOnly = true;
            this.tbLicenseFolder.Size = new Size(277, 20);
            this.tbLicenseFolder.TabIndex = 4;
            this.tbLicenseFolder.WordWrap = false;
            // 
            // label1
            // 
            this.label1.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.label1.Location = new Point(12, 9);
            this.label1.Name = "label1";
            this.label1.Size = new Size(410, 20);
            this.label1.TabIndex = 5;
            this.label1.Text = "License file folder";
            this.label1.TextAlign = ContentAlignment.BottomLeft;
            // 
            // llEmailAddress
            // 
            this.llEmailAddress.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.llEmailAddress.Location = new Point(115, 281);
            this.llEmailAddress.Name = "llEmailAddress";
            this.llEmailAddress.Size = new Size(123, 22);
            this.llEmailAddress.TabIndex = 6;
            this.llEmailAddress.TabStop = true;
            this.llEmailAddress.Text = "licensing@vendor.example";
            // 
            // btSelectLicenseFolder
            // 
            this.btSelectLicenseFolder.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.btSelectLicenseFolder.Location = new Point(291, 31);
            this.btSelectLicenseFolder.Name = "btSelectLicenseFolder";
            this.btSelectLicenseFolder.Size = new Size(27, 21);
            this.btSelectLicenseFolder.TabIndex = 7;
            this.btSelectLicenseFolder.Text = "...";
            this.btSelectLicenseFolder.UseVisualStyleBackColor = true;
            this.btSelectLicenseFolder.Click += new EventHandler(this.BtSelectLicenseFolderClick);
            // 
            // btDefaultLicenseFolder
            // 
            this.btDefaultLicenseFolder.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.btDefaultLicenseFolder.Location = new Point(317, 31);
            this.btDefaultLicenseFolder.Name = "btDefaultLicenseFolder";
            this.btDefaultLicenseFolder.Size = new Size(53, 21);
            this.btDefaultLicenseFolder.TabIndex = 9;
            this.btDefaultLicenseFolder.Text = "Default";
            this.btDefaultLicenseFolder.UseVisualStyleBackColor = true;
            this.btDefaultLicenseFolder.Click += new EventHandler(this.BtDefaultLicenseFolderClick);
            // 
            // lbText
            // 
            this.lbText.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.lbText.Font = new Font("Microsoft Sans Serif", 12F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.lbText.Location = new Point(12, 55);
            this.lbText.Name = "lbText";
            this.lbText.Size = new Size(410, 20);
            this.lbText.TabIndex = 11;
            this.lbText.Text = "Text";
            this.lbText.TextAlign = ContentAlignment.MiddleCenter;
            this.lbText.Visible = false;
            // 
            // btExplore
            // 
            this.btExplore.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.btExplore.Location = new Point(369, 31);
            this.btExplore.Name = "btExplore";
            this.btExplore.Size = new Size(53, 21);
            this.btExplore.TabIndex = 12;
            this.btExplore.Text = "Explore";
            this.btExplore.UseVisualStyleBackColor = true;
            this.btExplore.Click += new EventHandler(this.BtExploreClick);
            // 
            // tbWithLicense
            // 
            this.tbWithLicense.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left;
            this.tbWithLicense.Font = new Font("Lucida Console", 9.75F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.tbWithLicense.Location = new Point(12, 98);
            this.tbWithLicense.Multiline = true;
            this.tbWithLicense.Name = "tbWithLicense";
            this.tbWithLicense.ReadOnly = true;
            this.tbWithLicense.ScrollBars = ScrollBars.Vertical;
            this.tbWithLicense.Size = new Size(209, 172);
            this.tbWithLicense.TabIndex = 13;
            this.tbWithLicense.WordWrap = false;
            // 
            // lbWithLicense
            // 
            this.lbWithLicense.Location = new Point(12, 75);
            this.lbWithLicense.Name = "lbWithLicense";
            this.lbWithLicense.Size = new Size(209, 20);
            this.lbWithLicense.TabIndex = 14;
            this.lbWithLicense.Text = "Serial numbers with license";
            this.lbWithLicense.TextAlign = ContentAlignment.BottomLeft;
            // 
            // lbWithoutLicense
            // 
            this.lbWithoutLicense.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.lbWithoutLicense.Location = new Point(227, 75);
            this.lbWithoutLicense.Name = "lbWithoutLicense";
            this.lbWithoutLicense.Size = new Size(195, 20);
            this.lbWithoutLicense.TabIndex = 16;
            this.lbWithoutLicense.Text = "Serial numbers without license";
            this.lbWithoutLicense.TextAlign = ContentAlignment.BottomLeft;
            // 
            // tbWithoutLicense
            // 
            this.tbWithoutLicense.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.tbWithoutLicense.Font = new Font("Lucida Console", 9.75F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.tbWithoutLicense.Location = new Point(227, 98);
            this.tbWithoutLicense.Multiline = true;
            this.tbWithoutLicense.Name = "tbWithoutLicense";
            this.tbWithoutLicense.ReadOnly = true;
            this.tbWithoutLicense.ScrollBars = ScrollBars.Vertical;
            this.tbWithoutLicense.Size = new Size(195, 172);
            this.tbWithoutLicense.TabIndex = 15;
            this.tbWithoutLicense.WordWrap = false;
            // 
            // lbLicense
            // 
            this.lbLicense.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.lbLicense.Location = new Point(12, 281);
            this.lbLicense.Name = "lbLicense";
            this.lbLicense.Size = new Size(97, 26);
            this.lbLicense.TabIndex = 17;
            this.lbLicense.Text = "License requests";
            // 
            // LicenseForm
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(434, 312);
            this.Controls.Add(this.lbLicense);
            this.Controls.Add(this.lbWithoutLicense);
            this.Controls.Add(this.tbWithoutLicense);
            this.Controls.Add(this.lbWithLicense);
            this.Controls.Add(this.tbWithLicense);
            this.Controls.Add(this.btExplore);
            this.Controls.Add(this.lbText);
            this.Controls.Add(this.btDefaultLicenseFolder);
            this.Controls.Add(this.btSelectLicenseFolder);
            this.Controls.Add(this.llEmailAddress);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.tbLicenseFolder);
            this.Controls.Add(this.btCopy);
            this.Controls.Add(this.btClose);
            this.Icon = ((Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.MinimumSize = new Size(450, 350);
            this.Name = "LicenseForm";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "License";
            this.TopMost = true;
            this.Activated += new EventHandler(this.LicenseForm_Activated);
            this.FormClosing += new FormClosingEventHandler(this.LicenseFormFormClosing);
            this.FormClosed += new FormClosedEventHandler(this.LicenseFormFormClosed);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
