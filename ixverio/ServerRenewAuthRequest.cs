/*
 * Exchanges the stored refresh token for a new pair of access and refresh tokens. It posts a form
 * body to the authentication URL and authenticates with the client id and secret instead of a
 * bearer token. On success the new tokens go to API.SetTokens and an OK status is returned. Any
 * exception along the way logs the user out through API.Logout and yields ServiceUnavailable.
 */
using System;
using System.Net;
using System.Text;

using Newtonsoft.Json;

namespace ixverio
{
    internal class ServerRenewAuthRequest : ServerRequest
    {
        protected override string Method { get { return "POST"; } }
        protected override string URL { get { return MainURL + Properties.Resources.IDS_URL_AUTHENTICATION; } }

        internal ServerRenewAuthRequest(API api) : base(api)
        {
        }

        /// <summary>
        /// Replaces the base bearer-token credentials with HTTP Basic: client id and secret are
        /// joined by a colon and Base64 encoded. The base's client version headers are not added
        /// here.
        /// </summary>
        protected override void SetWebCredentials(WebRequest request)
        {
            string authentication = Convert.ToBase64String(Encoding.ASCII.GetBytes(API.ClientId + ":" + API.ClientSecret));
            request.Headers.Add("Authorization", "Basic " + authentication);
            request.PreAuthenticate = true;

            // Without a default proxy this throws, and inside Execute that exception ends in
            // logout.
            if (WebRequest.DefaultWebProxy == null)
            {
                log.Error("ixverio.ServerRequest: Bad web proxy");
                throw new WebException(Properties.Resources.IDS_ERROR_BAD_PROXY);
            }
            else
            {
                request.Proxy = WebRequest.DefaultWebProxy;
            }
        }

        public override iPPStatus Execute()
        {
            iPPStatus stat = null;
            log.InfoFormat("ServerRenewAuthRequest.Execute: user:{0}", API.Username);            

            try
            {
                HttpWebRequest request = CreateWebRequest();
                request.ContentType = "application/x-www-form-urlencoded";

                String content = String.Format(Properties.Resources.IDS_OATH_REFRESH_CONTENT, API.RefreshToken);

                byte[] byteArray = Encoding.UTF8.GetBytes(content);
                // ContentLength must be set before GetRequestStream opens the body, and it counts
                // UTF-8 bytes, not characters.
                request.ContentLength = byteArray.Length;

                System.IO.Stream dataStream = request.GetRequestStream();
                dataStream.Write(byteArray, 0, byteArray.Length);
                dataStream.Close();

                WebResponse response = request.GetResponse();
                var json = Newtonsoft.Json.Linq.JObject.Parse(GetJson(response));
                response.Close();

                // If access_token or refresh_token is missing, the indexer returns null and
                // ToString throws, so the catch below logs the user out.
                API.SetTokens(json["access_token"].ToString(), json["refresh_token"].ToString());
                stat = new iPPStatus(HttpStatusCode.OK, true, null);
            }
            catch (Exception)
            {
                API.Logout();
                stat = new iPPStatus(HttpStatusCode.ServiceUnavailable, false, null);
            }
           
            return stat;
        }             
    }
}
