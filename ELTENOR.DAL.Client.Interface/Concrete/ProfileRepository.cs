using Newtonsoft.Json;
using ELTENOR.Database.Client;
using ELTENOR.Database.Client.Entities;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ELTENOR.DAL.Client.Interface.Concrete
{
    public class ProfileRepository : IProfileRepository
    {
        private readonly DatabaseContext dbContext;

        public ProfileRepository(DatabaseContext dbContext)
        {
            this.dbContext = dbContext;
        }

        public IEnumerable<Profile> GetProfiles()
        {
            // Leaves out broker profiles and profiles marked RemoveOnSendComplete.
            return dbContext.Profiles.Where(m => !m.RemoveOnSendComplete && !m.IsBroker);
        }

        public IEnumerable<Profile> GetBrokerProfiles()
        {
            return dbContext.Profiles.Where(m => m.IsBroker);
        }

        public void Remove(int profileId)
        {
            dbContext.Profiles.RemoveRange(dbContext.Profiles.Where(m => m.Id == profileId));
        }

        public Profile GetLocalProfile()
        {
            // Single throws unless exactly one profile has IsMyProfile set.
            return dbContext.Profiles.Single(m => m.IsMyProfile);
        }

        public void Update(Profile profile)
        {
            dbContext.Profiles.Update(profile);
        }

        public Profile Read(int profileId)
        {
            return dbContext.Profiles.SingleOrDefault(m => m.Id == profileId);
        }

        public void Create(Profile profile)
        {
            dbContext.Profiles.Add(profile);
        }

        public void PublishToCentral(Profile profile)
        {
            string endpoint = GetCentralEndpoint();

            var client = new RestClient(new Uri(endpoint));
            var request = new RestRequest("Publish/Profile/", Method.POST);

            bool enablePrivateNetwork = Convert.ToBoolean(dbContext.Settings.Single(m => m.Key == "EnablePrivateNetwork").Value);

            if (enablePrivateNetwork)
            {
                request.AddHeader("CF-Access-Client-Id", dbContext.Settings.Single(m => m.Key == "ServiceTokenClientId").Value);
                request.AddHeader("CF-Access-Client-Secret", dbContext.Settings.Single(m => m.Key == "ServiceTokenSecret").Value);
            }

            // The entire entity is serialized, not a selected set of fields.
            request.AddJsonBody(JsonConvert.SerializeObject(profile));

            var result = client.Execute(request);

            if (!result.IsSuccessful)
            {
                // The exception is not caught here, so callers must handle a failed publish.
                throw new Exception("Could not publish changes.");
            }
        }

        public Profile GetProfileByIdentifier(string identifier)
        {
            return dbContext.Profiles.SingleOrDefault(s => s.ProfileIdentifier == identifier);
        }

        private string GetCentralEndpoint()
        {
            var url = dbContext.Settings.Single(m => m.Key == "CentralServerId").Value + "." + dbContext.Settings.Single(m => m.Key == "PrivateNetworkDomain").Value;
            return "https://" + url;
        }

        public string GetProfileIdentifierFromProfileName(string name, bool searchBothLegalAndTradingNames = true)
        {
            Profile profile;

            if (searchBothLegalAndTradingNames)
            {
                // Matches the trading name or the legal name. If two different profiles match, for
                // example one profile's trading name equals another's legal name, SingleOrDefault
                // throws InvalidOperationException.
                profile = dbContext.Profiles.AsEnumerable().SingleOrDefault(s => (s.TradingName != null && s.TradingName.Equals(name, StringComparison.OrdinalIgnoreCase)) || (s.LegalName != null && s.LegalName.Equals(name, StringComparison.OrdinalIgnoreCase)));
            }
            else
            {
                profile = dbContext.Profiles.AsEnumerable().SingleOrDefault(s => s.ProfileName != null && s.ProfileName.Equals(name, StringComparison.OrdinalIgnoreCase));
            }
            
            if (profile == null)
            {
                return null;
            }
            return profile.ProfileIdentifier;
        }

        public string GetProfileNameFromProfileIdentitifer(string profileIdentifier)
        {
            var profile = dbContext.Profiles.AsEnumerable().SingleOrDefault(s => s.ProfileIdentifier.Equals(profileIdentifier, StringComparison.OrdinalIgnoreCase));

            if (profile == null)
            {
                return null;
            }

            // The trading name wins when present. Otherwise the legal name is returned, even when
            // it is null.
            if (!string.IsNullOrEmpty(profile.TradingName))
            {
                return profile.TradingName;
            }

            return profile.LegalName;
        }
    }
}
