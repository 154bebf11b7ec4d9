using System.Reflection;

using ixverio;

namespace fendenix
{
    /// <summary>
    /// Carries the page identity and push settings from the request into the completion callback,
    /// so the result goes back to the push proxy for the same page and folder.
    /// </summary>
    class PushRequestCompleted
    {
        public string PageName { get; private set; }
        public string FolderName { get; private set; }
        public int Frequency { get; private set; }
        public bool Update { get; private set; }




        public PushRequestCompleted(string pageName, string folderName, int frequency, bool update)
        {
            this.PageName = pageName;
            this.FolderName = folderName;
            this.Frequency = frequency;
            this.Update = update;
        }


        public void HandlePushReqComplete(iPPStatus status, Page page)
        {
            if (status.OK)
            {
                log.InfoFormat("HandlePushRequestComplete: page:{0}, folder:{1}, status:{2}",
                                        page.Name, page.Folder.Name, status);
            }
            else
            {
                log.ErrorFormat("HandlePushRequestComplete: page:{0}, folder:{1}, status:{2}",
                                         page.Name, page.Folder.Name, status);
            }

            // The proxy is looked up by the stored request values, not by the page passed in, so
            // one page pushed with different frequency or update settings may reach a
            // different proxy.
            PushProxy proxy = Common.Instance.GetOrCreatePushProxy(PageName, FolderName, Frequency, Update);

            // The status is forwarded whether or not it is OK, so the proxy sees failures as well.
            proxy.OnPushRequestComplete(status);
        }


        // Logging:
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(
                              System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
    }
}
