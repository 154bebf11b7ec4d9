/*
 * Keeps ManualPush components in the shared LiveComponentManager.LiveComponents list through one
 * static instance and performs the push. AddNew builds a push that uploads at once and marks the
 * workbook unsaved, while AddFromProperties restores one from saved properties without uploading.
 * The static ManualPush converts a range to content and sends it to the page. PushAllActive runs
 * PushPage on every active ManualPush in the list.
 */
using System;
using System.Collections.Generic;
using Microsoft.Office.Interop.Excel;
using System.Reflection;
using log4net;
using ixverio;

namespace fendenix
{
    internal class ManualPushManager: LiveComponentManager
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Created when the class is first used; ManualPush.Remove and Manager reach the list
        /// through it.
        /// </summary>
        private static readonly ManualPushManager _instance = new ManualPushManager();
        public static ManualPushManager Instance
        {
            get { return _instance; }
        }

        public void AddNew(Microsoft.Office.Interop.Excel.Range theRange, ixverio.Page thePage, bool active = true)
        {
            ManualPush newPush = new ManualPush(theRange, thePage.Id, active);
            LiveComponentManager.LiveComponents.Add(newPush);
            // Marking the workbook unsaved makes Excel treat it as changed once a push range is
            // added.
            Microsoft.Office.Interop.Excel.Workbook theWorkbook = theRange.Worksheet.Parent as Microsoft.Office.Interop.Excel.Workbook;
            if (theWorkbook != null)
            {
                theWorkbook.Saved = false;
            }
        }

        /// <summary>
        /// Missing keys leave null, which Convert makes 0 and false, so a push saved without
        /// "active" comes back inactive; a range that cannot be found returns null.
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

            Microsoft.Office.Interop.Excel.Range theRange = ws.get_Range(excelLocation as string );
            if (theRange != null)
            {
                ManualPush newPush =
                    new ManualPush(
                        theRange,
                        Convert.ToInt32(pageId),
                        Convert.ToBoolean(active),
                        id,
                        false,
                        name as string);

                LiveComponentManager.LiveComponents.Add(newPush);
                return newPush;
            }
            return null;
        }

        public void Remove(ManualPush thePush)
        {
            // Removed from the list first; failure to mark its workbook unsaved is ignored.
            LiveComponentManager.LiveComponents.Remove(thePush);
            try
            {
                (thePush.ExcelSheet.Parent as Microsoft.Office.Interop.Excel.Workbook).Saved = false;
            }
            catch { }
        }

        /// <summary>
        /// Returns null when the page or range is null or when the range converts to null content;
        /// otherwise it returns the status from PushStatic.
        /// </summary>
        public static ixverio.iPPStatus ManualPush(ixverio.Page thePage, Microsoft.Office.Interop.Excel.Range theRange, bool newWorksheet = false)
        {
            iPPStatus status = null;
            if ((thePage == null) || (theRange == null))
            {
                return null;
            }

            ixverio.Content content = Common.Instance.RangeConverter.RangeToIPPContent(theRange);

            if (content != null)
            {
                status = thePage.PushStatic(content);
            }
            
            return status;
        }

        /// <summary>
        /// Pushes run one after another in list order, each showing its own error box on failure.
        /// </summary>
        public void PushAllActive()
        {
            LiveComponentManager.LiveComponents.ForEach(lc =>
            {
                ManualPush mpush = lc as ManualPush;
                if ((mpush != null) && (mpush.Active))
                {
                    mpush.PushPage();
                }
            });
        }
    }
}
