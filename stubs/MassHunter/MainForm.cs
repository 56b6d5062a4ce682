// Stand-in for MassHunter (host program, not served here): the add-in contract, the UI state an add-in
// is handed, and a plain main window (menu strip, sample/compound list, status line).
using System;
using System.Linq;
using System.Windows.Forms;

namespace Agilent.MassSpectrometry.DataAnalysis.Quantitative.UIUtils2 {
    public interface IAddIn {
        void Initialize(object state);
        void Uninitialize(object state);
        object Execute(params object[] parameters);
        string DisplayName { get; }
        bool Enabled { get; }
    }

    public interface IUIState {
        Form MainWindow { get; }
        AppCommandContext _AppCommandContext { get; }
        short CurrentSampleId { get; }
        short CurrentCompoundId { get; }
        /// <summary>Makes another sample/compound current (-1 = none); may be called from any thread.</summary>
        void Navigate(short sampleId, short compoundId);
    }

    public class MainForm : Form, IUIState {
        readonly AppCommandContext _context = new AppCommandContext();
        readonly MenuStrip _menu = new MenuStrip();
        readonly ListBox _list = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false };
        readonly ToolStripStatusLabel _status = new ToolStripStatusLabel();
        volatile short _sampleId = -1, _compoundId = -1;

        public MainForm() {
            Text = "MassHunter Quantitative Analysis (stand-in)";
            Width = 700;
            Height = 450;
            var file = new ToolStripMenuItem("&File");
            file.DropDownItems.Add("&Open Batch...", null, (s, e) => OpenBatchDialog());
            file.DropDownItems.Add("&Save Batch", null, (s, e) => _context.SaveBatch());
            file.DropDownItems.Add("E&xit", null, (s, e) => Close());
            _menu.Items.Add(file);
            var statusStrip = new StatusStrip();
            statusStrip.Items.Add(_status);
            Controls.Add(_list);
            Controls.Add(statusStrip);
            Controls.Add(_menu);
            MainMenuStrip = _menu;
            _list.SelectedIndexChanged += (s, e) => {
                if (_list.SelectedItem is Entry en) { Navigate(en.SampleId, en.CompoundId); }
            };
            _context.BatchFileOpened += (s, e) => { FillList(); UpdateStatus(); };
            UpdateStatus();
        }

        public Form MainWindow => this;
        public AppCommandContext _AppCommandContext => _context;
        public short CurrentSampleId => _sampleId;
        public short CurrentCompoundId => _compoundId;

        public void Navigate(short sampleId, short compoundId) {
            _sampleId = sampleId;
            _compoundId = compoundId;
            UpdateStatus();
        }

        void UpdateStatus() {
            if (InvokeRequired) {
                try { BeginInvoke((Action)UpdateStatus); } catch (InvalidOperationException) { }
                return;
            }
            _status.Text = $"Batch: {_context.BatchFileName ?? "(none)"}   Sample: {_sampleId}   Compound: {_compoundId}";
        }

        // One line per sample and compound of the open batch; choosing one makes it current.
        void FillList() {
            _list.Items.Clear();
            var ds = new BatchDataSet(_context);
            ds.OpenBatchTable(_context.BatchDirectory, _context.BatchFileName, true);
            foreach (var c in ds.TargetCompound.OrderBy(c => c.SampleID).ThenBy(c => c.CompoundID)) {
                _list.Items.Add(new Entry {
                    SampleId = c.SampleID, CompoundId = c.CompoundID,
                    Text = $"{c.SampleID} {c.BatchRowParent?["DataFileName"]}  /  {c.CompoundID} {c["CompoundName"]}"
                });
            }
        }

        void OpenBatchDialog() {
            using (var dlg = new OpenFileDialog { Filter = "Batch files (*.batch.bin)|*.batch.bin|All files|*.*" }) {
                if (dlg.ShowDialog(this) != DialogResult.OK) { return; }
                // The batch folder is the one above QuantResults.
                string quantResults = System.IO.Path.GetDirectoryName(dlg.FileName);
                try { _context.OpenBatch(System.IO.Path.GetDirectoryName(quantResults), System.IO.Path.GetFileName(dlg.FileName)); }
                catch (Exception ex) { MessageBox.Show(this, ex.Message, Text); }
            }
        }

        class Entry {
            public short SampleId, CompoundId;
            public string Text;
            public override string ToString() => Text;
        }
    }
}
