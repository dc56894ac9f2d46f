/*
 * Forwards both calls unchanged to the static System.Net.Dns methods, giving them an instance form
 * behind IDnsWrapper.
 */
using System.Net;

namespace Google.Hpe.Service.Util
{
    public class DnsWrapper : IDnsWrapper
    {
        public IPHostEntry GetHostEntry(string hostNameOrAddress)
        {
            return Dns.GetHostEntry(hostNameOrAddress);
        }

        public string GetHostName()
        {
            return Dns.GetHostName();
        }
    }
}
