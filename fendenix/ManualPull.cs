/*
 * Binds an Excel range to a page so that the page's content can be pulled into that range on
 * demand. The constructor looks the page up through the shared API, records a status message when
 * the lookup fails, and can pull at once. PullPage hands the transfer to
 * ManualPullManager.ManualPull with screen updating and events switched off, and reports any
 * failure in a message box. The pull counts as valid while Excel can still give the range's
 * address, and Assess removes an invalid pull through its manager. DisplayImageIndex picks one of
 * three image indices from the active flag and the outcome of the last pull.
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
    internal sealed class ManualPull : LiveComponent
    {
        /// <summary>
        /// Image indices returned by DisplayImageIndex: amber for an inactive pull, red for a
        /// missing page or a failed last pull, green otherwise.
        /// </summary>
        private const int IMAGE_GREEN = 3;
        private const int IMAGE_AMBER = 7;
        private const int IMAGE_RED = 11;

        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Target range of the pull, read by PullPage, Select, IsValid, IsForThisWorkbook and
        /// ExcelLocation; PullPage and Select return early when it is null.
        /// </summary>
        internal Microsoft.Office.Interop.Excel.Range ExcelRange { get; set; }

        /// <summary>
        /// AddFromProperties passes initialPull false, so restoring a saved pull does not fetch
        /// data, while AddNew keeps the default and pulls at once; theRange is dereferenced for its
        /// Parent, so a null range throws here.
        /// </summary>
        public ManualPull(Microsoft.Office.Interop.Excel.Range theRange, int pageId, bool active = true, string id = null, bool initialPull = true, string name = "")
            : base(id)
        {
            ExcelRange = theRange;
            ExcelSheet = theRange.Parent as Worksheet;
            PageId = pageId;
            Active = active;
            // A null or empty name leaves whatever Name the base class already set.
            if (!string.IsNullOrEmpty(name))
            {
                Name = name;
            }

            // A missing page still yields a usable object: PullPage then does nothing and
            // DisplayImageIndex shows red while the pull is active.
            Page = Common.Instance.API.GetPageById(PageId);
            if (Page == null)
            {
                StatusMessage = "Page not found!";
            }

            // Page must be resolved before this, because PullPage returns immediately when Page is
            // null.
            if (initialPull)
            {
                PullPage();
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
            get { return "PULL"; }
        }

        public override void Remove()
        {
            ManualPullManager.Instance.Remove(this);
        }

        /// <summary>
        /// Returns true when the pull is invalid, not when it is valid; forcePull is not read.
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
                // The address itself is discarded; the call only probes the range, because a range
                // whose cells were deleted makes the COM call throw, which sets result to false.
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
            // A range's Parent is its worksheet and the worksheet's Parent is its workbook, so
            // this matches ranges that live in wb.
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
            get { return ManualPullManager.Instance; }
        }

        public void PullPage()
        {
            if ((Page == null) || (ExcelRange == null))
            {
                return;
            }

            try
            {
                // Writing many cells with ScreenUpdating and EnableEvents on would redraw and fire
                // sheet events for each change; the finally block turns both back on even when the
                // pull throws.
                ExcelApp.Cursor = Microsoft.Office.Interop.Excel.XlMousePointer.xlWait;

                ExcelApp.ScreenUpdating = false;
                ExcelApp.EnableEvents = false;

                // false, false: write into the existing range as it stands, with no new worksheet
                // and no single-cell expansion.
                ixverio.iPPStatus status = ManualPullManager.ManualPull(Page, ExcelRange, false, false);

                if (!status.OK)
                {
                    MessageBox.Show(
                        string.Format(
                            "Pull failed: {0}",
                            status
                            ),
                        Properties.Resources.IPP_XLL_WINDOW_NAME,
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                }
                // Set after a failed pull as well, so the status text follows the page's last pull
                // result either way.
                this.StatusMessage = Page.LastPullStatusString;
            }
            catch(Exception e)
            {
                MessageBox.Show(
                        string.Format(
                            "Pull failed: {0}",
                            e.Message
                            ),
                        Properties.Resources.IPP_XLL_WINDOW_NAME,
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                log.Error(e.Message);
            }
            finally
            {
                // Both flags are set to true rather than restored, so any earlier false setting is
                // lost after a pull.
                ExcelApp.EnableEvents = true;
                ExcelApp.ScreenUpdating = true;
                ExcelApp.Cursor = Microsoft.Office.Interop.Excel.XlMousePointer.xlDefault;
            }
        }
        
        /// <summary>
        /// callBack is not invoked; the manual action is just a pull.
        /// </summary>
        public override void ManualAction(Action<iPPStatus, Page> callBack = null)
        {
            PullPage();
        }

        public override int DisplayImageIndex
        {
            get
            {
                // Inactive is checked first, so an inactive pull shows amber even when its last
                // pull failed.
                if (!Active)
                {
                    return IMAGE_AMBER;
                }
                else
                {
                    if ((Page == null) || (!Page.LastPullHTTPRequestWasSuccessful))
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
            get { return "Pull"; }
        }

        /// <summary>
        /// Excel cannot select a range on a sheet that is not active, so the worksheet is selected
        /// before the range; errors are logged and swallowed.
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
