// Stand-in for Excel's calculation, addressing, number formatting and file format
// (Microsoft.Office.Interop.Excel). A formula is =Name(args) with a registered function Name,
// string/number/TRUE/FALSE literals, cell or range references and nested calls, or a plain
// reference =A1. Files are plain text of its own (see SaveFile). Not Excel's code.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

namespace Microsoft.Office.Interop.Excel
{
    /// <summary>A1-style addresses: "A1", "$A$1:$C$3", "'Sheet 1'!$A$1:$C$3", "[Book1]Sheet1!A1", "A1,C3:D4".</summary>
    public static class Refs
    {
        /// <summary>
        /// Only single cells and cell-to-cell ranges match here, with no check on the sheet's row
        /// or column limits. Excel also accepts whole columns or rows such as "A:A" or "1:1", and
        /// rejects cells beyond its grid.
        /// </summary>
        static readonly Regex CellRx = new Regex(@"^\$?([A-Za-z]{1,3})\$?(\d+)$");

        public static Range Parse(Application app, Worksheet sheet, string text)
        {
            text = text.Trim();
            int bang = text.LastIndexOf('!');
            if (bang >= 0)
            {
                string name = text.Substring(0, bang).Trim();
                if (name.StartsWith("'") && name.EndsWith("'")) name = name.Substring(1, name.Length - 2).Replace("''", "'");
                var book = sheet?.Parent ?? app.ActiveWorkbook;
                if (name.StartsWith("["))
                {
                    int end = name.IndexOf(']');
                    string bookName = name.Substring(1, end - 1);
                    book = app.Workbooks.List.First(w => string.Equals(w.Name, bookName, StringComparison.OrdinalIgnoreCase));
                    name = name.Substring(end + 1);
                }
                sheet = book.Worksheets.List.FirstOrDefault(w => string.Equals(w.Name, name, StringComparison.OrdinalIgnoreCase))
                        ?? app.Workbooks.List.SelectMany(w => w.Worksheets.List).First(w => string.Equals(w.Name, name, StringComparison.OrdinalIgnoreCase));
                text = text.Substring(bang + 1);
            }
            if (sheet == null) throw new ArgumentException("No sheet for " + text);
            var rects = text.Split(',').Select(area =>
            {
                var ends = area.Split(':').Select(p => CellRx.Match(p.Trim())).ToList();
                if (ends.Count > 2 || ends.Any(m => !m.Success)) throw new ArgumentException("Not a reference: " + area);
                var a = ends[0]; var b = ends[ends.Count - 1];
                return new Rect(int.Parse(a.Groups[2].Value), Col(a.Groups[1].Value), int.Parse(b.Groups[2].Value), Col(b.Groups[1].Value));
            }).ToList();
            return new Range(sheet, rects);
        }

        public static int Col(string letters) => letters.ToUpperInvariant().Aggregate(0, (n, ch) => n * 26 + ch - 'A' + 1);

        public static string ColName(int c)
        {
            string s = "";
            for (; c > 0; c = (c - 1) / 26) s = (char)('A' + (c - 1) % 26) + s;
            return s;
        }

        public static string Format(Rect x, bool rowAbs = true, bool colAbs = true, XlReferenceStyle style = XlReferenceStyle.xlA1)
        {
            // R1C1 addresses always come out absolute here, because rowAbs and colAbs are ignored.
            // Excel writes relative parts such as R[1]C[-1] when RowAbsolute or ColumnAbsolute is
            // false.
            Func<int, int, string> one = style == XlReferenceStyle.xlR1C1
                ? (r, c) => $"R{r}C{c}"
                : (Func<int, int, string>)((r, c) => (colAbs ? "$" : "") + ColName(c) + (rowAbs ? "$" : "") + r);
            return x.Rows == 1 && x.Cols == 1 ? one(x.R1, x.C1) : one(x.R1, x.C1) + ":" + one(x.R2, x.C2);
        }
    }

    internal static class Calc
    {
        internal const string ErrName = "#NAME?", ErrValue = "#VALUE!", ErrNA = "#N/A";

        // ------------------------------------------------------------------ recalculation

        /// <summary>Calculates the dirty formula cells (every formula cell when full).</summary>
        internal static void Recalculate(Application app, bool full)
        {
            var formulas = app.Workbooks.List.SelectMany(w => w.Worksheets.List).SelectMany(ws => ws.CellMap.Where(kv => kv.Value.Formula != null).Select(kv => (ws, kv.Key, kv.Value))).ToList();
            if (full) foreach (var f in formulas) f.Value.Dirty = true;
            app.Calculating = true;
            try
            {
                foreach (var (ws, at, cell) in formulas) EnsureCalculated(ws, at.Item1, at.Item2, cell);
            }
            finally { app.Calculating = false; }
        }

        /// <summary>
        /// Marks dirty the formula cells whose references cover the target (and the target's own
        /// formula cells when self), then, transitively, their dependents.
        /// </summary>
        internal static void MarkDirty(Range target, bool self)
        {
            bool Covers(Worksheet ws, Rect a) => ws == target.Worksheet && target.Rects.Any(t => t.Intersect(a) != null);
            foreach (var ws in target.Application.Workbooks.List.SelectMany(w => w.Worksheets.List).ToList())
                foreach (var kv in ws.CellMap.Where(kv => kv.Value.Formula != null).ToList())
                {
                    var area = kv.Value.Array ?? new Rect(kv.Key.Item1, kv.Key.Item2, kv.Key.Item1, kv.Key.Item2);
                    var refs = ws.Get(area.R1, area.C1, false)?.Refs ?? new List<Range>();
                    if (kv.Value.Dirty || !(self && Covers(ws, area) || refs.Any(rf => rf.Rects.Any(a => Covers(rf.Worksheet, a))))) continue;
                    for (int i = area.R1; i <= area.R2; i++)
                        for (int j = area.C1; j <= area.C2; j++) ws.Get(i, j, true).Dirty = true;
                    MarkDirty(new Range(ws, new List<Rect> { area }), false);
                }
        }

        /// <summary>During a recalculation a dirty formula cell read before its turn is calculated first.</summary>
        internal static void EnsureCalculated(Worksheet ws, int r, int c, XCell cell)
        {
            var app = ws.Application;
            if (!app.Calculating || cell.Formula == null || !cell.Dirty) return;
            if (cell.Array != null) { r = cell.Array.R1; c = cell.Array.C1; cell = ws.Get(r, c, true); }
            EvaluateCell(ws, r, c, cell);
        }

        /// <summary>Calculates a formula cell (the top left of an array), recording the references it reads.</summary>
        internal static void EvaluateCell(Worksheet ws, int r, int c, XCell cell)
        {
            var app = ws.Application;
            var area = cell.Array ?? new Rect(r, c, r, c);
            var cells = new List<XCell>();
            for (int i = area.R1; i <= area.R2; i++)
                for (int j = area.C1; j <= area.C2; j++) { var x = ws.Get(i, j, true); x.Dirty = false; cells.Add(x); }
            object result;
            cell.Refs = new List<Range>();
            try { result = app.WithCaller(new Range(ws, new List<Rect> { area }), () => Evaluate(app, ws, cell.Formula, cell.Refs)); }
            catch (Exception) { result = ErrValue; }
            if (result is Range rg) result = rg.Value2;
            for (int i = 0; i < area.Rows; i++)
                for (int j = 0; j < area.Cols; j++)
                {
                    object v = result;
                    if (result is object[,] a)
                        v = i < a.GetLength(0) && j < a.GetLength(1) ? a[a.GetLowerBound(0) + i, a.GetLowerBound(1) + j] : ErrNA;
                    cells[i * area.Cols + j].Value = Norm(v);
                }
            app.FormulasChanged?.Invoke(new Range(ws, new List<Rect> { area }), true);
        }

        static object Norm(object v) => v is int || v is long || v is float || v is decimal || v is short ? Convert.ToDouble(v) : v;

        // ------------------------------------------------------------------ formulas

        /// <summary>Evaluates a formula (with or without "=" or "{=...}"); a reference comes back as a Range and is added to refs.</summary>
        internal static object Evaluate(Application app, Worksheet ws, string formula, List<Range> refs = null)
        {
            string f = formula.Trim();
            if (f.StartsWith("{") && f.EndsWith("}")) f = f.Substring(1, f.Length - 2);
            if (f.StartsWith("=")) f = f.Substring(1);
            int pos = 0;
            object v = Expr(app, ws, f, ref pos, refs);
            Skip(f, ref pos);
            if (pos != f.Length) throw new FormatException("Unexpected text in " + formula);
            return v;
        }

        static void Skip(string f, ref int pos) { while (pos < f.Length && char.IsWhiteSpace(f[pos])) pos++; }

        /// <summary>
        /// The parser has no operators: no arithmetic, no "&amp;" and no comparisons, and no
        /// parentheses apart from those of a function call. Excel formulas accept all of these.
        /// </summary>
        static object Expr(Application app, Worksheet ws, string f, ref int pos, List<Range> refs)
        {
            Skip(f, ref pos);
            if (pos >= f.Length || f[pos] == ',' || f[pos] == ')') return Missing.Value;
            if (f[pos] == '"')
            {
                var sb = new StringBuilder();
                for (pos++; ; pos++)
                {
                    if (pos >= f.Length) throw new FormatException("Unclosed string");
                    if (f[pos] == '"') { if (pos + 1 < f.Length && f[pos + 1] == '"') { sb.Append('"'); pos++; } else { pos++; break; } }
                    else sb.Append(f[pos]);
                }
                return sb.ToString();
            }
            var num = Regex.Match(f.Substring(pos), @"^[-+]?(\d+\.?\d*|\.\d+)([eE][-+]?\d+)?(?=\s*([,)]|$))");
            if (num.Success) { pos += num.Length; return double.Parse(num.Value, CultureInfo.InvariantCulture); }
            var call = Regex.Match(f.Substring(pos), @"^([A-Za-z_][A-Za-z0-9_.]*)\s*\(");
            if (call.Success)
            {
                pos += call.Length;
                if (!app.Functions.TryGetValue(call.Groups[1].Value, out var fn)) throw new MissingMethodException(ErrName);
                var args = new List<object>();
                Skip(f, ref pos);
                if (pos < f.Length && f[pos] == ')') pos++;
                else
                    while (true)
                    {
                        args.Add(Expr(app, ws, f, ref pos, refs));
                        Skip(f, ref pos);
                        if (pos >= f.Length) throw new FormatException("Unclosed call");
                        if (f[pos++] == ')') break;
                    }
                return fn(args.ToArray());
            }
            // A reference, or TRUE/FALSE: the text up to the next separator outside quotes.
            int start = pos;
            for (bool q = false; pos < f.Length && (q || (f[pos] != ',' && f[pos] != ')')); pos++) if (f[pos] == '\'') q = !q;
            string word = f.Substring(start, pos - start).Trim();
            if (word.Equals("TRUE", StringComparison.OrdinalIgnoreCase)) return true;
            if (word.Equals("FALSE", StringComparison.OrdinalIgnoreCase)) return false;
            var range = Refs.Parse(app, ws, word);
            refs?.Add(range);
            return range;
        }

        // ------------------------------------------------------------------ values and text

        /// <summary>Typed-in text: TRUE/FALSE, a number in the current culture, empty as nothing, else the text.</summary>
        internal static object ParseTyped(string t)
        {
            if (t.Length == 0) return null;
            if (t.Equals("TRUE", StringComparison.OrdinalIgnoreCase)) return true;
            if (t.Equals("FALSE", StringComparison.OrdinalIgnoreCase)) return false;
            // Typed text that looks like a percentage, a currency amount or a date stays text
            // here, since only a plain number, TRUE or FALSE is converted. Excel turns "50%" into
            // 0.5 and a typed date into a date serial.
            return double.TryParse(t, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out var d) ? (object)d : t;
        }

        internal static string ToText(object v) => Format(v, "General");

        /// <summary>The text shown for a value in a number format: General, numeric (0, #, comma, %, E, sections, [Color]) and date/time codes.</summary>
        internal static string Format(object v, string fmt)
        {
            if (v == null) return "";
            if (v is bool b) return b ? "TRUE" : "FALSE";
            if (!(v is double d)) return Convert.ToString(v, CultureInfo.CurrentCulture);
            if (string.IsNullOrEmpty(fmt) || fmt.Equals("General", StringComparison.OrdinalIgnoreCase) || fmt == "@")
            {
                double a = Math.Abs(d);
                return a != 0 && (a >= 1e11 || a < 1e-9) ? d.ToString("0.#####E+00", CultureInfo.CurrentCulture) : Math.Round(d, 10).ToString("0.##########", CultureInfo.CurrentCulture);
            }
            string f = Regex.Replace(fmt, @"\[[^\]]*\]", "");           // colours, locales, conditions
            f = Regex.Replace(f, @"_.", " ").Replace("*", "");
            string bare = Regex.Replace(f, "\"[^\"]*\"|\\\\.", "");
            if (Regex.IsMatch(bare, "[yYdDhHsS]") || (Regex.IsMatch(bare, "[mM]") && !Regex.IsMatch(bare, "[0#]")))
            {
                string section = f.Split(';')[0];
                string net = Regex.Replace(section, @"(?i)AM/PM", "tt");
                net = Regex.Replace(net, @"(?i)(h+[^a-z]*)(m+)", m => m.Groups[1].Value.ToLowerInvariant() + "\u0001" + m.Groups[2].Value.Length);
                net = Regex.Replace(net, @"(?i)m+(?=[^a-z]*s)", m => "\u0001" + m.Value.Length);
                net = Regex.Replace(net, "[mM]", "M").Replace("Y", "y").Replace("D", "d").Replace("S", "s");
                net = Regex.Replace(net, "\u0001(\\d)", m => new string('m', int.Parse(m.Groups[1].Value)));
                if (net.Contains("tt")) net = net.Replace("H", "h"); else net = net.Replace("h", "H");
                // DateTime.FromOADate counts from 30 December 1899 and has no 29 February 1900.
                // Excel's serials count that day, so serials below 61 show one day off from Excel.
                // Negative serials become dates before 1900 here, where Excel shows "#####".
                try { return DateTime.FromOADate(d).ToString(net, CultureInfo.CurrentCulture); } catch (ArgumentException) { return "#####"; }
            }
            try { return d.ToString(f, CultureInfo.CurrentCulture); } catch (FormatException) { return ToText(d); }
        }
    }

    /// <summary>
    /// The workbook file format of this stand-in: UTF-8 text, one record a line, fields split by tabs
    /// (tab, newline and backslash escaped as \t, \n, \\):
    ///   sheet  name
    ///   prop   name  value                      (a custom property of the sheet above)
    ///   cell   A1  formula  arrayAddress  kind  value  numberFormat   (kind: n number, b boolean, s text, empty)
    /// </summary>
    internal static class SaveFile
    {
        static string Esc(string s) => (s ?? "").Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\n", "\\n");
        static string Unesc(string s) => Regex.Replace(s, @"\\(.)", m => m.Groups[1].Value == "t" ? "\t" : m.Groups[1].Value == "n" ? "\n" : m.Groups[1].Value);

        internal static void Write(Workbook wb, string path)
        {
            var sb = new StringBuilder();
            foreach (var ws in wb.Worksheets.List)
            {
                sb.Append("sheet\t").Append(Esc(ws.Name)).Append('\n');
                foreach (var p in ws.CustomProperties.List) sb.Append("prop\t").Append(Esc(p.Name)).Append('\t').Append(Esc(Convert.ToString(p.Value))).Append('\n');
                foreach (var kv in ws.CellMap.Where(kv => !kv.Value.IsEmpty || kv.Value.NumberFormat != "General").OrderBy(kv => kv.Key))
                {
                    var x = kv.Value;
                    string kind = x.Value is double ? "n" : x.Value is bool ? "b" : x.Value == null ? "" : "s";
                    string value = x.Value is double d ? d.ToString("R", CultureInfo.InvariantCulture) : x.Value is bool bo ? (bo ? "TRUE" : "FALSE") : Convert.ToString(x.Value);
                    sb.Append("cell\t").Append(Refs.ColName(kv.Key.Item2)).Append(kv.Key.Item1).Append('\t').Append(Esc(x.Formula)).Append('\t')
                      .Append(x.Array == null ? "" : Refs.Format(x.Array, false, false)).Append('\t').Append(kind).Append('\t').Append(Esc(value)).Append('\t').Append(Esc(x.NumberFormat)).Append('\n');
                }
            }
            File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
        }

        internal static void Read(Workbook wb, string path)
        {
            Worksheet ws = null;
            foreach (var line in File.ReadAllLines(path, Encoding.UTF8))
            {
                var f = line.Split('\t').Select(Unesc).ToArray();
                switch (f[0])
                {
                    case "sheet":
                        ws = new Worksheet(wb, f[1]);
                        wb.Worksheets.List.Add(ws);
                        if (wb.ActiveSheet == null) wb.ActiveSheet = ws;
                        break;
                    case "prop":
                        ws.CustomProperties.Add(f[1], f[2]);
                        break;
                    case "cell":
                        var at = Refs.Parse(wb.Application, ws, f[1]).Rects[0];
                        var x = ws.Get(at.R1, at.C1, true);
                        x.Formula = f[2].Length == 0 ? null : f[2];
                        x.Array = f[3].Length == 0 ? null : Refs.Parse(wb.Application, ws, f[3]).Rects[0];
                        x.Value = f[4] == "n" ? double.Parse(f[5], CultureInfo.InvariantCulture) : f[4] == "b" ? (object)(f[5] == "TRUE") : f[4] == "s" ? f[5] : null;
                        x.NumberFormat = f[6];
                        break;
                }
            }
        }
    }
}
