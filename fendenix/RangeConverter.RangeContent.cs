/*
 * Converts between Excel ranges and ixverio Content grids in both directions. RangeToIPPContent
 * reads each cell's raw value, displayed text, registered link (looked up by location string in
 * the shared Common.Instance.Links store) and styles. IPPContentToRange writes styles back, and
 * UpdateExcelValues writes changed values back, into either a values array or a range. Both
 * methods that touch a range switch off screen updating and events on the ribbon's Excel
 * application and turn them back on in finally blocks. IPPContentToArray turns Content into a
 * typed object array and can rebuild link formulas, while small helpers quote formula text and
 * translate colors and error codes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;

using ixverio;

using Excel = Microsoft.Office.Interop.Excel;
using AddinExpress.MSO;
using System.Drawing;
using fendenix.Properties;
using log4net;

namespace fendenix
{
    partial class RangeConverter
    {
        /// <summary>
        /// Returns a Content with the same row and column counts as the range, filling it cell by
        /// cell. A null range gives a 0x0 Content instead of an exception.
        /// </summary>
        public ixverio.Content RangeToIPPContent(Excel.Range sourceRange)
        {
            if (sourceRange == null)
            {
                return new ixverio.Content(0, 0);
            }

            int rows = sourceRange.Rows.Count;
            int cols = sourceRange.Columns.Count;


            Content content = new Content(rows, cols);

            // Excel's Cells indexer is 1-based, so r+1 and c+1 map onto the 0-based content[r, c].
            // For example, content[0, 0] comes from Cells[1, 1], the top-left cell of the range.
            for (int r = 0; r < rows; r++)
            {
                for (int c = 0; c < cols; c++)
                {
                    Link dataLink = null;
                    string value = "";
                    string formattedValue = "";
                    Excel.Range currentCell = sourceRange.Cells[r + 1, c + 1] as Excel.Range;
                    if (currentCell != null)
                    {
                        // Value2 is the underlying value without formatting, such as a date serial
                        // number, while Text is the string Excel displays. Both are kept, as Value
                        // and FormattedValue.
                        if (currentCell.Value2 != null)
                        {
                            value = currentCell.Value2.ToString();
                        }
                        if (currentCell.Text != null)
                        {
                            formattedValue = currentCell.Text.ToString();
                        }
                        // Only cells with a non-empty raw value are looked up, so a blank cell
                        // never carries a link even if one is registered at its location.
                        if (!String.IsNullOrEmpty(value))
                        {
                            string currentCellPoint = LinkManager.CreateLocationString(currentCell);
                            Common.Instance.Links.Get(currentCellPoint, out dataLink);
                        }
                    }

                    Cell currentIPPCell = new Cell();
                    currentIPPCell.Value = value;
                    currentIPPCell.FormattedValue = formattedValue;

                    // The store's link is copied into a new ixverio.Link, so the Content keeps
                    // just the URL and the External flag.
                    if (dataLink != null)
                    {
                        currentIPPCell.Link = new ixverio.Link();
                        currentIPPCell.Link.Address = dataLink.URL;
                        currentIPPCell.Link.External = dataLink.External;
                    }
                    // Styles are computed for every position, including ones where the cast to a
                    // range gave null.
                    currentIPPCell.Styles = GetCellStyles(currentCell, value);

                    content[r, c] = currentIPPCell;
                }
            }
            return content;
        }
        /// <summary>
        /// Applies only the styles of the Content to the selection; cell values are not written
        /// here. Cells with a null or empty style dictionary are left untouched.
        /// </summary>
        public void IPPContentToRange(ixverio.Content content, Excel.Range selection)
        {
            // The loop bounds are the smaller of the two sizes on each axis. For example, 5x3
            // content on a 4x10 selection styles a 4x3 block.
            int rows = content.Rows >= selection.Rows.Count ? selection.Rows.Count : content.Rows;
            int cols = content.Cols >= selection.Columns.Count ? selection.Columns.Count : content.Cols;

            Excel.Application app = iPushPullRibbon.CurrentInstance.ExcelApp;

            try
            {
                // The wait cursor is shown, and redraws and event handlers are suppressed, while
                // many per-cell format changes are made. The finally block restores all three even
                // if a write throws.
                app.Cursor = Microsoft.Office.Interop.Excel.XlMousePointer.xlWait;
                app.ScreenUpdating = false;
                app.EnableEvents = false;
                for (int r = 0; r < rows; r++)
                {
                    for (int c = 0; c < cols; c++)
                    {
                        Excel.Range currentCell = selection.Cells[r + 1, c + 1] as Excel.Range;
                        Cell currentIppCell = content[r, c];

                        if (currentIppCell.Styles != null && currentIppCell.Styles.Count > 0)
                        {
                            string strValue;
                            if (currentIppCell.Styles.TryGetValue("background-color", out strValue))
                            {
                                // A "none" background (any letter case) is skipped. Colors are
                                // stored as hex without a '#', so one is prefixed for FromHtml,
                                // and ToOle turns the result into the integer Excel expects; for
                                // example "FF0000" becomes red. A string that cannot be parsed is
                                // swallowed, so the remaining styles still apply.
                                if (String.Compare(strValue, "none", true) != 0)
                                {
                                    try
                                    {
                                        currentCell.Interior.Color = ColorTranslator.ToOle(ColorTranslator.FromHtml("#" + strValue));
                                    }
                                    catch { }
                                }
                            }

                            // The Font object is fetched once and reused for all the font-related
                            // styles below.
                            Excel.Font font = currentCell.Font;
                            if (currentIppCell.Styles.TryGetValue("font-family", out strValue))
                            {
                                try
                                {
                                    font.Name = strValue;
                                }
                                catch { }
                            }
                            if (currentIppCell.Styles.TryGetValue("color", out strValue))
                            {
                                try
                                {
                                    font.Color = ColorTranslator.ToOle(ColorTranslator.FromHtml("#" + strValue));
                                }
                                catch { }
                            }
                            // "11pt" becomes 11. A fractional size such as "10.5pt" fails the
                            // integer parse, and the font size is left unchanged.
                            if (currentIppCell.Styles.TryGetValue("font-size", out strValue))
                            {
                                strValue = strValue.Replace("pt", String.Empty);
                                int size = 0;
                                if (Int32.TryParse(strValue, out size))
                                {
                                    font.Size = size;
                                }
                            }
                            // Anything other than the exact string "bold", such as "normal" or
                            // "700", clears bold. font-style works the same way with "italic".
                            if (currentIppCell.Styles.TryGetValue("font-weight", out strValue))
                            {
                                if (strValue == "bold")
                                {
                                    font.Bold = true;
                                }
                                else
                                {
                                    font.Bold = false;
                                }
                            }
                            if (currentIppCell.Styles.TryGetValue("font-style", out strValue))
                            {
                                if (strValue == "italic")
                                {
                                    font.Italic = true;
                                }
                                else
                                {
                                    font.Italic = false;
                                }
                            }

                            // Setting ColumnWidth affects the whole column, so widths are taken
                            // only from the first row. Heights are likewise taken only from the
                            // first column, because RowHeight sets the whole row. A "64px" width
                            // is parsed to 64 before conversion.
                            if (r == 0 && currentIppCell.Styles.TryGetValue("width", out strValue)) 
                            {
                                strValue = strValue.Replace("px", String.Empty);
                                int iWidth = 0;
                                if (Int32.TryParse(strValue, out iWidth))
                                {
                                    currentCell.ColumnWidth = ConvertPxToExcelWidth(iWidth);
                                }
                            }

                            if (c == 0 && currentIppCell.Styles.TryGetValue("height", out strValue))
                            {
                                strValue = strValue.Replace("px", String.Empty);
                                int iHeight = 0;
                                if (Int32.TryParse(strValue, out iHeight))
                                {
                                    currentCell.RowHeight = PixelsToPoints(iHeight);
                                }
                            }
                            // Any unrecognized alignment, "left" included, falls back to left
                            // alignment. An unrecognized vertical-align, by contrast, leaves the
                            // cell's setting as it is.
                            if (currentIppCell.Styles.TryGetValue("text-align", out strValue))
                            {
                                switch (strValue)
                                {
                                    case "center":
                                        currentCell.HorizontalAlignment = Microsoft.Office.Interop.Excel.XlHAlign.xlHAlignCenter;
                                        break;
                                    case "right":
                                        currentCell.HorizontalAlignment = Microsoft.Office.Interop.Excel.XlHAlign.xlHAlignRight;
                                        break;
                                    case "justify":
                                        currentCell.HorizontalAlignment = Microsoft.Office.Interop.Excel.XlHAlign.xlHAlignJustify;
                                        break;
                                    default:
                                        currentCell.HorizontalAlignment = Microsoft.Office.Interop.Excel.XlHAlign.xlHAlignLeft;
                                        break;
                                }
                            }
                            if (currentIppCell.Styles.TryGetValue("vertical-align", out strValue))
                            {
                                switch (strValue)
                                {
                                    case "top":
                                        currentCell.VerticalAlignment = Microsoft.Office.Interop.Excel.XlVAlign.xlVAlignTop;
                                        break;
                                    case "middle":
                                        currentCell.VerticalAlignment = Microsoft.Office.Interop.Excel.XlVAlign.xlVAlignCenter;
                                        break;
                                    case "bottom":
                                        currentCell.VerticalAlignment = Microsoft.Office.Interop.Excel.XlVAlign.xlVAlignBottom;
                                        break;
                                    case "justify":
                                        currentCell.VerticalAlignment = Microsoft.Office.Interop.Excel.XlVAlign.xlVAlignJustify;
                                        break;
                                }
                            }
                            if (currentIppCell.Styles.TryGetValue("text-wrap", out strValue))
                            {
                                if (strValue == "wrap")
                                {
                                    currentCell.WrapText = true;
                                }
                                else
                                {
                                    currentCell.WrapText = false;
                                }
                            }
                            if (currentIppCell.Styles.TryGetValue("number-format", out strValue))
                            {
                                // The "@" text format is never applied. Any other format string is
                                // passed to Excel unchanged.
                                if (strValue != "@")
                                {
                                    currentCell.NumberFormat = strValue;
                                }
                            }
                            // Do borders
                            ConvertIPPBorderStyle("l", currentIppCell, currentCell);
                            ConvertIPPBorderStyle("r", currentIppCell, currentCell);
                            ConvertIPPBorderStyle("t", currentIppCell, currentCell);
                            ConvertIPPBorderStyle("b", currentIppCell, currentCell);
                        }
                    }
                }
            }
            finally
            {
                app.EnableEvents = true;
                app.ScreenUpdating = true;
                app.Cursor = Microsoft.Office.Interop.Excel.XlMousePointer.xlDefault;
            }

        }
        /// <summary>
        /// Takes an ipp content class and returns an object[,] suitable for passing to excel range.
        /// </summary>
        public object[,] IPPContentToArray(ixverio.Content content, int maxRows = 0, int maxCols = 0, bool recreateFunctions = false)
        {
            // A limit of zero means "use the content's size". The returned array is always maxRows
            // x maxCols, and any position outside the content is filled with "". For example, 2x2
            // content with maxRows 3 and maxCols 0 gives a 3x2 array whose last row is all "".
            if (maxRows == 0)
            {
                maxRows = content.Rows;
            }
            if (maxCols == 0)
            {
                maxCols = content.Cols;
            }
            int rows = maxRows < content.Rows ? maxRows : content.Rows;
            int cols = maxCols < content.Cols ? maxCols : content.Cols;

            // Empty content still yields an array of the requested size filled with "". If both
            // limits are also zero, that array is 0x0.
            if (rows == 0 || cols == 0)
            {
                object[,] emptyRet = new object[maxRows, maxCols];
                for (int r = 0; r < maxRows; r++)
                {
                    for (int c = 0; c < maxCols; c++)
                    {
                        emptyRet[r, c] = "";
                    }
                }
                return emptyRet;
            }

            object[,] returnValue = new object[maxRows, maxCols];
            // These out-parameter holders are shared across all cells, because each parse
            // overwrites them.
            int iVal = 0;
            double dVal = 0.0;
            bool bVal = false;
            for (int r = 0; r < maxRows; r++)
            {
                for (int c = 0; c < maxCols; c++)
                {
                    if (r >= content.Rows || c >= content.Cols)
                    {
                        returnValue[r, c] = "";
                        continue;
                    }
                    Cell cell = content.GetCell(r, c);
                    // When recreateFunctions is set, linked cells become formula strings built
                    // from the branded function names in the resources. The formatted text is
                    // passed as the last argument of each formula.
                    if (recreateFunctions && cell.Link != null)
                    {
                        if (cell.Link.External)
                        {
                            returnValue[r, c] = String.Format("=iPush" + fendenix.Properties.Resources.IPP_XLL_FUNCTION_NAME_BRANDING + "ExternalLink(\"{0}\", \"{1}\")", QuoteFormulaText(cell.Link.Address), QuoteFormulaText(cell.FormattedValue));
                        }
                        else
                        {
                            // An internal address is split on '/', and the second part is passed
                            // before the first; for example "abc/def" gives Link("def", "abc",
                            // text). Without a '/', that array slot stays null.
                            string[] addParts = cell.Link.Address.Split(new Char[] { '/'});
                            if (addParts != null && addParts.Length > 1)
                            {
                                returnValue[r, c] = String.Format("=iPush" + fendenix.Properties.Resources.IPP_XLL_FUNCTION_NAME_BRANDING + "Link(\"{0}\", \"{1}\", \"{2}\")", QuoteFormulaText(addParts[1]), QuoteFormulaText(addParts[0]), QuoteFormulaText(cell.FormattedValue));
                            }
                        }
                    }
                    else if (Int32.TryParse(cell.Value, NumberStyles.Any, _culture, out iVal))
                    {
                        returnValue[r, c] = iVal;
                    }
                    else if (Double.TryParse(cell.Value, NumberStyles.Any, _culture, out dVal))
                    {
                        returnValue[r, c] = dVal;
                    }
                    else if (Boolean.TryParse(cell.Value, out bVal))
                    {
                        returnValue[r, c] = bVal;
                    }
                    else if (cell.Value == null)
                    {
                        returnValue[r, c] = "";

                    }
                    else
                    {
                        returnValue[r, c] = cell.Value;
                    }
                }
            }

            return returnValue;
        }
        /// <summary>
        /// Copies each changed cell's value into an array at Row+1, Col+1. The array must therefore
        /// have lower bounds of 1, as the arrays from Excel's Value2 do, for the length checks
        /// below to keep indices in range. For example, a delta at Row 0, Col 2 goes to
        /// valuesArray[1, 3].
        /// </summary>
        public void UpdateExcelValues(object[,] valuesArray, ixverio.DeltaContent deltas)
        {

            long amTempExcelRows = valuesArray.GetLength(0);
            long amTempExcelCols = valuesArray.GetLength(1);
            List<ixverio.CellRef> cellRefList = deltas.ToList();

            foreach (ixverio.CellRef cr in cellRefList)
            {
                int amRow = cr.Row + 1;
                int amCol = cr.Col + 1;


                // these start at 1 rather than 0 so increment by one for comparison purposes
                if (amRow <= amTempExcelRows && amCol <= amTempExcelCols)
                {
                    valuesArray[amRow, amCol] = cr.Cell.Value;
                }

            }

            return;
        }
        /// <summary>
        /// Writes each changed value into sharedRange at the 1-based offset of its delta. Any null
        /// argument makes this a silent no-op.
        /// </summary>
        public void UpdateExcelValues(Excel.Range sharedRange, Excel.Range readOnlyRange, ixverio.DeltaContent deltas)
        {
            if (sharedRange == null || readOnlyRange == null || deltas == null)
            {
                return;
            }

            Excel.Application app = iPushPullRibbon.CurrentInstance.ExcelApp;

            try
            {
                app.ScreenUpdating = false;
                app.EnableEvents = false;

                List<ixverio.CellRef> cellRefList = deltas.ToList();

                foreach (ixverio.CellRef cr in cellRefList)
                {
                    int amRow = cr.Row + 1;
                    int amCol = cr.Col + 1;

                    Excel.Range affectedCell = sharedRange.Cells[amRow, amCol] as Excel.Range;
                    if (affectedCell != null)
                    {
                        // Intersect returns null when the cell does not overlap readOnlyRange, so
                        // only cells outside the read-only area are overwritten.
                        if (app.Intersect(readOnlyRange, affectedCell) == null) // Do not overwrite formulas
                        {
                            affectedCell.Value2 = cr.Cell.Value;
                        }
                    }
                }
            }
            catch (Exception xc)
            {
                // Only the message is logged. An exception ends the loop, so deltas after the
                // failing one are not written, and the finally block still restores updating and
                // events.
                log.Error(xc.Message);
            }
            finally
            {
                app.ScreenUpdating = true;
                app.EnableEvents = true;
            }
        }

        /// <summary>
        /// Maps an Add-in Express error code to the text Excel shows for it. Any code not listed
        /// gives an empty string.
        /// </summary>
        private string ExcelErrorToString(ADXExcelError excelError)
        {
            string strRet = "";
            switch (excelError)
            {
                case ADXExcelError.adxlErrDIV0:
                    strRet = "#DIV/0!";
                    break;
                case ADXExcelError.adxlErrNA:
                    strRet = "#N/A";
                    break;
                case ADXExcelError.adxlErrName:
                    strRet = "#NAME?";
                    break;
                case ADXExcelError.adxlErrNull:
                    strRet = "#NULL!";
                    break;
                case ADXExcelError.adxlErrNum:
                    strRet = "#NUM!";
                    break;
                case ADXExcelError.adxlErrRef:
                    strRet = "#REF!";
                    break;
                case ADXExcelError.adxlErrValue:
                    strRet = "#VALUE!";
                    break;
            }


            return strRet;
        }
        /// <summary>
        /// Excel string literals escape a quote by doubling it, so say "hi" becomes say ""hi"".
        /// Null is returned as null.
        /// </summary>
        private static string QuoteFormulaText(string text)
        {
            return text == null ? text : text.Replace("\"", "\"\"");
        }
        /// <summary>
        /// Turns an OLE color integer into uppercase RRGGBB hex with no '#', the same form
        /// IPPContentToRange reads back by adding the '#'. For example, OLE 255 gives "FF0000".
        /// </summary>
        private string toIPPColor(int rgb)
        {
            System.Drawing.Color oleColor = ColorTranslator.FromOle(rgb);
            return String.Format("{0:X2}{1:X2}{2:X2}", oleColor.R, oleColor.G, oleColor.B);
        }
    }
}
