/*
 * Fetches the logged-in user's details with a GET and stores them in API.LoggedInUser, using
 * UserInfo's JSON property names. A 401 response triggers one token renewal and a single retry.
 * Other HTTP errors, failures with no response, and unexpected exceptions each become a failure
 * iPPStatus that is logged and returned.
 */
using System;
using System.Net;

using Newtonsoft.Json;

using log4net;

namespace ixverio
{
    internal class ServerUserInfoRequest : ServerRequest
    {
        protected override string Method { get { return "GET"; } }
        protected override string URL { get { return MainURL + Properties.Resources.IDS_URL_USER_INFO; } }

        internal ServerUserInfoRequest(API api) : base(api)
        {
        }

        public override iPPStatus Execute()
        {
            log.InfoFormat("ServerUserInfoRequest.Execute: user:{0}", API.Username);

            // retry is cleared at the start of each pass, so the loop repeats only when the 401
            // branch sets it. renewed caps renewal at one attempt, so a second 401 is reported
            // instead of looping.
            bool retry = true;
            bool renewed = false;
            iPPStatus stat = null;

            while (retry)
            {
                retry = false;

                try
                {
                    var request = CreateWebRequest();

                    var response = request.GetResponse();
                    var json = ServerRequest.GetJson(response);
                    response.Close();

                    API.LoggedInUser = JsonConvert.DeserializeObject<UserInfo>(json);

                    stat = new iPPStatus(HttpStatusCode.OK, true, null);
                }
                catch (WebException ex)
                {
                    // ex.Response is null when no HTTP reply arrived, for example on a connection
                    // failure, which leads to the BadGateway branch.
                    var httpWebResponse = (HttpWebResponse)ex.Response;

                    if (httpWebResponse != null)
                    {
                        // RenewAuth runs only for a first 401. For example, a 401 followed by a
                        // successful renewal retries with the new token, and a 200 then returns
                        // OK. If renewal fails, the 401 status is returned with any custom_message
                        // from the body.
                        if (httpWebResponse.StatusCode == HttpStatusCode.Unauthorized && !renewed && RenewAuth())
                        {
                            retry = renewed = true;
                        }

                        if (!retry)
                        {
                            stat = new iPPStatus(httpWebResponse.StatusCode, API.LoggedIn, GetCustomErrorMessage(httpWebResponse));
                            log.Error(stat);
                        }
                        // The error response is closed whether or not a retry follows.
                        httpWebResponse.Close();

                    }
                    else
                    {
                        stat = new iPPStatus(HttpStatusCode.BadGateway, API.LoggedIn, "Failed to get user details");
                        log.Error(stat);
                    }
                }
                catch (Exception ex)
                {
                    log.Error(ex);
                    // Status code 0 marks a failure that is not an HTTP error, such as a JSON
                    // mapping error after a successful response.
                    stat = new iPPStatus(0, API.LoggedIn, null);
                    log.Error(stat);
                }
            }

            return stat;
        }
    }

    /// <summary>
    /// Info for the logged in user
    /// </summary>
    public class UserInfo
    {
        /// <summary>
        /// With NullValueHandling.Ignore, a JSON null leaves a property at its default, so the int
        /// ids stay 0 instead of failing to deserialize.
        /// </summary>
        [JsonProperty(PropertyName = "id", NullValueHandling = NullValueHandling.Ignore)]
        public int Id { get; internal set; }

        [JsonProperty(PropertyName = "email", NullValueHandling = NullValueHandling.Ignore)]
        public string email { get; internal set; }

        [JsonProperty(PropertyName = "screen_name", NullValueHandling = NullValueHandling.Ignore)]
        public string ScreenName { get; internal set; }

        [JsonProperty(PropertyName = "first_name", NullValueHandling = NullValueHandling.Ignore)]
        public string FirstName { get; internal set; }

        [JsonProperty(PropertyName = "last_name", NullValueHandling = NullValueHandling.Ignore)]
        public string LastName { get; internal set; }

        [JsonProperty(PropertyName = "default_folder_id", NullValueHandling = NullValueHandling.Ignore)]
        public int DefaultFolderId { get; internal set; }

        [JsonProperty(PropertyName = "default_folder_name", NullValueHandling = NullValueHandling.Ignore)]
        public string DefaultFolderName { get; internal set; }

        [JsonProperty(PropertyName = "default_page_id", NullValueHandling = NullValueHandling.Ignore)]
        public int DefaultPageId { get; internal set; }

        [JsonProperty(PropertyName = "default_page_name", NullValueHandling = NullValueHandling.Ignore)]
        public string DefaultPageName { get; internal set; }
    }

}
