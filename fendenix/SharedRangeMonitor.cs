using log4net;
using System.Reflection;
using System.Threading;

namespace fendenix
{
    /// <summary>
    /// This class starts a thread that checks the resolution status of the dynamic shared ranges
    /// and reports new names to Excel if there are changes that affect it.
    /// 
    /// In addition, in certain circumstance with modeless dialog boxes, it seems that Excel's calcs
    /// for pull ranges are not happening, so this calls a function to pull unassessed shared ranges.
    /// It also turns out that certain scenarios, like when calcs are disabled, UDFs don't recalc so
    /// let's push out changes ALL the time. This seems counter-intuitive, but we have deduping logic
    /// to mitigate the problem.
    /// 
    /// </summary>
    internal class SharedRangeMonitor
    {
        static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Created by the static constructor, so the monitor thread starts the first time the class
        /// is touched.
        /// </summary>
        private static readonly SharedRangeMonitor _instance = null;

        private Thread _monitorThread;

        public static SharedRangeMonitor Instance
        {
            get
            {
                return _instance;
            }
        }

        private SharedRangeMonitor()
        {
            _monitorThread = new Thread(ThreadFunc);
            // A background thread does not keep the process alive when Excel shuts down.
            _monitorThread.IsBackground = true;
            _monitorThread.Start();
        }

        static SharedRangeMonitor()
        {
            _instance = new SharedRangeMonitor();
        }

        public void Terminate()
        {
            if (_monitorThread != null)
            {
                // Abort raises ThreadAbortException inside ThreadFunc, which the catch block logs
                // as a normal exit.
                _monitorThread.Abort();
                _monitorThread = null;
            }
        }

        private void ThreadFunc()
        {
            try
            {
                int ctr = 0;
                while (true)
                {
                    // New page content is requested every 5 seconds; dynamic ranges are
                    // re-assessed on every twelfth pass, about once a minute.
                    Thread.Sleep(5000);
                    ctr++;
                    iPushPullRibbon.CurrentInstance.SendMessage(LiveComponentManager.NEWPAGECONTENT);
                    // ctr reaches 12 before the reset, so twelve 5-second sleeps pass between
                    // dynamic assessments.
                    if (ctr > 11)
                    {
                        ctr = 0;
                        iPushPullRibbon.CurrentInstance.SendMessage(LiveComponentManager.ASSESSDYNAMIC);
                    }
                }
            }
            catch
            {
                log.Debug("SharedRangeMonitor exiting");
            }
        }
    }
}
