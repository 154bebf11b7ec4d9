/*
 * Polls the server for newer content of one page, passing the page's current sequence number in
 * the URL, and hands the reply to the page. When updates are paused, Execute returns OK at once
 * without contacting the server, unless the pull was requested as static. Results reach the page
 * through OnNewContent and, on errors, through ForceRefresh. Each path that leaves the loop also
 * records the time, status text and success flag on the page.
 */
using System;
using System.Net;

namespace ixverio
{
    class ServerPullRequest : ServerRequest
    {
        private Page _page;
        private Folder _folder;
        /// <summary>
        /// _staticPull exempts the request from API.PauseAllUpdates and is sent as the
        /// X-IPP-IS-MANUAL header.
        /// </summary>
        private bool _staticPull;

        protected override string Method
        {
            get { return "GET"; }
        }

        override protected string URL
        {
            get
            {
                // The URL embeds the folder Id, the page Id and the sequence number of the page's
                // current content, so replacing _page.Content changes the next pull.
                return
                    string.Format(MainURL + Properties.Resources.IDS_URL_PULL, _folder.Id, _page.Id, _page.Content.SequenceNumber);
            }
        }

        public ServerPullRequest(API api, Folder folder, Page page, bool staticPull = false) : base(api)
        {
            _folder = folder;
            _page = page;
            _staticPull = staticPull;
        }

        public override iPPStatus Execute()
        {
            if (!_staticPull && API.PauseAllUpdates)
            {
                return new iPPStatus(HttpStatusCode.OK, API.LoggedIn);
            }

            bool retry = true;
            bool renewed = false;
            iPPStatus status = null;
            while (retry)
            {
                log.DebugFormat("ServerPullRequest.Execute: page:{0} folder:{1}", _page.Name, _folder.Name);
                retry = false;
                try
                {
                    HttpWebRequest request = CreateWebRequest();
                    // bool.ToString yields "True" or "False" for this header.
                    request.Headers.Add("X-IPP-IS-MANUAL", _staticPull.ToString());
                    // Compressed replies are decompressed before GetJson reads them.
                    request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
                    var response = request.GetResponse() as HttpWebResponse;
                    string newContentJsonStr = GetJson(response);
                    response.Close();

                    // HandleServerContent decides whether the body was usable new content. Only in
                    // that case is OnNewContent raised with OK.
                    if (_page.HandleServerContent(newContentJsonStr))
                    {
                        status = new iPPStatus(HttpStatusCode.OK, true);
                        _page.OnNewContent(status);
                    }
                    else if (response.StatusCode == HttpStatusCode.NoContent)
                    {
                        status = new iPPStatus(HttpStatusCode.OK, true);
                    }
                    else
                    {
                        // Any other unusable reply is turned into BadRequest and reported to the
                        // page.
                        status = new iPPStatus(HttpStatusCode.BadRequest, API.LoggedIn);
                        log.Error(status);
                        _page.OnNewContent(status);
                    }
                }
                catch (WebException webEx)
                {
                    log.Error(webEx);
                    HttpWebResponse resp = (HttpWebResponse)webEx.Response;
                    if (resp != null)
                    {
                        // The token is renewed once; a second 401 is reported like any other error.
                        if (resp.StatusCode == HttpStatusCode.Unauthorized && !renewed)
                        {
                            if (RenewAuth())
                            {
                                retry = renewed = true;
                            }
                            else
                            {
                                resp.Close();
                                // A failed renewal returns at once, skipping OnNewContent and the
                                // LastPull fields set at the end.
                                return new iPPStatus(HttpStatusCode.Unauthorized, API.LoggedIn);
                            }
                        }

                        if (!retry)
                        {
                            if (resp.StatusCode == HttpStatusCode.Forbidden)
                            {
                                // A 403 replaces the page's content with a new Content(0, 0), so
                                // the next pull URL uses that content's sequence number.
                                _page.Content = new Content(0,0);
                            }
                            status = new iPPStatus(resp.StatusCode, API.LoggedIn, GetCustomErrorMessage(resp));
                            // OnNewContent is raised once, below.
                            _page.ForceRefresh();
                        }
                        resp.Close();
                    }
                    else
                    {
                        _page.ForceRefresh();
                        // A missing response is reported as RequestTimeout after the page is told
                        // to refresh.
                        status = new iPPStatus(HttpStatusCode.RequestTimeout, API.LoggedIn);
                    }

                    if (!retry)
                    {
                        log.Error(status);
                        _page.OnNewContent(status);
                    }
                }
                catch (Exception ex)
                {
                    log.Error(ex);
                    // Other exceptions carry their message in the status.
                    status = new iPPStatus(default(HttpStatusCode), API.LoggedIn, ex.Message);
                    _page.OnNewContent(status);
                }
            }
            // These fields are written once per Execute, after the final attempt.
            _page.LastPullHTTPUpdateTime = DateTime.Now;
            _page.LastPullHTTPStatus = status.ToString();
            _page.LastPullHTTPRequestWasSuccessful = status.OK;
            return status;
        }
    }
}
