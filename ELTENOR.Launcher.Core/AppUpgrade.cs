/*
 * Checks the remote manifest, downloads its files into upgrade-cache, and copies them into
 * application/. DownloadUpgrade checks each file's md5 and writes the manifest into the cache only
 * after every file has passed. ApplyUpgrade then uses that cached manifest: it stops the
 * application, copies or deletes each listed file, and starts the application again.
 * IsUpgradeOrDownloadInProgress is set for the length of either operation, and the background
 * service reads it before it starts another download.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using ELTENOR.Launcher.Core.Models;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Serilog;

namespace ELTENOR.Launcher.Core
{
    /// <summary>
    /// Upgrades the application from the manifest at Upgrade:ManifestUrl: files are downloaded
    /// from its baseUrl into a cache beside the launcher, checked by md5, then applied to
    /// application/.
    /// </summary>
    public class AppUpgrade
    {
        /// <summary>
        /// Only DownloadUpgrade and ApplyUpgrade change this flag, and each clears it in a finally
        /// block.
        /// </summary>
        public bool IsUpgradeOrDownloadInProgress { get; private set; }

        private static string CacheDir => Path.Combine(NimbusStartup.InstallDir, "upgrade-cache");
        private static string CachedManifest => Path.Combine(CacheDir, "manifest.json");
        private static string ApplicationDir => Path.Combine(NimbusStartup.InstallDir, "application");

        public bool IsUpgradeAvaliable(string currentVersion)
        {
            try
            {
                var manifest = GetManifest();
                Log.Information("Upgrade version {0} is published, installed version is {1}", manifest.version, currentVersion);
                // Version.Parse throws on a version it cannot read; the catch turns that into
                // false. For example, 2.1 against 2.0 gives true.
                return Version.Parse(manifest.version) > Version.Parse(currentVersion);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Unable to check for an upgrade");
                return false;
            }
        }

        public bool DownloadUpgrade()
        {
            // The check and the set are separate steps, so this flag does not block two callers
            // that start at the same moment.
            IsUpgradeOrDownloadInProgress = true;
            try
            {
                var manifest = GetManifest();
                Log.Information("Downloading upgrade {0}", manifest.version);
                // Clears the cache before any file is fetched, so no file from an earlier download
                // is mixed with this one.
                DestroyCache();
                using var client = new HttpClient();
                // Entries that the upgrade deletes have nothing to download
                foreach (var file in manifest.files.Where(m => !Removes(m)))
                {
                    // The trailing slash is trimmed from baseUrl, so a baseUrl of "base/" and a
                    // filePath of "lib/a.dll" give "base/lib/a.dll". Result blocks until the bytes
                    // arrive.
                    var data = client.GetByteArrayAsync(manifest.baseUrl.TrimEnd('/') + "/" + file.filePath).Result;
                    // ToHexString gives uppercase hex, so the comparison ignores case to match
                    // manifests written in lowercase.
                    var md5 = Convert.ToHexString(MD5.HashData(data));
                    if (!md5.Equals(file.md5, StringComparison.OrdinalIgnoreCase))
                    {
                        Log.Error("Upgrade file > {0} < has md5 {1}, expected {2}", file.filePath, md5, file.md5);
                        // A single bad file discards the whole cache, including files that already
                        // passed.
                        DestroyCache();
                        return false;
                    }
                    var cachedFile = Path.Combine(CacheDir, "files", file.filePath);
                    Directory.CreateDirectory(Path.GetDirectoryName(cachedFile));
                    File.WriteAllBytes(cachedFile, data);
                }
                // The manifest goes last: a cache with a manifest is a complete download
                File.WriteAllText(CachedManifest, JsonConvert.SerializeObject(manifest));
                Log.Information("Upgrade {0} downloaded", manifest.version);
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Unable to download the upgrade");
                DestroyCache();
                return false;
            }
            finally
            {
                IsUpgradeOrDownloadInProgress = false;
            }
        }

        /// <summary>
        /// Applies a downloaded upgrade; an older or the same version only with allowDowngrade.
        /// </summary>
        public bool ApplyUpgrade(bool allowDowngrade, bool removeUpgradeFile)
        {
            // Without a cached manifest, there is no complete download to apply.
            if (!File.Exists(CachedManifest))
            {
                Log.Debug("No upgrade downloaded");
                return false;
            }
            var manifest = JsonConvert.DeserializeObject<UpgradeFilesModel>(File.ReadAllText(CachedManifest));
            var installed = InstalledVersion();
            // When nothing is installed, the upgrade is applied whatever its version. For example,
            // 2.0 over an installed 2.1 is refused unless allowDowngrade is set.
            if (!allowDowngrade && installed != null && Version.Parse(manifest.version) <= installed)
            {
                Log.Information("Upgrade {0} is not newer than the installed version {1} - not applied", manifest.version, installed);
                return false;
            }

            IsUpgradeOrDownloadInProgress = true;
            try
            {
                Log.Information("Applying upgrade {0}", manifest.version);
                // The application is stopped before its files are overwritten or deleted.
                NimbusStartup.AppLauncher.StopNimbus();
                foreach (var file in manifest.files)
                {
                    var target = Path.Combine(ApplicationDir, file.filePath);
                    if (Removes(file))
                    {
                        File.Delete(target);
                    }
                    else
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        // The cached copy is written over any existing file in application/.
                        File.Copy(Path.Combine(CacheDir, "files", file.filePath), target, true);
                    }
                    Log.Information("Upgrade file > {0} < {1}", file.filePath, file.action);
                }
                // If the cache is kept, the same download can be applied again later.
                if (removeUpgradeFile)
                {
                    DestroyCache();
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Unable to apply the upgrade");
                return false;
            }
            finally
            {
                // Runs after success and after failure alike, so the application restarts with
                // whatever files were already copied.
                NimbusStartup.AppLauncher.AutostartNimbus();
                IsUpgradeOrDownloadInProgress = false;
            }
        }

        /// <summary>
        /// A manifest entry that deletes its file from application/ rather than copying it.
        /// </summary>
        private static bool Removes(UpgradeFile file) => new[] { "delete", "remove" }.Contains(file.action?.ToLower());

        /// <summary>
        /// Deletes the cache folder and everything in it; does nothing if the folder is absent.
        /// </summary>
        public void DestroyCache()
        {
            if (Directory.Exists(CacheDir))
            {
                Log.Information("Removing upgrade cache");
                Directory.Delete(CacheDir, true);
            }
        }

        /// <summary>
        /// The installed application's version, or null when it is not installed.
        /// </summary>
        public static Version InstalledVersion()
        {
            var application = Path.Combine(ApplicationDir, "ELTENOR.dll");
            // GetAssemblyName reads the version from the file's metadata without loading the
            // assembly into the launcher.
            return File.Exists(application) ? AssemblyName.GetAssemblyName(application).Version : null;
        }

        private static UpgradeFilesModel GetManifest()
        {
            using var client = new HttpClient();
            // The manifest URL is read from configuration on every call.
            var manifestUrl = NimbusStartup.config.GetValue<string>("Upgrade:ManifestUrl");
            return JsonConvert.DeserializeObject<UpgradeFilesModel>(client.GetStringAsync(manifestUrl).Result);
        }
    }
}
