/*
 * Finds this machine's addresses: the first non-loopback IPv4 address in the host's DNS entry, and
 * the public address as returned by the service in WanIPLookupUrl. Both give an empty string
 * instead of null when no address is found, and the public lookup also gives one when it fails.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using Serilog;

namespace ELTENOR.Helpers
{
    public static class NetworkHelper
    {
        /// <summary>
        /// The service that answers with the caller's public address, from configuration.
        /// </summary>
        public static string WanIPLookupUrl;

        public static string GetLocalIPAddress()
        {
            // The first matching entry wins, so on a machine with several adapters the order of
            // AddressList decides which address is used.
            var address = Dns.GetHostEntry(Dns.GetHostName()).AddressList
                .FirstOrDefault(m => m.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(m));
            return address?.ToString() ?? "";
        }

        public static string GetWANIPAddress()
        {
            if (string.IsNullOrEmpty(WanIPLookupUrl))
            {
                Log.Information("No WAN IP lookup address configured");
                return "";
            }
            try
            {
                using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
                // Result blocks the calling thread until the reply arrives or the 10 second
                // timeout passes. Trim removes surrounding whitespace such as a trailing newline,
                // and the text is returned without any check that it is an address.
                return client.GetStringAsync(WanIPLookupUrl).Result.Trim();
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Unable to look up the WAN IP address from > {0} <", WanIPLookupUrl);
                return "";
            }
        }
    }
}
