/*
 * Builds the IWebProxy used for server requests: either a manual host and port or the system
 * default proxy, with credentials from the stored username and password or from the logged-on
 * user.
 */
using System.Net;

namespace ixverio
{
    public class ProxyDetails
    {
        public static IWebProxy DefaultWebProxy;

        /// <summary>
        /// Runs once, before the class is first used. DefaultWebProxy then refers to the same
        /// object as WebRequest.DefaultWebProxy, so credentials set later on one also show on the
        /// other.
        /// </summary>
        static ProxyDetails()
        {
            //set default credentials to autoaccept logged on user
            WebRequest.DefaultWebProxy.Credentials = CredentialCache.DefaultNetworkCredentials;
            DefaultWebProxy = WebRequest.DefaultWebProxy;
        }

        public string Host { get; set; }
        public int Port { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public bool Authenticate { get; set; }
        public bool ManualProxy { get; set; }

        public IWebProxy ToWebProxy()
        {
            IWebProxy proxy;
            if (ManualProxy)
            {
                proxy = new WebProxy(Host, Port);
            }
            else
            {
                // Credentials assigned below go onto this shared default object and therefore
                // apply to every request that uses the default proxy.
                proxy = WebRequest.DefaultWebProxy;      
            }

            if (Authenticate)
            {
                proxy.Credentials = new NetworkCredential(Username, Password);
            }
            else
            {
                proxy.Credentials = CredentialCache.DefaultNetworkCredentials;
            }

            return proxy;
        }
    }
}
