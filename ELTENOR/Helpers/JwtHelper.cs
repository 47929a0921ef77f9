/*
 * Verifies a three-part token by hand. It decodes the header and payload, requires RS256,
 * downloads the key set from the endpoint's own host and picks the key whose kid matches the
 * header. It then rebuilds the RSA public key from n and e, verifies the signature and checks exp.
 * Every failure, including a network error or a malformed token, returns false and leaves email
 * and sub null.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using ELTENOR.DAL.Client.Interface;
using Newtonsoft.Json.Linq;
using Serilog;

namespace ELTENOR.Helpers
{
    public static class JwtHelper
    {
        /// <summary>
        /// Checks a Cloudflare Access token: its RS256 signature against the keys Access publishes
        /// on this endpoint's own host, and its expiry. Gives the token's email and sub.
        /// </summary>
        public static bool VeriftCloudflareJwt(string token, IUnitOfWork unitOfWork, out string email, out string sub)
        {
            email = null;
            sub = null;
            try
            {
                // A null token throws inside the try, so it also ends in false.
                var parts = token.Split('.');
                if (parts.Length != 3) return false;
                var header = JObject.Parse(Encoding.UTF8.GetString(Base64UrlDecode(parts[0])));
                var payload = JObject.Parse(Encoding.UTF8.GetString(Base64UrlDecode(parts[1])));
                // Only RS256 is accepted, which fixes the SHA-256 hash and PKCS #1 padding used in
                // the signature check.
                if ((string)header["alg"] != "RS256") return false;

                // Access publishes its signing keys at /cdn-cgi/access/certs on the endpoint's host
                var host = unitOfWork.SettingRepository.GetSetting("EndpointId").Value + "." + unitOfWork.SettingRepository.GetSetting("PrivateNetworkDomain").Value;
                using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
                var certs = JObject.Parse(client.GetStringAsync("https://" + host + "/cdn-cgi/access/certs").Result);
                // The key set is downloaded on every call, and a kid missing from the set fails
                // the check.
                var key = certs["keys"].FirstOrDefault(m => (string)m["kid"] == (string)header["kid"]);
                if (key == null) return false;

                using var rsa = RSA.Create(new RSAParameters { Modulus = Base64UrlDecode((string)key["n"]), Exponent = Base64UrlDecode((string)key["e"]) });
                // The signed input is the two encoded segments joined by the dot, exactly as they
                // appear in the token, not the decoded JSON.
                var signed = Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]);
                if (!rsa.VerifyData(signed, Base64UrlDecode(parts[2]), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                {
                    Log.Information("Cloudflare token signature is not valid");
                    return false;
                }
                // exp is a count of Unix seconds; a missing exp makes the cast throw, which also
                // ends in false.
                if (DateTimeOffset.FromUnixTimeSeconds((long)payload["exp"]) < DateTimeOffset.UtcNow)
                {
                    Log.Information("Cloudflare token has expired");
                    return false;
                }
                email = (string)payload["email"];
                sub = (string)payload["sub"];
                return true;
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Unable to verify Cloudflare token");
                return false;
            }
        }

        private static byte[] Base64UrlDecode(string value)
        {
            // Turns base64url into standard base64 and pads the length to a multiple of four.
            // Example: a 22-character value gets (4 - 2) % 4 = 2 padding signs, and a 24-character
            // one gets (4 - 0) % 4 = 0.
            value = value.Replace('-', '+').Replace('_', '/');
            return Convert.FromBase64String(value.PadRight(value.Length + (4 - value.Length % 4) % 4, '='));
        }
    }
}
