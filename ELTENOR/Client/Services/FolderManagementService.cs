/*
 * Each pass builds one list of names from the ProfileName of every profile that is not the
 * endpoint's own and from the EmailAddress of the lite accounts given by Get(false). It then
 * creates each missing folder under both the pickup and the drop roots. Subfolders in either root
 * that match no name are counted and published in the static OrphanFolderCount, which keeps the
 * last pass's total until the next pass replaces it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ELTENOR.DAL.Client.Interface;
using ELTENOR.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace ELTENOR.Client.Services
{
    /// <summary>
    /// Keeps a pickup and a drop folder for each address-book profile (by ProfileName) and each
    /// lite account (by EmailAddress), and counts the folders that match neither.
    /// </summary>
    public class FolderManagementService : IntervalBackgroundService
    {
        /// <summary>
        /// Static, so it can be read without the service instance; it sums the orphans of both
        /// roots and stays zero until a pass has finished.
        /// </summary>
        public static int OrphanFolderCount { get; private set; }


        public FolderManagementService(IServiceScopeFactory scopeFactory, IConfiguration configuration)
            : base(scopeFactory, configuration, "FolderManagement", 60)
        {
        }

        protected override void Pass()
        {
            ManageFolders();
        }

        public void ManageFolders()
        {
            using var scope = ScopeFactory.CreateScope();
            var unitOfWork = scope.ServiceProvider.GetRequiredService<IUnitOfWork>();
            // Empty names are dropped because combining a root with an empty name would give the
            // root itself.
            var names = unitOfWork.ProfileRepository.GetProfiles().Where(m => !m.IsMyProfile).Select(m => m.ProfileName)
                .Concat(unitOfWork.LiteAccountRepository.Get(false).Select(m => m.EmailAddress))
                .Where(m => !string.IsNullOrEmpty(m))
                .ToList();

            int orphans = 0;
            foreach (var root in new[] { "FilePickupDirectory", "FileDropDirectory" }.Select(m => unitOfWork.SettingRepository.GetSetting(m).Value))
            {
                // Creates the root when it is missing, which FilePickupService needs before it
                // looks for folders.
                Directory.CreateDirectory(root);
                foreach (var name in names.Where(m => !Directory.Exists(Path.Combine(root, m))))
                {
                    Log.Information("Creating folder > {0} <", Path.Combine(root, name));
                    Directory.CreateDirectory(Path.Combine(root, name));
                }
                // Matching ignores case. Example: with names A and B, and folders A, b and Old
                // under one root, only Old counts as an orphan there.
                orphans += Directory.GetDirectories(root).Count(m => !names.Contains(Path.GetFileName(m), StringComparer.OrdinalIgnoreCase));
            }
            OrphanFolderCount = orphans;
        }
    }
}
