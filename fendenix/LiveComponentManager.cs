/*
 * Holds the shared list of live components and the static routines that keep it in step with open
 * workbooks. The static constructor subscribes to the API's login and page-refresh events and
 * loads components from every open workbook. On either event, current state is written back to the
 * sheets, the list is emptied and rebuilt from those sheets, and everything is assessed with a
 * forced pull. Workbook open and save hooks read or write the same ipushpull_ custom properties,
 * and concrete managers add components through AddFromProperties.
 */
using AddinExpress.MSO;
using ixverio;
using log4net;
using Microsoft.Office.Interop.Excel;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace fendenix
{
    abstract class LiveComponentManager
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// WM_USER is the Windows value 0x400 (1024), so the three message ids below are 11048,
        /// 11049 and 11050.
        /// </summary>
        static readonly int WM_USER = 0x00000400;
        internal static readonly int NEWPAGECONTENT = WM_USER + 10024;
        internal static readonly int ASSESSDYNAMIC = WM_USER + 10025;
        internal static readonly int SHOWDIALOG = WM_USER + 10026;

        internal static List<LiveComponent> LiveComponents = new List<LiveComponent>();

        private static Microsoft.Office.Interop.Excel.Application _excelApp;

        /// <summary>
        /// Called by LiveComponent.FromJson with the id from the property key and the deserialized
        /// properties.
        /// </summary>
        public abstract LiveComponent AddFromProperties(string id, System.Collections.Generic.Dictionary<string, object> properties, Worksheet ws);

        static LiveComponentManager()
        {
            Common.Instance.API.OnLogin += API_OnLogin;
            Common.Instance.API.OnRefreshPages += API_OnRefreshPages;
            ExcelApp = iPushPullRibbon.CurrentInstance.ExcelApp;
            foreach (Workbook wb in ExcelApp.Workbooks)
            {
                ReadFromWorkbook(wb);
            }
        }

        private static void API_OnRefreshPages(object sender, EventArgs args)
        {
            RefreshOrLogin();
        }

        private static void API_OnLogin(object sender, EventArgs args)
        {
            RefreshOrLogin();
        }

        /// <summary>
        /// Writing first matters: the sheets must hold every current component before RemoveAll
        /// empties the list, or the reread could not rebuild them.
        /// </summary>
        private static void RefreshOrLogin()
        {
            foreach (Workbook wb in ExcelApp.Workbooks)
            {
                WriteToWorkbook(wb);
            }
            RemoveAll();
            foreach (Workbook wb in ExcelApp.Workbooks)
            {
                ReadFromWorkbook(wb);
            }
            AssessAll(true);            
        }

        internal static void RemoveAll()
        {
            // Runs backwards so that entries removing themselves from the list do not shift the
            // ones still to be visited.
            for (int i = LiveComponents.Count - 1; i >= 0; --i)
            {
                LiveComponents[i].Remove();
            }
        }

        public static string GetRangeAddress(Microsoft.Office.Interop.Excel.Range theRange, bool external = true)
        {
            try
            {
                // With external true the address includes the workbook and sheet; any failure
                // yields "#REF".
                return theRange.get_Address(System.Type.Missing, System.Type.Missing, XlReferenceStyle.xlA1, external, System.Type.Missing);
            }
            catch(Exception )
            {
                return "#REF";
            }
        }

        public virtual bool ConnectedStateChangeWarning(bool checkActive=true)
        {
            return true;
        }

        internal static void ReadFromWorkbook(Microsoft.Office.Interop.Excel.Workbook Wb)
        {
            foreach (Worksheet ws in Wb.Worksheets)
            {
                foreach(Microsoft.Office.Interop.Excel.CustomProperty c in ws.CustomProperties)
                {
                    var name = c.Name;
                    if(name.StartsWith("ipushpull_"))
                    {
                        // Drops the ten-character prefix, e.g. "ipushpull_abc" gives the id "abc".
                        name = name.Substring(10);
                        string value = c.Value;
                        LiveComponent.FromJson(name, value, ws);
                    }
                }
            }
        }

        internal static void AssessAll(bool forcePull=false)
        {
            log.Debug("LiveComponentManager::AssessAll");
            if (LiveComponents.Count == 0)
            {
                return;
            }
            // Removes in one pass every component whose Assess returns true.
            LiveComponents.RemoveAll(lc => lc.Assess(forcePull, false));
        }

        internal static void ValidateAll()
        {
            log.Debug("LiveComponentManager::ValidateAll");

            if (LiveComponents.Count == 0)
            {
                return;
            }
            // Backwards for the same reason as RemoveAll, since Remove may take the component out
            // of the list.
            for (int i = LiveComponents.Count-1; i >=0; --i)
            {
                var component = LiveComponents[i];
                if (!component.IsValid())
                {
                    component.Remove();
                }
            }
        }

        internal static Microsoft.Office.Interop.Excel.Application ExcelApp
        {
            get
            {
                return _excelApp;
            }

            set
            {
                _excelApp = value;
            }
        }

        internal static void WorkbookBeforeSave(Workbook wb)
        {
            WriteToWorkbook(wb);
        }

        internal static void WorkbookBeforeClose(Workbook wb)
        {

        }

        internal static void WorksheetBeforeDelete(Worksheet ws)
        {
            // Backwards, as each component checks the sheet and may remove itself.
            for (int i=LiveComponents.Count-1; i >= 0; --i)
            {
                LiveComponents[i].WorksheetDelete(ws);
            }
        }

        internal static void WorkbookOpen(Workbook Wb)
        {
            ReadFromWorkbook(Wb);
        }

        internal static void WriteToWorkbook(Workbook Wb)
        {
            // All old entries are cleared first so that components removed since the last save
            // leave no stale property behind. Each sheet's properties are listed before any is
            // deleted, since a deletion shifts the ones after it.
            foreach (Worksheet ws in Wb.Worksheets)
            {
                foreach (Microsoft.Office.Interop.Excel.CustomProperty c in ws.CustomProperties.Cast<Microsoft.Office.Interop.Excel.CustomProperty>().ToList())
                {
                    if (c.Name.StartsWith("ipushpull_"))
                    {
                        c.Delete();
                    }
                }
            }
            // Only components that report belonging to this workbook write themselves back, each
            // into its own sheet.
            foreach (LiveComponent component in LiveComponents)
            {
                if (component.IsForThisWorkbook(Wb))
                {
                    component.StoreInSheet();
                }
            }
        }

        protected LiveComponentManager() { }
    }
}
