/*
 * Runs in the background, polling on a configured interval and, whenever a newer version is
 * published, downloading it with AppUpgrade. It skips a round when auto-upgrade is off or an
 * upgrade or download is already running.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Serilog;

namespace ELTENOR.Launcher.Core.Services
{
    /// <summary>
    /// Downloads an available upgrade at its frequency, for UpgradeApplyService to apply.
    /// </summary>
    public class UpgradeDownloadService : BackgroundService
    {
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            // Read once, when the service starts; a later change to this configuration value is
            // not picked up.
            int frequencySeconds = NimbusStartup.config.GetValue<int>("Frequencies:DownloadUpdate");

            // Like the apply service, it runs at most once a minute
            if (frequencySeconds < 60)
            {
                // For example, a configured 10 or a missing value, which reads as 0, becomes 60
                // seconds.
                frequencySeconds = 60;
            }

            while (!stoppingToken.IsCancellationRequested)
            {
                // The first check happens only after one full interval. Cancellation ends the
                // delay with an exception, and that ends the loop.
                await Task.Delay(TimeSpan.FromSeconds(frequencySeconds), stoppingToken);

                if (!NimbusStartup.EnableAutoUpgrade || NimbusStartup.AppUpgrade.IsUpgradeOrDownloadInProgress)
                {
                    Log.Debug("Autoupgrade disabled or already running, will not download updates");
                    continue;
                }

                // If no application is installed, nothing is downloaded, because there is no
                // version to compare against.
                var installed = AppUpgrade.InstalledVersion();
                if (installed != null && NimbusStartup.AppUpgrade.IsUpgradeAvaliable(installed.ToString()))
                {
                    NimbusStartup.AppUpgrade.DownloadUpgrade();
                }
            }
        }
    }
}
