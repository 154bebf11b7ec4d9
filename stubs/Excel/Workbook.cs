// Stand-in for Excel's object model (Microsoft.Office.Interop.Excel): the application, its
// workbooks and worksheets, kept in memory. Only the members the add-in calls, plus the few
// entries the host program and tests need (marked "host"). Not Excel's code: written from the
// add-in's calls.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace Microsoft.Office.Interop.Excel
{
    public delegate void SheetRangeEventHandler(object Sh, Range Target);
    public delegate void WorkbookBeforeCloseEventHandler(Workbook Wb, ref bool Cancel);

    public class Application
    {
        readonly ConcurrentQueue<Action> _queue = new ConcurrentQueue<Action>();
        int _calcPosted;
        internal bool Calculating;
        Range _selection;

        /// <summary>host: the context that Post hands work to; captured at construction (the UI thread's, if any).</summary>
        public SynchronizationContext UiContext = SynchronizationContext.Current;
        /// <summary>host: worksheet functions by name (case-insensitive); arguments are literals, Missing or Range.</summary>
        public readonly Dictionary<string, Func<object[], object>> Functions = new Dictionary<string, Func<object[], object>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>host: answers GetSaveAsFilename (a file name, or false when cancelled).</summary>
        public Func<string, object> SaveAsFilenamePrompt = initial => false;

        public Workbooks Workbooks { get; }
        public Microsoft.Office.Core.CommandBars CommandBars { get; } = new Microsoft.Office.Core.CommandBars();
        public XlMousePointer Cursor { get; set; } = XlMousePointer.xlDefault;
        public bool EnableEvents { get; set; } = true;
        public bool ScreenUpdating { get; set; } = true;
        public Chart ActiveChart { get; internal set; }
        /// <summary>The range whose formula is being evaluated, else null.</summary>
        public Range Caller { get; private set; }

        public event Action AfterCalculate;
        public event Action CommandBarsUpdate;
        public event SheetRangeEventHandler SheetChange;
        public event SheetRangeEventHandler SheetSelectionChange;
        public event WorkbookBeforeCloseEventHandler WorkbookBeforeClose;
        /// <summary>host: after a formula area is calculated (its range, true), after cells change (the range, false) and after a workbook closes (null, false).</summary>
        internal Action<Range, bool> FormulasChanged;

        public Application() { Workbooks = new Workbooks(this); }

        public Workbook ActiveWorkbook { get; internal set; }
        public Worksheet ActiveSheet => ActiveWorkbook?.ActiveSheet;
        public Range ActiveCell => _selection == null ? null : _selection.Cells[1];
        public dynamic Selection => _selection?.Worksheet == ActiveSheet ? _selection : ActiveSheet?.Selected;
        public RangeIndexer Range => new RangeIndexer(() => ActiveSheet, this);

        public Range Union(Range a, Range b) => new Range(a.Worksheet, a.Rects.Concat(b.Rects.Where(r => !a.Rects.Contains(r))).ToList());

        public Range Intersect(Range a, Range b)
        {
            if (a.Worksheet != b.Worksheet) return null;
            var rects = a.Rects.SelectMany(x => b.Rects.Select(y => x.Intersect(y))).Where(r => r != null).ToList();
            return rects.Count == 0 ? null : new Range(a.Worksheet, rects);
        }

        public object GetSaveAsFilename(object InitialFilename, object FileFilter, object FilterIndex, object Title) => SaveAsFilenamePrompt(InitialFilename as string);

        /// <summary>Formulas here hold no relative references, so a formula converts to itself.</summary>
        public string ConvertFormula(object Formula, XlReferenceStyle FromReferenceStyle, object ToReferenceStyle = null, object ToAbsolute = null, object RelativeTo = null) => Convert.ToString(Formula);

        public dynamic Evaluate(object Name) => Calc.Evaluate(this, ActiveSheet, Convert.ToString(Name));

        /// <summary>Calculates the dirty cells: those whose inputs changed or whose RTD topics got new data, and their dependents.</summary>
        public void Calculate() => Calculate(false);

        /// <summary>Calculates every formula.</summary>
        public void CalculateFull() => Calculate(true);

        void Calculate(bool full)
        {
            Interlocked.Exchange(ref _calcPosted, 0);
            Calc.Recalculate(this, full);
            if (EnableEvents) AfterCalculate?.Invoke();
        }

        /// <summary>host: runs the action later on the UI context, or queues it for DoEvents when there is none.</summary>
        public void Post(Action action)
        {
            if (UiContext != null) UiContext.Post(_ => action(), null);
            else _queue.Enqueue(action);
        }

        /// <summary>host: runs what Post queued (headless use, no UI context).</summary>
        public void DoEvents()
        {
            while (_queue.TryDequeue(out var action)) action();
        }

        internal void PostCalculate()
        {
            if (Interlocked.Exchange(ref _calcPosted, 1) == 0) Post(Calculate);
        }

        internal object WithCaller(Range caller, Func<object> f)
        {
            var old = Caller;
            Caller = caller;
            try { return f(); } finally { Caller = old; }
        }

        internal void Changed(Range target)
        {
            if (EnableEvents) SheetChange?.Invoke(target.Worksheet, target);
            FormulasChanged?.Invoke(target, false);
            Calc.MarkDirty(target, false);
            PostCalculate();
        }

        internal void Select(Range r)
        {
            _selection = r;
            r.Worksheet.Selected = r;
            r.Worksheet.Activate();
            if (!EnableEvents) return;
            SheetSelectionChange?.Invoke(r.Worksheet, r);
            CommandBarsUpdate?.Invoke();
        }

        internal bool BeforeClose(Workbook wb)
        {
            bool cancel = false;
            if (EnableEvents) WorkbookBeforeClose?.Invoke(wb, ref cancel);
            return !cancel;
        }
    }

    /// <summary>Holds Range[a] and Range[topLeft, bottomRight] on a sheet (the active one for Application).</summary>
    public class RangeIndexer
    {
        readonly Func<Worksheet> _sheet;
        readonly Application _app;
        internal RangeIndexer(Func<Worksheet> sheet, Application app) { _sheet = sheet; _app = app; }

        public Range this[object Cell1, object Cell2 = null]
        {
            get
            {
                Range a = Cell1 as Range ?? Refs.Parse(_app, _sheet(), (string)Cell1);
                if (Cell2 == null || Cell2 is Missing) return a;
                Range b = Cell2 as Range ?? Refs.Parse(_app, _sheet(), (string)Cell2);
                return new Range(a.Worksheet, new List<Rect> { Rect.Span(a.Rects[0], b.Rects[0]) });
            }
        }
    }

    public class Workbooks : IEnumerable
    {
        internal readonly List<Workbook> List = new List<Workbook>();
        readonly Application _app;
        internal Workbooks(Application app) { _app = app; }

        public int Count => List.Count;
        public Workbook this[object index] => index is string s ? List.First(w => w.Name == s) : List[Convert.ToInt32(index) - 1];
        public IEnumerator GetEnumerator() => List.GetEnumerator();

        /// <summary>A new workbook, made active: a copy of the template file if one is given, else one empty sheet.</summary>
        public Workbook Add(object Template = null)
        {
            var wb = new Workbook(_app, "Book" + (List.Count + 1));
            if (Template is string file) { SaveFile.Read(wb, file); _app.CalculateFull(); }
            else wb.Worksheets.Add();
            wb.Saved = true;
            return wb;
        }

        public Workbook Open(string Filename, object UpdateLinks = null, object ReadOnly = null, object Format = null, object Password = null, object WriteResPassword = null, object IgnoreReadOnlyRecommended = null, object Origin = null, object Delimiter = null, object Editable = null, object Notify = null, object Converter = null, object AddToMru = null, object Local = null, object CorruptLoad = null)
        {
            var wb = new Workbook(_app, System.IO.Path.GetFileName(Filename)) { FullName = System.IO.Path.GetFullPath(Filename) };
            SaveFile.Read(wb, Filename);
            wb.Saved = true;
            _app.CalculateFull();
            return wb;
        }

        internal void Added(Workbook wb) { List.Add(wb); _app.ActiveWorkbook = wb; }
    }

    public class Workbook
    {
        public Application Application { get; }
        public string Name { get; internal set; }
        public string FullName { get; internal set; }
        public bool Saved { get; set; }
        public bool IsAddin => false;
        public Sheets Worksheets { get; }
        public Sheets Sheets => Worksheets;
        internal Worksheet ActiveSheet;

        internal Workbook(Application app, string name)
        {
            Application = app;
            Name = FullName = name;
            Worksheets = new Sheets(this);
            app.Workbooks.Added(this);
        }

        public void Activate() => Application.ActiveWorkbook = this;
        public void Save() { SaveFile.Write(this, FullName); Saved = true; }
        public void SaveCopyAs(object Filename) => SaveFile.Write(this, (string)Filename);

        /// <summary>host: closes the workbook after WorkbookBeforeClose, unless a handler cancels.</summary>
        public bool Close()
        {
            if (!Application.BeforeClose(this)) return false;
            Application.Workbooks.List.Remove(this);
            Application.FormulasChanged?.Invoke(null, false);
            if (Application.ActiveWorkbook == this) Application.ActiveWorkbook = Application.Workbooks.List.LastOrDefault();
            return true;
        }
    }

    public class Sheets : IEnumerable
    {
        internal readonly List<Worksheet> List = new List<Worksheet>();
        readonly Workbook _wb;
        internal Sheets(Workbook wb) { _wb = wb; }

        public int Count => List.Count;
        public IEnumerator GetEnumerator() => List.ToList().GetEnumerator();

        /// <summary>By 1-based position or by name; an unknown name throws, as callers expect.</summary>
        public Worksheet this[object index] =>
            index is string s ? List.FirstOrDefault(w => string.Equals(w.Name, s, StringComparison.OrdinalIgnoreCase)) ?? throw new ArgumentException("No sheet " + s)
                              : List[Convert.ToInt32(index) - 1];

        /// <summary>A new sheet, placed before the active one and made active.</summary>
        public Worksheet Add(object Before = null, object After = null, object Count = null, object Type = null)
        {
            int n = List.Count + 1;
            while (List.Any(w => w.Name == "Sheet" + n)) n++;
            var ws = new Worksheet(_wb, "Sheet" + n);
            int at = _wb.ActiveSheet == null ? List.Count : List.IndexOf(_wb.ActiveSheet);
            List.Insert(at, ws);
            ws.Activate();
            _wb.Saved = false;
            return ws;
        }
    }

    public class Worksheet
    {
        static int _nextId;
        static readonly Dictionary<int, Worksheet> _byId = new Dictionary<int, Worksheet>();
        internal readonly Dictionary<(int, int), XCell> CellMap = new Dictionary<(int, int), XCell>();
        internal readonly Dictionary<int, double> ColWidths = new Dictionary<int, double>();
        internal readonly Dictionary<int, double> RowHeights = new Dictionary<int, double>();
        internal Range Selected;
        internal (string what, XlFindLookIn lookIn, XlLookAt lookAt, bool matchCase) LastFind;
        readonly List<ChartObject> _charts = new List<ChartObject>();

        public Workbook Parent { get; }
        public Application Application => Parent.Application;
        public string Name { get; set; }
        public CustomProperties CustomProperties { get; } = new CustomProperties();
        /// <summary>Stand-in only: the number that ADX's references carry as SheetId.</summary>
        public int StandInId { get; }

        internal Worksheet(Workbook wb, string name)
        {
            Parent = wb;
            Name = name;
            lock (_byId) _byId[StandInId = ++_nextId] = this;
            Selected = new Range(this, new List<Rect> { new Rect(1, 1, 1, 1) });
        }

        public static Worksheet FromStandInId(int id) { lock (_byId) return _byId.TryGetValue(id, out var ws) ? ws : null; }

        public Range Cells => new Range(this, new List<Rect> { new Rect(1, 1, Rect.MaxRow, Rect.MaxCol) });
        public RangeIndexer Range => new RangeIndexer(() => this, Application);
        public Range get_Range(object Cell1, object Cell2 = null) => Range[Cell1, Cell2];

        /// <summary>The block from A1 to the last cell holding anything.</summary>
        public Range UsedRange
        {
            get
            {
                var keys = CellMap.Where(kv => !kv.Value.IsEmpty).Select(kv => kv.Key).ToList();
                int r = keys.Count == 0 ? 1 : keys.Max(k => k.Item1), c = keys.Count == 0 ? 1 : keys.Max(k => k.Item2);
                return new Range(this, new List<Rect> { new Rect(1, 1, r, c) });
            }
        }

        public void Activate() { Parent.ActiveSheet = this; Parent.Activate(); }
        public void Select(object Replace = null) => Activate();
        public dynamic Evaluate(object Name) => Calc.Evaluate(Application, this, Convert.ToString(Name));

        /// <summary>With no index the collection, else the chart object at a 1-based position or with that name.</summary>
        public object ChartObjects(object Index = null)
        {
            if (Index == null || Index is Missing) return new ChartObjects(this, _charts);
            return Index is string s ? _charts.First(c => c.Name == s) : _charts[Convert.ToInt32(Index) - 1];
        }

        internal XCell Get(int r, int c, bool create)
        {
            if (CellMap.TryGetValue((r, c), out var cell) || !create) return cell;
            return CellMap[(r, c)] = new XCell();
        }

        internal double ColWidth(int c) => ColWidths.TryGetValue(c, out var w) ? w : 8.43;
        internal double RowHeight(int r) => RowHeights.TryGetValue(r, out var h) ? h : 15;
    }

    public class CustomProperties : IEnumerable
    {
        internal readonly List<CustomProperty> List = new List<CustomProperty>();
        public int Count => List.Count;
        /// <summary>By position, as Excel's: a property deleted during the loop moves the next one into its place, which the loop then passes over.</summary>
        public IEnumerator GetEnumerator() { for (int i = 0; i < List.Count; i++) yield return List[i]; }
        public CustomProperty Add(string Name, object Value)
        {
            var p = new CustomProperty(this) { Name = Name, Value = Value };
            List.Add(p);
            return p;
        }
    }

    public class CustomProperty
    {
        readonly CustomProperties _owner;
        internal CustomProperty(CustomProperties owner) { _owner = owner; }
        public string Name { get; set; }
        public dynamic Value { get; set; }
        public void Delete() => _owner.List.Remove(this);
    }

    public class ChartObjects : IEnumerable
    {
        readonly Worksheet _ws;
        readonly List<ChartObject> _list;
        internal ChartObjects(Worksheet ws, List<ChartObject> list) { _ws = ws; _list = list; }
        public int Count => _list.Count;
        public IEnumerator GetEnumerator() => _list.ToList().GetEnumerator();

        /// <summary>host: a new, empty chart of the given size in points.</summary>
        public ChartObject Add(double Left, double Top, double Width, double Height)
        {
            var co = new ChartObject(_ws) { Name = "Chart " + (_list.Count + 1), Width = Width, Height = Height };
            _list.Add(co);
            return co;
        }
    }

    public class ChartObject
    {
        internal ChartObject(Worksheet ws) { Parent = ws; Chart = new Chart(this); }
        public string Name { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public dynamic Parent { get; }
        public Chart Chart { get; }
        public void Select(object Replace = null) { Parent.Activate(); ((Worksheet)Parent).Application.ActiveChart = Chart; }
    }

    /// <summary>A chart: there is no renderer, so Export writes a blank image of the chart's size.</summary>
    public class Chart
    {
        internal Chart(ChartObject parent) { Parent = parent; }
        public dynamic Parent { get; }
        public string Name => Parent.Name;
        public bool Export(string Filename, object FilterName = null, object Interactive = null)
        {
            using (var bmp = new System.Drawing.Bitmap(Math.Max(1, (int)(Parent.Width * 96 / 72)), Math.Max(1, (int)(Parent.Height * 96 / 72))))
            {
                using (var g = System.Drawing.Graphics.FromImage(bmp)) g.Clear(System.Drawing.Color.White);
                bmp.Save(Filename, System.Drawing.Imaging.ImageFormat.Png);
            }
            return true;
        }
    }
}

namespace Microsoft.Office.Core
{
    /// <summary>Stand-in for Office's command bars: only whether a built-in control is enabled.</summary>
    public class CommandBars
    {
        /// <summary>host: ids of built-in controls that are currently disabled (e.g. while a cell is being edited).</summary>
        public readonly HashSet<string> Disabled = new HashSet<string>();
        public bool GetEnabledMso(string idMso) => !Disabled.Contains(idMso);
    }
}
