/*
 * Resolves a host name with a timeout given in seconds and throws IOException when the lookup does
 * not finish in time.
 */
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Shared.Debug;

namespace Shared.Utility.Url
{
    public static class DNSLookup
    {
        public static void Resolve(string host, int timeout, out IPHostEntry entry)
        {
            // IPv4 only is requested when the OS lacks IPv6 support.
            var t = Dns.GetHostEntryAsync(host, Socket.OSSupportsIPv6 ? AddressFamily.Unspecified : AddressFamily.InterNetwork, CancellationToken.None);
            // The timeout is in seconds: 10 becomes 10000 ms. A failed lookup surfaces from Wait
            // as an AggregateException.
            if(!t.Wait(timeout * 1000))
            {
                throw new System.IO.IOException("Timeout when looking up '" + host + "'.");
            }
            entry = t.Result;
        }
    }
}
