/*
 * Hourly by default (Frequencies:ProfileUpdate), and after first waiting one interval, this job
 * asks the central server which partner profiles in the address book changed since the last
 * completed pass. It copies seven descriptive fields onto the matching local rows. The last-pass
 * time is an instance field, so it restarts at DateTime.MinValue with each process, and the first
 * pass asks for every partner profile. The field moves forward only after Complete succeeds, so a
 * failing pass keeps the old time and asks again.
 */
using System;
using System.Linq;
using ELTENOR.DAL.Client.Interface;
using ELTENOR.Shared.Models;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace ELTENOR.Services
{
    /// <summary>
    /// Updates the address book's profiles with what the central server has changed since the
    /// last pass.
    /// </summary>
    public class ProfileUpdateService : IntervalBackgroundService
    {
        private DateTime _lastUpdated = DateTime.MinValue;

        public ProfileUpdateService(IServiceScopeFactory scopeFactory, IConfiguration configuration)
            : base(scopeFactory, configuration, "ProfileUpdate", 3600, true)
        {
        }

        protected override void Pass()
        {
            Update();
        }

        public void Update()
        {
            using var scope = ScopeFactory.CreateScope();
            var unitOfWork = scope.ServiceProvider.GetRequiredService<IUnitOfWork>();
            var atlasClient = scope.ServiceProvider.GetAtlasClient(unitOfWork);
            var profiles = unitOfWork.ProfileRepository.GetProfiles().Where(m => !m.IsMyProfile).ToList();
            // Taken before the request, so a change made at the central server while the pass runs
            // falls after this time and is fetched again next pass.
            var passStarted = DateTime.UtcNow;
            foreach (BriefProfile updated in atlasClient.GetUpdatedProfiles(_lastUpdated, profiles.Select(m => m.ProfileIdentifier)))
            {
                // Identifiers match ignoring case, so "ABC" matches "abc". If two local profiles
                // match, SingleOrDefault throws and the pass ends before Complete.
                var profile = profiles.SingleOrDefault(m => m.ProfileIdentifier.Equals(updated.ProfileIdentifier, StringComparison.OrdinalIgnoreCase));
                // A returned profile with no local partner row is skipped.
                if (profile == null) continue;
                Log.Information("Updating profile > {0} < from Atlas", profile.ProfileIdentifier);
                // Only these seven fields are copied; identifiers and the local-profile flag are
                // left as they are.
                profile.LegalName = updated.LegalName;
                profile.TradingName = updated.TradingName;
                profile.Logo = updated.Logo;
                profile.Address = updated.Address;
                profile.Description = updated.Description;
                profile.EmailOffice = updated.EmailOffice;
                profile.PhoneOffice = updated.PhoneOffice;
            }
            unitOfWork.Complete();
            _lastUpdated = passStarted;
        }
    }
}
