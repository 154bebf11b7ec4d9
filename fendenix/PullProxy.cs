/*
 * Keeps one shared pull proxy per page and folder pair, which Excel RTD topics on that page
 * register with and get their cell text from. AddRef and RemoveRef count the topics that want live
 * updates: the first such topic starts the page pulling, the last one leaving stops it, and the
 * pull interval always follows the smallest interval asked for. Each pulled result goes through
 * OnPagePulled, which calls NotifyExcel, and NotifyExcel hands every topic the status text built
 * by RtdValue. Static handlers pass the API's login, logout and page refresh events on to every
 * registered proxy.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Net;

using ixverio;
using log4net;

namespace fendenix
{
    class PullProxy
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Holds the registered topics, keyed by RTD topic id.
        /// </summary>
        private Dictionary<int, PullProxyRef> _refs = new Dictionary<int, PullProxyRef>();
        private Page _page;
        private iPPStatus _lastStatus;
        /// <summary>
        /// Stays false from a page's reattachment until its first pull result, and while false
        /// RtdValue reports the page as paused.
        /// </summary>
        private bool _responseReceived;
        /// <summary>
        /// The registry of all proxies, keyed by upper-cased page and folder joined by '|'.
        /// </summary>
        private static IDictionary<string, PullProxy> _iPullProxies;

        internal string PageName { get; private set; }
        internal string FolderName { get; private set; }
        /// <summary>
        /// Counts only the entries in _refs whose Update flag is set.
        /// </summary>
        private int UpdatingReferences { get; set; }
        /// <summary>
        /// -1 means no content has been accepted yet, so any content with sequence number 0 or more
        /// counts as newer.
        /// </summary>
        private int LastSequenceNumber { get; set; }

        internal PullProxy(string folderName, string pageName)
        {
            PageName = pageName;
            FolderName = folderName;
            UpdatingReferences = 0;

            // The page is looked up only while logged in; otherwise it stays null until a page
            // refresh event attaches it.
            if (Common.Instance.API.LoggedIn)
            {
                _page = Common.Instance.API.GetPageByName(FolderName, PageName);
            }
            LastSequenceNumber = -1;
            _lastStatus = new iPPStatus(HttpStatusCode.OK, false, null);
        }

        static PullProxy()
        {
            // The registry is created before the handlers are hooked up, because the handlers loop
            // over it.
            _iPullProxies = new Dictionary<string, PullProxy>();

            Common.Instance.API.OnLogin += OnApiLogin;
            Common.Instance.API.OnLogout += OnApiLogout;
            Common.Instance.API.OnRefreshPages += OnApiRefreshPages;
        }

        private int MinUpdatingInterval()
        {
            // If no updating topic asks for a smaller interval, 2147483 is returned.
            var ret = 2147483;
            foreach (var iref in _refs.Values)
            {
                if (iref.Update && iref.Interval < ret)
                {
                    ret = iref.Interval;
                }
            }
            return ret;
        }

        internal int AddRef(int rtdTopicId, int interval, bool update, Action<int, string> callback)
        {
            if (update)
            {
                UpdatingReferences += 1;
            }

            // A second call with the same topic id replaces the stored entry.
            _refs[rtdTopicId] = new PullProxyRef(interval, update, callback);

            // Only the first updating topic starts the subscription, and Subscribe sets the
            // interval itself. In every other case an attached page just gets its interval
            // recomputed, for example topics asking for 5000 and then 1000 leave the page at 1000.
            if (update && UpdatingReferences == 1)
            {
                if (Common.Instance.API.LoggedIn)
                {
                    Subscribe();
                }
            }
            else if (_page != null)
            {
                _page.PullInterval = MinUpdatingInterval();
            }
            return _refs.Count;
        }

        private void Subscribe()
        {
            // With no updating topics there is nothing to pull, so the page is not even looked up.
            if (UpdatingReferences < 1)
            {
                return;
            }

            // The page is looked up again here, so the subscription goes to the API's current page
            // object.
            _page = Common.Instance.API.GetPageByName(FolderName, PageName);

            if (_page != null)
            {
                _page.Updates += OnPagePulled;
                _page.PullInterval = MinUpdatingInterval();
                _page.PullStart();
                log.InfoFormat("PullProxy.Subscribe: [{0},{1}] Subscribe", FolderName, PageName);
            }
        }

        private void Unsubscribe()
        {
            if (_page != null)
            {
                _page.Updates -= OnPagePulled;
                _page.PullStop();
                // Resetting to -1 lets the first content after a later subscribe pass the sequence
                // check in OnPagePulled.
                LastSequenceNumber = -1;
                log.InfoFormat("PullProxy.Unsubscribe: [{0},{1}] Unsubscribe", FolderName, PageName);
            }
        }

        internal int RemoveRef(int rtdTopicId)
        {
            PullProxyRef rtdRef = null;
            // An unknown topic id leaves everything unchanged and only the current count is
            // returned.
            _refs.TryGetValue(rtdTopicId, out rtdRef);
            if (rtdRef != null)
            {
                if (rtdRef.Update)
                {
                    UpdatingReferences -= 1;
                }

                _refs.Remove(rtdTopicId);

                // Removing a topic without the Update flag never changes the subscription or the
                // interval.
                if (rtdRef.Update)
                {
                    if (UpdatingReferences < 1)
                    {
                        Unsubscribe();
                    }
                    else if (_page != null)
                    {
                        _page.PullInterval = MinUpdatingInterval();
                    }
                }
            }
            return _refs.Count;
        }

        internal void OnPagePulled(object sender, ContentEventArgs args)
        {
            Page page = sender as Page;
            _responseReceived = true;

            if (!args.Status.OK)
            {
                // Resetting after an error makes the next successful content count as new.
                LastSequenceNumber = -1;
            }

            // An error, or the first success after an error, is always passed on, so cells switch
            // between error text and normal text at once.
            if (!args.Status.OK || !_lastStatus.OK)
            {
                _lastStatus = args.Status;
                NotifyExcel();
            }
            else
            {
                // While results stay OK, only content with a higher sequence number is passed on.
                // For example, after sequence 5 has been accepted, another pull with sequence 5 is
                // ignored and sequence 6 is stored and passed on.
                if (args.Status.OK && page.Content.SequenceNumber > LastSequenceNumber)
                {
                    _lastStatus = args.Status;
                    LastSequenceNumber = page.Content.SequenceNumber;
                    NotifyExcel();
                }
            }
        }

        /// <summary>
        /// Normally only updating topics are called back. notifyAll also reaches the non-updating
        /// topics, for changes such as a page appearing or disappearing that all cells must show.
        /// </summary>
        private void NotifyExcel(bool notifyAll = false)
        {
            foreach (var rtdTopicId in _refs.Keys)
            {
                var rtdRef = _refs[rtdTopicId];
                if (notifyAll || rtdRef.Update)
                {
                    rtdRef.Callback(rtdTopicId, RtdValue);
                }
            }
        }

        internal void OnRefreshPages()
        {
            // Checks the attached page against a fresh lookup. A page that has disappeared is
            // detached, and a page that has just appeared is attached.
            var tempPage = Common.Instance.API.GetPageByName(FolderName, PageName);

            if (_page != null && tempPage == null)
            {
                Unsubscribe();
                _page = null;
                NotifyExcel(true);
            }
            if (_page == null && tempPage != null)
            {
                // Cleared so that cells show the paused text until the new subscription delivers
                // its first pull.
                _responseReceived = false;
                _page = tempPage;
                Subscribe();
                NotifyExcel(true);
            }
        }

        internal void OnLogin()
        {
            // subscriptions are started automatically following onRefreshPages
        }

        internal void OnLogout()
        {
            // Unsubscribe is called before _page is cleared, because it needs the page to detach
            // the handler and stop pulling.
            Unsubscribe();
            _page = null;
        }

        internal string RtdValue
        {
            get
            {
                // The checks run in order of precedence: not logged in, then no page, then the
                // last error, then waiting for the first response, and finally the success text
                // with the content's row and column counts.
                if (!Common.Instance.API.LoggedIn)
                {
                    return Properties.Resources.IPP_XLL_NOT_LOGGED_IN;
                }
                if (_page == null)
                {
                    return Properties.Resources.IPP_XLL_INVALID_PAGE_OR_FOLDER;
                }
                if (_lastStatus != null && !_lastStatus.OK)
                {
                    return string.Format("{0} Error: {1} [{2}][{3}]",
                                         _lastStatus.Time.ToString("HH:mm:ss"),
                                         _lastStatus.ToString(),
                                         _page.Name,
                                         _page.Folder.Name);
                }
                if (!_responseReceived)
                {
                    return string.Format("{0} Paused... [{1}][{2}]",
                                        _lastStatus.Time.ToString("HH:mm:ss"),
                                        _page.Name,
                                        _page.Folder.Name);
                }
                else
                {
                    return string.Format("{0} Success [{1}][{2}][rows:{3}][cols:{4}]",
                                         _lastStatus.Time.ToString("HH:mm:ss"),
                                         _page.Name,
                                         _page.Folder.Name,
                                         _page.Content.Rows,
                                         _page.Content.Cols);
                }
            }
            private set
            {
                RtdValue = value;
            }
        }

        /// <summary>
        /// The lookup key is page then folder, both upper-cased, so names match regardless of case,
        /// and joined by '|' as the push proxies' keys are, so page "AB" in "C" and "A" in "BC"
        /// get two keys.
        /// </summary>
        internal static PullProxy FindProxy(string pageName, string folderName)
        {
            pageName = pageName.ToUpper();
            folderName = folderName.ToUpper();
            PullProxy ret = null;
            _iPullProxies.TryGetValue(pageName + "|" + folderName, out ret);
            return ret;
        }

        /// <summary>
        /// Builds the key with the same upper-cased names that FindProxy uses, so a proxy created
        /// here is found again by FindProxy. The new proxy keeps the upper-cased names as its
        /// PageName and FolderName.
        /// </summary>
        internal static PullProxy FindOrCreateProxy(string pageName, string folderName)
        {
            pageName = pageName.ToUpper();
            folderName = folderName.ToUpper();
            PullProxy ret = FindProxy(pageName, folderName);
            if (ret == null)
            {
                ret = new PullProxy(folderName, pageName);
                _iPullProxies[pageName + "|" + folderName] = ret;
            }
            return ret;
        }

        internal static void RemoveProxy(string pageName, string folderName)
        {
            pageName = pageName.ToUpper();
            folderName = folderName.ToUpper();
            // Removing a key that is not registered changes nothing. The proxy's own subscription
            // is not stopped here.
            _iPullProxies.Remove(pageName + "|" + folderName);
        }

        internal static void OnApiLogin(object sender, EventArgs args)
        {
            foreach (var iProxy in _iPullProxies.Values)
            {
                iProxy.OnLogin();
            }
        }
        internal static void OnApiRefreshPages(object sender, EventArgs args)
        {
            foreach (var iproxy in _iPullProxies.Values)
            {
                iproxy.OnRefreshPages();
            }
        }
        internal static void OnApiLogout(object sender, EventArgs args)
        {
            foreach (var iproxy in _iPullProxies.Values)
            {
                iproxy.OnLogout();
            }
        }
    }
}
