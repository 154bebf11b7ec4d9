/*
 * Excel RTD server that binds each topic to a push proxy obtained from Common.Instance, keyed by
 * page, folder, interval and update flag. ConnectData validates the same five-string layout as the
 * pull server, records the parameters and hands the proxy the topic id and this server.
 * UpdateNotify queues the latest value per topic and signals Excel, which drains the queue with
 * RefreshData under the same lock. DisconnectData deletes the proxy using the recorded parameters.
 */
namespace fendenix {
    using AddinExpress.RTD;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Runtime.InteropServices;
    using System.Threading;

    [GuidAttribute("FAE0B90B-5FF4-4E45-86C3-143B85183A1E"), ProgId("telnorex.iPushRtd")]
    public class iPushRtdServer : ADXRTDServerModule, IRtdServer
    {
        IRTDUpdateEvent _excelRtdCallback;
        private IContainer components;
        private object _lock = new object();
        private Dictionary<int, string> _pendingUpdates = new Dictionary<int, string>();
        private IDictionary<int, iPushRtdParams> _params = new Dictionary<int, iPushRtdParams>();

        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public iPushRtdServer()
        {
            this.InitializeComponent();

            // Logs the thread and application domain the server is created in, to trace which
            // context Excel loads it into.
            log.InfoFormat("   ***   iPushRtd: Thread {0} in {1} with AppDomainID = {2}.",
            Thread.CurrentThread.ManagedThreadId,
            Thread.GetDomain().FriendlyName,
            Thread.GetDomainID().ToString());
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

        public static iPushRtdServer CurrentInstance
        {
            get
            {
                return ADXRTDServerModule.CurrentInstance as iPushRtdServer;
            }
        }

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
        /// Strings: [0] the push identifier from resources, [1] page, [2] folder, [3] integer
        /// interval, [4] boolean update. A wrong count or identifier returns the connect-error
        /// text, and an unparsable interval or flag returns the params-error text.
        /// </summary>
        public object ConnectData(int topicId, ref Array strings, ref bool newValues)
        {
            if (strings.Length != 5 || (strings.GetValue(0) as string) != Properties.Resources.IPP_RTD_IPUSH_GUID)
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

            // Parameters are stored before the proxy is obtained. All four values are needed later
            // to delete the same proxy.
            StoreParams(topicId, new iPushRtdParams(pageName, folderName, interval, update));

            PushProxy proxy = Common.Instance.GetOrCreatePushProxy(pageName, folderName, interval, update);
            proxy.RTDTopicId = topicId;
            proxy.RtdServer = this;

            // Unlike the pull server, newValues is always true and the proxy's current value is
            // returned regardless of login or pause state.
            newValues = true;
            return proxy.RtdValue;
        }

        /// <summary>
        /// Deletes the proxy by all four recorded values, then drops the parameters. An unknown
        /// topic id does nothing.
        /// </summary>
        public void DisconnectData(int topicId)
        {
            iPushRtdParams param = FindParams(topicId);
            if (param != null)
            {
                Common.Instance.DeletePushProxy(param.PageName, param.FolderName, param.Interval, param.Update);
                DeleteParams(topicId);
            }
        }

        /// <summary>
        /// Uses the same 2-by-N layout as the pull server, with topic ids in row 0 and values in
        /// row 1. The queue is cleared under the lock, and an empty queue yields a count of 0 and a
        /// 2-by-0 array.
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

        public int Heartbeat()
        {
            return 1;
        }

        /// <summary>
        /// Keeps only the newest value per topic until the next refresh, and signals Excel in up to
        /// five attempts until one succeeds. Failures are not logged here. Signalling happens
        /// inside the lock, so RefreshData waits for it.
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
                        }
                    }
                }
            }
        }

        private void StoreParams(int topicId, iPushRtdParams param)
        {
            _params[topicId] = param;
        }

        private iPushRtdParams FindParams(int topicId)
        {
            iPushRtdParams param = null;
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
    /// Read-only record of one topic's connect arguments, kept so disconnect can name the same
    /// proxy.
    /// </summary>
    internal class iPushRtdParams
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
        public iPushRtdParams(string pageName, string folderName, int interval, bool update)
        {
            PageName = pageName;
            FolderName = folderName;
            Interval = interval;
            Update = update;
        }
    }
}
