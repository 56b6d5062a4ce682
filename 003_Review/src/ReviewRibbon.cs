/*
 * Excel-DNA ribbon that loads button images from an embedded resource set, registers itself with
 * ReviewEx when Office loads the ribbon, and routes each button callback to ReviewEx or one of the
 * report classes. Most command handlers return silently when no workbook is active, then make one
 * call inside a try/catch that shows any exception message in a message box instead of letting it
 * reach Excel. The design-mode toggle takes its pressed state from the active workbook's structure
 * protection, not from the click. OnLoadRibbon must run before Invalidate or MhSetDesignMode,
 * because both use the stored ribbon handle.
 */
using ExcelDna.Integration;
using ExcelDna.Integration.CustomUI;
using Microsoft.Office.Interop.Excel;
using System;
using System.Reflection;
using System.Resources;
using System.Windows.Forms;

namespace Review
{
    /// <summary>
    /// Office finds the public callback methods below by name from the ribbon markup, so renaming
    /// one breaks its button unless the markup changes too.
    /// </summary>
    public class ReviewRibbon : ExcelRibbon
    {
        /// <summary>
        /// Stays null if the constructor fails; LoadImage then throws inside its try, shows the
        /// message and returns null, so buttons appear without images.
        /// </summary>
        private readonly ResourceManager _images;
        /// <summary>
        /// Set only in OnLoadRibbon; until then Invalidate and MhSetDesignMode hit a null
        /// reference, which their catch blocks report.
        /// </summary>
        private IRibbonUI _ribbon;

        public ReviewRibbon()
        {
            try
            {
                // Creating the ResourceManager does not read the resources yet, so a wrong
                // resource set name usually surfaces later, in LoadImage, rather than here.
                _images = new ResourceManager("Review.Images", Assembly.GetExecutingAssembly());
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Office calls this for each image id the ribbon asks for; the id is looked up as a
        /// resource name, and on failure null is returned so the ribbon still loads.
        /// </summary>
        public override object LoadImage(string imageId)
        {
            try
            {
                return _images.GetObject(imageId);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Runs once when Office loads the ribbon; it keeps the handle and publishes this instance
        /// on ReviewEx.ReviewRibbon so code outside the ribbon can call Invalidate.
        /// </summary>
        public void OnLoadRibbon(IRibbonUI ribbon)
        {
            try
            {
                _ribbon = ribbon;
                ReviewEx.ReviewRibbon = this;

                // Brings the tab with id tabMHReview to the front as soon as the ribbon loads.
                ribbon.ActivateTab("tabMHReview");
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Makes Office query every control callback again, for example MhGetDesignMode for the
        /// toggle's pressed state.
        /// </summary>
        public void Invalidate()
        {
            try
            {
                _ribbon.Invalidate();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        public void MhFieldBrowserCmd(IRibbonControl control)
        {
            // Same guard as in most handlers below: with no active workbook the command does
            // nothing and shows no message.
            if (ReviewEx.OXl.ActiveWorkbook == null) return;

            try
            {
                ReviewEx.DataSet.RunFieldBrowser();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Toggle callback; the pressed value Office passes is ignored, and the state is read from
        /// the workbook instead.
        /// </summary>
        public void MhSetDesignMode(IRibbonControl control, bool pressed)
        {
            if (ReviewEx.OXl.ActiveWorkbook == null) return;

            try
            {
                var showDesign = false;
                // Mirrors MhGetDesignMode: an unprotected structure gives true, protected gives
                // false, and a failure reading the property also gives true.
                try { showDesign = !ReviewEx.OXl.ActiveWorkbook.ProtectStructure; } catch (Exception) { showDesign = true; };

                // The form receives the current state; any change to protection is left to it.
                DesignModePasswordForm.ShowForm(showDesign);

                // Forces Office to call MhGetDesignMode again, so the toggle shows the workbook's
                // real protection even if the form was cancelled, rather than the state the click
                // set.
                _ribbon.Invalidate();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Pressed state of the design-mode toggle: false with no workbook, true when the structure
        /// is unprotected, and true when reading the protection fails.
        /// </summary>
        public bool MhGetDesignMode(IRibbonControl control)
        {
            if (ReviewEx.OXl.ActiveWorkbook == null) return false;

            try
            {
                return !ReviewEx.OXl.ActiveWorkbook.ProtectStructure;
            }
            catch (Exception)
            {
                return true;
            }
        }

        /// <summary>
        /// Same operation as MhArrayFitDataCmd except that ArrayFit gets false here and true there.
        /// </summary>
        public void MhArrayFitSelectionCmd(IRibbonControl control)
        {
            if (ReviewEx.OXl.ActiveWorkbook == null) return;

            try
            {
                ReviewEx.ArrayFit(false);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        public void MhArrayFitDataCmd(IRibbonControl control)
        {
            if (ReviewEx.OXl.ActiveWorkbook == null) return;

            try
            {
                ReviewEx.ArrayFit(true);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Delegates to ReviewEx.SelectCurrentArray behind the usual workbook guard.
        /// </summary>
        public void MhArraySelectCmd(IRibbonControl control)
        {
            if (ReviewEx.OXl.ActiveWorkbook == null) return;

            try
            {
                ReviewEx.SelectCurrentArray();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// The report commands from here to MhReportCompoundCmd each delegate to a single static
        /// call on a report class.
        /// </summary>
        public void MhReportPreviewCmd(IRibbonControl control)
        {
            if (ReviewEx.OXl.ActiveWorkbook == null) return;

            try
            {
                Report.Preview();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        public void MhExploreReportsCmd(IRibbonControl control)
        {
            if (ReviewEx.OXl.ActiveWorkbook == null) return;

            try
            {
                Report.ExploreReports();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        public void MhReportBatchCmd(IRibbonControl control)
        {
            if (ReviewEx.OXl.ActiveWorkbook == null) return;

            try
            {
                ReportBatch.Do();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Shares ReportAllInOne.Do with MhReportCompoundAllInOneCmd; only the string argument,
        /// Sample or Compound, differs.
        /// </summary>
        public void MhReportSampleAllInOneCmd(IRibbonControl control)
        {
            if (ReviewEx.OXl.ActiveWorkbook == null) return;

            try
            {
                ReportAllInOne.Do("Sample");
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Plural and singular commands call different classes, ReportSamples and ReportSample; the
        /// same pattern holds for compounds below.
        /// </summary>
        public void MhReportSamplesCmd(IRibbonControl control)
        {
            if (ReviewEx.OXl.ActiveWorkbook == null) return;

            try
            {
                ReportSamples.Do();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        public void MhReportSampleCmd(IRibbonControl control)
        {
            if (ReviewEx.OXl.ActiveWorkbook == null) return;

            try
            {
                ReportSample.Do();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        public void MhReportCompoundAllInOneCmd(IRibbonControl control)
        {
            if (ReviewEx.OXl.ActiveWorkbook == null) return;

            try
            {
                ReportAllInOne.Do("Compound");
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        public void MhReportCompoundsCmd(IRibbonControl control)
        {
            if (ReviewEx.OXl.ActiveWorkbook == null) return;

            try
            {
                ReportCompounds.Do();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        public void MhReportCompoundCmd(IRibbonControl control)
        {
            if (ReviewEx.OXl.ActiveWorkbook == null) return;

            try
            {
                ReportCompound.Do();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// SetHeaderCells receives a formula template whose {0} placeholder it fills in; the
        /// hide-if-false and hide-if-blank commands differ only in the function named.
        /// </summary>
        public void MhHideIfErrorCmd(IRibbonControl control)
        {
            if (ReviewEx.OXl.ActiveWorkbook == null) return;

            try
            {
                ReviewEx.SetHeaderCells("=MH.HideIfError({0})");
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        public void MhHideIfFalseCmd(IRibbonControl control)
        {
            if (ReviewEx.OXl.ActiveWorkbook == null) return;

            try
            {
                ReviewEx.SetHeaderCells("=MH.HideIfFalse({0})");
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        public void MhHideCmd(IRibbonControl control)
        {
            if (ReviewEx.OXl.ActiveWorkbook == null) return;

            try
            {
                // Unlike the other hide commands, this passes the fixed text HIDE to SetHideCells
                // rather than a formula template.
                ReviewEx.SetHideCells("HIDE");
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        public void MhHideIfBlankCmd(IRibbonControl control)
        {
            if (ReviewEx.OXl.ActiveWorkbook == null) return;

            try
            {
                ReviewEx.SetHeaderCells("=MH.HideIfBlank({0})");
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Passes the name SampleIDs to SetName; the compound command below passes CompoundIDs.
        /// </summary>
        public void MhLinkSampleCmd(IRibbonControl control)
        {
            if (ReviewEx.OXl.ActiveWorkbook == null) return;

            try
            {
                ReviewEx.SetName("SampleIDs");
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        public void MhLinkCompoundCmd(IRibbonControl control)
        {
            if (ReviewEx.OXl.ActiveWorkbook == null) return;

            try
            {
                ReviewEx.SetName("CompoundIDs");
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// The only command without the workbook guard, so the license can be shown with no
        /// workbook open.
        /// </summary>
        public void MhShowLicenseCmd(IRibbonControl control)
        {
            try
            {
                ReviewEx.ShowLicense();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Delegates to ReviewEx.MissingCompoundsToClipboard behind the usual guard.
        /// </summary>
        public void MHMissingCompoundsToClipboardCmd(IRibbonControl control)
        {
            if (ReviewEx.OXl.ActiveWorkbook == null) return;

            try
            {
                ReviewEx.MissingCompoundsToClipboard();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }
    
        /// <summary>
        /// The insert commands from here to the end each delegate to one ReviewEx method behind the
        /// same guard and catch.
        /// </summary>
        public void MhInsertLevelTableCmd(IRibbonControl control)
        {
            if (ReviewEx.OXl.ActiveWorkbook == null) return;

            try
            {
                ReviewEx.InsertLevelTable();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }        
    
        /// <summary>
        /// Delegates to ReviewEx.InsertMatrixTable.
        /// </summary>
        public void MhInsertMatrixTableCmd(IRibbonControl control)
        {
            if (ReviewEx.OXl.ActiveWorkbook == null) return;

            try
            {
                ReviewEx.InsertMatrixTable();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Header and table commands for samples and compounds call separate ReviewEx methods, one
        /// per button.
        /// </summary>
        public void MhInsertSampleHeaderCmd(IRibbonControl control)
        {
            if (ReviewEx.OXl.ActiveWorkbook == null) return;

            try
            {
                ReviewEx.InsertSampleHeader();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        public void MhInsertSampleTableCmd(IRibbonControl control)
        {
            if (ReviewEx.OXl.ActiveWorkbook == null) return;

            try
            {
                ReviewEx.InsertSampleTable();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Delegates to ReviewEx.InsertCompoundHeader behind the usual guard.
        /// </summary>
        public void MhInsertCompoundHeaderCmd(IRibbonControl control)
        {
            if (ReviewEx.OXl.ActiveWorkbook == null) return;

            try
            {
                ReviewEx.InsertCompoundHeader();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Last insert command; it delegates to ReviewEx.InsertCompoundTable.
        /// </summary>
        public void MhInsertCompoundTableCmd(IRibbonControl control)
        {
            if (ReviewEx.OXl.ActiveWorkbook == null) return;

            try
            {
                ReviewEx.InsertCompoundTable();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }
    }
}
