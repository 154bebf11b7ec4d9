/*
 * Base for REST requests. A subclass supplies URL, Method and Execute, and builds its request
 * through CreateWebRequest so that SetWebCredentials attaches the bearer token, proxy and client
 * headers. Each instance copies the API's access and refresh tokens when it is built, and
 * RenewAuth replaces only this instance's copy of the access token. ExecuteAsync runs Execute on a
 * task and can report the result to a callback, while GetJson and GetCustomErrorMessage read
 * response bodies.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading.Tasks;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using log4net;

namespace ixverio
{
    internal abstract class ServerRequest
    {
        /// <summary>
        /// Set in the static constructor from the declaring type, so every subclass logs under the
        /// ServerRequest logger name.
        /// </summary>
        protected static readonly ILog log;

        protected API API { get; private set; }

        protected string AccessToken { get; private set; }
        protected string RefreshToken { get; private set; }

        protected static string MainURL { get { return sollaDorConfig.Current.RestUrl + Properties.Resources.IDS_URL_MAIN; } }
        protected static string MainURL2 { get { return sollaDorConfig.Current.RestUrl + Properties.Resources.IDS_URL_MAIN_2; } }

        protected abstract string URL { get; }
        protected abstract string Method { get; }

        static ServerRequest()
        {
            log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
            // Changes the process-wide protocol list for every ServicePointManager connection, not
            // just these requests; it runs once, before the first ServerRequest is used.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
        }

        public ServerRequest(API api)
        {
            API = api;
            // A snapshot taken at construction: later token changes on API are not seen by this
            // instance unless RenewAuth updates AccessToken.
            AccessToken = API.AccessToken;
            RefreshToken = API.RefreshToken;
        }

        public virtual Task<iPPStatus> ExecuteAsync(Action<iPPStatus, ServerRequest> callBack = null)
        {
            // The returned task is the Execute task, not the continuation, so waiting on it does
            // not wait for the callback. If Execute throws, reading previousTask.Result in the
            // continuation rethrows instead of invoking the callback.
            var task = new Task<iPPStatus>(() => Execute());

            if (callBack != null)
            {
                task.ContinueWith((previousTask) => { callBack(previousTask.Result, this); });
            }

            task.Start();
            return task;
        }
        public abstract iPPStatus Execute();

        protected virtual void SetWebCredentials(WebRequest request)
        {
            request.Headers.Add("Authorization", "Bearer " + AccessToken);

            if (WebRequest.DefaultWebProxy == null)
            {
                log.Error("ixverio.ServerRequest: Bad web proxy");
                throw new WebException(Properties.Resources.IDS_ERROR_BAD_PROXY);
            }
            else
            {
                request.Proxy = WebRequest.DefaultWebProxy;
            }

            request.Headers.Add("X-IPP-CLIENT-VERSION", this.API.ClientAppVersion);
            request.Headers.Add("X-IPP-CLIENT", this.API.ClientId);
        }

        protected virtual HttpWebRequest CreateWebRequest()
        {
            HttpWebRequest restRequest = (HttpWebRequest)WebRequest.Create(URL);
            restRequest.Method = Method;
            // Method is set before credentials, and subclasses override SetWebCredentials to
            // change how the request authenticates.
            SetWebCredentials(restRequest);

            return restRequest;
        }

        protected bool RenewAuth()
        {
            String accessToken = "";
            // On success only this instance's AccessToken is replaced; on failure the out value is
            // discarded and the old token kept.
            if (API.RenewAuth(AccessToken, out accessToken))
            {
                AccessToken = accessToken;
                return true;
            }

            return false;
        }



        protected static string GetJson(WebResponse response)
        {
            // Closing the reader closes the response stream, which releases the connection even
            // when reading fails.
            using (StreamReader readStream = new StreamReader(response.GetResponseStream()))
            {
                // The whole body is read as text, using StreamReader's default UTF-8 decoding with
                // byte-order-mark detection.
                return readStream.ReadToEnd();
            }
        }

        /// <summary>
        /// Attempts to get custom error message from response
        /// Example json: { "custom_message": "some custom error message" }
        /// </summary>
        /// <param name="response"></param>
        /// <returns>null on parse error</returns>
        protected static string GetCustomErrorMessage(WebResponse response)
        {
            string customErrorMsg = null;

            try
            {
                // Any failure here, including an unreadable body, non-JSON text, a JSON null, or
                // JSON that does not fit a string-to-string map, is swallowed and null is
                // returned.
                var dict = JsonConvert.DeserializeObject<Dictionary<string, string>>(GetJson(response));

                string customMsg = null;

                if (dict.TryGetValue("custom_message", out customMsg))
                {
                    customErrorMsg = customMsg;
                }
            }
            catch (Exception)
            {                
            }

            return customErrorMsg;
        }

    }
}
