// Stand-in for Add-in Express's XLL and RTD parts (AddinExpress.MSO, AddinExpress.RTD): the XLL
// module with its function descriptors, worksheet-function calls back into the Excel stand-in
// (RTD, Caller, GetCell, Cell), cell references, and the RTD server base and interfaces. The
// host's part (marked "host") registers the functions in the Excel stand-in and runs the RTD
// servers. Written from the add-in's calls, not the maker's code.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using AddinExpress.RTD;
using Excel = Microsoft.Office.Interop.Excel;

namespace AddinExpress.MSO
{
    public enum ADXExcelWorksheetFunction { Rtd, Caller, GetCell, Cell }
    public enum ADXExcelError { adxlErrNull, adxlErrDIV0, adxlErrValue, adxlErrRef, adxlErrName, adxlErrNum, adxlErrNA }

    public class ADXExcelFunctionCategory : Component
    {
        public ADXExcelFunctionCategory(IContainer container) { container.Add(this); }
        public string CategoryName { get; set; }
        public List<ADXExcelFunctionDescriptor> FunctionDescriptors { get; } = new List<ADXExcelFunctionDescriptor>();
    }

    public class ADXExcelFunctionDescriptor : Component
    {
        public ADXExcelFunctionDescriptor(IContainer container) { container.Add(this); }
        public string FunctionName { get; set; }
        public string Description { get; set; }
        public bool IsHidden { get; set; }
        public List<ADXExcelParameterDescriptor> ParameterDescriptors { get; } = new List<ADXExcelParameterDescriptor>();
    }

    /// <summary>AcceptAsArray false: a reference argument reaches an object parameter as an ADXExcelRef, not as its values.</summary>
    public class ADXExcelParameterDescriptor : Component
    {
        public ADXExcelParameterDescriptor(IContainer container) { container.Add(this); }
        public string ParameterName { get; set; }
        public string Description { get; set; }
        public bool AcceptAsArray { get; set; } = true;
    }

    /// <summary>A block of cells on one sheet, rows and columns 0-based; SheetId 0 means the active sheet.</summary>
    public class ADXExcelRef
    {
        public ADXExcelRef(int rowFirst, int rowLast, int columnFirst, int columnLast) : this(rowFirst, rowLast, columnFirst, columnLast, 0, false) { }
        public ADXExcelRef(int rowFirst, int rowLast, int columnFirst, int columnLast, int sheetId, bool local)
        {
            RowFirst = rowFirst; RowLast = rowLast; ColumnFirst = columnFirst; ColumnLast = columnLast; SheetId = sheetId;
        }

        public int RowFirst { get; }
        public int RowLast { get; }
        public int ColumnFirst { get; }
        public int ColumnLast { get; }
        public int SheetId { get; }

        /// <summary>The cells in the Excel stand-in.</summary>
        public Excel.Range GetRange()
        {
            var ws = SheetId == 0 ? ((Excel.Application)ADXAddinModule.CurrentInstance?.HostApplication ?? ADXXLLModule.CurrentInstance.Host).ActiveSheet : Excel.Worksheet.FromStandInId(SheetId);
            return ws.Range[ws.Cells[RowFirst + 1, ColumnFirst + 1], ws.Cells[RowLast + 1, ColumnLast + 1]];
        }

        /// <summary>'Sheet'!$A$1:$B$2</summary>
        public string Address { get { var r = GetRange(); return $"'{r.Worksheet.Name}'!{r.get_Address()}"; } }

        /// <summary>'[Book]Sheet'!$A$1, as the Range's external address.</summary>
        public string ConvertToA1Style() => GetRange().get_Address(External: true);

        public static ADXExcelRef FromRange(Excel.Range r) =>
            new ADXExcelRef(r.Row - 1, r.Row + r.Rows.Count - 2, r.Column - 1, r.Column + r.Columns.Count - 2, r.Worksheet.StandInId, false);
    }

    public class ADXXLLModule : Component
    {
        public static ADXXLLModule CurrentInstance { get; private set; }
        public string AddinName { get; set; }
        public bool IsInFunctionWizard => false;
        public event EventHandler OnInitialize;
        /// <summary>host: the Excel stand-in the functions run in.</summary>
        public Excel.Application Host { get; private set; }
        RtdHost _rtd;

        public virtual IContainer GetContainer() => null;
        public static void RegisterXLLInternal(Type t) { }
        public static void UnregisterXLLInternal(Type t) { }

        /// <summary>
        /// host: creates the module, raises OnInitialize and registers each descriptor's FunctionName
        /// in app.Functions, bound to the public static method of that name in the module's nested
        /// XLLContainer class. Returns the names that have no such method.
        /// </summary>
        public static ADXXLLModule Start(Type moduleType, Excel.Application app, out List<string> unbound)
        {
            var module = (ADXXLLModule)Activator.CreateInstance(moduleType);
            CurrentInstance = module;
            module.Host = app;
            module._rtd = new RtdHost(app);
            module.OnInitialize?.Invoke(module, EventArgs.Empty);
            unbound = new List<string>();
            var container = moduleType.GetNestedType("XLLContainer", BindingFlags.Public | BindingFlags.NonPublic);
            var descriptors = module.GetContainer().Components.OfType<ADXExcelFunctionCategory>().SelectMany(c => c.FunctionDescriptors);
            foreach (var d in descriptors)
            {
                var method = container?.GetMethods(BindingFlags.Public | BindingFlags.Static).FirstOrDefault(m => m.Name == d.FunctionName);
                if (method == null) { unbound.Add(d.FunctionName); continue; }
                // Called through a compiled delegate: reflection's Invoke would read a Missing argument as "use the default".
                var arr = System.Linq.Expressions.Expression.Parameter(typeof(object[]));
                var body = System.Linq.Expressions.Expression.Call(method, method.GetParameters().Select((p, i) => System.Linq.Expressions.Expression.Convert(
                    System.Linq.Expressions.Expression.ArrayIndex(arr, System.Linq.Expressions.Expression.Constant(i)), p.ParameterType)));
                var fn = System.Linq.Expressions.Expression.Lambda<Func<object[], object>>(System.Linq.Expressions.Expression.Convert(body, typeof(object)), arr).Compile();
                app.Functions[d.FunctionName] = args => Invoke(method, fn, d, args);
            }
            return module;
        }

        static readonly string[] ErrorTexts = { "#NULL!", "#DIV/0!", "#VALUE!", "#REF!", "#NAME?", "#NUM!", "#N/A" };

        static object Invoke(MethodInfo method, Func<object[], object> fn, ADXExcelFunctionDescriptor d, object[] args)
        {
            var ps = method.GetParameters();
            var call = new object[ps.Length];
            for (int i = 0; i < ps.Length; i++)
            {
                object a = i < args.Length ? args[i] : Missing.Value;
                var pd = i < d.ParameterDescriptors.Count ? d.ParameterDescriptors[i] : null;
                var t = ps[i].ParameterType;
                if (a is Excel.Range r)
                {
                    if (t == typeof(ADXExcelRef) || (t == typeof(object) && pd != null && !pd.AcceptAsArray)) { call[i] = ADXExcelRef.FromRange(r); continue; }
                    a = ToXll(r.Value2);
                }
                call[i] = Convert(a, t);
            }
            object result = fn(call);
            return result is ADXExcelError e ? ErrorTexts[(int)e] : result;
        }

        /// <summary>Cell values as the functions see them: 0-based arrays, error texts as ADXExcelError.</summary>
        static object ToXll(object v)
        {
            if (v is object[,] a)
            {
                var z = new object[a.GetLength(0), a.GetLength(1)];
                for (int r = 0; r < z.GetLength(0); r++)
                    for (int c = 0; c < z.GetLength(1); c++) z[r, c] = ToXll(a[r + a.GetLowerBound(0), c + a.GetLowerBound(1)]);
                return z;
            }
            int err = v is string s ? Array.IndexOf(ErrorTexts, s) : -1;
            return err >= 0 ? (ADXExcelError)err : v;
        }

        static object Convert(object a, Type t)
        {
            if (t == typeof(object)) return a;
            if (a is Missing || a == null) return t.IsValueType ? Activator.CreateInstance(t) : null;
            if (t == typeof(string)) return a is bool b ? (b ? "TRUE" : "FALSE") : a is object[,] arr ? Convert(arr[0, 0], t) : System.Convert.ToString(a, CultureInfo.CurrentCulture);
            return System.Convert.ChangeType(a, t, CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Rtd(progId, server, topics...): the current value of the topic (null until the server gives one).
        /// Caller: the ADXExcelRef of the cell or array range being calculated.
        /// GetCell(info, ref) and Cell("color", ref): facts about the first cell of ref.
        /// </summary>
        public object CallWorksheetFunction(ADXExcelWorksheetFunction function, params object[] args)
        {
            switch (function)
            {
                case ADXExcelWorksheetFunction.Rtd:
                    return _rtd.Get((string)args[0], args.Skip(2).Select(a => System.Convert.ToString(a)).ToArray(), Host.Caller);
                case ADXExcelWorksheetFunction.Caller:
                    return Host.Caller == null ? null : ADXExcelRef.FromRange(Host.Caller);
                case ADXExcelWorksheetFunction.GetCell:
                    return GetCell(System.Convert.ToInt32(args[0]), ((ADXExcelRef)args[1]).GetRange().Cells[1]);
                case ADXExcelWorksheetFunction.Cell:
                    var sections = ((string)((ADXExcelRef)args[1]).GetRange().Cells[1].NumberFormat).Split(';');
                    return sections.Length > 1 && System.Text.RegularExpressions.Regex.IsMatch(sections[1], @"\[(?!\$)[A-Za-z]") ? 1 : 0;
            }
            throw new ArgumentException(function.ToString());
        }

        // The colour numbers GetCell gives: positions 1 to 56 in this palette.
        static readonly int[] Palette = ("000000 FFFFFF FF0000 00FF00 0000FF FFFF00 FF00FF 00FFFF 800000 008000 000080 808000 800080 008080 C0C0C0 808080 " +
            "9999FF 993366 FFFFCC CCFFFF 660066 FF8080 0066CC CCCCFF 000080 FF00FF FFFF00 00FFFF 800080 800000 008080 0000FF 00CCFF CCFFFF CCFFCC FFFF99 " +
            "99CCFF FF99CC CC99FF FFCC99 3366FF 33CCCC 99CC00 FFCC00 FF9900 FF6600 666699 969696 003366 339966 003300 333300 993300 993366 333399 333333")
            .Split(' ').Select(h => int.Parse(h, NumberStyles.HexNumber)).ToArray();

        static int ColorIndex(int ole)
        {
            var c = System.Drawing.ColorTranslator.FromOle(ole);
            int Dist(int rgb) => Math.Abs((rgb >> 16) - c.R) + Math.Abs(((rgb >> 8) & 255) - c.G) + Math.Abs((rgb & 255) - c.B);
            return Enumerable.Range(0, Palette.Length).OrderBy(i => Dist(Palette[i])).First() + 1;
        }

        // Border codes: line style and weight as numbered in the cell format dialog.
        static int BorderCode(Excel.Border b)
        {
            var s = (Excel.XlLineStyle)b.LineStyle;
            bool thick = (Excel.XlBorderWeight)b.Weight >= Excel.XlBorderWeight.xlMedium;
            switch (s)
            {
                case Excel.XlLineStyle.xlLineStyleNone: return 0;
                case Excel.XlLineStyle.xlContinuous:
                    switch ((Excel.XlBorderWeight)b.Weight) { case Excel.XlBorderWeight.xlHairline: return 7; case Excel.XlBorderWeight.xlMedium: return 2; case Excel.XlBorderWeight.xlThick: return 5; default: return 1; }
                case Excel.XlLineStyle.xlDash: return thick ? 8 : 3;
                case Excel.XlLineStyle.xlDot: return 4;
                case Excel.XlLineStyle.xlDouble: return 6;
                case Excel.XlLineStyle.xlDashDot: return thick ? 10 : 9;
                case Excel.XlLineStyle.xlDashDotDot: return thick ? 12 : 11;
                default: return 13;
            }
        }

        static object GetCell(int info, Excel.Range cell)
        {
            switch (info)
            {
                case 5: return ToXll(cell.Value2);
                case 7: return (string)cell.NumberFormat;
                case 8: return (int)cell.HorizontalAlignment;
                case 9: return BorderCode(cell.Borders[Excel.XlBordersIndex.xlEdgeLeft]);
                case 10: return BorderCode(cell.Borders[Excel.XlBordersIndex.xlEdgeRight]);
                case 11: return BorderCode(cell.Borders[Excel.XlBordersIndex.xlEdgeTop]);
                case 12: return BorderCode(cell.Borders[Excel.XlBordersIndex.xlEdgeBottom]);
                case 16: return new object[,] { { (double)cell.ColumnWidth, (double)cell.Width } };
                case 17: return (double)cell.RowHeight;
                case 18: return (string)cell.Font.Name;
                case 19: return (double)cell.Font.Size;
                case 20: return (bool)cell.Font.Bold;
                case 21: return (bool)cell.Font.Italic;
                case 24: return ColorIndex((int)(double)cell.Font.Color);
                case 33: return (bool)cell.WrapText;
                case 50: return (int)cell.VerticalAlignment;
                case 53: return (string)cell.Text;
                case 63: return cell.Cell()?.Fill is int fill ? ColorIndex(fill) : 0;
            }
            throw new ArgumentOutOfRangeException(nameof(info), info, "GetCell info number not held by this stand-in");
        }
    }

    /// <summary>
    /// The RTD side of the host: starts a server by its ProgId on first use, connects each topic
    /// (one id per progId, calling cell and topic strings), and on UpdateNotify posts a refresh to
    /// the UI context: RefreshData from every server, then a recalculation of the cells whose
    /// topics got new data and their dependents. A topic is disconnected, and forgotten, once its
    /// cell no longer uses it: calculated without calling RTD with its strings, or its formula gone.
    /// </summary>
    internal class RtdHost : IRTDUpdateEvent
    {
        readonly Excel.Application _app;
        readonly Dictionary<string, IRtdServer> _servers = new Dictionary<string, IRtdServer>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, int> _ids = new Dictionary<string, int>();
        readonly Dictionary<int, object> _values = new Dictionary<int, object>();
        readonly Dictionary<int, Excel.Range> _callers = new Dictionary<int, Excel.Range>();
        readonly HashSet<int> _used = new HashSet<int>();   // topics called by the formulas being calculated
        int _nextId, _posted;

        internal RtdHost(Excel.Application app) { _app = app; app.FormulasChanged += FormulasChanged; }

        internal object Get(string progId, string[] topics, Excel.Range caller)
        {
            if (!_servers.TryGetValue(progId, out var server))
            {
                var type = AppDomain.CurrentDomain.GetAssemblies().SelectMany(a => { try { return a.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null).ToArray(); } })
                    .First(t => typeof(ADXRTDServerModule).IsAssignableFrom(t) && string.Equals(t.GetCustomAttribute<ProgIdAttribute>()?.Value, progId, StringComparison.OrdinalIgnoreCase));
                _servers[progId] = server = (IRtdServer)Activator.CreateInstance(type);
                server.ServerStart(this);
            }
            string key = progId + "\u0001" + (caller == null ? "" : caller.Worksheet.StandInId + caller.get_Address()) + "\u0001" + string.Join("\u0001", topics);
            if (!_ids.TryGetValue(key, out int id))
            {
                _ids[key] = id = ++_nextId;
                _callers[id] = caller;
                Array strings = topics.Cast<object>().ToArray();
                bool newValues = true;
                object v = server.ConnectData(id, ref strings, ref newValues);
                if (newValues) _values[id] = v;
            }
            if (caller != null) _used.Add(id);
            return _values.TryGetValue(id, out var value) ? value : null;
        }

        /// <summary>Disconnects the topics of the cells in target (null: all) whose formula is gone or, when calculated, did not use them.</summary>
        void FormulasChanged(Excel.Range target, bool calculated)
        {
            foreach (var kv in _callers.Where(kv => kv.Value != null && (target == null || _app.Intersect(kv.Value, target) != null)).ToList())
            {
                var area = kv.Value.Rects[0];
                var cell = kv.Value.Worksheet.Get(area.R1, area.C1, false);
                bool used = _app.Workbooks.List.Contains(kv.Value.Worksheet.Parent) && cell?.Formula != null
                    && (cell.Array ?? new Excel.Rect(area.R1, area.C1, area.R1, area.C1)).Equals(area) && (!calculated || _used.Remove(kv.Key));
                if (used) continue;
                string key = _ids.First(i => i.Value == kv.Key).Key;
                _ids.Remove(key);
                _callers.Remove(kv.Key);
                _values.Remove(kv.Key);
                _used.Remove(kv.Key);
                _servers[key.Substring(0, key.IndexOf('\u0001'))].DisconnectData(kv.Key);
            }
        }

        public void UpdateNotify()
        {
            if (Interlocked.Exchange(ref _posted, 1) == 0) _app.Post(Refresh);
        }

        void Refresh()
        {
            Interlocked.Exchange(ref _posted, 0);
            bool any = false;
            foreach (var server in _servers.Values.ToList())
            {
                int count = 0;
                Array data = server.RefreshData(ref count);
                for (int i = 0; i < count; i++)
                {
                    int id = System.Convert.ToInt32(data.GetValue(0, i));
                    _values[id] = data.GetValue(1, i);
                    if (_callers.TryGetValue(id, out var caller) && caller != null) Excel.Calc.MarkDirty(caller, true);
                    any = true;
                }
            }
            if (any) _app.Calculate();
        }
    }
}

namespace AddinExpress.RTD
{
    public interface IRTDUpdateEvent { void UpdateNotify(); }

    public interface IRtdServer
    {
        int ServerStart(IRTDUpdateEvent callback);
        object ConnectData(int topicId, ref Array strings, ref bool newValues);
        Array RefreshData(ref int topicCount);
        void DisconnectData(int topicId);
        int Heartbeat();
        void ServerTerminate();
    }

    /// <summary>Base of the RTD servers; the host creates them by their [ProgId].</summary>
    public class ADXRTDServerModule : Component
    {
        public ADXRTDServerModule() { CurrentInstance = this; }
        /// <summary>The server created last.</summary>
        public static ADXRTDServerModule CurrentInstance { get; private set; }
        public int Interval { get; set; }
        public virtual IContainer GetContainer() => null;
        public static void ADXRTDServerRegister(Type t) { }
        public static void ADXRTDServerUnregister(Type t) { }
    }
}
