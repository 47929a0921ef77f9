/*
 * Runs as a hosted background loop that waits a fixed three minutes, then checks about once a
 * minute whether the application is running and, if it is not, stops and autostarts it through
 * AppLauncher.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Serilog;
using static AppStartup;

namespace ELTENOR.Launcher.Core.Services
{
    public class ApplicationMonitorService : BackgroundService
    {
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            Log.Information("Application monitor service will activate in 3 minutes");
            await Task.Delay(TimeSpan.FromMinutes(3));
            Log.Information("Application monitor service is NOW ACTIVE");

            int frequencySeconds = 60;

            while (!stoppingToken.IsCancellationRequested)
            {
                if (!AppLauncher.CheckIfApplicationRunning())
                {
                    Log.Warning("Application has crashed or is not running - attempting restart");
                    // StopApplication runs before AutostartApplication each time, so every restart
                    // attempt is preceded by a stop call.
                    AppLauncher.StopApplication();
                    AppLauncher.AutostartApplication();
                }
                // The wait is a fixed 60 seconds after each check, so checks are at least a minute
                // apart.
                await Task.Delay(TimeSpan.FromSeconds(frequencySeconds)); 
            }
        }
    }
}
