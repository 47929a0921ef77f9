/*
 * Wraps the central server's HTTP API. Each public method names a resource, Post adds a JSON body,
 * and Execute sends the request through a new RestClient built from Endpoint, adding the service
 * token headers when ServiceTokenClientId is set. Endpoint and both token properties are read on
 * every request, so they must be set before the first call. Most methods reduce the response to
 * IsSuccessful, while the two profile searches deserialize the JSON body into BriefProfile lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ELTENOR.Shared.Models;
using Newtonsoft.Json;
using RestSharp;
using Serilog;

namespace ELTENOR.Shared.Services.Concrete
{
    /// <summary>
    /// The central server's client, sending the service token headers the repositories send.
    /// </summary>
    public class AtlasClient : IAtlasClient
    {
        public string Endpoint { get; set; }

        public string ServiceTokenClientId { get; set; }

        public string ServiceTokenSecret { get; set; }

        public bool BeginTransfer(AtlasBeginTransferModel atlasBeginTransfer)
        {
            return Post("Transfer/Begin/", atlasBeginTransfer).IsSuccessful;
        }

        public bool EndTransfer(AtlasEndTransferModel atlasEndTransfer)
        {
            return Post("Transfer/End/", atlasEndTransfer).IsSuccessful;
        }

        public IEnumerable<BriefProfile> SearchProfiles(string value)
        {
            var response = Post("Search/Profiles/", new { SearchTerm = value });
            if (!response.IsSuccessful)
            {
                Log.Error("Could not search for profiles on Atlas.");
                return Enumerable.Empty<BriefProfile>();
            }
            return JsonConvert.DeserializeObject<List<BriefProfile>>(response.Content);
        }

        /// <summary>
        /// Reuses the profile search with the identifier as the search term, then keeps only an
        /// exact, case-insensitive identifier match; a failed search gives an empty list and so a
        /// null result.
        /// </summary>
        public BriefProfile RetrieveProfile(string endpoint)
        {
            return SearchProfiles(endpoint).FirstOrDefault(m => string.Equals(m.ProfileIdentifier, endpoint, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Unlike SearchProfiles, an unsuccessful response throws here instead of giving an empty
        /// list.
        /// </summary>
        public IEnumerable<object> GetUpdatedProfiles(DateTime lastUpdated, IEnumerable<string> profileIds)
        {
            var response = Post("Search/UpdatedProfiles/", new { LastUpdated = lastUpdated, ProfileIdentifiers = profileIds });
            if (!response.IsSuccessful)
            {
                throw new Exception("Could not retrieve updated profiles.");
            }
            return JsonConvert.DeserializeObject<List<BriefProfile>>(response.Content);
        }

        public bool IsAvaliable()
        {
            return Execute(new RestRequest("Status/", Method.GET)).IsSuccessful;
        }

        public bool Signup(object signupModel)
        {
            return Post("Signup/", signupModel).IsSuccessful;
        }

        public bool BillingAdditional(object billingAdditional)
        {
            return Post("Billing/Additional/", billingAdditional).IsSuccessful;
        }

        private IRestResponse Post(string resource, object body)
        {
            var request = new RestRequest(resource, Method.POST);
            request.AddJsonBody(body);
            return Execute(request);
        }

        private IRestResponse Execute(RestRequest request)
        {
            // Each request gets its own client with a 30000 millisecond timeout; new Uri throws if
            // Endpoint is null or not an absolute address.
            var client = new RestClient(new Uri(Endpoint)) { Timeout = 30000 };
            // The id and secret headers are added together only when an id is set; with an empty
            // id the request goes out without either of them.
            if (!string.IsNullOrEmpty(ServiceTokenClientId))
            {
                request.AddHeader("CF-Access-Client-Id", ServiceTokenClientId);
                request.AddHeader("CF-Access-Client-Secret", ServiceTokenSecret);
            }
            return client.Execute(request);
        }
    }
}
