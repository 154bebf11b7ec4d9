/*
 * Binds an Excel range to a page so that the range's contents can be pushed to the page on demand,
 * mirroring ManualPull. The constructor resolves the page through the shared API, records a status
 * message when it is missing, and can push at once. PushPage hands the conversion and upload to
 * ManualPushManager.ManualPush, changing only the cursor while it runs, and reports failures in a
 * message box. Validity, workbook matching and selection work as for pulls, and the display image
 * follows the outcome of the last push.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.Interop.Excel;
using ixverio;
using log4net;
using System.Reflection;
using System.Windows.Forms;

namespace fendenix
{
    internal sealed class ManualPush : LiveComponent
    {
        /// <summary>
        /// Image indices returned by DisplayImageIndex: amber for an inactive push, red for a
        /// missing page or a failed last push, green otherwise.
        /// </summary>
        private const int IMAGE_GREEN = 3;
        private const int IMAGE_AMBER = 7;
        private const int IMAGE_RED = 11;

        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Source range whose cells are converted and pushed; PushPage and Select return early when
        /// it is null.
        /// </summary>
        internal Microsoft.Office.Interop.Excel.Range ExcelRange { get; set; }

        /// <summary>
        /// AddFromProperties passes initialPush false so restoring a saved push sends nothing,
        /// while AddNew keeps the default and pushes the range as soon as it is bound.
        /// </summary>
        public ManualPush(Microsoft.Office.Interop.Excel.Range theRange, int pageId, bool active = true, string id = null, bool initialPush = true, string name = "")
            : base(id)
        {
            ExcelRange = theRange;
            ExcelSheet = theRange.Parent as Worksheet;
            PageId = pageId;
            Active = active;
            // A null or empty name leaves the base class's Name unchanged.
            if (!string.IsNullOrEmpty(name))
            {
                Name = name;
            }

            // With no page found, PushPage does nothing and DisplayImageIndex shows red while the
            // push is active.
            Page = Common.Instance.API.GetPageById(PageId);
            if (Page == null)
            {
                StatusMessage = "Page not found!";
            }

            if (initialPush)
            {
                PushPage();
            }
        }

        public override string ExcelType
        {
            get { return "Range"; }
        }

        public override string IpushPullType
        {
            get { return "MANUAL"; }
        }

        public override string IpushPullOperation
        {
            get { return "PUSH"; }
        }

        public override void Remove()
        {
            ManualPushManager.Instance.Remove(this);
        }

        /// <summary>
        /// Returns true when the push is invalid; forcePull is not read.
        /// </summary>
        public override bool Assess(bool forcePull = false, bool removeFromWorkbook = true)
        {
            bool isInvalid = !IsValid();

            if (isInvalid && removeFromWorkbook)
            {
                Remove();
            }
            
            return isInvalid;
        }

        public override bool IsValid()
        {
            bool result = true;
            try
            {
                // Only probes the range: the address is discarded, and a throw from a deleted
                // range makes the push invalid.
                string area =
                    this.ExcelRange.get_Address(
                        System.Type.Missing,
                        System.Type.Missing,
                        Microsoft.Office.Interop.Excel.XlReferenceStyle.xlA1,
                        System.Type.Missing,
                        System.Type.Missing);
            }
            catch (Exception)
            {
                result = false;
            }
            return result;
        }

        public override bool IsForThisWorkbook(Microsoft.Office.Interop.Excel.Workbook wb)
        {
            // Range.Parent is the worksheet and its Parent the workbook, so this matches ranges in
            // wb.
            if (this.ExcelRange.Parent.Parent as Microsoft.Office.Interop.Excel.Workbook == wb)
            {
                return true;
            }
            return false;
        }

        public override string ExcelLocation(bool external = true)
        {
            return LiveComponentManager.GetRangeAddress(ExcelRange, external);
        }

        public override LiveComponentManager Manager
        {
            get { return ManualPushManager.Instance; }
        }

        public void PushPage()
        {
            if ((Page == null) || (ExcelRange == null))
            {
                return;
            }

            try
            {
                // Unlike a pull, a push only reads cells, so screen updating and events are left
                // on and only the cursor changes.
                ExcelApp.Cursor = Microsoft.Office.Interop.Excel.XlMousePointer.xlWait;
                    ixverio.iPPStatus status = ManualPushManager.ManualPush(Page, ExcelRange);                    
                if (!status.OK)
                {
                    MessageBox.Show(
                        string.Format(
                            "Push failed: {0}",
                            status
                            ),
                        Properties.Resources.IPP_XLL_WINDOW_NAME,
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                }
                 // Taken from the page whether or not the push succeeded.
                 this.StatusMessage = Page.LastPushStatusString;
            }
            catch(Exception e)
            {
                MessageBox.Show(
                        string.Format(
                            "Push failed: {0}",
                            e.Message
                            ),
                        Properties.Resources.IPP_XLL_WINDOW_NAME,
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                // The whole exception is logged here, where PullPage logs only its message.
                log.Error(e);
            }
            finally
            {
                // Only the cursor was changed, so only the cursor is reset.
                ExcelApp.Cursor = Microsoft.Office.Interop.Excel.XlMousePointer.xlDefault;
            }
        }

        /// <summary>
        /// callBack is not invoked; the manual action is just a push.
        /// </summary>
        public override void ManualAction(Action<iPPStatus, Page> callBack = null)
        {
            PushPage();
        }

        public override int DisplayImageIndex
        {
            get
            {
                // Inactive takes precedence, so an inactive push is amber even after a failed
                // push.
                if (!Active)
                {
                    return IMAGE_AMBER;
                }
                else
                {
                    if ((Page == null) || (!Page.LastPushHTTPRequestWasSuccessful))
                    {
                        return IMAGE_RED;
                    }
                    else
                    {
                        return IMAGE_GREEN;
                    }
                }
            }
        }

        public override string ManualActionCaption
        {
            get { return "Push"; }
        }

        /// <summary>
        /// The sheet is selected before the range because Excel cannot select a range on an
        /// inactive sheet; errors are logged and swallowed.
        /// </summary>
        public override void Select()
        {
                if (ExcelRange == null)
                {
                    return;
                }

                try
                {
                    Worksheet theWorksheet = ExcelRange.Parent as Worksheet;
                    if (theWorksheet != null)
                    {
                        theWorksheet.Select(System.Type.Missing);
                        ExcelRange.Select();
                    }
                }
                catch (System.Exception ex)
                {
                    log.Error(ex.Message);
                    return;
                }
        }
    }
}
