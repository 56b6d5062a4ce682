using System.IO;
using System.Windows.Forms;
using Agilent.MassSpectrometry.DataAnalysis.Quantitative.UIUtils2;
using NDde.Server;

namespace Review
{
    /// <summary>
    /// The MassHunter side of the add-in: takes the host's main window and UI state, starts
    /// ReviewMh, which opens Excel with the Excel add-in, and adds its commands to the main
    /// window's menu.
    /// </summary>
    public class AddIn
    {
        public static IUIState IuiState;
        public Form MainFrame;
        ReviewMh _reviewMh;
        SelectionServer _ddeServer;

        public string DisplayName => "Review";

        public bool Enabled => true;

        public bool LinkedNavigation
        {
            get { return Settings.Default.LinkedNavigation; }
            set { Settings.Default.LinkedNavigation = value; }
        }

        /// <summary>
        /// The batch MassHunter has open, as batch folder\QuantResults\batch file; empty while none
        /// is open.
        /// </summary>
        public string BatchFile
        {
            get
            {
                var context = IuiState?._AppCommandContext;
                return string.IsNullOrEmpty(context?.BatchFileName) ? "" : Path.Combine(context.BatchDirectory, "QuantResults", context.BatchFileName);
            }
        }

        public void Initialize(object state)
        {
            IuiState = (IUIState)state;
            MainFrame = IuiState.MainWindow;
            _reviewMh = new ReviewMh(this);
            var link = new ToolStripMenuItem("Linked navigation") { Checked = LinkedNavigation };
            link.Click += delegate
            {
                ReviewMh.ToggleLink();
                link.Checked = LinkedNavigation;
            };
            MainFrame.MainMenuStrip.Items.Add(new ToolStripMenuItem("Review", null,
                new ToolStripMenuItem("New workbook", null, delegate { _reviewMh.NewWorkBook(); }),
                new ToolStripMenuItem("Open template", null, delegate { _reviewMh.OpenTemplate(Settings.Default.DefaultWorkbook); }),
                link));
        }

        public void Uninitialize(object state)
        {
            _reviewMh?.CloseExcel();
            _ddeServer?.Unregister();
        }

        /// <summary>
        /// Registers, once, the DDE server through which the Excel add-in reports a newly selected
        /// cell.
        /// </summary>
        public void RegisterDdeServer()
        {
            if (_ddeServer != null)
            {
                return;
            }
            _ddeServer = new SelectionServer(_reviewMh);
            _ddeServer.Register();
        }

        class SelectionServer : DdeServer
        {
            readonly ReviewMh _reviewMh;

            public SelectionServer(ReviewMh reviewMh) : base("ReviewMH")
            {
                _reviewMh = reviewMh;
            }

            protected override bool OnBeforeConnect(string topic)
            {
                return topic == "Selection";
            }

            protected override ExecuteResult OnExecute(DdeConversation conversation, string command)
            {
                _reviewMh.NavigateFromExcel();
                return ExecuteResult.Processed;
            }
        }
    }
}
