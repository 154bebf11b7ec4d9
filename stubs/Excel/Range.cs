// Stand-in for Excel's Range and its formats (Microsoft.Office.Interop.Excel): cells with values,
// formulas, array formulas, number formats, fonts, fills, borders and alignment, all in memory.
// Only the members the add-in calls; written from its calls, not Excel's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Microsoft.Office.Interop.Excel
{
    /// <summary>A block of cells, 1-based and inclusive.</summary>
    public class Rect
    {
        public const int MaxRow = 1048576, MaxCol = 16384;
        public readonly int R1, C1, R2, C2;
        public Rect(int r1, int c1, int r2, int c2) { R1 = Math.Min(r1, r2); C1 = Math.Min(c1, c2); R2 = Math.Max(r1, r2); C2 = Math.Max(c1, c2); }
        public int Rows => R2 - R1 + 1;
        public int Cols => C2 - C1 + 1;
        public bool Contains(int r, int c) => r >= R1 && r <= R2 && c >= C1 && c <= C2;
        public static Rect Span(Rect a, Rect b) => new Rect(Math.Min(a.R1, b.R1), Math.Min(a.C1, b.C1), Math.Max(a.R2, b.R2), Math.Max(a.C2, b.C2));
        public Rect Intersect(Rect o)
        {
            int r1 = Math.Max(R1, o.R1), c1 = Math.Max(C1, o.C1), r2 = Math.Min(R2, o.R2), c2 = Math.Min(C2, o.C2);
            return r1 > r2 || c1 > c2 ? null : new Rect(r1, c1, r2, c2);
        }
        public override bool Equals(object o) => o is Rect x && x.R1 == R1 && x.C1 == C1 && x.R2 == R2 && x.C2 == C2;
        public override int GetHashCode() => (R1 * 31 + C1) * 31 + R2 * 7 + C2;
    }

    /// <summary>One cell's content and formats. Colours are OLE colour numbers; a null fill is no fill.</summary>
    internal class XCell
    {
        public object Value;
        public string Formula;
        public Rect Array;                 // set on every cell of an array formula
        public bool Dirty;                 // to be calculated at the next recalculation
        public List<Range> Refs;           // the references the formula read when last calculated (top left of an array)
        public string NumberFormat = "General";
        public string FontName = "Calibri";
        public double FontSize = 11;
        public bool Bold, Italic, Wrap;
        public int FontColor;
        public int? Fill;
        public XlHAlign HAlign = XlHAlign.xlHAlignGeneral;
        public XlVAlign VAlign = XlVAlign.xlVAlignBottom;
        public XBorder[] Borders = { new XBorder(), new XBorder(), new XBorder(), new XBorder() };
        public bool IsEmpty => Value == null && Formula == null;
    }

    internal class XBorder
    {
        public XlLineStyle LineStyle = XlLineStyle.xlLineStyleNone;
        public XlBorderWeight Weight = XlBorderWeight.xlThin;
        public int Color;
    }

    public class Range : IEnumerable
    {
        internal readonly List<Rect> Rects;
        readonly int _countMode; // 0 cells, 1 rows, 2 columns

        internal Range(Worksheet ws, List<Rect> rects, int countMode = 0) { Worksheet = ws; Rects = rects; _countMode = countMode; }

        public Worksheet Worksheet { get; }
        public dynamic Parent => Worksheet;
        public Application Application => Worksheet.Application;
        Rect First => Rects[0];
        internal XCell Cell(bool create = false) => Worksheet.Get(First.R1, First.C1, create);
        IEnumerable<(int r, int c)> Positions() => Rects.SelectMany(x => Enumerable.Range(x.R1, x.Rows).SelectMany(r => Enumerable.Range(x.C1, x.Cols).Select(c => (r, c))));
        IEnumerable<XCell> Each() => Positions().Select(p => Worksheet.Get(p.r, p.c, true));
        Range At(int r, int c) => new Range(Worksheet, new List<Rect> { new Rect(r, c, r, c) });

        public int Row => First.R1;
        public int Column => First.C1;
        public int Count => _countMode == 1 ? Rects.Sum(x => x.Rows) : _countMode == 2 ? Rects.Sum(x => x.Cols) : Rects.Sum(x => x.Rows * x.Cols);
        public Range Cells => new Range(Worksheet, Rects);
        public Range Rows => new Range(Worksheet, Rects, 1);
        public Range Columns => new Range(Worksheet, Rects, 2);
        public Areas Areas => new Areas(this);
        public IEnumerator GetEnumerator() => (_countMode == 1 ? Enumerable.Range(First.R1, First.Rows).Select(r => new Range(Worksheet, new List<Rect> { new Rect(r, First.C1, r, First.C2) }))
            : _countMode == 2 ? Enumerable.Range(First.C1, First.Cols).Select(c => new Range(Worksheet, new List<Rect> { new Rect(First.R1, c, First.R2, c) }))
            : Positions().Select(p => At(p.r, p.c))).ToList().GetEnumerator();

        /// <summary>[row, column] relative to the top left (1-based, may lie outside); [n] counts the cells row by row.</summary>
        public Range this[object RowIndex, object ColumnIndex = null]
        {
            get
            {
                int i = Convert.ToInt32(RowIndex);
                if (ColumnIndex != null && !(ColumnIndex is Missing)) return At(First.R1 + i - 1, First.C1 + Convert.ToInt32(ColumnIndex) - 1);
                if (_countMode == 1) return new Range(Worksheet, new List<Rect> { new Rect(First.R1 + i - 1, First.C1, First.R1 + i - 1, First.C2) });
                if (_countMode == 2) return new Range(Worksheet, new List<Rect> { new Rect(First.R1, First.C1 + i - 1, First.R2, First.C1 + i - 1) });
                return At(First.R1 + (i - 1) / First.Cols, First.C1 + (i - 1) % First.Cols);
            }
        }

        public Range get_Resize(object RowSize = null, object ColumnSize = null) => new Range(Worksheet, new List<Rect> { new Rect(First.R1, First.C1,
            First.R1 + (RowSize is int || RowSize is double ? Convert.ToInt32(RowSize) : First.Rows) - 1, First.C1 + (ColumnSize is int || ColumnSize is double ? Convert.ToInt32(ColumnSize) : First.Cols) - 1) });
        public Range get_Offset(object RowOffset = null, object ColumnOffset = null)
        {
            int dr = RowOffset is int || RowOffset is double ? Convert.ToInt32(RowOffset) : 0, dc = ColumnOffset is int || ColumnOffset is double ? Convert.ToInt32(ColumnOffset) : 0;
            return new Range(Worksheet, Rects.Select(x => new Rect(x.R1 + dr, x.C1 + dc, x.R2 + dr, x.C2 + dc)).ToList());
        }

        /// <summary>
        /// With External set, Excel quotes the book and sheet part only when a name needs it, as in
        /// [Book1]Sheet1!$A$1, while this stub always wraps that part in single quotes.
        /// </summary>
        public string get_Address(object RowAbsolute = null, object ColumnAbsolute = null, XlReferenceStyle ReferenceStyle = XlReferenceStyle.xlA1, object External = null, object RelativeTo = null)
        {
            string a = string.Join(",", Rects.Select(x => Refs.Format(x, !(RowAbsolute is bool ra) || ra, !(ColumnAbsolute is bool ca) || ca, ReferenceStyle)));
            return External is bool e && e ? $"'[{Worksheet.Parent.Name}]{Worksheet.Name}'!{a}" : a;
        }
        public AddressIndexer Address => new AddressIndexer(this);

        public void Select() => Application.Select(this);
        /// <summary>
        /// In Excel, activating a cell inside the current selection only moves the active cell and
        /// keeps the selection, while here Activate always replaces the selection with this range.
        /// </summary>
        public void Activate() => Select();

        // ---------------------------------------------------------------- values and formulas

        /// <summary>One cell: its value; several: a 1-based object[rows, columns] of the first area.</summary>
        public dynamic Value2
        {
            get
            {
                if (First.Rows == 1 && First.Cols == 1) return CellValue(First.R1, First.C1);
                var a = (object[,])System.Array.CreateInstance(typeof(object), new[] { First.Rows, First.Cols }, new[] { 1, 1 });
                for (int r = 0; r < First.Rows; r++)
                    for (int c = 0; c < First.Cols; c++) a[r + 1, c + 1] = CellValue(First.R1 + r, First.C1 + c);
                return a;
            }
            set => SetValues(value, false);
        }
        /// <summary>
        /// Excel's Value gives dates as DateTime and currency as decimal while Value2 gives plain
        /// doubles, but here both return the same stored value.
        /// </summary>
        public dynamic Value { get => Value2; set => SetValues(value, false); }

        internal object CellValue(int r, int c)
        {
            var cell = Worksheet.Get(r, c, false);
            if (cell == null) return null;
            Calc.EnsureCalculated(Worksheet, r, c, cell);
            return cell.Value;
        }

        /// <summary>A string starting with "=" becomes a formula; other text is read as a number or TRUE/FALSE where it can be.</summary>
        void SetValues(object value, bool asFormula)
        {
            // Excel fills the cells of the range that lie beyond a smaller array with #N/A, but
            // here those cells keep whatever they held.
            if (value is object[,] arr)
            {
                int lr = arr.GetLowerBound(0), lc = arr.GetLowerBound(1);
                for (int r = 0; r < First.Rows && r < arr.GetLength(0); r++)
                    for (int c = 0; c < First.Cols && c < arr.GetLength(1); c++) SetCell(First.R1 + r, First.C1 + c, arr[lr + r, lc + c], asFormula);
            }
            else foreach (var p in Positions()) SetCell(p.r, p.c, value, asFormula);
            Worksheet.Parent.Saved = false;
            Application.Changed(this);
        }

        void SetCell(int r, int c, object value, bool asFormula)
        {
            var cell = Worksheet.Get(r, c, true);
            if (cell.Array != null) ClearArray(cell.Array);
            cell.Formula = null;
            if (value is string s && s.StartsWith("=") && s.Length > 1)
            {
                cell.Formula = s;
                Calc.EvaluateCell(Worksheet, r, c, cell);
            }
            else cell.Value = value is string t ? Calc.ParseTyped(t) : value is int || value is float || value is long || value is decimal ? Convert.ToDouble(value) : value;
        }

        void ClearArray(Rect a)
        {
            for (int r = a.R1; r <= a.R2; r++)
                for (int c = a.C1; c <= a.C2; c++)
                {
                    var x = Worksheet.Get(r, c, false);
                    if (x != null) { x.Array = null; x.Formula = null; }
                }
        }

        public dynamic Formula
        {
            get
            {
                var cell = Cell();
                // For a block of several cells Excel returns a 2-D array of formulas, but here
                // only the first cell's formula or value text is returned.
                return cell?.Array != null ? "=" + cell.Formula.TrimStart('=') : cell?.Formula ?? Calc.ToText(cell?.Value);
            }
            set => SetValues(value, true);
        }

        /// <summary>One array formula over the whole first area; its result fills the area.</summary>
        public dynamic FormulaArray
        {
            get => Cell()?.Array != null ? Cell().Formula : null;
            set
            {
                foreach (var p in Positions())
                {
                    var x = Worksheet.Get(p.r, p.c, true);
                    if (x.Array != null) ClearArray(x.Array);
                }
                foreach (var x in Each()) { x.Formula = (string)value; x.Array = First; x.Value = null; }
                Calc.EvaluateCell(Worksheet, First.R1, First.C1, Cell());
                Worksheet.Parent.Saved = false;
                Application.Changed(this);
            }
        }

        public dynamic HasArray
        {
            get
            {
                var all = Positions().Select(p => Worksheet.Get(p.r, p.c, false)?.Array != null).Distinct().ToList();
                return all.Count == 1 ? (object)all[0] : null;
            }
        }

        /// <summary>
        /// Excel reports a cell outside any array as a COMException, while this stub throws an
        /// InvalidOperationException.
        /// </summary>
        public Range CurrentArray => Cell()?.Array == null ? throw new InvalidOperationException("Not part of an array") : new Range(Worksheet, new List<Rect> { Cell().Array });

        /// <summary>The displayed text of the first cell, in its number format.</summary>
        public dynamic Text => Calc.Format(CellValue(First.R1, First.C1), Cell()?.NumberFormat ?? "General");

        public dynamic NumberFormat
        {
            get => Cell()?.NumberFormat ?? "General";
            set { foreach (var x in Each()) x.NumberFormat = (string)value; }
        }

        public void Clear()
        {
            foreach (var p in Positions().ToList())
            {
                var x = Worksheet.Get(p.r, p.c, false);
                if (x?.Array != null) ClearArray(x.Array);
                Worksheet.CellMap.Remove((p.r, p.c));
            }
            // Unlike the value setters, Clear leaves the workbook's Saved flag as it was, whereas
            // Excel marks the workbook as changed.
            Application.Changed(this);
        }

        public Range SpecialCells(XlCellType Type, object Value = null)
        {
            var rects = Positions().Where(p => Worksheet.Get(p.r, p.c, false)?.Formula != null).Select(p => new Rect(p.r, p.c, p.r, p.c)).ToList();
            // Type and Value are ignored, and every cell in the range that holds a formula is
            // returned. Excel raises a COMException when no cell matches, while this stub throws
            // an InvalidOperationException.
            return rects.Count == 0 ? throw new InvalidOperationException("No cells were found.") : new Range(Worksheet, rects);
        }

        // ---------------------------------------------------------------- find

        public Range Find(object What, object After = null, object LookIn = null, object LookAt = null, object SearchOrder = null, XlSearchDirection SearchDirection = XlSearchDirection.xlNext, object MatchCase = null, object MatchByte = null, object SearchFormat = null)
        {
            // Excel keeps LookIn, LookAt, SearchOrder and MatchByte from the previous Find when
            // they are left out, but here a left-out LookIn or LookAt falls back to xlFormulas and
            // xlPart on every call.
            Worksheet.LastFind = (Convert.ToString(What), LookIn is XlFindLookIn li ? li : XlFindLookIn.xlFormulas, LookAt is XlLookAt la ? la : XlLookAt.xlPart, MatchCase is bool mc && mc);
            return FindFrom(After as Range);
        }

        public Range FindNext(object After = null) => FindFrom(After as Range);

        Range FindFrom(Range after)
        {
            // SearchOrder and SearchDirection are ignored, so cells are always scanned row by row
            // and forward, wrapping round to the start. With no After cell, Excel begins after the
            // top-left cell and so finds that cell last, while here it is tested first.
            var all = Positions().OrderBy(p => p.r).ThenBy(p => p.c).ToList();
            int start = after == null ? 0 : all.IndexOf((after.Row, after.Column)) + 1;
            var cmp = Worksheet.LastFind.matchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            for (int i = 0; i < all.Count; i++)
            {
                var p = all[(start + i) % all.Count];
                var x = Worksheet.Get(p.r, p.c, false);
                if (x == null) continue;
                string s = Worksheet.LastFind.lookIn == XlFindLookIn.xlFormulas && x.Formula != null ? x.Formula : Calc.ToText(x.Value);
                if (Worksheet.LastFind.lookAt == XlLookAt.xlWhole ? string.Equals(s, Worksheet.LastFind.what, cmp) : s.IndexOf(Worksheet.LastFind.what, cmp) >= 0) return At(p.r, p.c);
            }
            return null;
        }

        // ---------------------------------------------------------------- formats

        public Font Font => new Font(this, Each);
        public Interior Interior => new Interior(this, Each);
        public Borders Borders => new Borders(this, Each);
        public DisplayFormat DisplayFormat => new DisplayFormat(this);
        public FormatConditions FormatConditions { get; } = new FormatConditions();

        public dynamic HorizontalAlignment { get => Cell()?.HAlign ?? XlHAlign.xlHAlignGeneral; set { foreach (var x in Each()) x.HAlign = (XlHAlign)value; } }
        public dynamic VerticalAlignment { get => Cell()?.VAlign ?? XlVAlign.xlVAlignBottom; set { foreach (var x in Each()) x.VAlign = (XlVAlign)value; } }
        public dynamic WrapText { get => Cell()?.Wrap ?? false; set { foreach (var x in Each()) x.Wrap = (bool)value; } }

        /// <summary>Width in characters of the first column; setting it sets every column of the range.</summary>
        public dynamic ColumnWidth
        {
            // Excel gives null when the columns of the range differ in width, while here the first
            // column's width is returned.
            get => Worksheet.ColWidth(First.C1);
            set { for (int c = First.C1; c <= First.C2; c++) Worksheet.ColWidths[c] = Convert.ToDouble(value); }
        }
        public dynamic RowHeight
        {
            get => Worksheet.RowHeight(First.R1);
            set { for (int r = First.R1; r <= First.R2; r++) Worksheet.RowHeights[r] = Convert.ToDouble(value); }
        }
        /// <summary>In points: a character is 7 px plus 5 px padding per column, at 96 px per inch.</summary>
        public dynamic Width => Enumerable.Range(First.C1, First.Cols).Sum(c => Worksheet.ColWidth(c) * 7 + 5) * 72 / 96;
        public dynamic Height => Enumerable.Range(First.R1, First.Rows).Sum(r => Worksheet.RowHeight(r));
    }

    public class Areas : IEnumerable
    {
        readonly Range _r;
        internal Areas(Range r) { _r = r; }
        public int Count => _r.Rects.Count;
        public Range this[int Index] => new Range(_r.Worksheet, new List<Rect> { _r.Rects[Index - 1] });
        public IEnumerator GetEnumerator() => _r.Rects.Select(x => new Range(_r.Worksheet, new List<Rect> { x })).GetEnumerator();
    }

    /// <summary>Range.Address[...] with named arguments.</summary>
    public class AddressIndexer
    {
        readonly Range _r;
        internal AddressIndexer(Range r) { _r = r; }
        public string this[object RowAbsolute = null, object ColumnAbsolute = null, XlReferenceStyle ReferenceStyle = XlReferenceStyle.xlA1, object External = null, object RelativeTo = null]
            => _r.get_Address(RowAbsolute, ColumnAbsolute, ReferenceStyle, External, RelativeTo);
        public override string ToString() => _r.get_Address();
        public static implicit operator string(AddressIndexer a) => a.ToString();
    }

    /// <summary>Reads the first cell; writes every cell of the range.</summary>
    public abstract class CellFormat
    {
        /// <summary>
        /// Where the cells' formats differ, Excel returns null, while reading here always takes the
        /// first cell's format, or the defaults for a cell never written.
        /// </summary>
        readonly Range _r;
        readonly Func<IEnumerable<XCell>> _cells;
        internal CellFormat(Range r, Func<IEnumerable<XCell>> cells) { _r = r; _cells = cells; }
        internal XCell Read => _r.Cell() ?? new XCell();
        internal void Write(Action<XCell> set) { foreach (var x in _cells()) set(x); }
        /// <summary>As in Excel, a colour is an OLE colour number: a Color struct or a colour index constant is refused.</summary>
        internal static int Ole(object color) => color is System.Drawing.Color || color is XlColorIndex ? throw new ArgumentException("Type mismatch: not an OLE colour number") : Convert.ToInt32(color);
    }

    public class Font : CellFormat
    {
        internal Font(Range r, Func<IEnumerable<XCell>> cells) : base(r, cells) { }
        public dynamic Name { get => Read.FontName; set => Write(x => x.FontName = (string)value); }
        public dynamic Size { get => Read.FontSize; set => Write(x => x.FontSize = Convert.ToDouble(value)); }
        public dynamic Bold { get => Read.Bold; set => Write(x => x.Bold = (bool)value); }
        public dynamic Italic { get => Read.Italic; set => Write(x => x.Italic = (bool)value); }
        public dynamic Color { get => (double)Read.FontColor; set => Write(x => x.FontColor = Ole(value)); }
    }

    public class Interior : CellFormat
    {
        internal Interior(Range r, Func<IEnumerable<XCell>> cells) : base(r, cells) { }
        /// <summary>No fill reads as white.</summary>
        public dynamic Color { get => (double)(Read.Fill ?? 0xFFFFFF); set => Write(x => x.Fill = Ole(value)); }
    }

    public class Borders : CellFormat
    {
        readonly Range _range;
        readonly Func<IEnumerable<XCell>> _c;
        internal Borders(Range r, Func<IEnumerable<XCell>> cells) : base(r, cells) { _range = r; _c = cells; }
        public Border this[XlBordersIndex Index] => new Border(_range, _c, (int)Index);
    }

    public class Border : CellFormat
    {
        readonly int _side;
        internal Border(Range r, Func<IEnumerable<XCell>> cells, int side) : base(r, cells) { _side = side; }
        public dynamic LineStyle { get => Read.Borders[_side].LineStyle; set => Write(x => x.Borders[_side].LineStyle = (XlLineStyle)value); }
        public dynamic Weight { get => Read.Borders[_side].Weight; set => Write(x => x.Borders[_side].Weight = (XlBorderWeight)value); }
        public dynamic Color { get => (double)Read.Borders[_side].Color; set => Write(x => x.Borders[_side].Color = Ole(value)); }
        /// <summary>Only xlColorIndexAutomatic is held here; an automatic border is black.</summary>
        public dynamic ColorIndex { set => Write(x => x.Borders[_side].Color = (XlColorIndex)value == XlColorIndex.xlColorIndexAutomatic ? 0 : throw new NotSupportedException("colour index")); }
    }

    /// <summary>The formats as shown. No format conditions are ever added here, so they equal the cell's own.</summary>
    public class DisplayFormat
    {
        readonly Range _r;
        internal DisplayFormat(Range r) { _r = r; }
        public Font Font => _r.Font;
        public Interior Interior => _r.Interior;
        public Borders Borders => _r.Borders;
        public dynamic NumberFormat => _r.NumberFormat;
        public dynamic HorizontalAlignment => _r.HorizontalAlignment;
        public dynamic VerticalAlignment => _r.VerticalAlignment;
        public dynamic WrapText => _r.WrapText;
    }

    public class FormatConditions : IEnumerable
    {
        internal readonly List<FormatCondition> List = new List<FormatCondition>();
        public int Count => List.Count;
        public IEnumerator GetEnumerator() => List.GetEnumerator();
    }

    public class FormatCondition
    {
        public int Type { get; set; }
        public int Operator { get; set; }
        public string Formula1 { get; set; }
        public string Formula2 { get; set; }
    }

    // Enum values: the alignment numbers are the codes the add-in reads back from GetCell (8 and 50).
    public enum XlReferenceStyle { xlA1 = 1, xlR1C1 = -4150 }
    public enum XlMousePointer { xlDefault, xlWait }
    public enum XlSearchOrder { xlByRows, xlByColumns }
    public enum XlSearchDirection { xlNext, xlPrevious }
    /// <summary>
    /// Excel's constants differ here: xlPart is 2 and xlWhole 1, and xlFormulas and xlValues are
    /// -4123 and -4163, so comparing these numbers with Excel's gives other results.
    /// </summary>
    public enum XlLookAt { xlPart, xlWhole }
    public enum XlFindLookIn { xlFormulas, xlValues }
    public enum XlCellType { xlCellTypeFormulas }
    public enum XlHAlign { xlHAlignGeneral = 1, xlHAlignLeft = 2, xlHAlignCenter = 3, xlHAlignRight = 4, xlHAlignJustify = 6 }
    public enum XlVAlign { xlVAlignTop = 1, xlVAlignCenter = 2, xlVAlignBottom = 3, xlVAlignJustify = 4 }
    /// <summary>
    /// Excel numbers the edges 7 (left), 8 (top), 9 (bottom) and 10 (right), while here 0 to 3
    /// index each XCell's four borders.
    /// </summary>
    public enum XlBordersIndex { xlEdgeLeft, xlEdgeRight, xlEdgeTop, xlEdgeBottom }
    public enum XlLineStyle { xlLineStyleNone, xlContinuous, xlDot, xlDash, xlDashDot, xlDashDotDot, xlSlantDashDot, xlDouble }
    public enum XlBorderWeight { xlHairline, xlThin, xlMedium, xlThick }
    public enum XlColorIndex { xlColorIndexAutomatic }
    public enum XlFormatConditionType { xlCellValue = 1 }
    public enum XlFormatConditionOperator { xlBetween = 1, xlNotBetween, xlEqual, xlNotEqual, xlGreater, xlLess, xlGreaterEqual, xlLessEqual }
}
