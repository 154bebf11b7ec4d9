/*
 * Converts cell formatting between Excel and a string-keyed style map. GetCellStyles reads one
 * cell's properties through GetCell and Cell worksheet function calls on _Module and turns the
 * returned codes into strings using the static tables _colorDict and _bordersDict.
 * InitialiseColourDictionary and InitialiseBorderDictionary fill those tables and must run before
 * any lookup. The result holds CSS-like entries plus side-prefixed border keys such as "lbs",
 * "lbw" and "lbc". ConvertIPPBorderStyle works the other way: it reads those same border keys from
 * an ixverio.Cell and sets one edge of an Excel Range through the StringToExcel helpers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.Interop.Excel;
using AddinExpress.MSO;
using System.IO;
using System.Windows.Forms;
namespace fendenix
{
    partial class RangeConverter
    {
        /// <summary>
        /// Returns a new dictionary on each call. cellValue is used only to choose the general
        /// alignment and the negative-number colour. Every _colorDict or _bordersDict lookup throws
        /// KeyNotFoundException when Excel returns a code the table lacks, that is a colour outside
        /// 0–56 or a border outside 0–13. Each key is added exactly once, so any new entry needs a
        /// distinct key or Dictionary.Add will throw.
        /// </summary>
        private Dictionary<string, string> GetCellStyles(ADXExcelRef currentCell, string cellValue)
        {
            Dictionary<string, string> CellStyles = new Dictionary<string, string>();
            

            // Is the cell content numeric? Neccessary to manage alignment. 
            double numericValue;
            // double.TryParse uses the current culture. For "-5" it sets isNumeric true and
            // numericValue to -5, which feeds both the alignment and the negative-colour test
            // below.
            Boolean isNumeric = double.TryParse(cellValue, out numericValue);

            // Is the cell content logical? Neccesary to manage alignment.
            Boolean boolValue;
            // Boolean.TryParse accepts "True" or "False" in any case, so "FALSE" counts as
            // logical. "1" does not, but it is caught as numeric instead.
            Boolean isLogical = Boolean.TryParse(cellValue, out boolValue);

            // FILL STYLES
            // Get correct background and font colors, using the colordict keys. 
            int background_color_dictkey = Convert.ToInt32(_Module.CallWorksheetFunction(ADXExcelWorksheetFunction.GetCell, new Object[] { 63, currentCell }));
            // Both results are used directly as _colorDict keys. The background key is not
            // adjusted, so a code of 0 gives the background the value "none".
            int color_dictkey = Convert.ToInt32(_Module.CallWorksheetFunction(ADXExcelWorksheetFunction.GetCell, new Object[] { 24, currentCell }));

            // Is the style of negative numbers red? (this has no equivalent in CSS and needs to be managed manually)
            int negred = Convert.ToInt32(_Module.CallWorksheetFunction(ADXExcelWorksheetFunction.Cell, new Object[] { "color", currentCell }));
            // A font colour code of 0 would look up "none". Replacing it with 1 gives the text a
            // real hex value ("000000") instead.
            if (color_dictkey == 0)
            {
                color_dictkey = 1;
            }
            // The override applies only when the text parsed as a number below zero. With negred
            // 1, "-5" switches to key 3, while "5" or "abc" keep the cell's font colour.
            if(negred == 1)
            {
                if(isNumeric && numericValue < 0)
                {
                    color_dictkey = 3;
                }
            }

            // FONT STYLES 
            string fontFamily = Convert.ToString(_Module.CallWorksheetFunction(ADXExcelWorksheetFunction.GetCell, new Object[] { 18, currentCell }));
            // Convert.ToInt32 rounds half to even. A 10.5pt font therefore becomes "10pt" and an
            // 11.5pt font becomes "12pt".
            int cellFontSize = Convert.ToInt32(_Module.CallWorksheetFunction(ADXExcelWorksheetFunction.GetCell, new Object[] { 19, currentCell }));
            Boolean isItalic = Convert.ToBoolean(_Module.CallWorksheetFunction(ADXExcelWorksheetFunction.GetCell, new Object[] { 21, currentCell }));
            Boolean isBold = Convert.ToBoolean(_Module.CallWorksheetFunction(ADXExcelWorksheetFunction.GetCell, new Object[] { 20, currentCell }));

            // GET TEXT ALIGNMENT
            string horizontal_alignment = "";
            // Any code the switch does not list, for example 2 or 5, falls to the default and
            // gives "left".
            int textAlignFunc = Convert.ToInt32(_Module.CallWorksheetFunction(ADXExcelWorksheetFunction.GetCell, new Object[] { 8 , currentCell}));
            switch (textAlignFunc)
            {
                case 1: // default, nums align right, text aligns left, logical and error values are centered.
                    // Under general alignment the text decides the result: "12.5" gives right,
                    // "false" gives center, and "abc" gives left.
                    if (isNumeric)
                    {
                        horizontal_alignment = "right";
                    }
                    else if (isLogical)
                    {
                        horizontal_alignment = "center";
                    }
                    else
                    {
                        horizontal_alignment = "left";
                    }
                    break;
                case 3: // Centered
                case 7: // Centered across selection
                    horizontal_alignment = "center";
                    break;
                case 4: // right
                    horizontal_alignment = "right";
                    break;
                case 6: // justify
                    horizontal_alignment = "justify";
                    break;
                default:
                    horizontal_alignment = "left";
                    break;
            }

            // GET VERTICAL ALIGNMENT
            string vertical_alignment = "";
            // Any value outside 1–4 yields "none".
            int vert_align_int = Convert.ToInt32(_Module.CallWorksheetFunction(ADXExcelWorksheetFunction.GetCell, new Object[] { 50, currentCell }));
            switch (vert_align_int)
            {
                case 1:
                    vertical_alignment = "top";
                    break;
                case 2:
                    vertical_alignment = "middle";
                    break;
                case 3:
                    vertical_alignment = "bottom";
                    break;
                case 4:
                    vertical_alignment = "justify"; // Not technically supported by CSS, but this should roughly render properly
                    break;
                default: // no value is returned by Excel - we just use CSS default
                    vertical_alignment = "none";
                    break;
            }

            // GET CELL WRAP
            Boolean wrap = Convert.ToBoolean(_Module.CallWorksheetFunction(ADXExcelWorksheetFunction.GetCell, new Object[] { 33, currentCell }));

            // GET CELL HEIGHT
            int cell_height = Convert.ToInt32(_Module.CallWorksheetFunction(ADXExcelWorksheetFunction.GetCell, new Object[] { 17, currentCell }));
            // The height is rounded to whole points before conversion. For example, 15pt becomes
            // 20px.
            cell_height = PointsToPixels(cell_height);

            // GET CELL WIDTH
            double cellWidth = Convert.ToDouble((_Module.CallWorksheetFunction(ADXExcelWorksheetFunction.GetCell, new Object[] { 16, currentCell }) as Object[,])[0,0]);
            // GetCell returns the width as a two-dimensional array, and only element [0,0] is
            // read. A zero width stays at 0px. The formula would otherwise give 12 + 7 × (0 − 1) =
            // 5px.
            int cell_width_pixels = 0;
            if (cellWidth != 0)
            {
                cell_width_pixels = ConvertExcelWidthToPx(cellWidth);
            }

            // Get cells border and border colors. Starting with left. 
            int left_border_int = Convert.ToInt32(_Module.CallWorksheetFunction(ADXExcelWorksheetFunction.GetCell, new Object[] { 9, currentCell }));
            int right_border_int = Convert.ToInt32(_Module.CallWorksheetFunction(ADXExcelWorksheetFunction.GetCell, new Object[] { 10, currentCell }));
            int top_border_int = Convert.ToInt32(_Module.CallWorksheetFunction(ADXExcelWorksheetFunction.GetCell, new Object[] { 11, currentCell }));
            int bottom_border_int = Convert.ToInt32(_Module.CallWorksheetFunction(ADXExcelWorksheetFunction.GetCell, new Object[] { 12, currentCell }));

            // The style key is always written, even for code 0 ("none"). The weight and colour
            // keys are written only for non-zero codes, so a side without a border carries "lbs"
            // alone. The colour is always _colorDict[1], whatever border colour the cell has.
            CellStyles.Add("lbs", _bordersDict[left_border_int].Item1); // lbs = left border style
            if(left_border_int != 0)
            {
                CellStyles.Add("lbw", _bordersDict[left_border_int].Item2); // lbw = left border weight
                int defaultDictColour = 01; // border colours
                CellStyles.Add("lbc", _colorDict[defaultDictColour]); // lbc = left border color
            }

            // The right ("r"), top ("t") and bottom ("b") sides repeat the left pattern. Their
            // prefixes are the ones StringToExcelBorderSide maps back to edges.
            CellStyles.Add("rbs", _bordersDict[right_border_int].Item1);
            if(right_border_int != 0)
            {
                CellStyles.Add("rbw", _bordersDict[right_border_int].Item2);
                int defaultDictColour = 01; // border colours
                CellStyles.Add("rbc", _colorDict[defaultDictColour]);
            }

            CellStyles.Add("tbs", _bordersDict[top_border_int].Item1);
            if(top_border_int != 0)
            {
                CellStyles.Add("tbw", _bordersDict[top_border_int].Item2);
                int defaultDictColour = 01; // border colours
                CellStyles.Add("tbc", _colorDict[defaultDictColour]);
            }

            CellStyles.Add("bbs", _bordersDict[bottom_border_int].Item1);
            if(bottom_border_int != 0)
            {
                CellStyles.Add("bbw", _bordersDict[bottom_border_int].Item2);
                int defaultDictColour = 01; // border colours
                CellStyles.Add("bbc", _colorDict[defaultDictColour]);
            }

            // FILL OPTIONS
            CellStyles.Add("background-color", _colorDict[background_color_dictkey]);
            // This uses the key as adjusted above, where 0 became 1 and a negative number with
            // negred set became 3.
            CellStyles.Add("color", _colorDict[color_dictkey]);

            // FONT OPTIONS
            CellStyles.Add("font-family", fontFamily);
            CellStyles.Add("font-size", cellFontSize.ToString()+"pt");
            if (isItalic)
            {
                CellStyles.Add("font-style", "italic");
            }
            else
            {
                CellStyles.Add("font-style", "normal");
            }
            if (isBold)
            {
                CellStyles.Add("font-weight", "bold");
            }
            else
            {
                CellStyles.Add("font-weight", "normal");
            }

            // TEXT ALIGN OPTIONS
            CellStyles.Add("text-align", horizontal_alignment);
            CellStyles.Add("vertical-align", vertical_alignment);

            // WRAP OPTIONS
            if(wrap)
            {
                // The wrap flag is stored under "text-wrap" as either "wrap" or "normal".
                CellStyles.Add("text-wrap", "wrap");
            }
            else
            {
                CellStyles.Add("text-wrap", "normal");
            }

            // WIDTH AND HEIGHT
            CellStyles.Add("width", cell_width_pixels.ToString()+"px");
            // Both values are whole-pixel strings, such as "64px" for a width of 8.43 and "20px"
            // for a 15pt height.
            CellStyles.Add("height", cell_height.ToString()+"px");

            // Return style dictionary
            return CellStyles;
        }

        /// <summary>
        /// Applies one side of a border from newCellData.Styles to destCell. side must be "l", "r",
        /// "t" or "b" so the keys match those GetCellStyles writes. If the "bs" key is missing, or
        /// its value maps to xlLineStyleNone (including "none" and any unknown name), the edge is
        /// left untouched. An existing border is not cleared in that case.
        /// </summary>
        private void ConvertIPPBorderStyle(string side, ixverio.Cell newCellData, Range destCell)
        {
            if (newCellData.Styles.TryGetValue((side + "bs"), out string borderStyle))
            {
                // check if border style is defined and not none (if it is we don't need to worry about the other bits)
                if (StringToExcelLineStyle(borderStyle) != XlLineStyle.xlLineStyleNone)
                {
                    // Try convert these to excel specifics
                    if (newCellData.Styles.TryGetValue((side + "bw"), out string borderWeight))
                    {

                        // The weight string goes through StringToExcelBorderWeight, so an unknown
                        // weight still becomes xlThin.
                        destCell.Borders[StringToExcelBorderSide(side)].LineStyle = StringToExcelLineStyle(borderStyle);
                        destCell.Borders[StringToExcelBorderSide(side)].Weight = StringToExcelBorderWeight(borderWeight);
                    }
                    else
                    {
                        // With no weight key present, such as a side written without "bw", the
                        // line style is set and the weight defaults to thin.
                        destCell.Borders[StringToExcelBorderSide(side)].LineStyle = StringToExcelLineStyle(borderStyle);
                        destCell.Borders[StringToExcelBorderSide(side)].Weight = XlBorderWeight.xlThin;
                    }
                    // The colour must be a hex string without "#", since one is prepended here.
                    // "000000" becomes "#000000" and then OLE colour 0. A value FromHtml cannot
                    // parse, such as "none", throws inside the try. That error is swallowed, so
                    // the edge keeps its previous colour.
                    if (newCellData.Styles.TryGetValue((side + "bc"), out string borderColor))
                    {
                        // try convert the colour from "000000" or some such into an OLE colour number
                        try
                        {
                            destCell.Borders[StringToExcelBorderSide(side)].Color = System.Drawing.ColorTranslator.ToOle(System.Drawing.ColorTranslator.FromHtml("#" + borderColor));
                        }
                        catch { }
                    }
                    else
                    {
                        // A missing colour key resets the edge to Excel's automatic colour, so no
                        // colour left from an earlier border survives.
                        destCell.Borders[StringToExcelBorderSide(side)].ColorIndex = XlColorIndex.xlColorIndexAutomatic;
                    }
                }

            }
        }

        /// <summary>
        /// Any side other than the four letters falls back to the left edge, so a wrong prefix
        /// writes to the left border.
        /// </summary>
        private XlBordersIndex StringToExcelBorderSide(string side)
        {
            switch (side)
            {
                case "l":
                    return XlBordersIndex.xlEdgeLeft;
                case "r":
                    return XlBordersIndex.xlEdgeRight;
                case "t":
                    return XlBordersIndex.xlEdgeTop;
                case "b":
                    return XlBordersIndex.xlEdgeBottom;
            }
            return XlBordersIndex.xlEdgeLeft;
        }

        /// <summary>
        /// Accepts the seven names that ExcelLineStyleToString produces. Every other string,
        /// including "none" and null, returns xlLineStyleNone, which ConvertIPPBorderStyle treats
        /// as "leave the edge alone".
        /// </summary>
        private XlLineStyle StringToExcelLineStyle(string style)
        {
            switch (style)
            {
                case "solid":
                    return XlLineStyle.xlContinuous;
                case "dot":
                    return XlLineStyle.xlDot;
                case "dash":
                    return XlLineStyle.xlDash;
                case "dashdot":
                    return XlLineStyle.xlDashDot;
                case "dashdotdot":
                    return XlLineStyle.xlDashDotDot;
                case "slantdashdot":
                    return XlLineStyle.xlSlantDashDot;
                case "double":
                    return XlLineStyle.xlDouble;
            }
            return XlLineStyle.xlLineStyleNone;
        }

        /// <summary>
        /// Unknown names return xlThin. This includes the "none" that ExcelBorderWeightToString
        /// gives for weights it does not list.
        /// </summary>
        private XlBorderWeight StringToExcelBorderWeight(string weight)
        {
            switch (weight)
            {
                case "hairline":
                    return XlBorderWeight.xlHairline;
                case "thin":
                    return XlBorderWeight.xlThin;
                case "medium":
                    return XlBorderWeight.xlMedium;
                case "thick":
                    return XlBorderWeight.xlThick;
            }
            return XlBorderWeight.xlThin;
        }

        /// <summary>
        /// Convert.ToInt32 rounds to the nearest integer. For 8.43 the result is 12 + 7 × 7.43 =
        /// 64.01, giving 64. A width of 1 gives 12.
        /// </summary>
        internal int ConvertExcelWidthToPx(double excelWidth)
        {
            return Convert.ToInt32(12.0 + (7.0 * (excelWidth - 1.0)));
        }

        /// <summary>
        /// Integer division truncates toward zero. 64px gives 1 + 52 / 7 = 8, so a width of 8.43
        /// converted to pixels and back returns 8. 11px gives 1 + (−1 / 7) = 1, and 5px gives 0.
        /// </summary>
        internal int ConvertPxToExcelWidth(int px)
        {
            return 1 + ((px - 12) / 7);
        }

        /// <summary>
        /// Multiplying before dividing keeps precision in integer arithmetic. 15pt gives 20px, and
        /// 13pt gives 1248 / 72 = 17px after truncation.
        /// </summary>
        internal int PointsToPixels(int points)
        {
            return (points * 96 / 72);
        }
        /// <summary>
        /// Truncates like PointsToPixels. 17px gives 1224 / 96 = 12pt, so 13pt converted to pixels
        /// and back comes out as 12pt.
        /// </summary>
        internal int PixelsToPoints(int pixels)
        {
            return (pixels * 72 / 96);
        }

        private XlLineStyle ConvertToExcelBorderStyle(string style)
        {
            return XlLineStyle.xlLineStyleNone;
        }

        /// <summary>
        /// Returns the same names that StringToExcelLineStyle accepts, so the listed styles
        /// round-trip. Any other style returns "none".
        /// </summary>
        private string ExcelLineStyleToString(XlLineStyle style)
        {
            switch (style)
            {
                case XlLineStyle.xlContinuous:
                    return "solid";
                case XlLineStyle.xlLineStyleNone:
                    return "none";
                case XlLineStyle.xlDot:
                    return "dot";
                case XlLineStyle.xlDash:
                    return "dash";
                case XlLineStyle.xlDashDot:
                    return "dashdot";
                case XlLineStyle.xlDashDotDot:
                    return "dashdotdot";
                case XlLineStyle.xlSlantDashDot:
                    return "slantdashdot";
                case XlLineStyle.xlDouble:
                    return "double";


            }
            return "none";
        }
        /// <summary>
        /// Any weight not listed returns "none". StringToExcelBorderWeight maps that back to thin,
        /// not to no border.
        /// </summary>
        private string ExcelBorderWeightToString(XlBorderWeight weight)
        {
            switch (weight)
            {
                case XlBorderWeight.xlHairline:
                    return "hairline";
                case XlBorderWeight.xlThin:
                    return "thin";
                case XlBorderWeight.xlMedium:
                    return "medium";
                case XlBorderWeight.xlThick:
                    return "thick";

            }
            return "none";
        }

        /// <summary>
        /// Replaces _colorDict entirely and must run before GetCellStyles. Keys run from 0 to 56,
        /// with 0 holding "none". The other values are six-digit hex strings without "#", which is
        /// the form ConvertIPPBorderStyle prefixes before parsing.
        /// </summary>
        private static void InitialiseColourDictionary()
        {
            // DICTIONARY KEY IS EXCEL BUILTIN FORMAT CODE FROM CELL FORMAT DIALOG BOX, AS RETURNED BY THE WORKSHEET function
            // DICTIONARY VALUES CAN BE ANY FUNCTION THAT RETURNS A BUILTIN COLOR FORMAT CODE (E.G: CELL, RANGE FORMAT)
            _colorDict = new Dictionary<int, string>()
            {   { 00,  "none"},
                { 01,  "000000" },              { 02,  "FFFFFF" },              { 03,  "FF0000" },              { 04,  "00FF00" },              
                { 05,  "0000FF" },              { 06,  "FFFF00" },              { 07,  "FF00FF" },              { 08,  "00FFFF" },              
                { 09,  "800000" },              { 10, "008000" },               { 11, "000080" },               { 12, "808000" },              
                { 13, "800080" },               { 14, "008080" },               { 15, "C0C0C0" },               { 16, "808080" },              
                { 17, "9999FF" },               { 18, "993366" },               { 19, "FFFFCC" },               { 20, "CCFFFF" },              
                { 21, "660066" },               { 22, "FF8080" },               { 23, "0066CC" },               { 24, "CCCCFF" },              
                { 25, "000080" },               { 26, "FF00FF" },               { 27, "FFFF00" },               { 28, "00FFFF" },              
                { 29, "800080" },               { 30, "800000" },               { 31, "008080" },               { 32, "0000FF" },              
                { 33, "00CCFF" },               { 34, "CCFFFF" },               { 35, "CCFFCC" },               { 36, "FFFF99" },              
                { 37, "99CCFF" },               { 38, "FF99CC" },               { 39, "CC99FF" },               { 40, "FFCC99" },              
                { 41, "3366FF" },               { 42, "33CCCC" },               { 43, "99CC00" },               { 44, "FFCC00" },              
                { 45, "FF9900" },               { 46, "FF6600" },               { 47, "666699" },               { 48, "969696" },              
                { 49, "003366" },               { 50, "339966" },               { 51, "003300" },               { 52, "333300" },              
                { 53, "993300" },               { 54, "993366" },               { 55, "333399" },               { 56, "333333" }
            };

        }

        /// <summary>
        /// Replaces _bordersDict and must run before GetCellStyles. Item1 is a line-style name that
        /// StringToExcelLineStyle accepts, and Item2 is a weight name that
        /// StringToExcelBorderWeight accepts. Code 0 uses style "none", so GetCellStyles writes no
        /// weight or colour for it, and ConvertIPPBorderStyle leaves that edge unchanged. Codes
        /// above 13 are absent, and looking one up throws.
        /// </summary>
        private static void InitialiseBorderDictionary()
        {
            // DICTIONARY KEY IS EXCEL BUILTIN BORDER OPTION CODE FROM THE CELL FORMAT DIALOG BOX, AS RETURNED BY THE WORKSHEET function
            // DICTIONARY VALUE IS A TUPLE WITH BORDERSTYLE AND BORDERWEIGHT. EACH MUST BE LOGICALLY MAPPABLE TO IPP.

            // Some border options have no direct CSS equivalents. Here are the full CSS options:
            //none
            //solid
            //double
            //groove
            //ridge
            //inset
            //outset
            // Fun fact. thin is 1px, medium is 3px and thick is 5px. 

            _bordersDict = new Dictionary<int, Tuple<string, string>>() { 
                {0, Tuple.Create("none","thin")},
                {1, Tuple.Create("solid", "thin")},
                {2, Tuple.Create("solid", "medium")},
                {3, Tuple.Create("dash", "thin")},
                {4, Tuple.Create("dot", "thin")},
                {5, Tuple.Create("solid", "thick")},
                {6, Tuple.Create("double", "thick")},
                {7, Tuple.Create("solid", "hairline")},
                {8, Tuple.Create("dash", "medium")},
                {9, Tuple.Create("dashdot", "thin" )},
                {10, Tuple.Create("dashdot", "medium")},
                {11, Tuple.Create("dashdotdot", "thin")},
                {12, Tuple.Create("dashdotdot", "medium")},
                {13, Tuple.Create("slantdashdot", "medium")},
                
            };

        }
    }
}
