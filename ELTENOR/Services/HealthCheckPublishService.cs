/*
 * Every 300 seconds by default (Frequencies:HealthCheckPublish), this job gathers health figures
 * and sends them through the health-check repository in one call. Transfer counts and the latest
 * start time in each direction come from messages in the last 24 hours. The waiting-file count
 * comes from the whole pickup folder tree, and system details and the application version come
 * from stored settings. The orphan-folder count and the status message are read from static values
 * on FolderManagementService and HealthStatusService. A missing pickup folder or launcher file
 * gives 0 or empty text rather than an error.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using ELTENOR.Client.Services;
using ELTENOR.DAL.Client.Interface;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace ELTENOR.Services
{
    /// <summary>
    /// Sends the health figures to the central server, each computed from the database, the
    /// folders and the settings.
    /// </summary>
    public class HealthCheckPublishService : IntervalBackgroundService
    {
        public HealthCheckPublishService(IServiceScopeFactory scopeFactory, IConfiguration configuration)
            : base(scopeFactory, configuration, "HealthCheckPublish", 300)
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
            // A shorthand for reading a setting; each use queries the repository again.
            Func<string, string> setting = key => unitOfWork.SettingRepository.GetSetting(key).Value;

            // Transfers of the last day in each direction
            var transfers = unitOfWork.TransactedMessageRepository.GetTransactedMessagesInPeriod(DateTime.UtcNow.AddDays(-1), DateTime.UtcNow).ToList();
            var pickupDirectory = setting("FilePickupDirectory");
            // Counts files in every subfolder. For example, partner folders holding 3 and 1 files
            // give 4.
            var waitingFiles = Directory.Exists(pickupDirectory) ? Directory.GetFiles(pickupDirectory, "*", SearchOption.AllDirectories).Length : 0;
            // The cast to DateTime? makes Max return null on an empty sequence instead of
            // throwing, so a direction with no transfers that day sends "". Times use the
            // round-trip "o" format.
            var timestamps = new Dictionary<string, string>
            {
                { "Checked", DateTime.UtcNow.ToString("o") },
                { "LastInbound", transfers.Where(m => m.Direction == "INBOUND").Max(m => (DateTime?)m.StartedAt)?.ToString("o") ?? "" },
                { "LastOutbound", transfers.Where(m => m.Direction == "OUTBOUND").Max(m => (DateTime?)m.StartedAt)?.ToString("o") ?? "" }
            };

            // The launcher sits one folder above the application
            var launcher = Path.Combine(AppContext.BaseDirectory, "..", "ELTENOR.Launcher.Core.dll");
            var wrapperFileVersion = File.Exists(launcher) ? FileVersionInfo.GetVersionInfo(launcher).FileVersion : "";

            // Send takes these values by position, so the order matters: inbound before outbound,
            // and the identifiers of every profile except the local one.
            unitOfWork.HealthcheckRepository.Send(
                setting("AppVersion"),
                transfers.Count(m => m.Direction == "INBOUND"),
                transfers.Count(m => m.Direction == "OUTBOUND"),
                waitingFiles,
                unitOfWork.AtlasDelayedCallRepository.Get().Count(),
                timestamps,
                unitOfWork.ProfileRepository.GetProfiles().Where(m => !m.IsMyProfile).Select(m => m.ProfileIdentifier).ToList(),
                setting("Hostname"),
                setting("OperatingSystem"),
                setting("ProcessorType"),
                setting("LocalIP"),
                setting("WanIP"),
                unitOfWork.LiteAccountRepository.Count(),
                FolderManagementService.OrphanFolderCount,
                HealthStatusService.HealthStatusMessage,
                wrapperFileVersion);
            Log.Information("Health check published");
        }
    }
}
