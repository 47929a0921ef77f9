using System;
using System.Collections.Generic;
using System.IO;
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
    /// Checks what the program needs (the database, the folders, the central server); the status
    /// message is what the health check sends.
    /// </summary>
    public class HealthStatusService : BackgroundService
    {
        public static string HealthStatusMessage { get; private set; } = "UNKNOWN";

        private readonly IServiceScopeFactory _scopeFactory;
        private readonly int _frequencySeconds;

        public HealthStatusService(IServiceScopeFactory scopeFactory, IConfiguration configuration)
        {
            _scopeFactory = scopeFactory;
            _frequencySeconds = configuration.GetValue("Frequencies:HealthStatus", 60);
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                HealthStatusMessage = Check();
                await Task.Delay(TimeSpan.FromSeconds(_frequencySeconds), stoppingToken);
            }
        }

        public string Check()
        {
            var problems = new List<string>();
            try
            {
                using var scope = _scopeFactory.CreateScope();
                var unitOfWork = scope.ServiceProvider.GetRequiredService<IUnitOfWork>();
                foreach (var folder in new[] { "FilePickupDirectory", "FileDropDirectory" })
                {
                    if (!Directory.Exists(unitOfWork.SettingRepository.GetSetting(folder).Value))
                    {
                        problems.Add(folder + " missing");
                    }
                }
                if (!scope.ServiceProvider.GetAtlasClient(unitOfWork).IsAvaliable())
                {
                    problems.Add("Atlas unreachable");
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Health status check failed");
                problems.Add("Database unreachable");
            }
            var status = problems.Count == 0 ? "OK" : string.Join("; ", problems);
            Log.Debug("Health status > {0} <", status);
            return status;
        }
    }
}
