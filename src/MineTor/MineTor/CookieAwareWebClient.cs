/*
 * A WebClient that keeps one CookieContainer per instance and attaches it to each HTTP request, so
 * cookies from earlier responses go out with later requests.
 */
using System;
using System.Net;

namespace MineTor
{
    internal class CookieAwareWebClient : WebClient
    {
        private CookieContainer m_cookieContainer;

        public CookieAwareWebClient()
        {
            m_cookieContainer = new CookieContainer();
        }

        protected override WebRequest GetWebRequest(Uri address)
        {
            WebRequest request = base.GetWebRequest(address);

            // Requests that are not HTTP get no container.
            if (request as HttpWebRequest != null)
            {
                (request as HttpWebRequest).CookieContainer = m_cookieContainer;
            }

            return request;
        }
    }
}
