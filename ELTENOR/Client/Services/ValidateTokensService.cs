/*
 * Each pass checks the stored per-endpoint service token with a GET to Token/Validate against the
 * central endpoint and stops there if the token is accepted. When no id is stored, or the token is
 * refused, it sends a POST to Token/Issue with the shared token's headers and this endpoint's id
 * as ProfileIdentifier. The returned ClientId and ClientSecret then replace the stored
 * ServiceTokenClientId and ServiceTokenSecret settings.
 */
using System;
using ELTENOR.DAL.Client.Interface;
using ELTENOR.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using RestSharp;
using Serilog;

namespace ELTENOR.Client.Services
{
    /// <summary>
    /// Checks the service token against the central server; when it is empty or refused, obtains
    /// one with the shared service token and stores it.
    /// </summary>
    public class ValidateTokensService : IntervalBackgroundService
    {
        public ValidateTokensService(IServiceScopeFactory scopeFactory, IConfiguration configuration)
            : base(scopeFactory, configuration, "ValidateTokens", 3600)
        {
        }

        protected override void Pass()
        {
            Validate();
        }

        public void Validate()
        {
            using var scope = ScopeFactory.CreateScope();
            var unitOfWork = scope.ServiceProvider.GetRequiredService<IUnitOfWork>();
            var settings = unitOfWork.SettingRepository;
            var client = new RestClient(new Uri(unitOfWork.EndpointRepository.GetCentralEndpoint())) { Timeout = 30000 };

            var clientId = settings.GetSetting("ServiceTokenClientId").Value;
            // An empty stored id skips the check and goes straight to issuing a token.
            if (!string.IsNullOrEmpty(clientId))
            {
                var check = new RestRequest("Token/Validate/", Method.GET);
                check.AddHeader("CF-Access-Client-Id", clientId);
                check.AddHeader("CF-Access-Client-Secret", settings.GetSetting("ServiceTokenSecret").Value);
                // Any unsuccessful result, including a timeout or a network error, counts as a
                // refusal and leads to a request for a new token.
                if (client.Execute(check).IsSuccessful)
                {
                    Log.Debug("Service token is valid");
                    return;
                }
                Log.Warning("Service token refused by Atlas - requesting a new one");
            }

            // The shared token, set by PostInstall.ini, may only ask for this endpoint's own token
            var issue = new RestRequest("Token/Issue/", Method.POST);
            issue.AddHeader("CF-Access-Client-Id", settings.GetSetting("SharedServiceTokenClientId").Value);
            issue.AddHeader("CF-Access-Client-Secret", settings.GetSetting("SharedServiceTokenSecret").Value);
            issue.AddJsonBody(new { ProfileIdentifier = settings.GetSetting("EndpointId").Value });
            var response = client.Execute(issue);
            if (!response.IsSuccessful)
            {
                // A refused issue throws before any setting is changed, so the old token values
                // stay stored.
                throw new Exception("Atlas refused to issue a service token: " + response.StatusCode);
            }
            // JObject.Parse throws on a body that is not a JSON object; a missing ClientId or
            // ClientSecret casts to a null string, and that null is what gets stored.
            var token = JObject.Parse(response.Content);
            settings.UpdateSetting("ServiceTokenClientId", (string)token["ClientId"]);
            settings.UpdateSetting("ServiceTokenSecret", (string)token["ClientSecret"]);
            // One Complete saves both updated settings together.
            unitOfWork.Complete();
            Log.Information("New service token stored");
        }
    }
}
