/*
 * Creates a named page in a folder with a POST whose JSON body holds only the name, then adds the
 * returned page to the folder and exposes it as NewPage. Execute retries once after a 401 when
 * RenewAuth succeeds. Every other failure becomes an iPPStatus: no response gives
 * ServiceUnavailable, 403 a not-admin message, 400 the first server message from EnumerateError,
 * other codes a custom message, and any non-web exception code 0 with an unknown-error text.
 */
using ixverio.Properties;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace ixverio
{
    internal class ServerCreatePageRequest : ServerRequest
    {
        private Folder _folder;
        private string _pageName;

        internal Page NewPage { get; private set; }

        protected override string Method { get { return "POST"; } }

        protected override string URL
        {
            // The URL template from the resources is formatted with the folder id.
            get { return String.Format(MainURL + Resources.IDS_URL_CREATE_PAGE, _folder.Id); }
        }

        internal ServerCreatePageRequest(API api, Folder folder, string pageName)
            : base(api)
        {
            _folder = folder;
            _pageName = pageName;
        }

        public override iPPStatus Execute()
        {
            log.InfoFormat("ServerCreatePageRequest.Execute: user:{0}", this.API.Username);
            // renewed limits authentication renewal to one attempt, so a second 401 ends the loop
            // with an error status instead of retrying again.
            bool rerun = false;
            bool renewed = false;
            iPPStatus status = null;
            do
            {
                rerun = false;
                try
                {
                    HttpWebRequest webRequest = CreateWebRequest();
                    webRequest.ContentType = "application/json";

                    string request = JsonConvert.SerializeObject(new Dictionary<string, string>() { { "name", _pageName } } );
                    byte[] requestBytes = Encoding.UTF8.GetBytes(request);
                    using (Stream requestStream = webRequest.GetRequestStream())
                    {
                        requestStream.Write(requestBytes, 0, requestBytes.Length);
                    }

                    WebResponse response = webRequest.GetResponse();
                    var pageJson = GetJson(response);

                    response.Close();
                    // ExtractPage runs inside the try, so a reply that cannot be turned into a
                    // page is caught by the general handler and reported as an unknown error.
                    ExtractPage(pageJson);

                    status = new iPPStatus(System.Net.HttpStatusCode.OK, true);
                }
                catch (WebException we)
                {
                    var errorResponse = (HttpWebResponse)we.Response;
                    if (errorResponse == null)
                    {
                        status = new iPPStatus(HttpStatusCode.ServiceUnavailable, this.API.LoggedIn);
                        log.Error(status);
                    }
                    else
                    {
                        // When renewal fails, rerun stays false and the 401 falls through to the
                        // generic custom-message branch below.
                        if (errorResponse.StatusCode == HttpStatusCode.Unauthorized && !renewed && RenewAuth())
                        {
                            rerun = renewed = true;
                        }

                        if (!rerun)
                        {
                            if (errorResponse.StatusCode == HttpStatusCode.Forbidden)
                            {
                                status = new iPPStatus(errorResponse.StatusCode, this.API.LoggedIn, Resources.IDS_ERROR_NOT_FOLDER_ADMIN);
                            }
                            else if (errorResponse.StatusCode == HttpStatusCode.BadRequest)
                            {
                                string errorJson = GetJson(errorResponse);
                                string error = EnumerateError(errorJson);
                                status = new iPPStatus(errorResponse.StatusCode, this.API.LoggedIn, error);
                            }
                            else
                            {
                                status = new iPPStatus(errorResponse.StatusCode, this.API.LoggedIn, GetCustomErrorMessage(errorResponse));
                            }

                            log.Error(status);
                        }
                        errorResponse.Close();
                    }
                }
                catch (Exception)
                {
                    status = new iPPStatus((HttpStatusCode)0, this.API.LoggedIn, Resources.IDS_ERROR_UNKNOWN);
                    log.Error(status);
                }
            }
            while (rerun);
            return status;
        }

        /// <summary>
        /// The deserialized page carries only the JSON-mapped fields. Write access is set to true,
        /// and Folder and API are attached so the page can issue its own requests. The folder's
        /// page list is then replaced by a new list sorted by Name.
        /// </summary>
        private void ExtractPage(string json)
        {
            Page page = JsonConvert.DeserializeObject<Page>(json);
            page.WriteAccess = true;
            page.Folder = _folder;
            page.API = this.API;
            _folder.Pages.Add(page);
            _folder.Pages = (from p in _folder.Pages
                            orderby p.Name
                            select p).ToList();
            NewPage = page;
        }

        /// <summary>
        /// Returns the first message of the first field found among name, non_field_errors and
        /// encryption_type_to_use, in that order. For {"name":["too long","taken"]} it returns "too
        /// long". A parse failure, no such field, or an empty list for the first field found gives
        /// null.
        /// </summary>
        private string EnumerateError(string json)
        {
            string error = null;
            try
            {
                Dictionary<string,List<string>> errors = JsonConvert.DeserializeObject<Dictionary<string, List<string>>>(json);
                List<string> nameErrors = null;
                if (errors.TryGetValue("name", out nameErrors) ||
                    errors.TryGetValue("non_field_errors", out nameErrors) ||
                    errors.TryGetValue("encryption_type_to_use", out nameErrors))
                {
                    if (nameErrors != null && nameErrors.Count > 0)
                    {
                        error = nameErrors[0];
                    }
                }
            }
            catch (Exception) { }
            return error;
        }
    }
}
