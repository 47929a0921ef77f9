using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Serilog;

namespace ELTENOR.Launcher.Core.Services
{
    /// <summary>
    /// Keeps the application running: every interval it restarts it if needed, or stops it when a
    /// stop was requested.
    /// </summary>
    public class NimbusLauncherService : BackgroundService
    {
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            int frequencySeconds = NimbusStartup.config.GetValue<int>("Frequencies:LaunchNimbus");
            int waitPeriodSeconds = NimbusStartup.config.GetValue<int>("Frequencies:ServiceReady");

            // Intervals below 10 seconds, including a missing setting read as 0, are raised to 10.
            if (frequencySeconds < 10)
            {
                Log.Information("Nimbus Launcher can only run as frequently as 10 seconds. Will be running at 10 second intervals rather than the configured {0} seconds.", frequencySeconds);
                frequencySeconds = 10;
            }

            // If Upgrading app at start, pause for a nimbus counter to see a restart
            await Task.Delay(TimeSpan.FromSeconds(frequencySeconds), stoppingToken);

            while (!stoppingToken.IsCancellationRequested)
            {
                // Nothing is launched until Start has made the services ready.
                if(NimbusStartup.ServicesReady == false)
                {
                    Log.Information("Services are not ready, waiting for {0} seconds", waitPeriodSeconds);
                    await Task.Delay(TimeSpan.FromSeconds(waitPeriodSeconds), stoppingToken);
                    continue;
                }
                
                // During an upgrade the process is expected to be down, so no restart is attempted
                // until the upgrade ends.
                if (NimbusStartup.AppUpgrade.IsUpgradeOrDownloadInProgress)
                {
                    // If an upgrade OR download is in progress then no need to perform this action as we killed the nimbus process
                    // to perform the upgrade - thus we will certainly remit detected no nimbus instance running if we reach this point in logic
                    Log.Debug("Upgrade or download in progress. Likely this stopped the Nimbus process - will not attempt to restart.");
                    await Task.Delay(TimeSpan.FromSeconds(frequencySeconds), stoppingToken);
                }
                else
                {
                    if (NimbusStartup.StopRequested)
                    {
                        NimbusStartup.AppLauncher.StopNimbus();
                    }
                    else
                    {
                        NimbusStartup.AppLauncher.AutostartNimbus();
                    }
                    await Task.Delay(TimeSpan.FromSeconds(frequencySeconds), stoppingToken);
                }
            }
        }
    }
}
