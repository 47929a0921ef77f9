/*
 * Hourly by default (Frequencies:ProfilePublish), this job reads the local profile in a fresh
 * scope and hands it to the profile repository to publish to the central server. Exceptions are
 * left to the base class, which logs them.
 */
using System;
using ELTENOR.DAL.Client.Interface;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace ELTENOR.Services
{
    /// <summary>
    /// Publishes the local profile to the central server.
    /// </summary>
    public class ProfilePublishService : IntervalBackgroundService
    {
        public ProfilePublishService(IServiceScopeFactory scopeFactory, IConfiguration configuration)
            : base(scopeFactory, configuration, "ProfilePublish", 3600)
        {
        }

        protected override void Pass()
        {
            Publish();
        }

        public void Publish()
        {
            using var scope = ScopeFactory.CreateScope();
            var unitOfWork = scope.ServiceProvider.GetRequiredService<IUnitOfWork>();
            // The local profile is read on every pass, so edits made to it go out with the next
            // publish.
            unitOfWork.ProfileRepository.PublishToCentral(unitOfWork.ProfileRepository.GetLocalProfile());
            Log.Information("Local profile published");
        }
    }
}
