using System.Net.Http;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ELTENOR.Tests
{
    /// <summary>
    /// Calls to the private network stand-in that scripts/test.sh starts.
    /// </summary>
    public static class StandIn
    {
        private static readonly HttpClient Client = new HttpClient();

        public static string Url(string identifier, string path) => "https://" + identifier + "." + TestEnvironment.Domain + "/" + path;

        public static JObject State() => JObject.Parse(Client.GetStringAsync(Url("atlas", "_state")).Result);

        public static void Post(string identifier, string path, object body)
        {
            Client.PostAsync(Url(identifier, path), new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json")).Result.EnsureSuccessStatusCode();
        }

        /// <summary>
        /// Publishes a profile to the central server, as another endpoint would.
        /// </summary>
        public static void PublishProfile(string identifier, string legalName) => Post("atlas", "Publish/Profile/", new { ProfileIdentifier = identifier, LegalName = legalName, TradingName = legalName + " Trading" });
    }
}
