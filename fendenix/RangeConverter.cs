/*
 * Turns Excel cell data into Content grids of Cell objects (value, formatted text, hyperlink and
 * styles) and works out DeltaContent changes between a stored Content and a live Range. The two
 * RangeToIPPContent overloads build a full grid, either from a plain value array or through the
 * module's worksheet-function calls against format and style references. The two GetDeltaChanges
 * overloads compare a worksheet Range with an earlier Content. They record only growth in rows or
 * columns and the cells whose values differ. Hyperlinks are found by building a location string
 * for a cell and looking it up in Common.Instance.Links.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.Interop.Excel;
using ixverio;
using AddinExpress.RTD;
using log4net;
using AddinExpress.MSO;

namespace fendenix
{
    internal partial class RangeConverter
    {
        /// <summary>
        /// Static, so every instance shares these dictionaries.
        /// </summary>
        private static Dictionary<int, string> _colorDict;
        private static Dictionary<int, Tuple<string, string>> _bordersDict;

        /// <summary>
        /// Runs both initialisers on every construction, so each new instance fills the shared
        /// static dictionaries again.
        /// </summary>
        public RangeConverter()
        {
            InitialiseColourDictionary();
            InitialiseBorderDictionary();
        }

        /// <summary>
        /// Casts the current XLL module instance so that worksheet functions such as GetCell can be
        /// called during RangeToIPPContent with formats.
        /// </summary>
        private static daltaTra _Module
        {
            get { return (daltaTra)ADXXLLModule.CurrentInstance; }
        }

        /// <summary>
        /// Copies each element of the array into a Cell holding its string value and returns a
        /// Content of the same size, always indexed from zero.
        /// </summary>
        public Content RangeToIPPContent(object[,] valueArray)
        {
            // A null array gives an empty 0 by 0 Content rather than null.
            if (valueArray == null)
            {
                return new Content(0, 0);
            }
            
            string stringValue;

            Content content = null;

            if (valueArray != null)
            {
                // The lower bounds are read because arrays from Excel are often 1-based. For a
                // 3-row array with lower bound 1, r runs 1 to 3 and lands in content rows 0 to 2.
                int rows = valueArray.GetLength(0);
                int rowlsb = valueArray.GetLowerBound(0);

                int cols = valueArray.GetLength(1);
                int collsb = valueArray.GetLowerBound(1);

                content = new Content(rows, cols);
                for (int r = rowlsb; r < rows + rowlsb; r++)
                {
                    for (int c = collsb; c < cols + collsb; c++)
                    {
                        // Empty cells become an empty string, and Excel errors become text through
                        // ExcelErrorToString instead of the error object's default string.
                        if (valueArray[r, c] == null)
                        {
                            stringValue = "";
                        }
                        else if (valueArray[r, c].GetType() == typeof(ADXExcelError))
                        {
                            stringValue = ExcelErrorToString((ADXExcelError)valueArray[r, c]);
                        }
                        else
                        {
                            stringValue = Convert.ToString(valueArray[r, c]);
                        }

                        Cell cell = new Cell {Value = stringValue};
                        content[r - rowlsb, c - collsb] = cell;
                    }
                }
            }
            return content;
        }

        /// <summary>
        /// Builds a delta from only the cells Excel reports as changed. Each such cell gets its raw
        /// Value2 string and its displayed Text, but no link or styles.
        /// </summary>
        public DeltaContent GetDeltaChanges(Content oldContent, Microsoft.Office.Interop.Excel.Range newRange, Microsoft.Office.Interop.Excel.Range changedCells)
        {
            DeltaContent deltaContent = new DeltaContent();

            if (newRange == null)
            {
                return deltaContent;
            }
            
            // Absolute sheet position of the range's top-left cell, used to turn each changed
            // cell's sheet coordinates into offsets within the range.
            int topRow = newRange.Row;
            int leftCol = newRange.Column;

            //resize if necessary...
            long newRowCount = newRange.Rows.Count;
            long newColCount = newRange.Columns.Count;

            long oldRowCount = oldContent.Rows;
            long oldColCount = oldContent.Cols;

            // Only growth is recorded. For example, old 2x2 content and a new 3x2 range give
            // AddRows(2, 1), and no AddCols call is made. A shrinking range adds nothing to the
            // delta.
            long deltaRows = (newRowCount - oldRowCount);
            long deltaCols = (newColCount - oldColCount);
            if (deltaRows > 0)
            {
                deltaContent.AddRows(oldRowCount, deltaRows);
            }
            if (deltaCols > 0)
            {
                deltaContent.AddCols(oldColCount, deltaCols);
            }
                
            // Only the cells reported as changed are compared. Each must lie inside newRange; cells
            // outside oldContent (added by growth) are always sent, and the bounds check comes
            // before the indexer so oldContent is never read out of range.
            foreach (Microsoft.Office.Interop.Excel.Range cell in changedCells.Cells)
            {
                // Example: if newRange starts at row 5 and a changed cell is at row 7, relRow is
                // 2.
                int relRow = cell.Row - topRow;
                int relCol = cell.Column - leftCol;

                // A null Value2 counts as an empty string, so it matches a cell stored as empty in
                // oldContent and is not resent.
                string newValue = "";
                if (cell.Value2 != null)
                {
                    newValue = cell.Value2.ToString();
                }

                if (relRow >= oldRowCount || relCol >= oldColCount || newValue != oldContent[relRow, relCol].Value)
                {
                    CellRef cr = new CellRef {Row=relRow, Col=relCol};
                    cr.Cell = new Cell();
                    cr.Cell.Value = newValue;
                    cr.Cell.FormattedValue = cell.Text.ToString();
                    deltaContent.AddOrUpdate(cr);
                }
            }

            return deltaContent;
        }

        /// <summary>
        /// Compares every cell of newRange with oldContent and adds each new or differing cell,
        /// re-read through ExtractCell, to the delta. Styles are fetched only when populateStyles
        /// is true.
        /// </summary>
        public DeltaContent GetDeltaChanges(Content oldContent, Microsoft.Office.Interop.Excel.Range newRange, bool populateStyles = false)
        {
            DeltaContent deltaContent = new DeltaContent();

            if (newRange == null)
            {
                return deltaContent;
            }

            object[,] valueArray = null;
            try
            {
                //we want the array to be 1-indexed...
                valueArray = newRange.Value2 as object[,];
                // Value2 gives a scalar, not an array, for a single-cell range. Wrapping it in a
                // 1x1 array with lower bounds of 1 lets the loop below use the same r + 1, c + 1
                // indexing for both cases.
                if (valueArray == null)
                {
                    valueArray = (object[,])Array.CreateInstance(typeof(object), new[] { 1, 1 }, new[] { 1, 1 });
                    valueArray[1, 1] = newRange.Value2;
                }
            }
            catch (Exception ex)
            {
                // Any failure reading the range is logged, and an empty delta is returned instead
                // of throwing.
                log.Info("Failed to get values from excel range in PushIfChanged()", ex);
                return deltaContent;
            }

            long newRows = valueArray.GetLength(0);
            long newCols = valueArray.GetLength(1);

            long oldRows = oldContent.Rows;
            long oldCols = oldContent.Cols;

            // As in the other overload, only growth produces AddRows or AddCols, starting at the
            // old count.
            long deltaRows = (newRows - oldRows);
            long deltaCols = (newCols - oldCols);
            if (deltaRows > 0)
            {
                deltaContent.AddRows(oldRows, deltaRows);
            }
            if (deltaCols > 0)
            {
                deltaContent.AddCols(oldCols, deltaCols);
            }

            for (int r = 0; r < newRows; r++)
            {
                for (int c = 0; c < newCols; c++)
                {
                    //get correct value from array...
                    string newValue = "";
                    if (valueArray[r + 1, c + 1] != null)
                    {
                        newValue = valueArray[r + 1, c + 1].ToString();
                    }

                    // The bounds tests come first and short-circuit, so oldContent is indexed only
                    // inside its old size. Cells in new rows or columns are always added.
                    if (r >= oldRows || c >= oldCols || oldContent[r, c].Value != newValue)
                    {
                        CellRef cr = new CellRef {Row=r, Col=c};
                        // The changed cell is read again from the sheet so that its formatted
                        // text, link and, if requested, styles are included, not just the compared
                        // value.
                        cr.Cell = ExtractCell(newRange, r, c, populateStyles);
                        deltaContent.AddOrUpdate(cr);
                    }
                }
            }

            return deltaContent;
        }

        /// <summary>
        /// Reads one cell of sourceRange by zero-based offsets and returns a Cell with its raw
        /// value, display text and any registered hyperlink. Styles are added when populateStyles
        /// is true.
        /// </summary>
        private Cell ExtractCell(Microsoft.Office.Interop.Excel.Range sourceRange, int rowIndex, int colIndex, bool populateStyles = false)
        {
            Link link = null;
            string stringValue = "";
            string formattedValue = "";

            //try and get hyperlink URL, typically set by a HYPERLINK excel formula
            Microsoft.Office.Interop.Excel.Range theCell = sourceRange.Cells[rowIndex + 1, colIndex + 1] as Microsoft.Office.Interop.Excel.Range;
            if (theCell != null)
            {
                if (theCell.Value2 != null)
                {
                    stringValue = theCell.Value2.ToString();
                }
                if (theCell.Text != null)
                {
                    formattedValue = theCell.Text.ToString();
                }

                //set up the hyperlink
                if (!string.IsNullOrEmpty(stringValue))
                {
                    string targetCell = LinkManager.CreateLocationString(theCell);

                    Common.Instance.Links.Get(targetCell, out link);
                }
            }

            Cell cell = new Cell();
            cell.Value = stringValue;
            cell.FormattedValue = formattedValue;
            if (link != null)
            {
                cell.Link.Address = link.URL;
                cell.Link.External = link.External;
            }
            if (populateStyles)
            {
                // The value string is passed along with the cell to GetCellStyles.
                cell.Styles = GetCellStyles(theCell, stringValue);
            }

            return cell;
        }
        
        /// <summary>
        /// Builds a full Content sized by values. When formats is given, each cell's value, display
        /// text, number format and link come from worksheet-function calls on the matching format
        /// cell, and the values array is not read. Styles come from the matching style cell when
        /// styles is given.
        /// </summary>
        public Content RangeToIPPContent(object[,] values, ADXExcelRef formats, ADXExcelRef styles)
        {
            if (values == null)
            {
                return new Content(0, 0);
            }
            else
            {
                ADXExcelRef cellStyle = null;
                ADXExcelRef cellFormat = null;

                Content content = null;

                //the size of content should match the size of values...
                int rows = values.GetLength(0);
                int cols = values.GetLength(1);

                //work out sizes of styles and formats
                int styleRows = 0;
                int styleCols = 0;
                int formatRows = 0;
                int formatCols = 0;

                if (styles != null)
                {
                    // Inclusive size of the referenced block. For example, RowFirst 10 and RowLast
                    // 11 give 2 rows.
                    styleRows = 1 + styles.RowLast - styles.RowFirst;
                    styleCols = 1 + styles.ColumnLast - styles.ColumnFirst;
                }

                if (formats != null)
                {
                    formatRows = 1 + formats.RowLast - formats.RowFirst;
                    formatCols = 1 + formats.ColumnLast - formats.ColumnFirst;
                }

                content = new Content(rows, cols);
                for (int r = 0; r < rows; r++)
                {
                    for (int c = 0; c < cols; c++)
                    {
                        Link link = null;
                        string stringValue = "";
                        string formattedValue = "";

                        //set up format and style for this cell
                        if (formats != null)
                        {
                            //range repeats based on size of formats...
                            cellFormat = new ADXExcelRef(formats.RowFirst + (r % formatRows),
                                                              formats.RowFirst + (r % formatRows),
                                                              formats.ColumnFirst + (c % formatCols),
                                                              formats.ColumnFirst + (c % formatCols),
                                                              formats.SheetId,
                                                              false);
                        }
                        else
                        {
                            cellFormat = null;
                        }

                        if (styles != null)
                        {
                            //range repeats based on size of styles...
                            cellStyle = new ADXExcelRef(styles.RowFirst + (r % styleRows),
                                                             styles.RowFirst + (r % styleRows),
                                                             styles.ColumnFirst + (c % styleCols),
                                                             styles.ColumnFirst + (c % styleCols),
                                                             styles.SheetId,
                                                             false);
                        }
                        else
                        {
                            cellStyle = null;
                        }

                        if (cellFormat != null)
                        {
                            // The value comes from GetCell on the single format cell, not from
                            // values[r, c].
                            object val = _Module.CallWorksheetFunction(ADXExcelWorksheetFunction.GetCell, 5, cellFormat);

                            //set up value for call to iPP API
                            if (val == null)
                            {
                                stringValue = "";
                                formattedValue = "";
                            }
                            else if (val.GetType() == typeof(ADXExcelError))
                            {
                                // For an error, the error text is used as both the value and the
                                // formatted value.
                                stringValue = ExcelErrorToString((ADXExcelError)val);
                                formattedValue = stringValue;
                            }
                            else
                            {
                                stringValue = Convert.ToString(val);
                                // A second GetCell call supplies the display text, made only for
                                // non-error, non-null values.
                                formattedValue = Convert.ToString(_Module.CallWorksheetFunction(ADXExcelWorksheetFunction.GetCell, 53, cellFormat));
                            }

                            //set up hyperlink if we're doing formats...
                            if (!string.IsNullOrEmpty(stringValue))
                            {
                                // The location string is built from the format reference, so links
                                // are found only when formats is supplied.
                                string targetCell = LinkManager.CreateLocationString(cellFormat);

                                Common.Instance.Links.Get(targetCell, out link);
                            }
                        }
                        else if (values[r, c] != null)
                        {
                            // Without formats, the raw array value is used and formattedValue
                            // stays empty.
                            if (values[r, c].GetType() == typeof (ADXExcelError))
                            {
                                stringValue = ExcelErrorToString((ADXExcelError) values[r, c]);
                            }
                            else
                            {
                                stringValue = Convert.ToString(values[r, c]);
                            }
                        }

                        content[r, c] = new Cell();
                        content[r, c].Value = stringValue;
                        content[r, c].FormattedValue = formattedValue;
                        if (link != null)
                        {
                            // A fresh Link object is created before its address and External flag
                            // are copied from the registry entry.
                            content[r, c].Link = new ixverio.Link();
                            content[r, c].Link.Address = link.URL;
                            content[r, c].Link.External = link.External;
                        }
                        if (cellStyle != null)
                        {
                            // The style is read from the tiled style cell and also receives the
                            // cell's value string.
                            content[r, c].Styles = GetCellStyles(cellStyle, stringValue);
                        }

                        if (cellFormat != null)
                        {
                            //push number format into the styles array
                            string numFormat = Convert.ToString(_Module.CallWorksheetFunction(ADXExcelWorksheetFunction.GetCell, 7, cellFormat));
                            // The GetCell result is stored under the "number-format" key in the
                            // cell's Styles, after any styles set just above.
                            content[r, c].Styles.Add("number-format", numFormat);
                        }
                    }
                }

                return content;
            }
        }
    }
}
