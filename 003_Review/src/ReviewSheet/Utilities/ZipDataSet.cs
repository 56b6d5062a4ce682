/*
 * Saves a `DataSet` as XML with its schema inside a zip entry named "dataset.bin", and loads it
 * back. The schema travels with the data, so tables and columns are rebuilt with their types on
 * reading.
 */
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System;

namespace ReviewSheet.Utilities
{
    public static class ZipDataSet
    {
        public static DataSet ReadFromZip(string filename)
        {
            using (ZipArchive archive = ZipFile.OpenRead(filename))
            {
                // Matching uses `Contains`, so any entry whose name includes "dataset.bin"
                // qualifies, and the first one found is read.
                var entry = archive.Entries.FirstOrDefault(e => e.Name.Contains("dataset.bin"));
                if (entry == null)
                    return null;
                // The entry stream is read completely before the `using` block disposes the
                // archive.
                return ReadBinary(entry.Open());
            }
        }
        private static DataSet ReadBinary(Stream stream)
        {
            var dataset = new DataSet();
            dataset.ReadXml(stream, XmlReadMode.ReadSchema);
            return dataset;
        }
        public static void WriteAsZip(this DataSet dataset, string filename)
        {
            // `Create` mode makes a new archive file; it does not add to an existing one.
            using (ZipArchive archive = ZipFile.Open(filename, ZipArchiveMode.Create))
            {
                var entry = archive.CreateEntry("dataset.bin");
                WriteBinary(dataset, entry.Open());
            }
        }

        private static void WriteBinary(this DataSet dataset, Stream stream)
        {
            dataset.WriteXml(stream, XmlWriteMode.WriteSchema);
        }
    }
}
