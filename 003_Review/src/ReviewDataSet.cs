/*
 * Loads a quantitation batch file into a DataSet and extends it for review. The constructor passes
 * the file to LoadBatchDataSet, which opens the batch through a reflected OpenBatchTable call,
 * records the first sample ID, then runs ExtendDataSet and CheckLicense. ExtendDataSet builds
 * name-to-ID lookups, marks peaks beyond the calibration range, copies the extended properties
 * into a one-row BatchInfo table and relates every BatchID table to it. It then derives qualifier
 * and curve-coefficient columns and builds the separate Fds "Fields" table, in a fixed order
 * because later steps read tables, columns or relations made by earlier ones. AddPrefixFields
 * copies values from related rows into prefixed TargetCompound columns, and UpdateFieldsTable
 * refreshes Fds for the sample and compound held in ReviewEx.
 */
using Agilent.MassSpectrometry.DataAnalysis.Quantitative;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Review {
    public class ReviewDataSet {
        /// <summary>
        /// Lookups from compound name or UserDefined text to CompoundID, filled by ExtendDataSet; a
        /// null text is stored under the empty-string key.
        /// </summary>
        public Dictionary<string, short> CompoundNames, CompoundUserDefined;
        string _batchFile, _batchPath;
        /// <summary>
        /// Ds is the loaded and extended batch; Fds holds only the "Fields" table that
        /// UpdateFieldsTable fills and RunFieldBrowser writes out.
        /// </summary>
        public DataSet Ds, Fds;
        public Dictionary<string, short> LevelNames;
        /// <summary>
        /// Lookups from sample name, data file name or UserDefined text to SampleID, built from the
        /// Batch table in ExtendDataSet.
        /// </summary>
        public Dictionary<string, short> SampleNames, DataFileNames, SampleUserDefined;
        /// <summary>
        /// SampleID of the first Batch row, or -1 when loading failed or the batch has no rows.
        /// </summary>
        public short FirstSampleId = -1;
        /// <summary>
        /// Load errors are logged here, so a failed load still yields an object whose Ds or lookups
        /// may be null.
        /// </summary>
        public ReviewDataSet(string batchFile) {
            if (string.IsNullOrEmpty(batchFile)) {
                // An empty or null argument falls back to a fixed default batch file.
                batchFile = @"D:\MassHunter\Data\QuantExamples\MS\VOA\QuantResults\VolatileOrganics.batch.bin";
            }
            try {
                LoadBatchDataSet(batchFile);
            }
            catch (Exception ex) {
                Logger.Write(ex);
            }
        }
        /// <summary>
        /// Errors from any step, including ExtendDataSet and CheckLicense, end up in the catch
        /// below, which logs them and shows a message box.
        /// </summary>
        void LoadBatchDataSet(string fullBatchFile) {
            WaitForm.AppendStart("LoadBatchDataSet");
            FirstSampleId = -1;
            try {
                WaitForm.AppendStart("New BatchDataSet");
                BatchDataSet bds = new BatchDataSet(new AppCommandContext());
                WaitForm.AppendDone("New BatchDataSet");
                _batchFile = Path.GetFileName(fullBatchFile);
                // The batch path is two directory levels above the file: for
                // "Run1\QuantResults\a.batch.bin" the file is "a.batch.bin" and the path is
                // "Run1".
                _batchPath = Path.GetDirectoryName(Path.GetDirectoryName(fullBatchFile));
                // Among all public methods named OpenBatchTable (case-insensitive), the overload
                // with the fewest parameters is chosen; its first three arguments are the batch
                // path, the file name and true.
                MethodInfo mi = typeof(BatchDataSet).GetMethods().OrderBy(m => m.GetParameters().Length)
                    .FirstOrDefault(m => string.Equals(m.Name, "OpenBatchTable", StringComparison.OrdinalIgnoreCase));
                if (mi != null) {
                    ParameterInfo[] pis = mi.GetParameters();
                    object[] objs = new object[pis.Length];
                    objs[0] = _batchPath;
                    objs[1] = _batchFile;
                    objs[2] = true;
                    for (int i = 3; i < pis.Length; i++) {
                        Type t = pis[i].GetType();
                        objs[i] = t.IsValueType ? Activator.CreateInstance(t) : null;
                    }
                    WaitForm.AppendStart("Read Batch File");
                    mi.Invoke(bds, objs);
                    WaitForm.AppendDone("Read Batch File");
                }
                // If no OpenBatchTable method was found, Ds is still set to the unopened
                // BatchDataSet.
                Ds = bds;
                // The null-conditional chain yields -1 when there is no Batch table or it has no
                // rows.
                FirstSampleId = bds.Batch?.FirstOrDefault()?.SampleID ?? -1;
                ExtendDataSet();
                CheckLicense();
            }
            catch (Exception ex) {
                Logger.Write(ex);
                System.Windows.Forms.MessageBox.Show($"Error while loading the batch: {ex.Message}", "Review for MassHunter", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            }
            finally {
                WaitForm.AppendDone("LoadBatchDataSet");
            }
        }
        /// <summary>
        /// Exceptions are not caught here, so they reach the catch in LoadBatchDataSet; the finally
        /// only closes the progress marker.
        /// </summary>
        void CheckLicense() {
            WaitForm.AppendStart("CheckLicense");
            bool trial = false;
            try {
                if (Ds == null) { return; }
                DataTable dt = Ds.Tables["Batch"];
                if (dt.Rows.Count < 1) { return; }
                DataRow dr = dt.Rows[0];
                // The trial flag is set when the first batch row was acquired more than 30 days
                // before now.
                if ((DateTime)dr["AcqDateTime"] < DateTime.Now.AddDays(-30)) {
                    trial = true;
                }
                string iniPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Review.ini");
                // A Review.ini next to the executing assembly with Main/IgnoreLicense equal to "1"
                // ends the check before any serial number is looked up.
                if (File.Exists(iniPath)) {
                    SharpConfig.Configuration config = SharpConfig.Configuration.LoadFromFile(iniPath);
                    string iniLicense = config["Main"]["IgnoreLicense"].StringValue;
                    if (iniLicense == "1") {
                        return;
                    }
                }
                string serialNumber = "";
                // All serial-number sources are looked up under the data folder of the first batch
                // row's data file.
                string dataFileName = (string)dr["DataFileName"];
                string devicesPath = Path.Combine(_batchPath, dataFileName, "AcqData", "Devices.xml");
                if (File.Exists(devicesPath)) {
                    DataSet ds = new DataSet();
                    ds.ReadXml(devicesPath);
                    // The serial number comes from the first Device row whose Name, upper-cased,
                    // contains SQ, MSD, QUAD or TOF.
                    DataRow device = ds.Tables["Device"]?.Select()
                        .FirstOrDefault(r => new[] { "SQ", "MSD", "QUAD", "TOF" }
                            .Any(d => $"{r["Name"]}".ToUpper().Contains(d)));
                    if (device != null) {
                        serialNumber = device.Field<string>("SerialNumber");
                    }
                }
                // Fallback source, used only when the previous one gave fewer than four
                // characters; the text after the first "=" of the first serial_n= line, up to any
                // next "=", is taken.
                if (serialNumber.Length < 4) {
                    string licensePath = Path.Combine(_batchPath, dataFileName, "PRE_POST.INI");
                    if (File.Exists(licensePath)) {
                        foreach (string line in File.ReadAllLines(licensePath)) {
                            if (line.IndexOf("serial_n=", StringComparison.InvariantCultureIgnoreCase) >= 0) {
                                serialNumber = line.Split('=')[1].Trim();
                                break;
                            }
                        }
                    }
                }
                // Last fallback: the serial number is cut from between two occurrences of the tag
                // in the raw file text.
                if (serialNumber.Length < 4) {
                    string configPath = Path.Combine(_batchPath, dataFileName, "ACQ.M", "RapidControl.InstrumentConfig.xml");
                    if (File.Exists(configPath)) {
                        string config = File.ReadAllText(configPath);
                        string tag = "strSerialNumber";
                        int i = config.IndexOf(tag, StringComparison.InvariantCultureIgnoreCase);
                        if (i > 0) {
                            int j = config.IndexOf(tag, i + 1, StringComparison.InvariantCultureIgnoreCase);
                            if (j > i) {
                                // For text "&lt;strSerialNumber&gt;AB12&lt;/strSerialNumber&gt;",
                                // i moves past the tag and "&" to "gt;", j backs up to before
                                // ";/", the substring is "gt;AB12&lt" and the trim leaves "AB12".
                                i += tag.Length + 1;
                                j -= 2;
                                serialNumber = config.Substring(i, j - i).Trim('g', 't', ';', 'l', '&');
                            }
                        }
                    }
                }
                // Only a serial number longer than four characters is passed on; otherwise no
                // license check is made.
                if (serialNumber.Length > 4) {
                    LicenseForm.CheckSerialNumber(serialNumber, trial);
                }
            }
            finally {
                WaitForm.AppendDone("CheckLicense");
            }
        }
        /// <summary>
        /// Requires Fds, which ExtendDataSet creates; the XML path is quoted for the command line
        /// and followed by the window handle from ReviewEx.
        /// </summary>
        public void RunFieldBrowser() {
            string savePath = Path.Combine(Path.GetTempPath(), "ReviewFields.xml");
            Fds.WriteXml(savePath);
            Process.Start(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FieldBrowser.exe"), $"\"{savePath}\" {ReviewEx.OXl.Hwnd}");
        }
        /// <summary>
        /// Each step is wrapped in a start/done pair of WaitForm markers; the order matters because
        /// later steps read tables, columns and relations made by earlier ones.
        /// </summary>
        public void ExtendDataSet() {
            WaitForm.AppendStart("ExtendDataSet");
            try {
                CompoundNames = new Dictionary<string, short>();
                CompoundUserDefined = new Dictionary<string, short>();
                WaitForm.AppendStart("TargetCompound Table");
                // ToTable(true, ...) keeps distinct ID/name combinations; ordering by descending
                // ID means that for a repeated name the lowest ID is written last and kept, e.g.
                // IDs 5 then 2 for "X" leave "X" mapped to 2.
                new DataView(Ds.Tables["TargetCompound"]).ToTable(true, "CompoundID", "CompoundName", "UserDefined").AsEnumerable().OrderByDescending(r => (short)r["CompoundID"]).ToList().ForEach(r => {
                    CompoundNames[r.IsNull("CompoundName") ? "" : (string)r["CompoundName"]] = (short)r["CompoundID"];
                    CompoundUserDefined[r.IsNull("UserDefined") ? "" : (string)r["UserDefined"]] = (short)r["CompoundID"];
                });
                WaitForm.AppendDone("TargetCompound Table");
                DataFileNames = new Dictionary<string, short>();
                SampleNames = new Dictionary<string, short>();
                SampleUserDefined = new Dictionary<string, short>();
                WaitForm.AppendStart("Batch Table");
                // The same descending order makes each repeated file name, sample name or
                // UserDefined text map to the lowest SampleID.
                new DataView(Ds.Tables["Batch"]).ToTable(true, "SampleID", "DataFileName", "SampleName", "UserDefined").AsEnumerable().OrderByDescending(r => (short)r["SampleID"]).ToList().ForEach(r => {
                    DataFileNames[r.IsNull("DataFileName") ? "" : (string)r["DataFileName"]] = (short)r["SampleID"];
                    SampleNames[r.IsNull("SampleName") ? "" : (string)r["SampleName"]] = (short)r["SampleID"];
                    SampleUserDefined[r.IsNull("UserDefined") ? "" : (string)r["UserDefined"]] = (short)r["SampleID"];
                });
                WaitForm.AppendDone("Batch Table");
                WaitForm.AppendStart("Level Table");
                LevelNames = new Dictionary<string, short>();
                // Level names are read from the Calibration table and, as above, a repeated name
                // keeps its lowest LevelID.
                new DataView(Ds.Tables["Calibration"]).ToTable(true, "LevelID", "LevelName").AsEnumerable().OrderByDescending(r => (short)r["LevelID"]).ToList().ForEach(r => {
                    LevelNames[r.IsNull("LevelName") ? "" : (string)r["LevelName"]] = (short)r["LevelID"];
                });
                WaitForm.AppendDone("Level Table");
                WaitForm.AppendStart("Beyond range");
                // This step runs only when the loaded set is a QuantitationDataSet.
                if (Ds is QuantitationDataSet qds) {
                    // Peaks are matched to compounds on CompoundID alone; a peak with no
                    // calculated concentration whose compound message reports a value beyond the
                    // calibration curve gets positive infinity for calculated and final
                    // concentration.
                    qds.TargetCompound.Join(qds.Peak, c => c.CompoundID, p => p.CompoundID, (c, p) => new { c, p }).Where(o => o.p.IsCalculatedConcentrationNull() && !o.c.IsQuantitationMessageNull() && o.c.QuantitationMessage.Contains("beyond the range of the calibration curve")).ToList().ForEach(o => {
                        o.p.CalculatedConcentration = double.PositiveInfinity;
                        o.p.FinalConcentration = double.PositiveInfinity;
                    });
                }
                WaitForm.AppendDone("Beyond range");
                WaitForm.AppendStart("CopyBatchInfoTable");
                // BatchInfo must exist before AddRelations links tables to it and before
                // AddDataPathField writes into its row.
                CopyBatchInfoTable();
                WaitForm.AppendDone("CopyBatchInfoTable");
                WaitForm.AppendStart("AddRelations");
                AddRelations();
                WaitForm.AppendDone("AddRelations");
                WaitForm.AppendStart("AddPeakQualifiedField");
                // AddPeakQualifiedField relies on the dataset's FK_TargetCompound_Peak,
                // FK_Peak_PeakQualifier, FK_TargetCompound_TargetQualifier and
                // FK_TargetQualifier_PeakQualifier relations.
                AddPeakQualifiedField();
                WaitForm.AppendDone("AddPeakQualifiedField");
                WaitForm.AppendStart("AddCompoundCurveAbc");
                AddCompoundCurveAbc();
                WaitForm.AppendDone("AddCompoundCurveAbc");
                WaitForm.AppendStart("AddDataPathField");
                AddDataPathField();
                WaitForm.AppendDone("AddDataPathField");
                WaitForm.AppendStart("AddTableWithFields");
                // AddTableWithFields creates Fds, which UpdateFieldsTable then fills.
                AddTableWithFields();
                WaitForm.AppendDone("AddTableWithFields");
                WaitForm.AppendStart("UpdateFieldsTable");
                UpdateFieldsTable();
                WaitForm.AppendDone("UpdateFieldsTable");
                WaitForm.AppendStart("ReviewDataSetAddon");
                // Runs last, so it sees every table and column added by the steps above.
                ReviewDataset.ReviewDataSetAddon.Execute(Ds, _batchPath);
                WaitForm.AppendDone("ReviewDataSetAddon");
            }
            catch (Exception ex) {
                // The steps after the failing one are skipped, so the user is told that the batch
                // is served incomplete.
                Logger.Write(ex);
                System.Windows.Forms.MessageBox.Show($"The batch is loaded incompletely: {ex.Message}", "Review for MassHunter", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            }
            WaitForm.AppendDone("ExtendDataSet");
        }
        /// <summary>
        /// Each field is expected as "prefix.column"; the column named by the part after the first
        /// dot is copied from the prefix's source table into a new column named prefix.column. The
        /// merges write into TargetCompound rows, so the table passed in is expected to be
        /// TargetCompound.
        /// </summary>
        public void AddPrefixFields(DataTable table, PrefixedFields prefixFields) {
            if (prefixFields.Count < 1) { return; }
            string pre = prefixFields.Prefix;
            switch (pre) {
                case "P": {
                    DataTable mainPeakDataTable = Ds.Tables["Peak"];
                    foreach (string field in prefixFields) {
                        // Fields already present in the table are skipped, so repeated calls add
                        // each prefixed column only once.
                        if (!table.Columns.Contains(field)) {
                            string fieldOnly = field.Split('.')[1];
                            if (mainPeakDataTable.Columns.Contains(fieldOnly)) {
                                DataColumn pCol = mainPeakDataTable.Columns[fieldOnly];
                                DataColumn cCol = table.Columns.Add(pre + "." + pCol.ColumnName, pCol.DataType);
                                MergeMainPeakField(pCol, cCol);
                            }
                            else {
                                // "QUALIFIED" is not a Peak column, so for P.QUALIFIED the
                                // computed qualified columns are added to TargetCompound and Peak
                                // instead.
                                if (fieldOnly.Equals("QUALIFIED")) {
                                    AddPeakQualifiedField();
                                }
                            }
                        }
                    }
                }
                break;
                case "S": {
                    DataTable batchDataTable = Ds.Tables["Batch"];
                    foreach (string field in prefixFields) {
                        if (!table.Columns.Contains(field)) {
                            string fieldOnly = field.Split('.')[1];
                            if (batchDataTable.Columns.Contains(fieldOnly)) {
                                DataColumn sCol = batchDataTable.Columns[fieldOnly];
                                DataColumn cCol = table.Columns.Add(pre + "." + sCol.ColumnName, sCol.DataType);
                                MergeSampleField(sCol, cCol);
                            }
                        }
                    }
                }
                break;
                case "I": {
                    DataTable compoundDataTable = Ds.Tables["TargetCompound"];
                    foreach (string field in prefixFields) {
                        if (!table.Columns.Contains(field)) {
                            string fieldOnly = field.Split('.')[1];
                            if (compoundDataTable.Columns.Contains(fieldOnly)) {
                                DataColumn iCol = compoundDataTable.Columns[fieldOnly];
                                DataColumn cCol = table.Columns.Add(pre + "." + iCol.ColumnName, iCol.DataType);
                                MergeIstdField(iCol, cCol);
                            }
                        }
                    }
                }
                break;
                case "IP": {
                    DataTable mainPeakDataTable = Ds.Tables["Peak"];
                    foreach (string field in prefixFields) {
                        if (!table.Columns.Contains(field)) {
                            string fieldOnly = field.Split('.')[1];
                            if (mainPeakDataTable.Columns.Contains(fieldOnly)) {
                                DataColumn pCol = mainPeakDataTable.Columns[fieldOnly];
                                DataColumn cCol = table.Columns.Add(pre + "." + pCol.ColumnName, pCol.DataType);
                                MergeIstdMainPeakField(pCol, cCol);
                            }
                        }
                    }
                }
                break;
                case "Q1": case "Q2": case "Q3": case "Q4": {
                    DataTable targetQualifierDataTable = Ds.Tables["TargetQualifier"];
                    foreach (string field in prefixFields) {
                        if (!table.Columns.Contains(field)) {
                            string fieldOnly = field.Split('.')[1];
                            if (targetQualifierDataTable.Columns.Contains(fieldOnly)) {
                                DataColumn tCol = targetQualifierDataTable.Columns[fieldOnly];
                                DataColumn cCol = table.Columns.Add(pre + "." + tCol.ColumnName, tCol.DataType);
                                // The digit in the prefix picks the qualifier: "Q1" gives 1, and 1
                                // - 1 = QualifierID 0.
                                if (short.TryParse(pre.Substring(1, 1), out short d)) {
                                    MergeTargetQualifierField(tCol, cCol, (short)(d - 1));
                                }
                            }
                        }
                    }
                }
                break;
                case "Q1P": case "Q2P": case "Q3P": case "Q4P": {
                    DataTable peakQualifierDataTable = Ds.Tables["PeakQualifier"];
                    foreach (string field in prefixFields) {
                        if (!table.Columns.Contains(field)) {
                            string fieldOnly = field.Split('.')[1];
                            if (peakQualifierDataTable.Columns.Contains(fieldOnly)) {
                                DataColumn pCol = peakQualifierDataTable.Columns[fieldOnly];
                                DataColumn cCol = table.Columns.Add(pre + "." + pCol.ColumnName, pCol.DataType);
                                // As for Q1-Q4, "Q3P" gives 3 and so QualifierID 2.
                                if (short.TryParse(pre.Substring(1, 1), out short q)) {
                                    MergePeakQualifierField(pCol, cCol, (short)(q - 1));
                                }
                            }
                        }
                    }
                }
                break;
            }
        }
        /// <summary>
        /// Joins each compound to its qualifier with the given ID, then to that qualifier's peak
        /// row for the compound's primary hit peak. A null PrimaryHitPeakID becomes -1, which
        /// matches only a peak whose PeakID is -1, so such compounds keep DBNull in the new column.
        /// </summary>
        void MergePeakQualifierField(DataColumn pCol, DataColumn cCol, short qualifierId) {
            // Constraint checks are off while the new column is filled and switched back on
            // afterwards, which checks the constraints of the whole set again.
            Ds.EnforceConstraints = false;
            DataTable peakQualifierTable = Ds.Tables["PeakQualifier"];
            DataTable targetQualifierTable = Ds.Tables["TargetQualifier"];
            foreach (var x in Ds.Tables["TargetCompound"].Rows.Cast<QuantitationDataSet.TargetCompoundRow>()
                .Join(targetQualifierTable.Rows.Cast<QuantitationDataSet.TargetQualifierRow>(),
                    c => new { c.BatchID, c.SampleID, c.CompoundID, QualifierID = qualifierId },
                    q => new { q.BatchID, q.SampleID, q.CompoundID, q.QualifierID },
                    (c, q) => new { c, q })
                .Join(peakQualifierTable.Rows.Cast<QuantitationDataSet.PeakQualifierRow>(),
                    a => new { a.q.BatchID, a.q.SampleID, a.q.CompoundID, a.q.QualifierID, PeakID = a.c.IsPrimaryHitPeakIDNull() ? (short)-1 : a.c.PrimaryHitPeakID },
                    p => new { p.BatchID, p.SampleID, p.CompoundID, p.QualifierID, p.PeakID },
                    (a, p) => new { a.c, a.q, p })) {
                x.c[cCol] = x.p[pCol];
            }
            Ds.EnforceConstraints = true;
        }
        /// <summary>
        /// Copies one TargetQualifier column into each compound row whose qualifier with the given
        /// ID shares its batch, sample and compound; compounds without that qualifier keep DBNull.
        /// </summary>
        void MergeTargetQualifierField(DataColumn qCol, DataColumn cCol, short qualifierId) {
            Ds.EnforceConstraints = false;
            DataTable targetQualifierTable = Ds.Tables["TargetQualifier"];
            foreach (var x in Ds.Tables["TargetCompound"].Rows.Cast<QuantitationDataSet.TargetCompoundRow>()
                .Join(targetQualifierTable.Rows.Cast<QuantitationDataSet.TargetQualifierRow>(),
                    c => new { c.BatchID, c.SampleID, c.CompoundID, QualifierID = qualifierId },
                    q => new { q.BatchID, q.SampleID, q.CompoundID, q.QualifierID },
                    (c, q) => new { c, q })) {
                x.c[cCol] = x.q[qCol];
            }
            Ds.EnforceConstraints = true;
        }
        /// <summary>
        /// Self-join of TargetCompound: each compound row gets the column value of its ISTD
        /// compound in the same batch and sample; a null ISTDCompoundID becomes -1 and matches only
        /// a compound with ID -1.
        /// </summary>
        void MergeIstdField(DataColumn iCol, DataColumn cCol) {
            Ds.EnforceConstraints = false;
            DataTable targetCompoundTable = Ds.Tables["TargetCompound"];
            foreach (var x in targetCompoundTable.Rows.Cast<QuantitationDataSet.TargetCompoundRow>()
                .Join(targetCompoundTable.Rows.Cast<QuantitationDataSet.TargetCompoundRow>(),
                    c => new { c.BatchID, c.SampleID, CompoundID = c.IsISTDCompoundIDNull() ? (short)-1 : c.ISTDCompoundID },
                    i => new { i.BatchID, i.SampleID, i.CompoundID },
                    (c, i) => new { c, i })) {
                x.c[cCol] = x.i[iCol];
            }
            Ds.EnforceConstraints = true;
        }
        /// <summary>
        /// Copies the sample value from each compound's parent Batch row through the typed
        /// BatchRowParent relation.
        /// </summary>
        void MergeSampleField(DataColumn sCol, DataColumn cCol) {
            Ds.EnforceConstraints = false;
            foreach (var x in Ds.Tables["TargetCompound"].Rows.Cast<QuantitationDataSet.TargetCompoundRow>()) {
                x[cCol] = x.BatchRowParent[sCol];
            }
            Ds.EnforceConstraints = true;
        }
        /// <summary>
        /// Each compound gets the value from its primary hit peak, matched on batch, sample,
        /// compound and peak ID; a null PrimaryHitPeakID becomes -1.
        /// </summary>
        void MergeMainPeakField(DataColumn pCol, DataColumn cCol) {
            Ds.EnforceConstraints = false;
            DataTable mainPeakTable = Ds.Tables["Peak"];
            foreach (var x in Ds.Tables["TargetCompound"].Rows.Cast<QuantitationDataSet.TargetCompoundRow>()
                .Join(mainPeakTable.Rows.Cast<QuantitationDataSet.PeakRow>(),
                    c => new { c.BatchID, c.SampleID, c.CompoundID, PeakID = c.IsPrimaryHitPeakIDNull() ? (short)-1 : c.PrimaryHitPeakID },
                    p => new { p.BatchID, p.SampleID, p.CompoundID, p.PeakID },
                    (c, p) => new { c, p })) {
                x.c[cCol] = x.p[pCol];
            }
            Ds.EnforceConstraints = true;
        }
        /// <summary>
        /// Two joins: compound to its ISTD compound in the same batch and sample, then to the ISTD
        /// compound's primary hit peak; the peak value is written into the original compound row.
        /// </summary>
        void MergeIstdMainPeakField(DataColumn pCol, DataColumn cCol) {
            Ds.EnforceConstraints = false;
            DataTable targetCompoundTable = Ds.Tables["TargetCompound"];
            DataTable mainPeakTable = Ds.Tables["Peak"];
            foreach (var x in targetCompoundTable.Rows.Cast<QuantitationDataSet.TargetCompoundRow>()
                .Join(targetCompoundTable.Rows.Cast<QuantitationDataSet.TargetCompoundRow>(),
                    c => new { c.BatchID, c.SampleID, CompoundID = c.IsISTDCompoundIDNull() ? (short)-1 : c.ISTDCompoundID },
                    i => new { i.BatchID, i.SampleID, i.CompoundID },
                    (c, i) => new { c, i })
                .Join(mainPeakTable.Rows.Cast<QuantitationDataSet.PeakRow>(),
                    a => new { a.c.BatchID, a.c.SampleID, a.i.CompoundID, PeakID = a.i.IsPrimaryHitPeakIDNull() ? (short)-1 : a.i.PrimaryHitPeakID },
                    p => new { p.BatchID, p.SampleID, p.CompoundID, p.PeakID },
                    (a, p) => new { a.c, a.i, p })) {
                x.c[cCol] = x.p[pCol];
            }
            Ds.EnforceConstraints = true;
        }
        void AddDataPathField() {
            DataTable batchInfo = Ds.Tables["BatchInfo"];
            // Reads the BatchDataPathFileName column that CopyBatchInfoTable copied from the
            // extended properties, and stores the folder two levels above that file.
            string dataPath = Path.GetDirectoryName(Path.GetDirectoryName((string)batchInfo.Rows[0]["BatchDataPathFileName"]));
            batchInfo.Columns.Add("BatchDataPath", typeof(string));
            batchInfo.Rows[0]["BatchDataPath"] = dataPath;
        }
        /// <summary>
        /// Splits each compound's curve formula into coefficients of a*x^2 + b*x + c; unknown fit
        /// types, missing values and parse failures leave zeros, and the finally writes the values
        /// even after an error.
        /// </summary>
        public void AddCompoundCurveAbc() {
            Ds.EnforceConstraints = false;
            DataTable targetCompoundTable = Ds.Tables["TargetCompound"];
            DataColumn aCol = new DataColumn("CurveA", typeof(double));
            DataColumn bCol = new DataColumn("CurveB", typeof(double));
            DataColumn cCol = new DataColumn("CurveC", typeof(double));
            targetCompoundTable.Columns.Add(aCol);
            targetCompoundTable.Columns.Add(bCol);
            targetCompoundTable.Columns.Add(cCol);
            foreach (DataRow row in targetCompoundTable.Rows) {
                double a = 0, b = 0, c = 0;
                try {
                    if (!row.IsNull("CurveFitFormula") && !row.IsNull("CurveFit")) {
                        string curveFitFormula = (string)row["CurveFitFormula"];
                        string curveFit = (string)row["CurveFit"];
                        switch (curveFit) {
                            case "fitLinear":
                            case "fitQuadratic":
                            case "fitAverageOfResponseFactors": {
                                    // For "y = 0.5 * x^2 + 2 * x + 3": after removing spaces and
                                    // taking the text after "=", "0.5*x^2+2*x+3" gives a = 0.5 at
                                    // the "*x^2" found at index 3, the rest "+2*x+3" gives b = 2,
                                    // and "+3" gives c = 3.
                                    curveFitFormula = curveFitFormula.Replace(" ", "").ToLower();
                                    curveFitFormula = curveFitFormula.Split('=')[1];
                                    int i = curveFitFormula.IndexOf("*x^2");
                                    if (i > 0) {
                                        if (!double.TryParse(curveFitFormula.Substring(0, i), out a)) { a = 0; }
                                        curveFitFormula = curveFitFormula.Substring(i + 4);
                                    }
                                    // A linear "y = 2 * x + 3" has no "*x^2", so a stays 0, b = 2
                                    // and c = 3; a formula without a constant fails the last parse
                                    // and leaves c = 0.
                                    int j = curveFitFormula.IndexOf("*x");
                                    if (j > 0) {
                                        if (!double.TryParse(curveFitFormula.Substring(0, j), out b)) { b = 0; }
                                        curveFitFormula = curveFitFormula.Substring(j + 2);
                                    }
                                    if (!double.TryParse(curveFitFormula, out c)) { c = 0; }
                                }
                                break;
                        }
                    }
                }
                catch (Exception ex) {
                    Logger.Write(ex);
                }
                finally {
                    row[aCol] = a;
                    row[bCol] = b;
                    row[cCol] = c;
                }
            }
            Ds.EnforceConstraints = true;
        }
        /// <summary>
        /// DBNull gives the default; otherwise the boxed value is cast straight to T, so T must
        /// match the column's stored type, e.g. short for an Int16 column.
        /// </summary>
        public T RowValue<T>(DataRow row, string column, T def) {
            if (row.IsNull(column)) { return def; }
            return (T)row[column];
        }
        /// <summary>
        /// Adds "P.Qualified" to TargetCompound and "Qualified" to Peak, fills missing qualifier
        /// ratios and limit flags, then marks a compound qualified when none of its counted
        /// qualifiers is out of limits.
        /// </summary>
        public void AddPeakQualifiedField() {
            Ds.EnforceConstraints = false;
            DataTable targetCompoundTable = Ds.Tables["TargetCompound"];
            DataTable mainPeakTable = Ds.Tables["Peak"];
            DataColumn compoundQualifiedCol = new DataColumn("P.Qualified", typeof(bool));
            DataColumn peakQualifiedCol = new DataColumn("Qualified", typeof(bool));
            targetCompoundTable.Columns.Add(compoundQualifiedCol);
            mainPeakTable.Columns.Add(peakQualifiedCol);
            DataRelation tcp = Ds.Relations["FK_TargetCompound_Peak"];
            DataRelation pp = Ds.Relations["FK_Peak_PeakQualifier"];
            DataRelation tctq = Ds.Relations["FK_TargetCompound_TargetQualifier"];
            DataRelation tqpq = Ds.Relations["FK_TargetQualifier_PeakQualifier"];
            foreach (DataRow pr in mainPeakTable.Rows) {
                DataRow tcr = pr.GetParentRow(tcp);
                // Only peaks that are not their compound's primary hit are checked here, and only
                // qualifier rows whose ratio is still null are filled in.
                if (RowValue(tcr, "PrimaryHitPeakID", (short)-1) != (short)pr["PeakID"]) {
                    DataRow[] pqrs = pr.GetChildRows(pp);
                    foreach (DataRow pqr in pqrs) {
                        if (pqr.IsNull("QualifierResponseRatio")) {
                            DataRow tqr = pqr.GetParentRow(tqpq);
                            bool byHeight = RowValue(tcr, "QuantitateByHeight", false);
                            double qa = byHeight ? (double)pqr["Height"] : (double)pqr["Area"];
                            double pa = byHeight ? (double)pr["Height"] : (double)pr["Area"];
                            // Ratio is qualifier response over peak response in percent, using
                            // height or area as set on the compound: area 30 against 60 gives 50.
                            double ratio = (qa / pa) * 100.0;
                            double r = RowValue(tqr, "RelativeResponse", double.NaN);
                            bool rel = string.Equals("Relative", RowValue(tcr, "UncertaintyRelativeOrAbsolute", ""), StringComparison.InvariantCultureIgnoreCase);
                            double u = RowValue(tqr, "Uncertainty", double.NaN);
                            // Absolute limits are r ± u: r = 50 and u = 20 give 30 to 70.
                            double lower = r - u;
                            double upper = r + u;
                            if (rel) {
                                // Relative limits take u as a percent of r: r = 50 and u = 20 give
                                // f = 10 and limits 40 to 60, so a ratio of 35 is flagged "Low".
                                double f = (r * u) / 100;
                                lower = r - f;
                                upper = r + f;
                            }
                            pqr["QualifierResponseRatio"] = ratio;
                            // A missing RelativeResponse or Uncertainty makes the limits NaN,
                            // every comparison false, and the row is left unflagged.
                            if (ratio < lower) {
                                pqr["OutlierQualifierOutOfLimits"] = "Low";
                            }
                            else if (ratio > upper) {
                                pqr["OutlierQualifierOutOfLimits"] = "High";
                            }
                        }
                    }
                }
            }
            foreach (DataRow tcr in targetCompoundTable.Rows) {
                DataRow[] tqrs = tcr.GetChildRows(tctq);
                DataRow[] ptrs = tcr.GetChildRows(tcp);
                int qc = tqrs.Length;
                if (qc != 0 && ptrs.Length != 0) {
                    // The first child peak returned by the relation is counted: with 3 target
                    // qualifiers and 3 unflagged peak qualifiers the compound is qualified, with
                    // one flagged (2 of 3) it is not.
                    int nc = ptrs[0].GetChildRows(pp).Count(peakQualifierRow => peakQualifierRow.IsNull("OutlierQualifierOutOfLimits"));
                    // Compounds without qualifiers or without peaks keep DBNull in both columns.
                    tcr[compoundQualifiedCol] = qc == nc;
                    ptrs[0]["Qualified"] = qc == nc;
                }
            }
            Ds.EnforceConstraints = true;
        }
        /// <summary>
        /// Creates Fds with one "Fields" table of Table, Field, Type and Value columns, emptied and
        /// refilled by each UpdateFieldsTable call.
        /// </summary>
        void AddTableWithFields() {
            Fds = new DataSet();
            DataTable dt = new DataTable("Fields");
            Fds.Tables.Add(dt);
            dt.Columns.Add(new DataColumn("Table", typeof(string)));
            dt.Columns.Add(new DataColumn("Field", typeof(string)));
            dt.Columns.Add(new DataColumn("Type", typeof(string)));
            dt.Columns.Add(new DataColumn("Value", typeof(object)));
        }
        /// <summary>
        /// Rebuilds Fds for the current ReviewEx sample and compound: each table is filtered on
        /// whichever of SampleID and CompoundID it has, e.g. "SampleID=3 AND CompoundID=7", and
        /// only the first matching row supplies values.
        /// </summary>
        public void UpdateFieldsTable() {
            WaitForm.AppendStart("UpdateFieldsTable");
            DataTable dt = Fds.Tables["Fields"];
            dt.Rows.Clear();
            foreach (DataTable table in Ds.Tables) {
                string filter = "";
                if (table.Columns.Contains("SampleID")) {
                    filter += string.IsNullOrWhiteSpace(filter) ? "" : " AND ";
                    filter += $"SampleID={ReviewEx.SampleId}";
                }
                if (table.Columns.Contains("CompoundID")) {
                    filter += string.IsNullOrWhiteSpace(filter) ? "" : " AND ";
                    filter += $"CompoundID={ReviewEx.CompoundId}";
                }
                // A table with neither ID column gets an empty filter, and Select("") returns all
                // its rows.
                DataRow[] rows = table.Select(filter);
                foreach (string field in GetTableFieldList(table.TableName)) {
                    string fieldType = "";
                    object fieldValue = null;
                    // With no matching row every listed field is still added with empty type and
                    // null value; with a row, names that are not actual columns (prefixed names
                    // not yet merged) are skipped.
                    if (rows.Length != 0) {
                        DataRow row = rows[0];
                        if (!table.Columns.Contains(field)) {
                            continue;
                        }
                        // The type is the last part of the full type name, so "System.Int16"
                        // becomes "Int16".
                        string[] ts = table.Columns[field].DataType.ToString().Split('.');
                        if (ts.Length != 0) { fieldType = ts[ts.Length - 1]; }
                        if (table.Columns.Contains(field) && row != null && !row.IsNull(field)) {
                            fieldValue = row[field];
                        }
                    }
                    dt.Rows.Add(new object[] { table.TableName, field, fieldType, fieldValue });
                }
            }
            WaitForm.AppendDone("UpdateFieldsTable");
        }
        /// <summary>
        /// Links the BatchInfo BatchID to every other table with a BatchID column, with
        /// constraints; BatchInfo holds a single row with BatchID 0. Any failure is logged and the
        /// relations not yet added are skipped.
        /// </summary>
        void AddRelations() {
            try {
                DataTable batchInfoTable = Ds.Tables["BatchInfo"];
                DataColumn biCol = batchInfoTable.Columns["BatchID"];
                foreach (DataTable table in Ds.Tables) {
                    if (table != batchInfoTable) {
                        if (table.Columns.Contains("BatchID")) {
                            DataColumn tCol = table.Columns["BatchID"];
                            DataRelation biRel = new DataRelation("FK_BatchInfo_" + table.TableName, new DataColumn[] { biCol }, new DataColumn[] { tCol }, true);
                            Ds.Relations.Add(biRel);
                        }
                    }
                }
                Ds.EnforceConstraints = true;
            }
            catch (Exception ex) {
                Logger.Write(ex);
            }
        }
        /// <summary>
        /// Builds BatchInfo with a short BatchID key, a single row with ID 0, and one column per
        /// extended property of Ds; each column takes the runtime type of its value, or object when
        /// the value is null.
        /// </summary>
        void CopyBatchInfoTable() {
            try {
                DataTable batchInfoTable = Ds.Tables.Add("BatchInfo");
                DataColumn pk = new DataColumn("BatchID", typeof(short));
                batchInfoTable.Columns.Add(pk);
                batchInfoTable.PrimaryKey = new DataColumn[] { pk };
                batchInfoTable.Rows.Add((short)0);
                foreach (DictionaryEntry dictionaryEntry in Ds.ExtendedProperties) {
                    DataColumn nc = batchInfoTable.Columns.Add((string)dictionaryEntry.Key, dictionaryEntry.Value == null ? typeof(object) : dictionaryEntry.Value.GetType());
                    batchInfoTable.Rows[0].SetField(nc, dictionaryEntry.Value);
                }
            }
            catch (Exception ex) {
                Logger.Write(ex);
            }
        }
        /// <summary>
        /// Returns null only when the table does not exist; columns whose name has a dot are left
        /// out so merged prefixed columns are not listed twice.
        /// </summary>
        public List<string> GetTableFieldList(string tableName) {
            DataTable table = Ds.Tables[tableName];
            if (table == null) { return null; }
            List<string> fieldList = table.Columns.Cast<DataColumn>().Where(column => !column.ColumnName.Contains(".")).Select(column => column.ColumnName).ToList();
            if (!table.TableName.Equals("TargetCompound")) {
                return fieldList;
            }
            // For TargetCompound the list is extended with every Peak, TargetCompound, ISTD-peak
            // and first-qualifier column under the P., I., IP., Q1. and Q1P. prefixes; Q2 to Q4
            // are not offered here although AddPrefixFields accepts them.
            table = Ds.Tables["Peak"];
            fieldList.AddRange(table.Columns.Cast<DataColumn>().Select(column => "P." + column.ColumnName));
            table = Ds.Tables["TargetCompound"];
            fieldList.AddRange(table.Columns.Cast<DataColumn>().Select(column => "I." + column.ColumnName));
            table = Ds.Tables["Peak"];
            fieldList.AddRange(table.Columns.Cast<DataColumn>().Select(column => "IP." + column.ColumnName));
            table = Ds.Tables["TargetQualifier"];
            fieldList.AddRange(table.Columns.Cast<DataColumn>().Select(column => "Q1." + column.ColumnName));
            table = Ds.Tables["PeakQualifier"];
            fieldList.AddRange(table.Columns.Cast<DataColumn>().Select(column => "Q1P." + column.ColumnName));
            return fieldList;
        }
    }
}
