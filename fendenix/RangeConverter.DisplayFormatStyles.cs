/*
 * Builds a style description for a single Excel cell from its DisplayFormat, the formatting Excel
 * actually renders. GetCellStyles reads fill, font, alignment, size, number format, wrap and the
 * four edge borders, and returns them as string pairs. Most keys are CSS-like names; the borders
 * use short keys such as lbs, lbw and lbc. Colors, pixel sizes and border text come from
 * toIPPColor, PointsToPixels, ExcelLineStyleToString and ExcelBorderWeightToString.
 */
namespace fendenix
{
    using Microsoft.Office.Interop.Excel;
    using System;
    using System.Collections.Generic;

    partial class RangeConverter
    {
        /// <summary>
        /// The cell text is passed in separately from the cell because it is used only to choose
        /// the alignment when Excel's horizontal alignment is General. Each key is added exactly
        /// once, so the Add calls never meet a duplicate key.
        /// </summary>
        private Dictionary<string, string> GetCellStyles(Microsoft.Office.Interop.Excel.Range currentCell, string cellValue)
        {
            Dictionary<string, string> myRes = new Dictionary<string, string>();

            double val;
            // Parsing uses the current culture, so whether text such as "1,5" counts as a number
            // depends on the machine's locale settings.
            bool isNum = Double.TryParse(cellValue, out val);
            bool boolValue;
            bool isBool = Boolean.TryParse(cellValue, out boolValue);
            
            // DisplayFormat is read rather than the cell's own formatting so that conditionally
            // applied colors and fonts are included.
            DisplayFormat df = currentCell.DisplayFormat;
            String backColor = toIPPColor(Convert.ToInt32(df.Interior.Color));

            //Font
            Font font1 = df.Font;
            String fontFamily = font1.Name.ToString();
            int fontColor = 0;
            // If a font property cannot be converted, the conversion throws and the preset default
            // is kept: color 0, size 11, not italic, not bold.
            try
            {
                fontColor = Convert.ToInt32(font1.Color);
            }
            catch (Exception)
            {
            }
            String fontColorFinal = toIPPColor(fontColor);
            int fontSize = 11;
            try
            {
                // Convert.ToInt32 rounds a fractional size half to even, so 10.5 points becomes 10
                // and 11.5 becomes 12.
                fontSize = Convert.ToInt32(font1.Size);
            }
            catch (Exception)
            {
            }
            bool isItalic = false;
            try
            {
                isItalic = Convert.ToBoolean(font1.Italic);
            }
            catch (Exception)
            {
            }
            bool isBold = false;


            try
            {
                isBold = Convert.ToBoolean(font1.Bold);
            }
            catch (Exception)
            {
            }

            //Text align
            string textAlign = "";
            switch ((XlHAlign)df.HorizontalAlignment)
            {
                case XlHAlign.xlHAlignRight:
                    textAlign = "right";
                    break;
                case XlHAlign.xlHAlignCenter:
                    textAlign = "center";
                    break;
                case XlHAlign.xlHAlignJustify:
                    textAlign = "justify";
                    break;
                // General alignment copies Excel's own behaviour for the value type. For example,
                // "3.5" aligns right, "TRUE" or "false" centres (Boolean.TryParse ignores case),
                // and "abc" aligns left. A number is tested first, so any text that parses as a
                // double is right-aligned.
                case XlHAlign.xlHAlignGeneral:
                    if (isNum)
                    {
                        textAlign = "right";
                    }
                    else
                    {
                        if (isBool)
                        {
                            textAlign = "center";
                        }
                        else
                        {
                            textAlign = "left";
                        }
                    }
                    break;
                // Left, fill, distributed and any other alignment not listed all become "left".
                default:
                    textAlign = "left";
                    break;
            }

            //Vertical align
            string vertAlign = "";
            switch ((XlVAlign)df.VerticalAlignment)
            {
                case XlVAlign.xlVAlignTop:
                    vertAlign = "top";
                    break;
                case XlVAlign.xlVAlignCenter:
                    vertAlign = "middle";
                    break;
                case XlVAlign.xlVAlignBottom:
                    vertAlign = "bottom";
                    break;
                case XlVAlign.xlVAlignJustify:
                    vertAlign = "justify";
                    break;
                // Vertical alignments not listed here, such as distributed, are reported as
                // "none".
                default:
                    vertAlign = "none";
                    break;
            }

            // Points are rounded to a whole number before PointsToPixels is called. A width of
            // 48.75 points is passed as 49.
            int w = PointsToPixels(Convert.ToInt32(currentCell.Width));
            int he = PointsToPixels(Convert.ToInt32(currentCell.Height));
            // The as-cast gives null when NumberFormat is not a string, and that null is stored as
            // the value of "number-format".
            string cellFormat = df.NumberFormat as string;
            bool wt = (bool)df.WrapText;

            //add to result collection
            myRes.Add("background-color", backColor);
            myRes.Add("color", fontColorFinal);
            myRes.Add("font-family", fontFamily);
            // Size is written in points, for example "11pt", while width and height below are
            // written in pixels.
            myRes.Add("font-size", fontSize.ToString() + "pt");
            if (isItalic)
            {
                myRes.Add("font-style", "italic");
            }
            else
            {
                myRes.Add("font-style","normal");
            }
            if (isBold)
            {
                myRes.Add("font-weight", "bold");
            }
            else
            {
                myRes.Add("font-weight", "normal");
            }

            if (wt) 
            {
                myRes.Add("text-wrap", "wrap");
            }
            else
            {
                myRes.Add("text-wrap", "normal");
            }
            myRes.Add("text-align", textAlign);
            myRes.Add("vertical-align", vertAlign);
            myRes.Add("width", w.ToString() + "px");
            myRes.Add("height", he.ToString() + "px");
            myRes.Add("number-format", cellFormat);
            
            // Each edge produces three keys: style (lbs, rbs, tbs, bbs), weight (lbw…) and color
            // (lbc…). The prefixes are l, r, t and b for left, right, top and bottom.
            Borders borders = df.Borders;
            Border lb= borders[XlBordersIndex.xlEdgeLeft];
            XlLineStyle lbs = (XlLineStyle)lb.LineStyle;
            myRes.Add("lbs", ExcelLineStyleToString(lbs));
            // Weight and color are read only when the edge has a line. Otherwise both keys are set
            // to "none", so every edge always has all three keys.
            if (lbs != XlLineStyle.xlLineStyleNone)
            {
                myRes.Add("lbw", ExcelBorderWeightToString((XlBorderWeight)lb.Weight));
                myRes.Add("lbc", toIPPColor(Convert.ToInt32(lb.Color)));
            }
            else
            {
                myRes.Add("lbw", "none");
                myRes.Add("lbc", "none");
            }

            Border rb = borders[XlBordersIndex.xlEdgeRight];
            XlLineStyle rbs = (XlLineStyle)rb.LineStyle;
            myRes.Add("rbs", ExcelLineStyleToString(rbs));
            if (rbs != XlLineStyle.xlLineStyleNone)
            {
                myRes.Add("rbw", ExcelBorderWeightToString((XlBorderWeight)rb.Weight));
                myRes.Add("rbc", toIPPColor(Convert.ToInt32(rb.Color)));
            }
            else
            {
                myRes.Add("rbw", "none");
                myRes.Add("rbc", "none");
            }

            Border tb = borders[XlBordersIndex.xlEdgeTop];
            XlLineStyle tbs = (XlLineStyle)tb.LineStyle;
            myRes.Add("tbs", ExcelLineStyleToString(tbs));
            if (tbs != XlLineStyle.xlLineStyleNone)
            {
                myRes.Add("tbw", ExcelBorderWeightToString((XlBorderWeight)tb.Weight));
                myRes.Add("tbc", toIPPColor(Convert.ToInt32(tb.Color)));
            }
            else
            {
                myRes.Add("tbw", "none");
                myRes.Add("tbc", "none");
            }

            Border bb = borders[XlBordersIndex.xlEdgeBottom];
            XlLineStyle bbs = (XlLineStyle)bb.LineStyle;
            myRes.Add("bbs", ExcelLineStyleToString(bbs));
            if (bbs != XlLineStyle.xlLineStyleNone)
            {
                myRes.Add("bbw", ExcelBorderWeightToString((XlBorderWeight)bb.Weight));
                myRes.Add("bbc", toIPPColor(Convert.ToInt32(bb.Color)));
            }
            else
            {
                myRes.Add("bbw", "none");
                myRes.Add("bbc", "none");
            }
            
            // The returned dictionary always holds the same 24 keys, whatever the cell contains.
            return myRes;
        }
    }
}
