/*
 * Downloads the user's messages from the MainURL2 base, drops those whose Id appears in the
 * configured hidden list, and stores the rest in API.Messages. A 401 triggers one RenewAuth and
 * one retry. Other HTTP errors become an iPPStatus with a custom message, and any other exception
 * yields status code 0.
 */
using System;
using System.Net;
using Newtonsoft.Json;

namespace ixverio
{
    class ServerMessagesRequest : ServerRequest
    {
        protected override string Method
        {
            get { return "GET"; }
        }
        protected override string URL
        {
            get
            {
                return MainURL2 + Properties.Resources.IDS_URL_MESSAGES;
            }
        }

        internal ServerMessagesRequest(API api) : base(api)
        {
        }

        public override iPPStatus Execute()
        {
            log.InfoFormat("ServerMessagesRequest.Execute: user:{0}", API.Username);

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

                    WebMessages messages = JsonConvert.DeserializeObject<WebMessages>(jsonResult);
                    // Hidden messages are removed before assignment, so the list stored below
                    // holds no Id listed in sollaDorConfig.Current.HiddenMessages. If the body
                    // deserializes to null, this dereference throws and the general handler
                    // reports the failure.
                    messages.List.RemoveAll(msg => sollaDorConfig.Current.HiddenMessages.Contains(msg.Id));

                    // The previous list is replaced as a whole, not merged.
                    API.Messages = messages.List;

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
