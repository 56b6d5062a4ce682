/*
 * Checks two zip-backed data set helpers and one text helper. A one-row License table is written
 * by each ZipDataSet class to its own file in a new temp folder. Each file is read back by the
 * same class, and the serial number is compared. The test also reads a file while another read
 * handle is open, and reads an empty archive, which must give null.
 */
using System.Data;
using System.IO;
using Xunit;

namespace Review.Tests {
    /// <summary>
    /// The library calls beside the jobs: both ZipDataSet classes and MyUtils.
    /// </summary>
    public class LibraryTests {
        /// <summary>
        /// Each call builds a new one-table, one-row data set, so the two writers never share an
        /// object.
        /// </summary>
        static DataSet License() {
            var ds = new DataSet();
            var table = ds.Tables.Add("License");
            table.Columns.Add("SerialNumber", typeof(string));
            table.Rows.Add("US12345678");
            return ds;
        }

        [Fact]
        public void ZipDataSetsRoundTrip() {
            // A random folder name keeps each run apart from files left by earlier runs.
            var folder = Path.Combine(Path.GetTempPath(), "ReviewTests", Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            var xml = Path.Combine(folder, "xml.lic");
            ReviewSheet.Utilities.ZipDataSet.WriteAsZip(License(), xml);
            Assert.Equal("US12345678", ReviewSheet.Utilities.ZipDataSet.ReadFromZip(xml).Tables["License"].Rows[0]["SerialNumber"]);
            var binary = Path.Combine(folder, "binary.lic");
            // This is a second class of the same name under System.Data, written to its own file
            // and read only by itself.
            System.Data.ZipDataSet.WriteAsZip(License(), binary);
            Assert.Equal("US12345678", System.Data.ZipDataSet.ReadFromZip(binary).Tables["License"].Rows[0]["SerialNumber"]);
            // Reading asks for read access only, so a file another reader holds opens too.
            using (new FileStream(binary, FileMode.Open, FileAccess.Read, FileShare.Read))
                Assert.Equal("US12345678", System.Data.ZipDataSet.ReadFromZip(binary).Tables["License"].Rows[0]["SerialNumber"]);
            // An archive without the data set gives null.
            File.Delete(xml);
            // Creating an archive and disposing it at once leaves a valid zip with no entries.
            using (System.IO.Compression.ZipFile.Open(xml, System.IO.Compression.ZipArchiveMode.Create)) { }
            Assert.Null(ReviewSheet.Utilities.ZipDataSet.ReadFromZip(xml));
        }

        [Fact]
        public void RemoveDiacriticKeepsOnlyTheSingleByteCodePage() {
            Assert.Equal("Benzene 1,2-d", MyUtils.RemoveDiacritic("Benzene 1,2-d"));
            // The accented letter comes back as '?' rather than as a plain 'e'.
            Assert.Equal("Caf?", MyUtils.RemoveDiacritic("Café"));
        }
    }
}
