/*
 * Holds the HTTP status code of a request together with whether the user was logged in and when
 * the status was created, and turns it into a message for the user.
 */
using System;
using System.Collections.Concurrent;
using System.Net.NetworkInformation;
using log4net;
using ixverio.Properties;

namespace ixverio
{
    public class iPPStatus
    {
        public iPPStatus(System.Net.HttpStatusCode code, bool loggedIn, string customMessage = null)
        {
            Code = code;
            LoggedIn = loggedIn;
            Timeout = -1;
            Time = DateTime.Now;
            _customMessage = customMessage;
        }

        public bool LoggedIn { get; private set; }
        public bool OK { get { return Code == System.Net.HttpStatusCode.OK; } }
        public System.Net.HttpStatusCode Code { get; private set; }
        public DateTime Time { get; set; }
        internal int Timeout { get; set; }
        private string _customMessage;

        /// <summary>
        /// Checks in this order: success, then not logged in, then custom message, then code.
        /// Example: Unauthorized with LoggedIn false gives the not-logged-in text, not the
        /// authorization failure text.
        /// </summary>
        public override string ToString()
        {
            if (OK)
            {
                return Resources.IDS_MSG_SUCCESS;
            }

            if (!LoggedIn)
            {
                return Resources.IDS_ERROR_NOT_LOGGED_IN;
            }

            if (_customMessage != null)
            {
                return _customMessage;
            }

            switch (Code)
            {
                case System.Net.HttpStatusCode.BadRequest:
                    return Resources.IDS_ERROR_BAD_REQUEST;
                case System.Net.HttpStatusCode.Unauthorized:
                    return Resources.IDS_ERROR_AUTHORIZATION_FAIL;
                case System.Net.HttpStatusCode.NotFound:
                    return Resources.IDS_ERROR_PAGE_NOT_FOUND;
                case System.Net.HttpStatusCode.Forbidden:
                    return Resources.IDS_ERROR_FORBIDDEN;
                case System.Net.HttpStatusCode.InternalServerError:
                    return Resources.IDS_ERROR_SERVER_FAIL;
                // ServiceUnavailable and RequestTimeout share the timeout message.
                case System.Net.HttpStatusCode.ServiceUnavailable:
                    return Resources.IDS_ERROR_TIMEOUT;
                case System.Net.HttpStatusCode.RequestTimeout:
                    return Resources.IDS_ERROR_TIMEOUT;
                case System.Net.HttpStatusCode.ProxyAuthenticationRequired:
                    return Resources.IDS_ERROR_BAD_PROXY;
                default:
                    // Any other code shows its enum name, e.g. "Conflict".
                    return Code.ToString();
            }
        }
    }
}
