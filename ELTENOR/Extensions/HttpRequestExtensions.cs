/*
 * Reads a Cloudflare Access JWT from a request. The Cf-Access-Jwt-Assertion header is tried first,
 * then a cookie of the same name. GetValueFromHeader gives the first header value or an empty
 * string, never null.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;
using System.Linq;

namespace ELTENOR.Extensions
{
    public static class HttpRequestExtensions
    {
        public static bool HasCloudflareToken(this HttpRequest request)
        {
            // True when the header is present, even with an empty value, or when an x-ff-token
            // cookie exists.
            return request.Headers.TryGetValue("Cf-Access-Jwt-Assertion", out _) ||
                   request.Cookies["x-ff-token"] != null;
        }

        public static string GetCloudflareToken(this HttpRequest request)
        {
            var headertok = GetValueFromHeader(request, "Cf-Access-Jwt-Assertion");
            if (!string.IsNullOrEmpty(headertok))
            {
                return headertok;
            }

            return request.Cookies["Cf-Access-Jwt-Assertion"];
        }

        public static string GetValueFromHeader(this HttpRequest request, string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                return "";
            }

            // An absent header leaves vals empty, so Any is false; with several values only the
            // first counts.
            request.Headers.TryGetValue(key, out var vals);
            if (vals.Any())
            {
                return vals.First();
            }

            return "";
        }
    }
}
