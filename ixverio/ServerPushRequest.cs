/*
 * Uploads new content for one page with a PUT and reads back the minimum pull and push intervals
 * that the server returns. Like the pull request, it only returns OK while updates are paused,
 * unless it is marked static. It renews the token once on a 401 and records the time, status text
 * and success flag on the page at the end. HTTP errors are decoded case by case: 429 carries a
 * throttle wait, 400 may carry an encryption message, and the rest use GetCustomErrorMessage.
 */
using System;
using System.IO;
using System.Net;
using Newtonsoft.Json.Linq;
using System.Text;

namespace ixverio
{
    class ServerPushRequest : ServerRequest
    {
        private Page _page;
        private Folder _folder;
        private Content _newContent;
        /// <summary>
        /// _staticPush bypasses API.PauseAllUpdates and is sent as the X-IPP-IS-MANUAL header.
        /// </summary>
        private bool _staticPush;

        protected override string Method
        {
            get { return "PUT"; }
        }

        protected override string URL
        {
            get
            {
                return string.Format(MainURL + Properties.Resources.IDS_URL_PUSH, _folder.Id, _page.Id);
            }
        }

        public ServerPushRequest(API api, Folder folder, Page page, Content newContent, bool staticPush = false) : base(api)
        {
            _folder = folder;
            _page = page;
            _newContent = newContent;
            _staticPush = staticPush;
        }

        public override iPPStatus Execute()
        {
            if (!_staticPush && API.PauseAllUpdates)
            {
                return new iPPStatus(HttpStatusCode.OK, API.LoggedIn);
            }

            bool retry = true;
            bool renewed = false;
            iPPStatus status = null;
            while (retry)
            {
                retry = false;
                log.InfoFormat("ServerPushRequest.Execute: page:{0} folder:{1}" , _page.Name , _folder.Name);
                byte[] data = null;
                try
                {
                    HttpWebRequest request = CreateWebRequest();
                    request.Headers.Add("X-IPP-IS-MANUAL", _staticPush.ToString());
                    request.ContentType = "application/json";

                    //Test we haven't lost the encryption
                    if (_newContent.IsEncrypted)
                        _newContent.Encrypt();

                    // Serialization happens inside the loop, so a retry after renewal rebuilds the
                    // body from _newContent.
                    string contentStr = _newContent.Serialize();

                    data = Encoding.UTF8.GetBytes(contentStr);

                    // The body is written and its stream closed before the response is requested.
                    Stream dataStream = request.GetRequestStream();
                    dataStream.Write(data, 0, data.Length);
                    dataStream.Close();

                    var response = request.GetResponse();
                    string jsonResult = GetJson(response);
                    response.Close();

                    // The interval fields are optional. If the body is not JSON or a key is
                    // missing, the exception is swallowed and the page keeps its previous
                    // intervals.
                    try
                    {
                        JObject resultObj = JObject.Parse(jsonResult);
                        _page.MinimumPullInterval = resultObj["pull_interval"].ToObject<int>();
                        _page.MinimumPushInterval = resultObj["push_interval"].ToObject<int>();
                    }
                    catch (Exception) { } //ignore..

                    status = new iPPStatus(HttpStatusCode.OK, true);
                }
                catch (WebException ex)
                {
                    log.Error(ex);
                    HttpWebResponse resp = (HttpWebResponse)ex.Response;
                    if (resp == null)
                    {
                        status = new iPPStatus(HttpStatusCode.ServiceUnavailable, API.LoggedIn);
                    }
                    else
                    {
                        // This plain status stands unless a branch below replaces it.
                        status = new iPPStatus(resp.StatusCode, API.LoggedIn);

                        // The token is renewed once; a second 401 is reported as it is.
                        if (resp.StatusCode == HttpStatusCode.Unauthorized)
                        {
                            if (!renewed)
                            {
                                if (RenewAuth())
                                {
                                    retry = renewed = true;
                                }
                                else
                                {
                                    resp.Close();
                                    // A failed renewal returns immediately and skips the LastPush
                                    // fields written after the loop.
                                    return new iPPStatus(HttpStatusCode.Unauthorized, API.LoggedIn);
                                }
                            }
                        }
                        else if (resp.StatusCode == (HttpStatusCode)429)
                        {
                            int timeout;
                            if (int.TryParse(resp.Headers["X-Throttle-Wait-Seconds"], out timeout))
                            {
                                status.Timeout = timeout;
                            }
                        }
                        else if (resp.StatusCode == HttpStatusCode.BadRequest)
                        {
                            // For 400, the error body is read from the error response itself.
                            var error = GetJson(resp);
                            if (!String.IsNullOrEmpty(error))
                            {

                                try
                                {
                                    JObject resultObj = JObject.Parse(error);
                                    JToken encryptionToken;
                                    // encryption_type_used takes precedence. encryption_key_used
                                    // is only looked up when the first key is absent.
                                    if(!resultObj.TryGetValue("encryption_type_used", out encryptionToken))
                                        resultObj.TryGetValue("encryption_key_used", out encryptionToken);

                                    // First takes the first child of the token, such as the first
                                    // element when the value is an array. Any failure in this
                                    // block, including neither key being present, is swallowed and
                                    // leaves the plain status in place.
                                    string message = encryptionToken.First.ToString();

                                    if (!String.IsNullOrEmpty(message))
                                        status = new iPPStatus(resp.StatusCode, API.LoggedIn, message + ". Please refresh.");
                                }
                                catch (Exception) { } //ignore..
                            }
                        }
                        else
                        {
                            status = new iPPStatus(resp.StatusCode, API.LoggedIn, GetCustomErrorMessage(resp));
                        }

                        // During a retry the 401 is not logged as an error.
                        if (!retry)
                        {
                            log.Error(status);
                        }
                        resp.Close();
                    }
                }
                catch (Exception ex)
                {
                    log.Error(ex);
                    status = new iPPStatus(default(HttpStatusCode), API.LoggedIn, ex.Message);
                    // break leaves the loop, so the LastPush fields are still written.
                    break;
                }
            }
            _page.LastPushHTTPUpdateTime = DateTime.Now;
            _page.LastPushHTTPStatus = status.ToString();
            _page.LastPushHTTPRequestWasSuccessful = status.OK;
            return status;
        }
    }
}
