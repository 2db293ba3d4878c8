/*
 * WebClient whose requests each get a ten-second timeout; used by the on-demand platform list
 * download.
 */
using System.Net;

namespace Intel.Unite.PlatformCheck
{
    internal class TimedOutWebClient : WebClient
    {
        protected override WebRequest GetWebRequest(System.Uri address)
        {
            WebRequest request = base.GetWebRequest(address);
            request.Timeout = 10 * 1000; // TimeOut in milliseconds
            return request;
        }
    }
}
