/*
 * Sends REST calls to one other endpoint: an online check, broker subscribe and unsubscribe, and
 * file sending. Each call goes through Execute, which opens a new database context to read the
 * network domain and service token settings. It then targets the host made of the profile
 * identifier followed by that domain.
 */
using System;
using System.IO;
using System.Linq;
using ELTENOR.Database.Client;
using Newtonsoft.Json;
using RestSharp;
using Serilog;

namespace ELTENOR.Shared.Helpers
{
    /// <summary>
    /// Talks to another endpoint of the private network at https://[profile identifier].[domain],
    /// with the service token headers when the private network is on.
    /// </summary>
    public class TransferHelper
    {
        /// <summary>
        /// Used as the first label of the target host name.
        /// </summary>
        private readonly string _profileIdentifier;

        public TransferHelper(string profileIdentifier)
        {
            _profileIdentifier = profileIdentifier;
        }

        public bool IsEndpointOnline()
        {
            // True for any successful status; a timeout or an error status counts as offline.
            var response = Execute(new RestRequest("transfer/isonline", Method.GET));
            Log.Debug("Endpoint > {0} < online check answered {1}", _profileIdentifier, response.StatusCode);
            return response.IsSuccessful;
        }

        public bool SubscribeToBroker(string endpoint, string passwordHash, string[] groups)
        {
            var request = new RestRequest("broker/subscribe", Method.POST);
            // Group names are trimmed of surrounding spaces before they are sent.
            request.AddJsonBody(new { ProfileIdentifier = endpoint, PasswordHash = passwordHash, Groups = groups.Select(m => m.Trim()).ToArray() });
            return Execute(request).IsSuccessful;
        }

        public bool UnSubscribeFromBroker(string endpoint, string passwordHash)
        {
            var request = new RestRequest("broker/unsubscribe", Method.POST);
            request.AddJsonBody(new { ProfileIdentifier = endpoint, PasswordHash = passwordHash });
            return Execute(request).IsSuccessful;
        }

        /// <summary>
        /// Sends a file to the endpoint with its name, hash and sender, and the lite account it is
        /// for when there is one; true once the endpoint has it.
        /// </summary>
        public bool SendFile(string filePath, string fileHash, string sender, string liteAccount = null)
        {
            var request = new RestRequest("transfer/receive", Method.POST);
            // The file's details travel in headers, and the body carries only the raw bytes.
            request.AddHeader("X-SENDER", sender);
            request.AddHeader("X-FILENAME", Path.GetFileName(filePath));
            request.AddHeader("X-FILEHASH", fileHash);
            if (liteAccount != null)
            {
                request.AddHeader("X-LITEACCOUNT", liteAccount);
            }
            // The whole file is read into memory and sent as one octet-stream body.
            request.AddParameter("application/octet-stream", File.ReadAllBytes(filePath), ParameterType.RequestBody);
            var response = Execute(request);
            if (!response.IsSuccessful)
            {
                Log.Warning("Sending > {0} < to > {1} < failed: {2} {3}", filePath, _profileIdentifier, response.StatusCode, response.ErrorMessage);
            }
            return response.IsSuccessful;
        }

        private IRestResponse Execute(RestRequest request)
        {
            // Built from the static connection string, because the factory is given no
            // configuration; the context is disposed when this method returns.
            using var dbContext = new DatabaseContext.DataContextFactory(null).CreateDbContext(null);
            // Single throws if the setting is missing or appears more than once.
            var domain = dbContext.Settings.Single(m => m.Key == "PrivateNetworkDomain").Value;
            // Convert.ToBoolean accepts "true" or "false" in any case and throws on any other
            // text.
            if (Convert.ToBoolean(dbContext.Settings.Single(m => m.Key == "EnablePrivateNetwork").Value))
            {
                request.AddHeader("CF-Access-Client-Id", dbContext.Settings.Single(m => m.Key == "ServiceTokenClientId").Value);
                request.AddHeader("CF-Access-Client-Secret", dbContext.Settings.Single(m => m.Key == "ServiceTokenSecret").Value);
            }
            // The host is the profile identifier, a dot, then the domain; Timeout is in
            // milliseconds, so requests are cut off after 30 seconds.
            var client = new RestClient(new Uri("https://" + _profileIdentifier + "." + domain)) { Timeout = 30000 };
            return client.Execute(request);
        }
    }
}
