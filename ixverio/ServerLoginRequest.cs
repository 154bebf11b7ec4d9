/*
 * Logs the user in with a form-encoded POST and stores the access and refresh tokens from the JSON
 * reply through API.SetTokens. SetWebCredentials is overridden to send the client id and secret as
 * Basic authentication, along with client version and client id headers. Execute does no token
 * renewal. Every outcome becomes an iPPStatus whose second argument is true.
 */
using System;
using System.IO;
using System.Net;
using Newtonsoft.Json.Linq;
using System.Text;

namespace ixverio
{
    class ServerLoginRequest : ServerRequest
    {
        protected override string Method
        {
            get { return "POST"; }
        }

        protected override string URL
        {
            get
            {
                return
                    MainURL + Properties.Resources.IDS_URL_AUTHENTICATION;
            }
        }

        internal ServerLoginRequest(API api) : base(api)
        {
        }

        protected override void SetWebCredentials(WebRequest request)
        {
            // The client id and secret are joined with a colon and Base64-encoded, as the Basic
            // scheme expects. ASCII encoding turns any non-ASCII character into '?'.
            var authInfo = Convert.ToBase64String(Encoding.ASCII.GetBytes(API.ClientId + ":" + API.ClientSecret));
            request.Headers.Add("Authorization", "Basic " + authInfo);
            request.PreAuthenticate = true;

            // A missing system proxy is treated as an error. The WebException thrown here has no
            // response attached.
            if (WebRequest.DefaultWebProxy == null)
            {
                log.Error("ixverio.ServerRequest: Bad web proxy");
                throw new WebException(Properties.Resources.IDS_ERROR_BAD_PROXY);
            }

            request.Proxy = WebRequest.DefaultWebProxy;
            request.Headers.Add("X-IPP-CLIENT-VERSION", API.ClientAppVersion);
            request.Headers.Add("X-IPP-CLIENT", API.ClientId);
        }

        public override iPPStatus Execute()
        {
            iPPStatus status = null;
            log.InfoFormat("ServerLoginRequest.Execute: user:{0}", API.Username);
            try
            {
                HttpWebRequest request = CreateWebRequest();

                request.ContentType = "application/x-www-form-urlencoded";

                // The values are percent-escaped so that '&' or '=' in a password cannot break
                // the form body.
                string postData = string.Format(Properties.Resources.IDS_OATH_CONTENT, Uri.EscapeDataString(API.Username), 
                                                 Uri.EscapeDataString(API.Password), Uri.EscapeDataString(API.Username));

                var data = Encoding.UTF8.GetBytes(postData);
                // ContentLength must equal the number of bytes written to the request stream, so
                // it is taken from the encoded array rather than from the string.
                request.ContentLength = data.Length;

                Stream newStream = request.GetRequestStream();
                newStream.Write(data, 0, data.Length);
                newStream.Close();

                var response = request.GetResponse();
                string jsonResult = GetJson(response);
                response.Close();

                JObject resultObj = JObject.Parse(jsonResult);

                // Both tokens must be present. For a missing key the indexer returns null, the
                // ToString call throws, and the general handler reports "Unknown error".
                API.SetTokens(resultObj["access_token"].ToString(), resultObj["refresh_token"].ToString());

                status = new iPPStatus(HttpStatusCode.OK, true, null);
            }
            catch (WebException ex)
            {
                log.Error(ex);
                HttpWebResponse resp = (HttpWebResponse)ex.Response;
                if (resp == null)
                {
                    // A missing response, for example when the server cannot be reached, is
                    // reported as ServiceUnavailable.
                    status = new iPPStatus(HttpStatusCode.ServiceUnavailable, true, null);
                    log.Error(status);
                }
                else
                {
                    status = new iPPStatus(resp.StatusCode, true, GetCustomErrorMessage(resp));
                    log.Error(status);
                }
            }
            catch (Exception ex)
            {
                log.Error(ex);
                status = new iPPStatus(default(HttpStatusCode), true, "Unknown error");
                log.Error(status);
            }

            return status;
        }
    }
}
