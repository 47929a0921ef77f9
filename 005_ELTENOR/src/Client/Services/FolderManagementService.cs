using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ELTENOR.DAL.Client.Interface;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Serilog;

namespace ELTENOR.Client.Services
{
    /// <summary>
    /// Keeps a pickup and a drop folder for each address-book profile (by ProfileName) and each
    /// lite account (by EmailAddress), and counts the folders that match neither.
    /// </summary>
    public class FolderManagementService : BackgroundService
    {
        public static int OrphanFolderCount { get; private set; }

        private readonly IServiceScopeFactory _scopeFactory;
        private readonly int _frequencySeconds;

        public FolderManagementService(IServiceScopeFactory scopeFactory, IConfiguration configuration)
        {
            _scopeFactory = scopeFactory;
            _frequencySeconds = configuration.GetValue("Frequencies:FolderManagement", 60);
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    ManageFolders();
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Unable to manage the hotfolders");
                }
                await Task.Delay(TimeSpan.FromSeconds(_frequencySeconds), stoppingToken);
            }
        }

        public void ManageFolders()
        {
            using var scope = _scopeFactory.CreateScope();
            var unitOfWork = scope.ServiceProvider.GetRequiredService<IUnitOfWork>();
            var names = unitOfWork.ProfileRepository.GetProfiles().Where(m => !m.IsMyProfile).Select(m => m.ProfileName)
                .Concat(unitOfWork.LiteAccountRepository.Get(false).Select(m => m.EmailAddress))
                .Where(m => !string.IsNullOrEmpty(m))
                .ToList();

            int orphans = 0;
            foreach (var root in new[] { "FilePickupDirectory", "FileDropDirectory" }.Select(m => unitOfWork.SettingRepository.GetSetting(m).Value))
            {
                Directory.CreateDirectory(root);
                foreach (var name in names.Where(m => !Directory.Exists(Path.Combine(root, m))))
                {
                    Log.Information("Creating folder > {0} <", Path.Combine(root, name));
                    Directory.CreateDirectory(Path.Combine(root, name));
                }
                orphans += Directory.GetDirectories(root).Count(m => !names.Contains(Path.GetFileName(m), StringComparer.OrdinalIgnoreCase));
            }
            OrphanFolderCount = orphans;
        }
    }
}
