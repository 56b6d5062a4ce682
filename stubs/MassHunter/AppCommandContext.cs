// Stand-in for MassHunter (host program, not served here): the batch the program has open, its
// opened/saved events, and the shared customer folder.
using System;
using System.IO;

namespace Agilent.MassSpectrometry.DataAnalysis.Quantitative {
    public class BatchEventArgs : EventArgs {
        public BatchEventArgs(string batchDirectory, string batchFileName) {
            BatchDirectory = batchDirectory;
            BatchFileName = batchFileName;
        }
        public string BatchDirectory { get; }
        public string BatchFileName { get; }
    }

    public class AppCommandContext {
        public string BatchDirectory { get; private set; }
        public string BatchFileName { get; private set; }
        public event EventHandler<BatchEventArgs> BatchFileOpened, BatchFileSaved;

        /// <summary>Makes &lt;batchDirectory&gt;/QuantResults/&lt;batchFileName&gt; the open batch.</summary>
        public void OpenBatch(string batchDirectory, string batchFileName) {
            batchDirectory = Path.GetFullPath(batchDirectory);
            string path = Path.Combine(batchDirectory, "QuantResults", batchFileName);
            if (!File.Exists(path)) { throw new FileNotFoundException("Batch file not found", path); }
            BatchDirectory = batchDirectory;
            BatchFileName = batchFileName;
            BatchFileOpened?.Invoke(this, new BatchEventArgs(BatchDirectory, BatchFileName));
        }

        /// <summary>Reports the open batch as saved; the results are stored results, so nothing is written.</summary>
        public void SaveBatch() {
            if (BatchFileName == null) { return; }
            BatchFileSaved?.Invoke(this, new BatchEventArgs(BatchDirectory, BatchFileName));
        }
    }
}

namespace Agilent.MassSpectrometry.DataAnalysis.Quantitative.UIUtils {
    public static class FileUtilities {
        /// <summary>A plain folder under the user's application data.</summary>
        public static string SharedCustomerHome =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MassHunter");
    }
}
