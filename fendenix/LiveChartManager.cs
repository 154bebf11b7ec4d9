/*
 * Turns Excel charts into live page content and tracks which charts are live. PushChart exports a
 * chart to a temporary PNG, encodes it as a base64 data URI and pushes it as a single styled cell.
 * It skips the push when that encoding matches the caller's last pushed copy. AddNew and
 * AddFromProperties build LiveChart objects and register them in the shared LiveComponents list
 * from LiveComponentManager; AddFromProperties first looks the chart up by name from a stored
 * location, and Remove takes charts out again. One instance exists, reached through Instance, and
 * its constructor makes sure the temporary folder exists.
 */
using AddinExpress.MSO;
using ixverio;
using log4net;
using Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Reflection;

namespace fendenix
{
    class LiveChartManager:LiveComponentManager
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private static readonly LiveChartManager _instance = new LiveChartManager();
        public static LiveChartManager Instance
        {
            get
            {
                return _instance;
            }
        }

        private LiveChartManager()
        {
            System.IO.Directory.CreateDirectory(TempFilePath);
        }

        private static string TempFilePath
        {
            get
            {
                return string.Format("{0}\\AppData", sollaDorConfig.RWFolderPath);
            }
        }

        /// <summary>
        /// Maps a name to a PNG path in the temporary folder, e.g. "abc" becomes
        /// &lt;RWFolderPath&gt;\AppData\abc.png.
        /// </summary>
        private static string GetFilePath(string fileName)
        {
            return string.Format("{0}\\{1}.png", TempFilePath, fileName);
        }

        /// <summary>
        /// A null result means either there was no chart or the image is unchanged; otherwise it is
        /// the push status, and previousContent is updated only when that status is OK, so a failed
        /// push is tried again on the next call.
        /// </summary>
        internal static iPPStatus PushChart(Microsoft.Office.Interop.Excel.Chart theChart, Page thePage, ref string previousContent)
        {
            if (theChart == null)
            {
                return null;
            }

            log.DebugFormat("PushChart: {0}", theChart.Name);

            string path = "";
            string content = "data:image/png;base64,";
            int width; int height;
            try
            {
                path = GetFilePath(Guid.NewGuid().ToString());
                theChart.Export(path);
                // The exported file is read back to learn the pixel size the cell styles need; if
                // export or loading throws, the exception leaves this method after the finally
                // block has cleaned up.
                using (System.Drawing.Image image = System.Drawing.Image.FromFile(path))
                {
                    width = image.Width;
                    height = image.Height;
                    using (MemoryStream m = new MemoryStream())
                    {
                        image.Save(m, image.RawFormat);
                        byte[] imageBytes = m.ToArray();
                        // Convert byte[] to Base64 String
                        content += Convert.ToBase64String(imageBytes);
                    }
                }
            }
            finally
            {
                // A failed delete is only logged, so a temporary file that cannot be removed never
                // stops the push.
                try
                {
                    if(!string.IsNullOrEmpty(path))
                    System.IO.File.Delete(path);
                }
                catch(Exception e)
                {
                    log.Error(e.Message);
                }
            }

            // Because content always starts with the data URI prefix, an empty previousContent
            // never matches and forces a push; null skips the comparison as well.
            if (previousContent != null)
            {
                if (previousContent == content)
                {
                    log.DebugFormat("Chart unchanged: {0}", theChart.Name);
                    return null;
                }
            }

            // The chart goes out as one cell whose value is the data URI; a 400 by 300 pixel
            // export gives the styles width "400px" and height "300px".
            Content thecontent = new Content(1, 1);
            var cell = new ixverio.Cell();
            cell.Value = content;
            thecontent[0, 0] = cell;
            var styles = new Dictionary<string, string>();
            styles.Add("width", string.Format("{0}px", width));
            styles.Add("height", string.Format("{0}px", height));
            cell.Styles = styles;

            iPPStatus status = thePage.PushStatic(thecontent);
            if (status.OK)
            {
                previousContent = content;
            }
            return status;
        }

        /// <summary>
        /// With no tracking of earlier content, the empty starting value never equals a data URI,
        /// so every call pushes.
        /// </summary>
        internal static iPPStatus PushChart(Microsoft.Office.Interop.Excel.Chart theChart, Page thePage)
        {
            string previousContent = "";
            return PushChart(theChart, thePage, ref previousContent);
        }

        public LiveChart AddNew(Microsoft.Office.Interop.Excel.Chart theChart, Page thePage, int interval = 10, bool active = true)
        {
            var liveChart = new LiveChart(theChart, thePage.Id, sollaDorConfig.Current.MinLiveChartInterval, active, null, "");
            // Registration in the shared list is what lets ChartLive, AssessAll and the save path
            // see the new chart.
            LiveComponentManager.LiveComponents.Add(liveChart);
            // For an embedded chart the parent chain runs chart object, worksheet, workbook; if
            // the third parent is not a Workbook, the unsaved flag is left alone.
            var workbook = theChart.Parent.Parent.Parent as Microsoft.Office.Interop.Excel.Workbook;
            if (workbook != null)
            {
                workbook.Saved = false;
            }
            return liveChart;
        }

        public override LiveComponent AddFromProperties(string id, Dictionary<string, object> properties, Worksheet ws)
        {
            object pageId;
            object excelLocation;
            object active;
            object name = null;
            properties.TryGetValue("page_id", out pageId);
            properties.TryGetValue("excel_location", out excelLocation);
            properties.TryGetValue("active", out active);
            properties.TryGetValue("name", out name);
            var interval = sollaDorConfig.Current.MinLiveChartInterval;
            string location = excelLocation as string;
            if (!string.IsNullOrEmpty(location))
            {
                // Only the part after the last '!' is the chart name: "Sheet1!Chart 1" gives
                // "Chart 1", and a value with no '!' is kept whole because LastIndexOf returns -1.
                location = location.Substring(location.LastIndexOf('!') + 1);
                Chart chart = FindChart(location, ws);
                if (chart != null)
                {
                    // Missing page_id or active entries come through as null, which Convert turns
                    // into 0 and false.
                    var liveChart = new LiveChart(chart, Convert.ToInt32( pageId), interval, Convert.ToBoolean(active), id, name as string);
                    LiveComponentManager.LiveComponents.Add(liveChart);
                    return liveChart;
                }
            }
            return null;
        }

        public void Remove(LiveChart liveChart)
        {
            LiveComponentManager.LiveComponents.Remove(liveChart);
            // Any failure while reaching the workbook is swallowed, so the list removal above
            // still stands.
            try
            {
                var WB = liveChart.WorkBook;
                if (WB != null)
                {
                    WB.Saved = false;
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// Walks the sheet's chart objects by one-based index and returns the chart of the first
        /// whose name matches exactly; null when the sheet is null, nothing matches or Excel
        /// throws, the last case being logged.
        /// </summary>
        public Chart FindChart(string chartName, Worksheet ws)
        {
            Chart theChart = null;
            if (ws != null)
            {
                try
                {
                    var ncharts = ((Microsoft.Office.Interop.Excel.ChartObjects)ws.ChartObjects(System.Type.Missing)).Count;
                    for (int i = 1; i <= ncharts; ++i)
                    {
                        if (((Microsoft.Office.Interop.Excel.ChartObject)ws.ChartObjects(i)).Name == chartName)
                        {
                            theChart = ((Microsoft.Office.Interop.Excel.ChartObject)ws.ChartObjects(i)).Chart;
                            break;
                        }
                    }
                }
                catch(Exception e)
                {
                    log.ErrorFormat("Error finding chart in workbook: {0}", e.Message);
                }
            }
            return theChart;
        }

        /// <summary>
        /// Linear scan of the shared list; only LiveChart entries are asked, through IsThisChart,
        /// whether they wrap the given chart.
        /// </summary>
        public bool ChartLive(Chart c)
        {
            foreach(LiveComponent lc in LiveComponents)
            {
                var lch = lc as LiveChart;
                if(lch != null)
                {
                    if(lch.IsThisChart(c))
                    {
                        return true;
                    }
                }
            }
            return false;
        }
    }
}
