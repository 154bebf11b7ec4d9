/*
 * Keeps an Excel chart linked to an ixverio page and pushes it there on a repeating timer. The
 * constructor finds the chart's worksheet and page, then starts the cycle: one push runs straight
 * away on a task, and a one-shot timer re-arms itself after each timed push, so the timer's pushes
 * run one after another. Setting Active starts or stops that cycle. Before each push the chart and
 * worksheet are probed through COM, and if they are gone the component stops and removes itself
 * from LiveChartManager. The last pushed content is kept in _previousPush and passed by reference
 * to LiveChartManager.PushChart.
 */
using System;
using System.Timers;
using ixverio;
using log4net;
using System.Reflection;
using Excel = Microsoft.Office.Interop.Excel;


namespace fendenix
{
    internal sealed class LiveChart : LiveComponent, IDisposable
    {
        private bool _active;
        private static readonly ILog log =
            LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// A null timer means no push cycle is running, and Stop, Start and OnTimer all rely on
        /// that.
        /// </summary>
        private Timer _timer = null;

        public LiveChart(Excel.Chart chart, int pageId, int interval, bool active, string id = null, string name = "") : base(id)
        {
            Chart = chart;
            Interval = interval;
            // The field is set rather than Active, because the setter would call Start before
            // PageId is assigned; Start instead runs once at the end, after Page is resolved.
            _active = active;
            PageId = pageId;
            if (!string.IsNullOrEmpty(name))
            {
                Name = name;
            }

            // Chart.Parent is the ChartObject and its Parent is the worksheet, the same chain that
            // Select and ExcelLocation walk.
            ExcelSheet = (Excel.Worksheet)Chart.Parent.Parent;

            this.Page = GetPage();

            this.Start();
        }

        public override string ExcelType { get { return "Chart"; } }
        public override string IpushPullType { get { return "LIVE"; } }
        public override string IpushPullOperation { get { return "PUSH"; } }
       
        public override int Interval { get; set; }

        public override bool Active
        {
            get { return _active; }
            set
            {
                _active = value;
                if (_active)
                {
                    Start();
                }
                else
                {
                    Stop();
                }
            }
        }

        private Excel.Chart Chart { get; set; }

        internal Excel.Workbook WorkBook
        {
            get
            {
                Excel.Workbook wb = null;

                try
                {
                    if (this.Chart != null)
                    {
                        // Chart to ChartObject to Worksheet to Workbook; if any COM step fails,
                        // the message is logged and null is returned.
                        wb = this.Chart.Parent.Parent.Parent as Excel.Workbook;
                    }
                }
                catch (Exception x)
                {
                    log.Debug(x.Message);
                }

                return wb;
            }
        }
        public override LiveComponentManager Manager
        {
            get
            {
                return LiveChartManager.Instance;
            }
        }


        /// <summary>
        /// The lookup runs only while Page is null, so a missing page is asked for again on every
        /// call and sets the status message each time.
        /// </summary>
        private ixverio.Page GetPage()
        {
            if(this.Page == null)
            {
                this.Page = Common.Instance.API.GetPageById(this.PageId);
                if (this.Page == null)
                {
                    StatusMessage = "Page not Found!";
                }
            }
            return this.Page;            
        }

        /// <summary>
        /// Any running timer is discarded first, so calling Start twice never leaves two timers.
        /// Nothing is scheduled when the component is inactive, the page is missing or Interval is
        /// zero or below.
        /// </summary>
        private void Start()
        {
            if (_timer != null)
            {
                Stop();
            }

            var p = GetPage();
            if(Active && p !=null && Interval > 0)
            {
                System.Threading.Tasks.Task t = new System.Threading.Tasks.Task(PushChart);
                t.Start();

                _timer = new Timer();
                // Interval is in seconds, for example 5 gives 5000 ms.
                _timer.Interval = Interval * 1000;
                // With AutoReset off, the timer fires once, and OnTimer restarts it only after the
                // push finishes, so the next push begins Interval seconds after the previous one
                // ended.
                _timer.AutoReset = false;
                _timer.Elapsed += OnTimer;
                _timer.Start();
            }
        }

        private void OnTimer(object sender, ElapsedEventArgs e)
        {
            PushChart();

            // Stop sets _timer to null, so a Stop made during a push ends the cycle here instead
            // of re-arming.
            if(_timer != null)
            {
                _timer.Start();
            }
        }

        private string _previousPush;
        private void PushChart()
        {
            // Skipped pushes still re-arm the timer through OnTimer, so pushing resumes by itself
            // once updates are unpaused or Active is set again.
            if (!Active || Common.Instance.API.PauseAllUpdates) { return; }

            if (!IsValid())
            {
                Remove();
                return;
            }

            var pg = GetPage();
            if (pg == null) { return; }

            int retry = 0;

            // The loop ends after a successful push, after any error other than
            // OutOfMemoryException, or after the chart has been found again twice.
            while(retry < 2)
            { 
                try
                {
                    LiveChartManager.PushChart(Chart, pg, ref _previousPush);
                    StatusMessage = pg.LastPushStatusString;
                    break;
                }
                catch (Exception e)
                {
                    if (e is OutOfMemoryException)
                    {
                        // Takes the text after the last '!' of the location, which is the
                        // ChartObject name, for example "'[Book1.xlsx]Sheet1'!Chart 1" gives
                        // "Chart 1". The chart is then found again by that name on its worksheet.
                        string name = this.ExcelLocation().Substring(this.ExcelLocation().LastIndexOf('!') + 1);
                        Chart = LiveChartManager.Instance.FindChart(name, this.Chart.Parent.Parent as Excel.Worksheet);
                        if(Chart != null)
                        {
                            retry++;
                        }
                    }
                    else
                    {
                        log.Error(e.Message);
                        StatusMessage = e.Message;
                        break;
                    }
                }
            }
        }

        private void Stop()
        {
            if (_timer == null) { return; }

            log.Debug("Live Chart: Stopping timer");
            _timer.Enabled = false;
            _timer.Stop();
            _timer = null;
        }

        /// <summary>
        /// With external true this gives "'[Book1.xlsx]Sheet1'!Chart 1", and with false it gives
        /// "Sheet1'!Chart 1". If any COM access fails, Chart and ExcelSheet are cleared, so later
        /// IsValid calls return false, and "#REF" is returned.
        /// </summary>
        public override string ExcelLocation(bool external = true)
        {
            try
            {
                string ExternalLocation = "";
                if (external)
                {
                    ExternalLocation = "'[" + Chart.Parent.Parent.Parent.Name + "]";
                }

                return ExternalLocation + Chart.Parent.Parent.Name + "'!" + Chart.Parent.Name;
            }
            catch
            {
                Chart = null;
                ExcelSheet = null;
                return "#REF";
            }
        }

        public override void Remove()
        {
            // The timer is stopped before unregistering so that no further timed push starts.
            // ExcelSheet.Parent is the workbook, and clearing Saved marks it as changed.
            Stop();
            LiveChartManager.Instance.Remove(this);

            try
            {
                ExcelSheet.Parent.Saved = false;
            }
            catch
            {
                // Sometimes we are unable to set the saved flag. We "try" because we don't care
                // about success or failure. Sometimes you get back the error
                //
                // System.Runtime.InteropServices.COMException (0x800A03EC):
                //      Exception from HRESULT: 0x800A03EC
                //      at Microsoft.Office.Interop.Excel.Parameters.set_Saved(Boolean rhs)
                // 
                // ie someone has edited a chart/worksheet. Just forget about it.
            }
        }

        public override bool IsForThisWorkbook(Excel.Workbook wb)
        {
            if (wb == this.Chart.Parent.Parent.Parent as Excel.Workbook)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Validity is tested by reading Name through COM. Only the two HResult values checked
        /// below count as invalid, and any other exception still falls through to return true.
        /// </summary>
        public override bool IsValid()
        {
            try
            {
                if (ExcelSheet != null)
                {
                    // Simple check. Try and read the name. If it is not available then an exception will be thrown
                    // and we will know it is no longer valid
                    var interrogate = ExcelSheet.Name;
                }
                else
                {
                    return false;
                }
                if (Chart != null)
                {
                    // Simple check. Try and read the name. If it is not available then an exception will be thrown
                    // and we will know it is no longer valid
                    var interrogate = Chart.Name;
                }
                else
                {
                    return false;
                }
            }
            catch(Exception e)
            {
                if(e.HResult == -2147467259 || e.HResult == -2147221080)
                {
                    return false;
                }                
            }
            return true;
        }

        internal bool IsThisChart(Microsoft.Office.Interop.Excel.Chart c)
        {
            if(c == this.Chart)
            {
                return true;
            }
            return false;
        }

        public override bool Assess(bool forcePull = false, bool removeFromWorkbook = true)
        {
            // Returns true when the chart is no longer valid, and removes it only when
            // removeFromWorkbook is set.
            var removed = !IsValid();
            if (removed && removeFromWorkbook)
            {
                Remove();
            }

            return removed;
        }

        public override void Select()
        {
            if (Chart == null) { return; }

            try
            {
                // The worksheet has to be selected before its ChartObject can be selected.
                var worksheet = Chart.Parent.Parent as Excel.Worksheet;
                if (worksheet != null)
                {
                    worksheet.Select();
                    var chartObject = Chart.Parent as Excel.ChartObject;
                    if (chartObject != null)
                    {
                        chartObject.Select();
                    }
                }
            }
            catch (Exception e)
            {
                log.Error(e.Message);
            }
        }

        public override int DisplayImageIndex
        {
            get
            {
                const int IMAGE_GREEN = 0;
                const int IMAGE_AMBER = 4;
                const int IMAGE_RED = 8;

                // Red takes priority: a missing page or a failed last push shows red even when the
                // component is inactive or paused.
                if (Page == null || !Page.LastPushHTTPRequestWasSuccessful)
                {
                    return IMAGE_RED;
                }

                if (!Active || Common.Instance.API.PauseAllUpdates)
                {
                    return IMAGE_AMBER;
                }

                return IMAGE_GREEN;
            }
        }
        public override string ManualActionCaption
        {
            get { return "Push"; }
        }


        /// <summary>
        /// Pushes at once on the calling thread, apart from the timer cycle, and still goes through
        /// the same Active, pause and validity checks.
        /// </summary>
        public override void ManualAction(Action<iPPStatus, Page> callBack = null)
        {
            PushChart();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);

        }
        /// <summary>
        /// Only the timer is released here; the component stays registered with LiveChartManager
        /// until Remove is called.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (_timer != null)
                {
                    _timer.Dispose();
                }
                _timer = null;
            }
        }
    }
}
