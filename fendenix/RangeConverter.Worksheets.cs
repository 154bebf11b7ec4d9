/*
 * Builds Excel worksheets from ixverio pages and copies cell colours from Excel ranges back into
 * ixverio content. BuildPullWorksheet and BuildPushWorksheet each add a sheet, name it through
 * CreateUniqueSheetName, fill in a header block of page, folder, interval and update cells, and
 * enter an ipull or ipush formula that reads those cells. The pull builder also writes the page
 * content into a data range and returns that range. EnrichContentWithFullColors walks a range cell
 * by cell and writes background and font colours into the matching content cells.
 */
using System;
using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;
using Excel = Microsoft.Office.Interop.Excel;
using log4net;
using ixverio;
using fendenix.Properties;

namespace fendenix
{
    partial class RangeConverter
    {
        /// <summary>
        /// One logger for the declaring type, shared by every instance; EnrichContentWithFullColors
        /// writes to it.
        /// </summary>
        protected static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        private static CultureInfo _culture = new CultureInfo("en-US");

        

        /// <summary>
        /// Captures the named groups foldername and pagename, with a forward or back slash between
        /// folder and page.
        /// </summary>
        private static Regex _linkReg = new Regex(@"^\[((?<foldername>[\w_-]+)(\/|\\)(?<pagename>[\w_-]+))|(?<pagename>[\w_-]*)\]$", RegexOptions.IgnoreCase);

        /// <summary>
        /// A Range yields its Value, and anything else, null included, is returned as it is.
        /// </summary>
        private dynamic GetEvaluateValue(object conditionVal)
        {
            Excel.Range rg = conditionVal as Excel.Range;
            if (rg == null)
            {
                return conditionVal;
            }
            return rg.Value;
        }

        /// <summary>
        /// returns what the page name would be with the supplied index value using the interval pull format
        /// </summary>
        /// <param name="index"></param>
        /// <param name="page"></param>
        /// <returns></returns>
        private string GetSheetBaseName(string page, string folder, int index = 0)
        {
            string idxString = "";
            if (index != 0)
            {
                idxString = "-" + index.ToString();
            }
            int maxFolder = 31 - idxString.Length;
            idxString = page.Substring(0, maxFolder < page.Length ? maxFolder : page.Length) + idxString;
            maxFolder = 31 - idxString.Length;
            if (maxFolder > 5)
            {
                // The minus one keeps room for the hyphen between folder and page, so the total
                // stays within 31.
                idxString = folder.Substring(0, maxFolder - 1 < folder.Length ? maxFolder - 1 : folder.Length) + "-" + idxString;
            }
            return idxString;
        }

        /// <summary>
        /// finds a unique name for a sheet in the supplied workbook based on the page name and appended values
        /// </summary>
        /// <param name="wb"></param>
        /// <param name="selectedPage"></param>
        /// <returns></returns>
        private string CreateUniqueSheetName(Excel.Workbook wb, ixverio.Page selectedPage)
        {
            // try without the index first
            string name = GetSheetBaseName(selectedPage.Name, selectedPage.Folder.Name, 0);

            // Looking up a sheet by a name that does not exist throws, and the catch takes that to
            // mean the name is free.
            try
            {
                Excel.Worksheet sheet = wb.Sheets[name];
            }
            catch (Exception )
            {
                return name;
            }
            // walk through till we find a name that doesn't exist
            string testName = null;
            bool found = false;
            int i = 0;
            // Tries suffixes 1, 2, 3 and so on until a lookup throws, and that name is returned.
            while (!found)
            {
                i++;
                testName = GetSheetBaseName(selectedPage.Name, selectedPage.Folder.Name, i);
                try
                {
                    Excel.Worksheet sheet = wb.Worksheets[testName];
                }
                catch (Exception)
                {
                    found = true;
                }
            }

            return testName;
        }

        /// <summary>
        /// builds the excel page information for an interval pull
        /// </summary>
        /// <param name="wb"></param>
        /// <param name="selectedPage"></param>
        /// <param name="live"></param>
        public Excel.Range BuildPullWorksheet(Excel.Workbook wb, ixverio.Page selectedPage, bool live)
        {
            // first create the page
            Excel.Worksheet ws = wb.Worksheets.Add() as Excel.Worksheet;
            // give it a unique name but make it intelligent with the page name and interval/live values
            ws.Name = CreateUniqueSheetName(wb, selectedPage);

            Excel.Range rg;
            
            object[,] values = null;

            
            // The static layout puts the content straight at B2, with no header block.
            if (live == false)
            {
                Excel.Range tl = ws.Cells[2, 2];
                // The bottom-right cell is offset by one because the block starts at row 2 and
                // column 2, so a 3 by 4 page fills B2:E4.
                Excel.Range br = ws.Cells[selectedPage.Content.Rows + 1, selectedPage.Content.Cols + 1];
                rg = ws.Range[tl, br];

                Common.Instance.RangeConverter.IPPContentToRange(selectedPage.Content, rg);

                values = Common.Instance.RangeConverter.IPPContentToArray(selectedPage.Content, rg.Rows.Count, rg.Columns.Count, false);
                rg.Value = values;
            }
            else
            {
                // The live range is given at least one row and one column, so an empty page still
                // gets a one-cell target for the array formula.
                int cols = selectedPage.Content.Cols > 0 ? selectedPage.Content.Cols : 1;
                int rows = selectedPage.Content.Rows > 0 ? selectedPage.Content.Rows : 1;
                Excel.Range tl = ws.Cells[9, 2];
                // Live data starts at row 9, under the header block, so 3 rows and 4 columns give
                // B9:E11.
                Excel.Range br = ws.Cells[rows + 8, cols + 1];
                rg = ws.Range[tl, br];

                ws.Cells[2, 2].Value = "Page:";
                ws.Cells[3, 2].Value = "Folder:";
                ws.Cells[4, 2].Value = "Interval:";
                ws.Cells[5, 2].Value = "Update:";

                ws.Cells[2, 3].Value = selectedPage.Name;
                ws.Cells[3, 3].Value = selectedPage.Folder.Name;
                ws.Cells[4, 3].Value = selectedPage.MinimumPullInterval;
                ws.Cells[5, 3].Value = true;

                ws.Cells[7, 2].Value = "Pull:";
                // The pull formula in C7 reads page, folder, interval and update from C2 to C5, so
                // those cells must stay where they are.
                ws.Cells[7, 3].Formula = "=ipull" + fendenix.Properties.Resources.IPP_XLL_FUNCTION_NAME_BRANDING + "($C$2, $C$3, $C$4, $C$5)";

                // need to use excel object names as vb hooks are fucked
                ws.Range["B2:B5"].Interior.Color = System.Drawing.ColorTranslator.ToOle(System.Drawing.Color.LightGray);
                ws.Range["B7"].Interior.Color = System.Drawing.ColorTranslator.ToOle(System.Drawing.Color.LightGray);
                ws.Range["C7:H7"].Interior.Color = System.Drawing.ColorTranslator.ToOle(System.Drawing.Color.LightGreen);
                ws.Range["C2:D5"].Interior.Color = System.Drawing.ColorTranslator.ToOle(System.Drawing.Color.LightSalmon);

                Common.Instance.RangeConverter.IPPContentToRange(selectedPage.Content, rg);

                values = Common.Instance.RangeConverter.IPPContentToArray(selectedPage.Content, rg.Rows.Count, rg.Columns.Count, false);
                // The content is written before the array formula is set, and that formula then
                // replaces these values with the display function's output for C7.
                rg.Value = values;

                rg.FormulaArray = "=ipull" + fendenix.Properties.Resources.IPP_XLL_FUNCTION_NAME_BRANDING +"display($C$7)";
                
            }

            return rg;
        }

        /// <summary>
        /// builds the excel page information for a push
        /// </summary>
        /// <param name="wb"></param>
        /// <param name="selectedPage"></param>
        public void BuildPushWorksheet(Excel.Workbook wb, ixverio.Page selectedPage)
        {
            // first create the page
            Excel.Worksheet ws = wb.Worksheets.Add() as Excel.Worksheet;
            ws.Name = CreateUniqueSheetName(wb, selectedPage);

            ws.Cells[2, 2].Value = "Page:";
            ws.Cells[3, 2].Value = "Folder:";
            ws.Cells[4, 2].Value = "Interval:";
            ws.Cells[5, 2].Value = "Update:";

            ws.Cells[2, 3].Value = selectedPage.Name;
            ws.Cells[3, 3].Value = selectedPage.Folder.Name;
            ws.Cells[4, 3].Value = selectedPage.MinimumPullInterval;
            ws.Cells[5, 3].Value = true;

            ws.Cells[7, 2].Value = "Push:";
            // The push formula passes the fixed 10 by 10 block B9:K18 three times as data
            // arguments, along with the page, folder, interval and update cells; it does not
            // depend on the page's size.
            ws.Cells[7, 3].Formula = "=ipush" + fendenix.Properties.Resources.IPP_XLL_FUNCTION_NAME_BRANDING+"($C$2, $C$3, $B$9:$K$18, $B$9:$K$18, $B$9:$K$18, $C$4, $C$5)";

            // need to use excel object names as vb hooks are fucked
            ws.Range["B2:B5"].Interior.Color = System.Drawing.ColorTranslator.ToOle(System.Drawing.Color.LightGray);
            ws.Range["B7"].Interior.Color = System.Drawing.ColorTranslator.ToOle(System.Drawing.Color.LightGray);
            ws.Range["C7:H7"].Interior.Color = System.Drawing.ColorTranslator.ToOle(System.Drawing.Color.LightGreen);
            ws.Range["C2:D5"].Interior.Color = System.Drawing.ColorTranslator.ToOle(System.Drawing.Color.LightSalmon);
            // Shades the B9:K18 input block that the push formula reads.
            ws.Range["B9:K18"].Interior.Color = System.Drawing.ColorTranslator.ToOle(System.Drawing.Color.AliceBlue);
        }

        /// <summary>
        /// Fills the background-color and color styles of newContent from what each cell of
        /// sourceRange shows, and returns the same content object. newContent must have at least as
        /// many rows and columns as the range, because cell (x, y) of the content matches Excel
        /// cell (x+1, y+1).
        /// </summary>
        public ixverio.Content EnrichContentWithFullColors(Excel.Range sourceRange, ixverio.Content newContent)
        {
            Exception exSt = null;
            try
            {
                int rows = sourceRange.Rows.Count;
                int cols = sourceRange.Columns.Count;

                // we cannot use arrays as that will pick up the first cell format
                for (int x = 0; x < rows; ++x)
                {
                    for (int y = 0; y < cols; ++y)
                    {
                        // DisplayFormat gives the colours as they are shown on screen, including
                        // any conditional formatting, so each cell is read on its own.
                        Excel.DisplayFormat format = sourceRange.Cells[x + 1, y + 1].DisplayFormat;

                        ixverio.Cell cell = newContent[x, y];
                        // Each colour is read inside its own try, so a failing background does not
                        // stop the font colour or the cells after it.
                        try
                        {
                            cell.Styles["background-color"] = toIPPColor(Convert.ToInt32(format.Interior.Color));
                        }
                        catch (Exception ex)
                        {
                            exSt = ex;
                        }
                        try
                        {
                            cell.Styles["color"] = toIPPColor(Convert.ToInt32(format.Font.Color));
                        }
                        catch (Exception ex)
                        {
                            exSt = ex;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                exSt = ex;
            }
            finally
            {
                // Only the last exception caught is kept, and it is logged once after the loop
                // instead of being thrown. The content is returned either way, with the cells that
                // failed left unchanged.
                if (exSt!=null)
                {
                    log.Error(exSt);
                }
            }
            return newContent;
    }

    }

}
