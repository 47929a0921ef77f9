/*
 * Sends one health report for this installation to a central server over HTTP. Send reads the
 * endpoint id, the private network switch and, when that switch is on, the two access headers from
 * the Settings table. It then posts the report as JSON to the address that GetCentralEndpoint
 * builds. A missing or duplicated setting key makes Single throw before the request is sent, and
 * an unsuccessful response becomes an exception for the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ELTENOR.Database.Client;
using Newtonsoft.Json;
using RestSharp;
using Serilog;
using ELTENOR.Shared.Models;

namespace ELTENOR.DAL.Client.Interface.Concrete
{
    public class HealthcheckRepository : IHealthcheckRepository
    {
        private readonly DatabaseContext dbContext;

        public HealthcheckRepository(DatabaseContext dbContext)
        {
            this.dbContext = dbContext;
        }
        public void Send(
            string AppVersion,
            int InboundFiles, 
            int OutboundFiles,
            int OfflineFiles,
            int AtlasDelayedCallsCount,
            Dictionary<string, string> Timestamps,
            List<string> AddressBook,
            string Hostname,
            string OperatingSystem,
            string ProcessorType,
            string LocalIP,
            string WanIP,
            int LiteAccountCount,
            int OrphanFolderCount,
            string HealthStatusMessage,
            string WrapperFileVersion
            )
        {
            // The client is built on each call, so every Send reads the endpoint settings afresh.
            var client = new RestClient(new Uri(GetCentralEndpoint()));
            var restRequest = new RestRequest("Healthcheck/", Method.POST);
            // The stored value must read as true or false, in any letter case; other text makes
            // Convert.ToBoolean throw a FormatException.
            bool enabled = Convert.ToBoolean(dbContext.Settings.Single(m => m.Key == "EnablePrivateNetwork").Value);

            if (enabled)
            {
                restRequest.AddHeader("CF-Access-Client-Id", dbContext.Settings.Single(m => m.Key == "ServiceTokenClientId").Value);
                restRequest.AddHeader("CF-Access-Client-Secret", dbContext.Settings.Single(m => m.Key == "ServiceTokenSecret").Value);
            }

            // WanIP is sent as PublicIP and LocalIP as PrivateIP, and AppIdentifier is always the
            // fixed value below.
            restRequest.AddJsonBody(new
            {
                ProfileIdentifier   = dbContext.Settings.Single(m => m.Key == "EndpointId").Value,
                AppVersion          = AppVersion,
                InboundFiles        = InboundFiles,
                OutboundFiles       = OutboundFiles,
                OfflineFiles        = OfflineFiles,
                AtlasDelayedCallsCount = AtlasDelayedCallsCount,
                Timestamps          = Timestamps,
                AddressBook         = AddressBook,
                Hostname            = Hostname,
                PublicIP            = WanIP,
                PrivateIP           = LocalIP,
                OperatingSystem     = OperatingSystem,
                ProcessorType       = ProcessorType,
                LiteAccountCount    = LiteAccountCount,
                OrphanFolderCount   = OrphanFolderCount,
                AppIdentifier       = "Nimbus",
                Status              = HealthStatusMessage,
                WrapperFileVersion = WrapperFileVersion
            });

            var restResponse = client.Execute(restRequest);

            if (!restResponse.IsSuccessful)
            {
                // No retry is made here, so the caller decides what a failed send means.
                throw new Exception("Could not publish healthcheck data.");
            }
        }

        #region Private Methods

        /// <summary>
        ///This function builds the central endpoint from the stored settings
        /// </summary>
        /// <returns>The formatted central endpoint</returns>
        private string GetCentralEndpoint()
        {
            var centralServerId = dbContext.Settings.Single(m => m.Key == "CentralServerId").Value;
            var privateDomain = dbContext.Settings.Single(m => m.Key == "PrivateNetworkDomain").Value;
            return "https://" + centralServerId + "." + privateDomain;
        }

        #endregion
    }
}
