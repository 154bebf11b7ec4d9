/*
 * Fetches the pages of one folder and merges them into that folder's Pages list. The folder is
 * fixed at construction and supplies both the Id placed into the URL and the list being updated.
 * Execute parses the "pages" array and matches server pages to existing ones by Name without
 * regard to case. It updates matched pages in place, removes missing ones, appends new ones and
 * sorts by name. A 401 is retried once after RenewAuth succeeds.
 */
using System;
using System.Collections.Generic;
using System.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Linq;

namespace ixverio
{
    class ServerPagesRequest : ServerRequest
    {
        private Folder _folder;
        protected override string Method
        {
            get { return "GET"; }
        }

        protected override string URL
        {
            get
            {
                // string.Format places the folder's Id into the resource pattern appended to
                // MainURL.
                return string.Format(MainURL + Properties.Resources.IDS_URL_PAGES, _folder.Id);
            }
        }

        internal ServerPagesRequest(API api, Folder folder) : base(api)
        {
            _folder = folder;
        }

        public override iPPStatus Execute()
        {
            bool retry = true;
            bool renewed = false;
            iPPStatus status=null;
            while (retry)
            {
                retry = false;
                // The message is logged on each pass, so a retried request appears twice in the
                // log.
                log.InfoFormat("ServerPagesRequest.Execute: folder:{0}" , _folder.Name);
                try
                {
                    var response = CreateWebRequest().GetResponse();

                    string jsonResult = GetJson(response);
                    response.Close();

                    List<JToken> jsonPages = JObject.Parse(jsonResult)["pages"].Children().ToList();
                    List<Page> serverPages = new List<Page>();
                    foreach (JToken jsonPage in jsonPages)
                    {
                        // Unlike the combined folders-and-pages request, no page type is filtered
                        // out here.
                        Page page = JsonConvert.DeserializeObject<Page>(jsonPage.ToString());
                        if (page != null)
                        {
                            page.Folder = _folder;
                            page.API = _folder.API;
                            serverPages.Add(page);
                        }
                    }

                    List<string> pagesToRemove = new List<string>();
                    foreach (Page existingPage in _folder.Pages)
                    {
                        // Matching is by Name, not by Id. A renamed page is therefore removed and
                        // re-added as a new Page object rather than updated.
                        Page serverPage = serverPages.Find(page => String.Equals(existingPage.Name, page.Name, StringComparison.OrdinalIgnoreCase));
                        if (serverPage == null)
                        {
                            pagesToRemove.Add(existingPage.Name);
                        }
                        else
                        {
                            serverPages.Remove(serverPage);
                            existingPage.UpdateAttributes(serverPage);
                        }
                        
                    }

                    // Removal waits for this second loop because _folder.Pages cannot change
                    // during the foreach above. Find removes only the first page with a collected
                    // name.
                    foreach (string name in pagesToRemove)
                    {
                        Page pageToRemove = _folder.Pages.Find(page => String.Equals(name, page.Name, StringComparison.OrdinalIgnoreCase));
                        if (pageToRemove != null)
                        {
                            _folder.Pages.Remove(pageToRemove);
                        }
                    }

                    _folder.Pages.AddRange(serverPages);
                    // Sorting produces a new list that is assigned back to the folder.
                    _folder.Pages = _folder.Pages.OrderBy(p => p.Name).ToList();
                    status = new iPPStatus(HttpStatusCode.OK, true, null);
                }
                catch (WebException webEx)
                {
                    HttpWebResponse resp = (HttpWebResponse)webEx.Response;

                    if (resp != null)
                    {
                        if (resp.StatusCode == HttpStatusCode.Unauthorized && !renewed && RenewAuth())
                        {
                            retry = renewed = true;
                        }

                        if (!retry)
                        {
                            status = new iPPStatus(resp.StatusCode, API.LoggedIn, GetCustomErrorMessage(resp));
                            log.Error(status);
                        }
                        resp.Close();
                    }
                }
                catch (Exception ex)
                {
                    log.Error(ex);
                    status = new iPPStatus(default(HttpStatusCode), API.LoggedIn, null);
                    log.Error(status);
                }
            }
            return status;
        }
    }
}
