using System;
using System.Collections.Generic;
using System.IO;
using ELTENOR.DAL.Client.Interface;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace ELTENOR.Services
{
    /// <summary>
    /// Checks what the program needs (the database, the folders, the central server); the status
    /// message is what the health check sends.
    /// </summary>
    public class HealthStatusService : IntervalBackgroundService
    {
        /// <summary>
        /// Holds "UNKNOWN" until the first pass ends. It is static so the health-check publisher
        /// can read it without this instance.
        /// </summary>
        public static string HealthStatusMessage { get; private set; } = "UNKNOWN";


        public HealthStatusService(IServiceScopeFactory scopeFactory, IConfiguration configuration)
            : base(scopeFactory, configuration, "HealthStatus", 60)
        {
        }

        protected override void Pass()
        {
            HealthStatusMessage = Check();
        }

        public string Check()
        {
            var problems = new List<string>();
            try
            {
                using var scope = ScopeFactory.CreateScope();
                var unitOfWork = scope.ServiceProvider.GetRequiredService<IUnitOfWork>();
                // Directory.Exists gives false for a null or empty path, so an unset folder
                // setting counts as missing.
                foreach (var folder in new[] { "FilePickupDirectory", "FileDropDirectory" })
                {
                    if (!Directory.Exists(unitOfWork.SettingRepository.GetSetting(folder).Value))
                    {
                        problems.Add(folder + " missing");
                    }
                }
                // IsAvaliable is the client's own spelling.
                if (!scope.ServiceProvider.GetAtlasClient(unitOfWork).IsAvaliable())
                {
                    problems.Add("Atlas unreachable");
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Health status check failed");
                // Problems found before the exception are kept. For example, a missing pickup
                // folder followed by a throw from the central client gives "FilePickupDirectory
                // missing; Database unreachable".
                problems.Add("Database unreachable");
            }
            var status = problems.Count == 0 ? "OK" : string.Join("; ", problems);
            Log.Debug("Health status > {0} <", status);
            return status;
        }
    }
}
