/*
 * Runs as a hosted background loop that periodically applies pending upgrades through
 * NimbusStartup.AppUpgrade. It reads two intervals from the shared configuration and waits one
 * apply interval before its first pass. Each pass checks the shared EnableAutoUpgrade and
 * ServicesReady flags. If auto-upgrade is disabled it waits an hour, and if services are not ready
 * it waits the ServiceReady period. Otherwise it runs ApplyUpgrade(false, false) and then sleeps
 * one interval.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Serilog;
using static ELTENOR.Launcher.Core.NimbusStartup;

namespace ELTENOR.Launcher.Core.Services
{
    public class UpgradeApplyService : BackgroundService
    {
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            // GetValue<int> returns 0 for a missing key, and the check below then raises that 0 to
            // 60.
            int frequencySeconds = config.GetValue<int>("Frequencies:ApplyUpdate");
            int waitPeriodSeconds = config.GetValue<int>("Frequencies:ServiceReady");

            // Example: a configured 30 becomes 60, while 120 is kept as it is.
            if (frequencySeconds < 60)
            {
                Log.Information("Autoupgrade can only run as frequently as 60 seconds. Will be running at 60 second intervals rather than the configured {0} seconds.", frequencySeconds);
                frequencySeconds = 60;
            }

            // Every delay here takes stoppingToken, so a cancellation ends the wait by throwing
            // OperationCanceledException rather than waiting out the delay.
            await Task.Delay(TimeSpan.FromSeconds(frequencySeconds), stoppingToken);

            Log.Debug("Upgrade Apply Service Initialised");

            while (!stoppingToken.IsCancellationRequested)
            {
                if (!EnableAutoUpgrade)
                {
                    Log.Debug("Autoupgrade Disabled, Will not check for updates to download");
                    await Task.Delay(TimeSpan.FromHours(1), stoppingToken); //so we make our logs less noisy when autoupgrade is turned on and off
                    continue;
                }

                // Nothing is applied until Start has made the services ready.
                if (!ServicesReady)
                {
                    Log.Information("Services are not ready, waiting for {0} seconds", waitPeriodSeconds);
                    await Task.Delay(TimeSpan.FromSeconds(waitPeriodSeconds), stoppingToken);
                    continue;
                }
                
                Log.Debug("Checking for updates to apply");
                NimbusStartup.AppUpgrade.ApplyUpgrade(false, false);
                
                await Task.Delay(TimeSpan.FromSeconds(frequencySeconds), stoppingToken);
            }
        }
    }
}
