/*
 * Keeps ManualPull components in the shared LiveComponentManager.LiveComponents list through one
 * static instance, and carries out the pull itself. AddNew builds a pull from a range and page,
 * which pulls at once, then marks the workbook unsaved; AddFromProperties rebuilds one from saved
 * key–value properties without pulling. The static ManualPull fetches the page and either builds a
 * new worksheet or writes the content into a given range. PullAllActive runs PullPage on every
 * active ManualPull in the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.Interop.Excel;
using System.Reflection;
using log4net;
using ixverio;

namespace fendenix
{
    internal class ManualPullManager: LiveComponentManager
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Created when the class is first used; every ManualPull's Remove and Manager go through
        /// this one instance.
        /// </summary>
        private static readonly ManualPullManager _instance = new ManualPullManager();
        public static ManualPullManager Instance
        {
            get { return _instance; }
        }

        public void AddNew(Microsoft.Office.Interop.Excel.Range theRange, ixverio.Page thePage, bool active = true)
        {
            ManualPull newPull = new ManualPull(theRange, thePage.Id, active);
            LiveComponentManager.LiveComponents.Add(newPull);
            // Marking the workbook unsaved makes Excel treat it as changed after a pull range is
            // added.
            Microsoft.Office.Interop.Excel.Workbook theWorkbook = theRange.Worksheet.Parent as Microsoft.Office.Interop.Excel.Workbook;
            if (theWorkbook != null)
            {
                theWorkbook.Saved = false;
            }
        }

        /// <summary>
        /// Keys not present leave their out value null, and Convert turns null into 0 and false, so
        /// a missing "active" restores the pull as inactive; for example page_id "42",
        /// excel_location "A1:C3" and active true give an active pull on A1:C3 for page 42 that
        /// does not fetch yet.
        /// </summary>
        public override LiveComponent AddFromProperties(string id, Dictionary<string, object> properties, Worksheet ws)
        {
            object pageId;
            object excelLocation;
            object name;
            object active = null;

            properties.TryGetValue("page_id", out pageId);
            properties.TryGetValue("excel_location", out excelLocation);
            properties.TryGetValue("name", out name);
            properties.TryGetValue("active", out active);

            Microsoft.Office.Interop.Excel.Range theRange = ws.get_Range(excelLocation as string);
            // Returns null instead of a component when the sheet yields no range for the saved
            // location.
            if (theRange != null)
            {
                ManualPull newPull =
                    new ManualPull(
                        theRange,
                        Convert.ToInt32(pageId),
                        Convert.ToBoolean(active),
                        id,
                        false,
                        name as string);

                LiveComponentManager.LiveComponents.Add(newPull);
                return newPull;
            }
            return null;
        }

        public void Remove(ManualPull thePull)
        {
            // The component leaves the list first; any exception from reaching its workbook to
            // mark it unsaved is then ignored.
            LiveComponentManager.LiveComponents.Remove(thePull);
            try
            {
                (thePull.ExcelSheet.Parent as Microsoft.Office.Interop.Excel.Workbook).Saved = false;
            }
            catch { }
        }

        /// <summary>
        /// With newWorksheet set, theRange is ignored and a sheet is built in the active workbook;
        /// otherwise a null range returns null without fetching anything. A null result also comes
        /// back when the user declines the single-cell expansion.
        /// </summary>
        public static ixverio.iPPStatus ManualPull(ixverio.Page thePage, Microsoft.Office.Interop.Excel.Range theRange, bool newWorksheet = false, bool expandSingleCell = false)
        {
            iPPStatus status = null;
            if (newWorksheet)
            {
                status = thePage.PullStatic();

                if (status.OK)
                {
                    Common.Instance.RangeConverter.BuildPullWorksheet(
                        LiveComponentManager.ExcelApp.ActiveWorkbook,
                        thePage,
                        false);
                }
            }
            else
            {
                if (theRange != null)
                {
                    status = thePage.PullStatic();
                    if (status.OK)
                    {
                        if (expandSingleCell)
                        {
                            theRange = iPushPullRibbon.CurrentInstance.ConfirmRangeExpansion(theRange, thePage);
                            if (theRange == null)
                            {
                                return null;
                            }
                        }
                        // The range is cleared, IPPContentToRange is applied to it, and then the
                        // values are written in one assignment from an array sized to the range,
                        // so a 3-row, 4-column range receives a 3×4 array.
                        theRange.Clear();
                        Common.Instance.RangeConverter.IPPContentToRange(thePage.Content, theRange);
                        object[,] valuesArray = Common.Instance.RangeConverter.IPPContentToArray(thePage.Content, theRange.Rows.Count, theRange.Columns.Count, true);
                        theRange.Value = valuesArray;
                    }
                }
                
            }
            return status;
        }

        /// <summary>
        /// Pulls run one after another in list order, each with its own message box on failure.
        /// </summary>
        public void PullAllActive()
        {
            LiveComponentManager.LiveComponents.ForEach(lc =>
            {
                ManualPull mpull = lc as ManualPull;
                if ((mpull != null) && (mpull.Active))
                {
                    mpull.PullPage();
                }
            });
        }
    }
}
