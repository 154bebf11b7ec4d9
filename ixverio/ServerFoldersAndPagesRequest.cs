/*
 * Fetches the folder list together with each folder's accessible pages in one GET and merges the
 * result into the folder and page lists held by the shared API object. Execute reads the body once
 * and passes the same JSON string to ExtractFolders and then to ExtractPages. It maps failures to
 * an iPPStatus. The order matters: ExtractFolders runs first, so API.Folders already holds the
 * server's folders when ExtractPages resolves each JSON entry to a Folder by name. Both merges
 * edit the existing lists in place and then replace them with sorted copies, so existing objects
 * stay the same instances as long as the server still lists them.
 */
using System;
using System.Collections.Generic;
using System.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Linq;

namespace ixverio
{
    class ServerFoldersAndPagesRequest : ServerRequest
    {
        protected override string Method
        {
            get { return "GET"; }
        }
        protected override string URL
        {
            get
            {
                return
                    MainURL + Properties.Resources.IDS_URL_FOLDERS_PAGES;
            }
        }

        internal ServerFoldersAndPagesRequest(API api) : base(api)
        {
        }

        public override iPPStatus Execute()
        {
            log.InfoFormat("ServerFoldersAndPagesRequest.Execute: user:{0}", API.Username);
            // retry starts true so the loop is entered, and it is cleared at the top of each pass.
            // renewed limits token renewal to one attempt, so the loop runs at most twice.
            bool retry = true;
            bool renewed = false;
            iPPStatus status = null;
            while (retry)
            {
                retry = false;
                try
                {
                    var response = CreateWebRequest().GetResponse();

                    string jsonResult = GetJson(response);
                    response.Close();

                    // If either extraction throws, for example because a key is missing from the
                    // JSON, the general handler below reports status code 0. Folders merged before
                    // the failure stay merged.
                    ExtractFolders(jsonResult);
                    ExtractPages(jsonResult);

                    status = new iPPStatus(HttpStatusCode.OK, true, null);
                }
                catch (WebException webEx)
                {
                    HttpWebResponse resp = (HttpWebResponse)webEx.Response;

                    if (resp != null)
                    {
                        // A 401 is retried once after RenewAuth succeeds; a second 401 is reported.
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
                    else
                    {
                        // A WebException with no response, such as a connection failure, is
                        // reported as Unauthorized with a fixed message rather than as a network
                        // error.
                        status = new iPPStatus(HttpStatusCode.Unauthorized, API.LoggedIn, "Login failed");
                    }
                }
                catch (Exception ex)
                {
                    log.Error(ex);
                    // default(HttpStatusCode) is the numeric value 0, which matches no real HTTP
                    // status.
                    status = new iPPStatus(default(HttpStatusCode), API.LoggedIn, null);
                    log.Error(status);
                }
            }
            return status;
        }

        /// <summary>
        /// Merges the "domains" array into API.Folders, matching folders by Name without regard to
        /// case. A matched server folder is discarded and the existing instance is kept unchanged.
        /// Existing folders the server no longer lists are removed, and the remaining server
        /// folders are appended. Example: existing [A, B] and server [b, C] keep B, remove A and
        /// add C, giving [B, C].
        /// </summary>
        private void ExtractFolders(string json)
        {
            List<JToken> jsonFolders = JObject.Parse(json)["domains"].Children().ToList();

            List<Folder> serverFolders = new List<Folder>();
            foreach (JToken jsonFolder in jsonFolders)
            {
                Folder folder = JsonConvert.DeserializeObject<Folder>(jsonFolder.ToString());
                if (folder != null)
                {

                    folder.API = API;
                    serverFolders.Add(folder);

                }
            }

            // Names are collected first and removed in a second loop because API.Folders cannot be
            // changed while the foreach over it is running.
            List<string> foldersToRemove = new List<string>();
            foreach (Folder existingFolder in API.Folders)
            {
                Folder serverFolder =
                    serverFolders.Find(
                        folder => String.Equals(existingFolder.Name, folder.Name, StringComparison.OrdinalIgnoreCase));

                if (serverFolder == null)
                {
                    foldersToRemove.Add(existingFolder.Name);
                }
                else
                {
                    // Removing the match leaves serverFolders holding only new folders for the
                    // AddRange below. If the server sends two names that differ only in case, one
                    // of them matches and the other is added as new.
                    serverFolders.Remove(serverFolder);
                }

            }

            foreach (string name in foldersToRemove)
            {
                Folder folderToRemove =
                    API.Folders.Find(folder => String.Equals(name, folder.Name, StringComparison.OrdinalIgnoreCase));
                if (folderToRemove != null)
                {
                    API.Folders.Remove(folderToRemove);
                }
            }

            API.Folders.AddRange(serverFolders);
            // OrderBy builds a new list with the default string comparer, so API.Folders is
            // replaced by a new list object rather than sorted in place.
            API.Folders = API.Folders.OrderBy(d => d.Name).ToList();


        }

        /// <summary>
        /// Excludes pages whose SpecialPageType is PST_OverviewPage. Because the merge compares
        /// existing pages against the filtered list, an existing page of that type is also removed
        /// from its folder.
        /// </summary>
        private bool PassesFiltering(Page page)
        {
            if (page.SpecialPageType == PageSpecialType.PST_OverviewPage)
            {
                return false;
            }
            return true;
        }

        private void ExtractPages(string json)
        {
            List<JToken> jsonFolders = JObject.Parse(json)["domains"].Children().ToList();

            foreach (JToken jsonFolder in jsonFolders)
            {
                // Entries whose name resolves to no folder are skipped, so their pages are neither
                // added nor removed.
                Folder folder = API.GetFolderByName(jsonFolder["name"].ToString());

                if (folder != null)
                {

                    // Only the pages listed under the current user's page access for this folder
                    // are read. A missing key throws and ends the whole extraction.
                    List<JToken> jsonPages =
                        jsonFolder["current_user_domain_page_access"]["pages"]
                            .Children()
                            .ToList();


                    List<Page> serverPages = new List<Page>();
                    foreach (JToken jsonPage in jsonPages)
                    {
                        Page page = JsonConvert.DeserializeObject<Page>(jsonPage.ToString());
                        if (page != null && PassesFiltering(page))
                        {
                            page.Folder = folder;
                            page.API = folder.API;
                            serverPages.Add(page);
                        }
                    }
                    List<int> pagesToRemove = new List<int>();
                    foreach (Page existingPage in folder.Pages)
                    {
                        // Pages are matched by Id. A match updates the existing instance through
                        // UpdateAttributes instead of replacing it.
                        Page serverPage = serverPages.Find(page => existingPage.Id == page.Id);
                        if (serverPage == null)
                        {
                            pagesToRemove.Add(existingPage.Id);
                        }
                        else
                        {
                            serverPages.Remove(serverPage);
                            existingPage.UpdateAttributes(serverPage);
                        }

                    }

                    foreach (int id in pagesToRemove)
                    {
                        Page pageToRemove = folder.Pages.Find(page => id == page.Id);
                        if (pageToRemove != null)
                        {
                            folder.Pages.Remove(pageToRemove);
                        }
                    }

                    folder.Pages.AddRange(serverPages);
                    // Sorting by Name produces a new list that is assigned back to folder.Pages.
                    folder.Pages = folder.Pages.OrderBy(p => p.Name).ToList();
                }
            }
        }
    }
}
