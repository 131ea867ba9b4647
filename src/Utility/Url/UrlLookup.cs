/*
 * Resolves a URL's host to IP addresses through DNSLookup and returns the same URL with the host
 * replaced by the first address. It returns null and logs a warning on failure.
 */
using System;
using System.Net;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Utility.Url
{
    public static class UrlLookup
    {
        public static Uri Lookup(Uri url, out IPAddress[] ips)
        {
            // ips stays null unless an address was obtained before any failure.
            ips = null;
            try
            {
                string hostname = url.Host;
                Log.Info($"Resolving hostname '{hostname}'");
                // A literal IP host is used as-is without a DNS query.
                if (IPAddress.TryParse(hostname, out var ip))
                {
                    ips = new[] { ip };
                }
                else
                {
                    // Ten-second lookup timeout; an empty address list makes the indexing below
                    // throw, which is caught as a failure.
                    DNSLookup.Resolve(hostname, 10, out IPHostEntry hostEntry);
                    hostname = hostEntry.AddressList[0].ToString();
                    ips = hostEntry.AddressList;
                    Log.Info("Resolved IPs: " + ips.ToArrayString());
                }
                var ub = new UriBuilder(url) { Host = hostname };
                return ub.Uri;
            }
            catch (AggregateException ae)
            {
                Log.Warn("Lookup of '" + url?.Host + "' failed: " + ae.InnerException?.Message);
            }
            catch (Exception e)
            {
                Log.Warn("Lookup of '" + url?.Host + "' failed: " + e.Message);
            }
            return null;
        }

        public static Uri Lookup(Uri url) => Lookup(url, out _);
    }
}
