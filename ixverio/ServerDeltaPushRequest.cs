/*
 * Sends one set of deltas for a page as a JSON PUT and applies the server's reply to the page. The
 * reply is handed to Page.HandleServerContent and, when accepted, to Page.OnNewContent, after
 * which the page's push status fields are stamped with success. Failures become iPPStatus values:
 * no response gives ServiceUnavailable, 401 renews authentication once and retries, 429 records
 * the server's wait time for the caller, 400 may carry an encryption message, and non-web
 * exceptions give code 0 with the exception text.
 */
using Newtonsoft.Json;
using System;
using System.IO;
using System.Net;
using System.Text;
using ixverio.Properties;
using Newtonsoft.Json.Linq;

namespace ixverio
{
    internal class ServerDeltaPushRequest : ServerRequest
    {
        private Page _page;
        private Folder _folder;
        private DeltaContent _deltaContent;
        /// <summary>
        /// When true, the push is sent even while API.PauseAllUpdates is set.
        /// </summary>
        private bool _staticPush;

        protected override string Method
        {
            get { return "PUT"; }
        }

        protected override string URL
        {
            get { return String.Format(MainURL + Resources.IDS_URL_DELTA_PUSH, _folder.Id, _page.Id); }
        }

        public ServerDeltaPushRequest(API api, Folder folder, Page page, DeltaContent deltaContent, bool staticPush = false) 
            : base(api)
        {
            _folder = folder;
            _page = page;
            _deltaContent = deltaContent;
            _staticPush = staticPush;
        }

        public override iPPStatus Execute()
        {
            // A non-static push while updates are paused reports OK without contacting the server.
            if (!_staticPush && this.API.PauseAllUpdates)
            {
                return new iPPStatus(HttpStatusCode.OK, this.API.LoggedIn);
            }

            bool rerun = false;
            bool renewed = false;
            iPPStatus status = null;

            do
            {
                rerun = false;
                log.InfoFormat("ServerDeltaPushRequest.Execute: page:{0} folder:{1}", _page.Name, _folder.Name);

                try
                {
                    HttpWebRequest webRequest = CreateWebRequest();
                    webRequest.ContentType = "application/json";

                    string request = JsonConvert.SerializeObject(_deltaContent);
                    byte[] requestBytes = Encoding.UTF8.GetBytes(request);
                    using (Stream requestStream = webRequest.GetRequestStream())
                    {
                        requestStream.Write(requestBytes, 0, requestBytes.Length);
                    }

                    WebResponse response = webRequest.GetResponse();
                    string json = GetJson(response);
                    response.Close();

                    try
                    {
                        JObject jsonObject = JObject.Parse(json);
                        // The intervals are set before HandleServerContent runs, so they take
                        // effect even if decryption later fails; HandleServerContent assigns them
                        // again from the same reply.
                        _page.MinimumPushInterval = jsonObject["push_interval"].ToObject<int>();
                        _page.MinimumPullInterval = jsonObject["pull_interval"].ToObject<int>();
                        if (_page.HandleServerContent(json))
                        {
                            status = new iPPStatus(HttpStatusCode.OK, true);
                            _page.OnNewContent(status);
                        }
                    }
                    catch (Exception)
                    {
                        log.Error("ServerDeltaPushRequest.Execute: Failed to deserialize delta push response");
                    }

                    // The server accepted the PUT, so success is recorded even when the reply
                    // could not be applied. Only this path updates the LastPush fields; every
                    // error path leaves them as they were.
                    status = new iPPStatus(HttpStatusCode.OK, true);
                    _page.LastPushHTTPUpdateTime = DateTime.Now;
                    _page.LastPushHTTPStatus = status.ToString();
                    _page.LastPushHTTPRequestWasSuccessful = status.OK;
                }
                catch (WebException we)
                {
                    log.Error(we);

                    var errorResponse = (HttpWebResponse)we.Response;
                    if (errorResponse == null)
                    {
                        status = new iPPStatus(HttpStatusCode.ServiceUnavailable, this.API.LoggedIn);
                    }
                    else
                    {
                        status = new iPPStatus(errorResponse.StatusCode, this.API.LoggedIn);
                        if (errorResponse.StatusCode == HttpStatusCode.Unauthorized)
                        {
                            // Renewal is attempted on the first 401. The request is repeated only
                            // after a successful renewal; otherwise this returns 401 at once without
                            // updating push status.
                            if (!renewed)
                            {
                                if (RenewAuth())
                                {
                                    rerun = renewed = true;
                                }
                                else
                                {
                                    errorResponse.Close();
                                    return new iPPStatus(HttpStatusCode.Unauthorized, this.API.LoggedIn);
                                }
                            }
                        }
                        else if (errorResponse.StatusCode == (HttpStatusCode)429)
                        {
                            //Rate throttling with headers
                            int timeout;
                            // PushCache waits Timeout seconds before retrying; a missing or
                            // non-numeric header leaves Timeout as it was in the status created
                            // above.
                            if (int.TryParse(errorResponse.Headers["X-Throttle-Wait-Seconds"], out timeout))
                                status.Timeout = timeout;
                        }
                        else if (errorResponse.StatusCode == HttpStatusCode.BadRequest)
                        {
                            var error = GetJson(errorResponse);                        
                            if (!string.IsNullOrEmpty(error))
                            {
                                try
                                {
                                    JObject jsonObject = JObject.Parse(error);
                                    // Uses encryption_type_used if present, otherwise
                                    // encryption_key_used, and takes its first element. For
                                    // {"encryption_key_used":["Key changed"]} the message becomes
                                    // "Key changed. Please refresh."; without either field, or on
                                    // a parse failure, the plain 400 status stays.
                                    var encryptionToken = (jsonObject.TryGetValue("encryption_type_used", out var eVal) ? eVal : jsonObject.TryGetValue("encryption_key_used", out var kVal) ? kVal : null);
                                    var first = encryptionToken?.First?.ToString();
                                    if (!string.IsNullOrEmpty(first))
                                    {
                                        status = new iPPStatus(errorResponse.StatusCode, this.API.LoggedIn, first + ". Please refresh.");
                                    }
                                }
                                catch (Exception)
                                {
                                }
                            }
                        }

                        // A retry after a successful renewal is not logged as an error.
                        if (!rerun)
                        {
                            log.Error(status);
                        }
                        errorResponse.Close();
                    }
                }
                catch (Exception e)
                {
                    // Any other failure, including one while building or sending the request,
                    // yields code 0 with the exception message.
                    log.Error(e);
                    status = new iPPStatus((HttpStatusCode)0, this.API.LoggedIn, e.Message);
                }
            }
            while (rerun);

            return status;
        }
    }
}
