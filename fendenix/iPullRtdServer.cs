/*
 * Excel RTD server that feeds cells from pull proxies shared per page and folder. ConnectData
 * validates the five topic strings and attaches the topic to a PullProxy, with UpdateNotify as its
 * callback. It also records the topic's parameters so DisconnectData can find the proxy again.
 * UpdateNotify queues the newest value per topic and signals Excel, which then calls RefreshData
 * to collect and clear the queue under the same lock. ServerStart and ServerTerminate set and
 * clear the Excel callback that UpdateNotify signals.
 */
namespace fendenix {
    using AddinExpress.RTD;
    using ixverio;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Runtime.InteropServices;

    [GuidAttribute("627EF32A-6F47-4354-A92D-981BE721F0C0"), ProgId("telnorex.iPullRtd")]
    public class iPullRtdServer : ADXRTDServerModule, IRtdServer
    {
        /// <summary>
        /// Null before ServerStart and after ServerTerminate. While null, updates are still queued
        /// but Excel is not signalled.
        /// </summary>
        IRTDUpdateEvent _excelRtdCallback;
        private IContainer components;
        /// <summary>
        /// Guards _pendingUpdates between UpdateNotify and RefreshData.
        /// </summary>
        private object _lock = new object();
        /// <summary>
        /// Holds only the latest value for each topic id until Excel collects it.
        /// </summary>
        private Dictionary<int, string> _pendingUpdates = new Dictionary<int, string>();
        /// <summary>
        /// Maps a topic id to its connect arguments, so DisconnectData can locate the shared proxy.
        /// </summary>
        private IDictionary<int, iPullRtdParams> _params = new Dictionary<int, iPullRtdParams>();

        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public iPullRtdServer()
        {
            this.InitializeComponent();
        }

        public override IContainer GetContainer()
        {
            if (this.components == null)
            {
                this.components = new Container();
            }

            return this.components;
        }

        [System.Runtime.InteropServices.ComRegisterFunctionAttribute()]
        public static void RTDServerRegister(Type t)
        {
            AddinExpress.RTD.ADXRTDServerModule.ADXRTDServerRegister(t);
        }

        [System.Runtime.InteropServices.ComUnregisterFunctionAttribute()]
        public static void RTDServerUnregister(Type t)
        {
            AddinExpress.RTD.ADXRTDServerModule.ADXRTDServerUnregister(t);
        }

        /// <summary>
        /// The base module's current instance, or null when that instance is not an iPullRtdServer.
        /// </summary>
        public static iPullRtdServer CurrentInstance
        {
            get
            {
                return ADXRTDServerModule.CurrentInstance as iPullRtdServer;
            }
        }

        /// <summary>
        /// Returns 1, a positive value that Excel takes as a successful start.
        /// </summary>
        public int ServerStart(IRTDUpdateEvent callback)
        {
            _excelRtdCallback = callback;
            return 1;
        }

        public void ServerTerminate()
        {
            _excelRtdCallback = null;
        }

        /// <summary>
        /// Expects exactly five topic strings, in order: the pull-server identifier from resources,
        /// page name, folder name, interval as an integer and update flag as a boolean. A wrong
        /// count or identifier returns the connect-error text, and an unparsable interval or flag
        /// returns the params-error text. Neither case registers anything.
        /// </summary>
        public object ConnectData(int topicId, ref Array strings, ref bool newValues)
        {
            if (strings.Length != 5 || (strings.GetValue(0) as string) != Properties.Resources.IPP_RTD_IPULL_GUID)
            {
                return Properties.Resources.IPP_RTD_ERROR_CONNECT;
            }
            string pageName = strings.GetValue(1) as string;
            string folderName = strings.GetValue(2) as string;
            int interval = -1;
            bool update = false;
            if (!Int32.TryParse(strings.GetValue(3) as string, out interval) ||
                !Boolean.TryParse(strings.GetValue(4) as string, out update))
            {
                return Properties.Resources.IPP_RTD_ERROR_PARAMS;
            }

            // Topics with the same page and folder reuse one proxy, each adding a reference keyed
            // by its topic id.
            var proxy = PullProxy.FindOrCreateProxy(pageName, folderName);
            proxy.AddRef(topicId, interval, update, UpdateNotify);
            StoreParams(topicId, new iPullRtdParams(pageName, folderName, interval, update));

            // When updating is off, updates are paused or the user is not logged in, the cell
            // keeps its current value unless ClearValuesOnOpen is set. Example: update "false"
            // with ClearValuesOnOpen false returns null with newValues false; with it true, the
            // proxy's value is returned as normal.
            if (!update ||
                Common.Instance.API.PauseAllUpdates ||
                !Common.Instance.API.LoggedIn)
            {
                if (!sollaDorConfig.Current.ClearValuesOnOpen)
                {
                    newValues = false;
                    return null;
                }
            }

            newValues = true;
            return proxy.RtdValue;
        }

        /// <summary>
        /// Releases the topic's proxy reference and drops the proxy once RemoveRef reports fewer
        /// than one reference. An unknown topic id does nothing.
        /// </summary>
        public void DisconnectData(int topicId)
        {
            iPullRtdParams param = FindParams(topicId);
            if (param != null)
            {
                var proxy = PullProxy.FindProxy(param.PageName, param.FolderName);
                if (proxy != null)
                {
                    if (proxy.RemoveRef(topicId) < 1)
                    {
                        PullProxy.RemoveProxy(param.PageName, param.FolderName);
                    }
                }
                // Parameters are deleted even when the proxy is already gone, so a repeated
                // disconnect is a no-op.
                DeleteParams(topicId);
            }
        }

        /// <summary>
        /// Builds Excel's 2-by-N array, with topic ids in row 0 and values in row 1, then empties
        /// the queue under the lock. An update arriving afterwards is kept for the next refresh.
        /// With nothing queued, topicCount is 0 and a 2-by-0 array is returned.
        /// </summary>
        public Array RefreshData(ref int topicCount)
        {
            Object[,] data = null;
            lock (_lock)
            {
                topicCount = _pendingUpdates.Count;
                data = new Object[2, topicCount];
                int index = 0;
                foreach (var key in _pendingUpdates.Keys)
                {
                    data[0, index] = key;
                    data[1, index] = _pendingUpdates[key];
                    index++;
                }
                _pendingUpdates.Clear();
            }
            return data;
        }

        /// <summary>
        /// Returning 1 tells Excel the server is still alive.
        /// </summary>
        public int Heartbeat()
        {
            return 1;
        }

        /// <summary>
        /// Overwrites any queued value for the topic, so several updates between refreshes reach
        /// Excel as the last one. Example: values "1" then "2" for topic 7 give one column (7,
        /// "2"). Excel is signalled in up to five attempts; a success sets retryCount to 5 to leave
        /// the loop, and each failure is logged. The signal is sent while holding the lock, so
        /// RefreshData waits until it finishes.
        /// </summary>
        public void UpdateNotify(int topicId, string rtdValue)
        {
            lock (_lock)
            {
                _pendingUpdates[topicId] = rtdValue;

                if (_excelRtdCallback != null)
                {
                    int retryCount = 0;
                    while (retryCount < 5)
                    {
                        try
                        {
                            _excelRtdCallback.UpdateNotify();
                            retryCount = 5;
                        }
                        catch (Exception)
                        {
                            retryCount++;
                            log.Error("*** FAILED TO NOTIFY EXCEL ***");
                        }
                    }
                }
            }
        }

        private void StoreParams(int topicId, iPullRtdParams param)
        {
            _params[topicId] = param;
        }

        private iPullRtdParams FindParams(int topicId)
        {
            iPullRtdParams param = null;
            _params.TryGetValue(topicId, out param);
            return param;
        }

        private void DeleteParams(int topicId)
        {
            _params.Remove(topicId);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.Interval = 86400000;
        }
    }

    /// <summary>
    /// Read-only record of one topic's connect arguments, kept so disconnect can rebuild the proxy
    /// key.
    /// </summary>
    internal class iPullRtdParams
    {
        public string PageName
        {
            get;
            private set;
        }
        public string FolderName
        {
            get;
            private set;
        }
        public int Interval
        {
            get;
            private set;
        }
        public bool Update
        {
            get;
            private set;
        }
        public iPullRtdParams(string pageName, string folderName, int interval, bool update)
        {
            PageName = pageName;
            FolderName = folderName;
            Interval = interval;
            Update = update;
        }
    }
}
