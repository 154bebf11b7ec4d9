using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Microsoft.Office.Interop.Excel;
using ixverio;
using log4net;

namespace fendenix
{
    /// <summary>
    /// What the add-in's modules share: the library client, the range converter, the cell links,
    /// the push proxies and the pending pushes.
    /// </summary>
    class Common
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private static Common _instance;

        /// <summary>
        /// Largest number of cells a push or pull may cover.
        /// </summary>
        public const int MaxCellSelection = 1000000;

        /// <summary>
        /// Seconds; 0 leaves the page at the server's minimum interval.
        /// </summary>
        public const int DEFAULT_PULL_INTERVAL = 0;

        private readonly Dictionary<string, PushProxy> _pushProxies = new Dictionary<string, PushProxy>();
        private readonly Dictionary<string, PendingPush> _pendingPushes = new Dictionary<string, PendingPush>();

        private Common()
        {
            API = new API(Properties.Resources.IPP_XLL_OAUTH_CLIENT_ID, Properties.Resources.IPP_XLL_OAUTH_CLIENT_SECRET,
                typeof(Common).Assembly.GetName().Version.ToString(3));
            RangeConverter = new RangeConverter();
            Links = new LinkManager();
        }

        public static Common Instance
        {
            get { return _instance ?? (_instance = new Common()); }
        }

        public API API { get; private set; }
        public RangeConverter RangeConverter { get; private set; }
        public LinkManager Links { get; private set; }

        public PushProxy GetOrCreatePushProxy(string pageName, string folderName, int frequency, bool update)
        {
            string key = PushProxy.CreateKey(pageName, folderName, frequency, update);
            lock (_pushProxies)
            {
                PushProxy proxy;
                if (!_pushProxies.TryGetValue(key, out proxy))
                {
                    proxy = new PushProxy(pageName, folderName, frequency, update);
                    _pushProxies[key] = proxy;
                }
                return proxy;
            }
        }

        public void DeletePushProxy(string pageName, string folderName, int frequency, bool update)
        {
            lock (_pushProxies)
            {
                _pushProxies.Remove(PushProxy.CreateKey(pageName, folderName, frequency, update));
            }
        }

        /// <summary>
        /// After a calculation: the pushes that iPushFusion queued during it are sent.
        /// </summary>
        public void ProcessPendingPushes()
        {
            ProcessPendingPushes(null);
        }

        /// <summary>
        /// As ProcessPendingPushes(), with only the pushes queued from the given workbook (all when
        /// null).
        /// </summary>
        public void ProcessPendingPushes(Workbook wb)
        {
            List<PendingPush> pushes;
            lock (_pendingPushes)
            {
                pushes = _pendingPushes.Where(p => wb == null || p.Value.Workbook == wb).Select(p => p.Value).ToList();
                foreach (var push in pushes)
                {
                    _pendingPushes.Remove(push.Key);
                }
            }
            foreach (var push in pushes)
            {
                if (!API.LoggedIn || API.PauseAllUpdates)
                {
                    continue;
                }
                push.Page.PushInterval = push.Interval;
                push.Page.Push(push.Content, new PushRequestCompleted(push.PageName, push.FolderName, push.Interval, push.Update).HandlePushReqComplete);
            }
        }

        /// <summary>
        /// Queues a push of content to page, sent by ProcessPendingPushes; a newer push under the
        /// same page, folder, interval and update replaces it.
        /// </summary>
        public void QueuePush(ixverio.Page page, Content content, string pageName, string folderName, int interval, bool update, Workbook wb)
        {
            var push = new PendingPush { Key = PushProxy.CreateKey(pageName, folderName, interval, update), Page = page, Content = content,
                PageName = pageName, FolderName = folderName, Interval = interval, Update = update, Workbook = wb };
            lock (_pendingPushes)
            {
                _pendingPushes[push.Key] = push;
            }
        }

        private class PendingPush
        {
            public string Key, PageName, FolderName;
            public ixverio.Page Page;
            public Content Content;
            public int Interval;
            public bool Update;
            public Workbook Workbook;
        }

        private static readonly Regex PageAndFolder = new Regex(@"\[([^\[\]]*)\]\[([^\[\]]*)\]");

        /// <summary>
        /// Reads page and folder back from an iPull text, where they stand as "[page][folder]"
        /// (e.g. "12:00:00 Success [PRICES][FX][rows:2][cols:3]"). Both are empty when absent.
        /// </summary>
        public static void DecodeiPullString(string iPullString, out string pageName, out string folderName)
        {
            Match m = PageAndFolder.Match(iPullString ?? "");
            pageName = m.Success ? m.Groups[1].Value : "";
            folderName = m.Success ? m.Groups[2].Value : "";
            if (!m.Success)
            {
                log.WarnFormat("DecodeiPullString: no page and folder in '{0}'", iPullString);
            }
        }
    }
}
