/*
 * Keeps the state of one push formula: the page it sends to, identified by folder and page name,
 * and the RTD topic whose cell shows that page's push status. When a push request completes,
 * OnPushRequestComplete sets a pending refresh and notifies the RTD server with RtdValue, which
 * reads the page's last push status anew on each call. CreateKey builds the lookup key for a proxy
 * from its four settings, ignoring case in the names.
 */
using System;
using Excel = Microsoft.Office.Interop.Excel;
using ixverio;
using System.Timers;
using System.Windows.Forms;

namespace fendenix
{
    class PushProxy
    {
        public string PageName { get; set; }
        public string FolderName { get; set; }
        public int Frequency { get; set; }
        public bool Update { get; set; }
        public int RTDTopicId { get; set; }
        public iPushRtdServer RtdServer { get; set; }
        public bool RefreshDataPending { get; set; }
        public PushProxy(string pageName, string folderName, int frequency, bool update)
        {
            PageName = pageName;
            FolderName = folderName;
            Frequency = frequency;
            Update = update;
            RTDTopicId = -1;
            RefreshDataPending = false;
        }

        public string RtdValue
        {
            get
            {
                var page = Common.Instance.API.GetPageByName(FolderName,PageName);
                if( page != null )
                    return page.LastPushStatusString;
                else
                {
                    // A page that cannot be found by folder and page name shows as an empty
                    // status.
                    return "";
                }
            }
            private set { }
        }

        public void OnPushRequestComplete( iPPStatus status)
        {
            var page = Common.Instance.API.GetPageByName(FolderName,PageName);
            if( page != null )
            {
                // The flag is set before the notify so that iPushFusion, recalculated by the
                // status change, sees it, clears it and does not queue the same content again.
                RefreshDataPending = true;
                if( RtdServer != null )
                {
                    RtdServer.UpdateNotify(RTDTopicId, RtdValue);
                }
            }
        }

        public static string CreateKey(string pageName, string folderName, int frequency, bool update)
        {
            // Names are lower-cased and the bool prints as "True"/"False", so
            // ("Prices","Desk",5,true) gives "prices|desk|5|True".
            return pageName.ToLower() + "|" + folderName.ToLower() + "|" + frequency.ToString() + "|" + update.ToString();
        }
    }
}
