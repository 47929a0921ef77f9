using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ELTENOR.DAL.Client.Interface;
using ELTENOR.Shared.Models;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Serilog;

namespace ELTENOR.Services
{
    /// <summary>
    /// Updates the address book's profiles with what the central server has changed since the
    /// last pass.
    /// </summary>
    public class ProfileUpdateService : BackgroundService
    {
        private readonly IServiceScopeFactory _scopeFactory;
        private readonly int _frequencySeconds;
        private DateTime _lastUpdated = DateTime.MinValue;

        public ProfileUpdateService(IServiceScopeFactory scopeFactory, IConfiguration configuration)
        {
            _scopeFactory = scopeFactory;
            _frequencySeconds = configuration.GetValue("Frequencies:ProfileUpdate", 3600);
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                await Task.Delay(TimeSpan.FromSeconds(_frequencySeconds), stoppingToken);
                try
                {
                    Update();
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Unable to update the address book from Atlas");
                }
            }
        }

        public void Update()
        {
            using var scope = _scopeFactory.CreateScope();
            var unitOfWork = scope.ServiceProvider.GetRequiredService<IUnitOfWork>();
            var atlasClient = scope.ServiceProvider.GetAtlasClient(unitOfWork);
            var profiles = unitOfWork.ProfileRepository.GetProfiles().Where(m => !m.IsMyProfile).ToList();
            var passStarted = DateTime.UtcNow;
            foreach (BriefProfile updated in atlasClient.GetUpdatedProfiles(_lastUpdated, profiles.Select(m => m.ProfileIdentifier)))
            {
                var profile = profiles.SingleOrDefault(m => m.ProfileIdentifier.Equals(updated.ProfileIdentifier, StringComparison.OrdinalIgnoreCase));
                if (profile == null) continue;
                Log.Information("Updating profile > {0} < from Atlas", profile.ProfileIdentifier);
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
