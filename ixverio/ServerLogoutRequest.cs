/*
 * Ends the session with a bodiless POST to the logout endpoint and reports the outcome as an
 * iPPStatus. Success yields OK. An HTTP error yields its own status code with the second argument
 * false, and it is logged with that code.
 */
using System;
using System.Net;

namespace ixverio
{
    class ServerLogoutRequest : ServerRequest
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
                    MainURL + Properties.Resources.IDS_URL_LOGOUT;
            }
        }

        internal ServerLogoutRequest(API api) : base(api)
        {
        }

        public override iPPStatus Execute()
        {
            log.InfoFormat("ServerLogoutRequest.Execute: user:{0}", API.Username);
            iPPStatus status=null;
            try
            {
                // The body is not read; closing the response releases the connection.
                var response = CreateWebRequest().GetResponse();
                response.Close();
                status=new iPPStatus(HttpStatusCode.OK, true, null);
            }
            catch (WebException ex)
            {
                HttpWebResponse resp = (HttpWebResponse)ex.Response;
                if (resp != null)
                {
                    status = new iPPStatus(resp.StatusCode, false, GetCustomErrorMessage(resp));
                    log.ErrorFormat("Failed to logout. Status code is {0}", resp.StatusCode);
                }
            }
            catch (Exception ex)
            {
                // Non-HTTP failures are mapped to BadRequest with a fixed message rather than to
                // status code 0.
                status = new iPPStatus(HttpStatusCode.BadRequest, false, "An unknown error occured");
                log.Error(ex);
            }

            return status;
        }
    }
}
