// Stand-in for MassHunter (host program, not served here): the quantitation result DataSet with the
// tables, typed rows and relations the add-ins read, and BatchDataSet, which reads a stored batch file.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;

namespace Agilent.MassSpectrometry.DataAnalysis.Quantitative {
    public class QuantitationDataSet : DataSet {
        public QuantitationDataSet() {
            DataSetName = "QuantitationDataSet";
            var b = Add(new RowTable<BatchRow>("Batch", rb => new BatchRow(rb)), "SampleID",
                "DataFileName:s", "SampleName:s", "SampleGroup:s", "SampleType:s", "SampleInformation:s",
                "AcqDateTime:t", "AcqMethodFileName:s", "UserDefined:s", "LevelName:s");
            var c = Add(new RowTable<TargetCompoundRow>("TargetCompound", rb => new TargetCompoundRow(rb)), "SampleID,CompoundID",
                "CompoundName:s", "CompoundGroup:s", "CompoundType:s", "UserDefined:s", "ID:i", "RetentionTime:d", "MZ:d",
                "ISTDCompoundID:h", "PrimaryHitPeakID:h", "QuantitationMessage:s", "CurveFit:s", "CurveFitFormula:s",
                "QuantitateByHeight:b", "UncertaintyRelativeOrAbsolute:s");
            var p = Add(new RowTable<PeakRow>("Peak", rb => new PeakRow(rb)), "SampleID,CompoundID,PeakID",
                "RetentionTime:d", "TargetResponse:d", "Area:d", "Height:d", "CalculatedConcentration:d",
                "FinalConcentration:d", "Accuracy:d");
            var tq = Add(new RowTable<TargetQualifierRow>("TargetQualifier", rb => new TargetQualifierRow(rb)),
                "SampleID,CompoundID,QualifierID", "RelativeResponse:d", "Uncertainty:d");
            var pq = Add(new RowTable<PeakQualifierRow>("PeakQualifier", rb => new PeakQualifierRow(rb)),
                "SampleID,CompoundID,QualifierID,PeakID", "Area:d", "Height:d", "QualifierResponseRatio:d",
                "OutlierQualifierOutOfLimits:s");
            Add(new DataTable("Calibration"), "SampleID,CompoundID,LevelID", "LevelName:s", "LevelConcentration:d");
            Relate("FK_Batch_TargetCompound", b, c, "SampleID");
            Relate("FK_TargetCompound_Peak", c, p, "SampleID", "CompoundID");
            Relate("FK_Peak_PeakQualifier", p, pq, "SampleID", "CompoundID", "PeakID");
            Relate("FK_TargetCompound_TargetQualifier", c, tq, "SampleID", "CompoundID");
            Relate("FK_TargetQualifier_PeakQualifier", tq, pq, "SampleID", "CompoundID", "QualifierID");
        }

        public RowTable<BatchRow> Batch => (RowTable<BatchRow>)Tables["Batch"];
        public RowTable<TargetCompoundRow> TargetCompound => (RowTable<TargetCompoundRow>)Tables["TargetCompound"];
        public RowTable<PeakRow> Peak => (RowTable<PeakRow>)Tables["Peak"];

        // Key columns are "BatchID" plus the given short ids; other columns are "name:type"
        // (s string, d double, i int, h short, b bool, t DateTime).
        T Add<T>(T table, string keys, params string[] columns) where T : DataTable {
            var key = ("BatchID," + keys).Split(',').Select(k => table.Columns.Add(k, typeof(short))).ToArray();
            foreach (string col in columns) {
                string[] nt = col.Split(':');
                Type type = nt[1] == "s" ? typeof(string) : nt[1] == "d" ? typeof(double) : nt[1] == "i" ? typeof(int)
                    : nt[1] == "h" ? typeof(short) : nt[1] == "b" ? typeof(bool) : typeof(DateTime);
                DataColumn dc = table.Columns.Add(nt[0], type);
                if (type == typeof(DateTime)) { dc.DateTimeMode = DataSetDateTime.Unspecified; }
            }
            // Attributes keep the stored batch file small: one element per row.
            foreach (DataColumn dc in table.Columns) { dc.ColumnMapping = MappingType.Attribute; }
            table.PrimaryKey = key;
            Tables.Add(table);
            return table;
        }

        void Relate(string name, DataTable parent, DataTable child, params string[] keys) {
            var cols = new[] { "BatchID" }.Concat(keys).ToArray();
            Relations.Add(name, cols.Select(k => parent.Columns[k]).ToArray(), cols.Select(k => child.Columns[k]).ToArray());
        }

        /// <summary>A table whose rows are created as TRow and which enumerates them typed.</summary>
        public class RowTable<TRow> : DataTable, IEnumerable<TRow> where TRow : DataRow {
            readonly Func<DataRowBuilder, TRow> _make;
            public RowTable(string name, Func<DataRowBuilder, TRow> make) : base(name) { _make = make; }
            protected override DataRow NewRowFromBuilder(DataRowBuilder builder) => _make(builder);
            protected override Type GetRowType() => typeof(TRow);
            protected override DataTable CreateInstance() => new RowTable<TRow>(TableName, _make);
            public IEnumerator<TRow> GetEnumerator() => Rows.Cast<TRow>().GetEnumerator();
            IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        }

        public class BatchRow : DataRow {
            internal BatchRow(DataRowBuilder rb) : base(rb) { }
            public short SampleID => (short)this["SampleID"];
        }

        /// <summary>The key columns every row of a compound's results carries.</summary>
        public abstract class CompoundKeyRow : DataRow {
            internal CompoundKeyRow(DataRowBuilder rb) : base(rb) { }
            public short BatchID => (short)this["BatchID"];
            public short SampleID => (short)this["SampleID"];
            public short CompoundID => (short)this["CompoundID"];
        }

        public class TargetCompoundRow : CompoundKeyRow {
            internal TargetCompoundRow(DataRowBuilder rb) : base(rb) { }
            public short PrimaryHitPeakID => (short)this["PrimaryHitPeakID"];
            public bool IsPrimaryHitPeakIDNull() => IsNull("PrimaryHitPeakID");
            public short ISTDCompoundID => (short)this["ISTDCompoundID"];
            public bool IsISTDCompoundIDNull() => IsNull("ISTDCompoundID");
            public string QuantitationMessage => (string)this["QuantitationMessage"];
            public bool IsQuantitationMessageNull() => IsNull("QuantitationMessage");
            public BatchRow BatchRowParent => (BatchRow)GetParentRow(Table.DataSet.Relations["FK_Batch_TargetCompound"]);
        }

        public class PeakRow : CompoundKeyRow {
            internal PeakRow(DataRowBuilder rb) : base(rb) { }
            public short PeakID => (short)this["PeakID"];
            public double CalculatedConcentration { get => (double)this["CalculatedConcentration"]; set => this["CalculatedConcentration"] = value; }
            public bool IsCalculatedConcentrationNull() => IsNull("CalculatedConcentration");
            public double FinalConcentration { get => (double)this["FinalConcentration"]; set => this["FinalConcentration"] = value; }
        }

        public class TargetQualifierRow : CompoundKeyRow {
            internal TargetQualifierRow(DataRowBuilder rb) : base(rb) { }
            public short QualifierID => (short)this["QualifierID"];
        }

        public class PeakQualifierRow : CompoundKeyRow {
            internal PeakQualifierRow(DataRowBuilder rb) : base(rb) { }
            public short QualifierID => (short)this["QualifierID"];
            public short PeakID => (short)this["PeakID"];
        }
    }

    /// <summary>The results of one batch, read from its stored file.</summary>
    public class BatchDataSet : QuantitationDataSet {
        readonly AppCommandContext _context;
        public BatchDataSet(AppCommandContext context) { _context = context; }

        /// <summary>Reads &lt;batchFolder&gt;/QuantResults/&lt;batchFile&gt; (this DataSet's XML).</summary>
        public void OpenBatchTable(string batchFolder, string batchFile, bool readOnly) {
            string path = Path.GetFullPath(Path.Combine(batchFolder, "QuantResults", batchFile));
            EnforceConstraints = false;
            Clear();
            ReadXml(path, XmlReadMode.IgnoreSchema);
            AcceptChanges();
            EnforceConstraints = true;
            ExtendedProperties["BatchDataPathFileName"] = path;
        }
    }
}
