using System;
using System.Threading;
using System.Threading.Tasks;
using ELTENOR.DAL.Client.Interface;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Serilog;

namespace ELTENOR.Services
{
    /// <summary>
    /// Publishes the published forms to the central server.
    /// </summary>
    public class FormPublishService : BackgroundService
    {
        private readonly IServiceScopeFactory _scopeFactory;
        private readonly int _frequencySeconds;

        public FormPublishService(IServiceScopeFactory scopeFactory, IConfiguration configuration)
        {
            _scopeFactory = scopeFactory;
            _frequencySeconds = configuration.GetValue("Frequencies:FormPublish", 3600);
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    using var scope = _scopeFactory.CreateScope();
                    scope.ServiceProvider.GetRequiredService<IUnitOfWork>().FormRepository.PublishToCentral();
                    Log.Information("Forms published");
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Unable to publish forms");
                }
                await Task.Delay(TimeSpan.FromSeconds(_frequencySeconds), stoppingToken);
            }
        }
    }
}
