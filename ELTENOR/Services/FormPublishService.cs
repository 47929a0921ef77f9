/*
 * Hourly by default (Frequencies:FormPublish), this job opens a fresh scope and asks the form
 * repository to publish forms to the central server.
 */
using System;
using ELTENOR.DAL.Client.Interface;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace ELTENOR.Services
{
    /// <summary>
    /// Publishes the published forms to the central server.
    /// </summary>
    public class FormPublishService : IntervalBackgroundService
    {
        public FormPublishService(IServiceScopeFactory scopeFactory, IConfiguration configuration)
            : base(scopeFactory, configuration, "FormPublish", 3600)
        {
        }

        protected override void Pass()
        {
            using var scope = ScopeFactory.CreateScope();
            scope.ServiceProvider.GetRequiredService<IUnitOfWork>().FormRepository.PublishToCentral();
            // Reached only when PublishToCentral returns normally; if it throws, the base class
            // logs the error and the job waits for the next interval.
            Log.Information("Forms published");
        }
    }
}
