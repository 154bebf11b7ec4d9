/*
 * Fetches the folder list for the logged-in user and merges it into API.Folders without touching
 * pages. Execute retries once after a 401 when RenewAuth succeeds; otherwise it turns the HTTP
 * status or the exception into an iPPStatus. The merge matches folders by Name without regard to
 * case. It keeps existing instances, drops folders the server no longer lists, and appends new
 * ones before sorting by name.
 */
using System;
using System.Collections.Generic;
using System.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Linq;

namespace ixverio
{
    class ServerFoldersRequest : ServerRequest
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
                    MainURL + Properties.Resources.IDS_URL_FOLDERS;
            }
        }

        internal ServerFoldersRequest(API api) : base(api)
        {
        }

        public override iPPStatus Execute()
        {
            log.InfoFormat("ServerFoldersRequest.Execute: user:{0}", API.Username);
            // The loop runs at most twice. renewed is set on the first 401 that is followed by a
            // successful RenewAuth, and any later 401 falls through to the error status.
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

                    // Folders are read from the "folders" array. A missing key throws inside the
                    // try and is reported by the general handler with status code 0.
                    List<JToken> jsonFolders = JObject.Parse(jsonResult)["folders"].Children().ToList();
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

                    // Names to drop are gathered first and removed afterwards, because removing
                    // from API.Folders inside the foreach over it would throw.
                    List<string> foldersToRemove = new List<string>();
                    foreach (Folder existingFolder in API.Folders)
                    {
                        Folder serverFolder =
                            serverFolders.Find(
                                folder =>
                                    String.Equals(existingFolder.Name, folder.Name, StringComparison.OrdinalIgnoreCase));

                        if (serverFolder == null)
                        {
                            foldersToRemove.Add(existingFolder.Name);
                        }
                        else
                        {
                            // Removing matched entries leaves only the folders the client does not
                            // yet have. Example: existing [A, B] and server [b, C] remove A, keep
                            // the existing B and add C.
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
                    // The sort creates a new list that replaces API.Folders.
                    API.Folders = API.Folders.OrderBy(d => d.Name).ToList();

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
                            // Unlike ServerFoldersAndPagesRequest, the error status here carries
                            // no custom message.
                            status = new iPPStatus(resp.StatusCode, API.LoggedIn, null);
                            log.Error(status);
                        }
                        resp.Close();
                    }
                }
                catch (Exception ex)
                {
                    log.Error(ex);
                    // Parsing or merge failures end up here with status code 0.
                    status = new iPPStatus(default(HttpStatusCode), API.LoggedIn, null);
                    log.Error(status);
                }
            }
            return status;
        }
    }
}
