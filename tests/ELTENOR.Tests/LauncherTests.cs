/*
 * Tests the launcher's upgrade path against a copy of stubs/Upgrade that a python3 http.server
 * serves on a free loopback port. The constructor writes the manifest and builds an install folder
 * holding an application folder. It then sets the NimbusStartup statics (InstallDir, config,
 * AppLauncher) that AppUpgrade and the launcher read, and waits until the server answers. Tests
 * rewrite the manifest or the served files to produce each case, and then call IsUpgradeAvaliable,
 * DownloadUpgrade and ApplyUpgrade in that order. Because the state is static, tests that need
 * other settings replace those statics before running.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using ELTENOR.Launcher.Core;
using Microsoft.Extensions.Configuration;
using Xunit;

namespace ELTENOR.Tests
{
    /// <summary>
    /// Upgrades against the upgrade stand-in folder (stubs/Upgrade), served as the README serves it.
    /// </summary>
    public class LauncherTests : IDisposable
    {
        /// <summary>
        /// A per-instance copy, so tests can alter served files without touching stubs.
        /// </summary>
        private readonly string _served = Path.Combine(Path.GetTempPath(), "eltenor-upgrade-" + Guid.NewGuid().ToString("N"));
        private readonly Process _server;
        private readonly int _port;

        public LauncherTests()
        {
            var stubs = AppContext.BaseDirectory;
            while (!Directory.Exists(Path.Combine(stubs, "stubs", "Upgrade"))) stubs = Path.GetDirectoryName(stubs);
            CopyFolder(Path.Combine(stubs, "stubs", "Upgrade"), _served);

            // Binding to port 0 makes the OS pick a free port; the listener is stopped so the
            // python server can bind that same port.
            var listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            _port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // Output and error are redirected so the server's request log does not mix with the
            // test output.
            _server = Process.Start(new ProcessStartInfo("python3", $"-m http.server {_port} --bind 127.0.0.1 --directory {_served}") { RedirectStandardError = true, RedirectStandardOutput = true });
            Manifest("1.0.1");

            // An install of the launcher with the application at version 1.0.0
            NimbusStartup.InstallDir = Path.Combine(_served, "install");
            Directory.CreateDirectory(Path.Combine(NimbusStartup.InstallDir, "application"));
            // The test assembly is copied in under the name ELTENOR.dll so the application folder
            // holds a DLL of that name.
            File.Copy(typeof(Program).Assembly.Location, Path.Combine(NimbusStartup.InstallDir, "application", "ELTENOR.dll"));
            // Only the manifest URL is configured here; AppUpgrade reads it from this static.
            NimbusStartup.config = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string> { { "Upgrade:ManifestUrl", $"http://127.0.0.1:{_port}/manifest.json" } }).Build();
            NimbusStartup.AppLauncher = new AppLauncher();
            // Polls for up to 50 × 100 ms = 5 s until the manifest can be fetched, so tests do not
            // start before the server is up.
            for (var i = 0; i < 50 && !Served(); i++) System.Threading.Thread.Sleep(100);
        }

        private bool Served()
        {
            // Any exception, such as a refused connection, counts as not served yet.
            try { new System.Net.Http.HttpClient().GetStringAsync(NimbusStartup.config["Upgrade:ManifestUrl"]).Wait(); return true; }
            catch { return false; }
        }

        /// <summary>
        /// The manifest as scripts/upgrade-standin.sh writes it, for the notes file and the further entries given.
        /// </summary>
        private void Manifest(string version, string moreEntries = "")
        {
            // The MD5 is taken from the file's bytes at the time of writing, in uppercase hex, so
            // any later change to the file no longer matches.
            var md5 = Convert.ToHexString(System.Security.Cryptography.MD5.HashData(File.ReadAllBytes(Path.Combine(_served, "files", "UpgradeNotes.txt"))));
            // Doubled braces are literal JSON braces. moreEntries is inserted inside the files
            // array, so it must begin with a comma, as the delete entry in
            // FileTheUpgradeDeletesIsNotDownloadedAndIsRemoved does.
            File.WriteAllText(Path.Combine(_served, "manifest.json"), $"{{ \"baseUrl\": \"http://127.0.0.1:{_port}/files/\", \"version\": \"{version}\", " +
                $"\"files\": [ {{ \"filePath\": \"UpgradeNotes.txt\", \"md5\": \"{md5}\", \"action\": \"add\" }}{moreEntries} ] }}");
        }

        private static string Applied => Path.Combine(NimbusStartup.InstallDir, "application", "UpgradeNotes.txt");

        [Fact]
        public void NewerVersionIsFoundDownloadedAndApplied()
        {
            var upgrade = new AppUpgrade();
            Assert.True(upgrade.IsUpgradeAvaliable("1.0.0.0"));
            Assert.True(upgrade.DownloadUpgrade());
            Assert.True(upgrade.ApplyUpgrade(false, true));
            Assert.Equal(File.ReadAllText(Path.Combine(_served, "files", "UpgradeNotes.txt")), File.ReadAllText(Applied));
            // After a successful apply, no upgrade-cache folder is left in the install folder.
            Assert.False(Directory.Exists(Path.Combine(NimbusStartup.InstallDir, "upgrade-cache")));
        }

        [Fact]
        public void OlderVersionIsRefusedUnlessDowngradesAreAllowed()
        {
            // Rewrites the manifest with a version below the installed 1.0.0.0.
            Manifest("0.9.0");
            var upgrade = new AppUpgrade();
            Assert.False(upgrade.IsUpgradeAvaliable("1.0.0.0"));
            Assert.True(upgrade.DownloadUpgrade());
            // With both flags false the older version is not applied; with both true it is.
            Assert.False(upgrade.ApplyUpgrade(false, false));
            Assert.False(File.Exists(Applied));
            Assert.True(upgrade.ApplyUpgrade(true, true));
            Assert.True(File.Exists(Applied));
        }

        [Fact]
        public void FileTheUpgradeDeletesIsNotDownloadedAndIsRemoved()
        {
            var obsolete = Path.Combine(NimbusStartup.InstallDir, "application", "Obsolete.dll");
            File.WriteAllText(obsolete, "1.0.0");
            // The delete entry has no md5, and the file it names is expected to be removed.
            Manifest("1.0.1", ", { \"filePath\": \"Obsolete.dll\", \"action\": \"delete\" }");
            var upgrade = new AppUpgrade();
            Assert.True(upgrade.DownloadUpgrade());
            Assert.True(upgrade.ApplyUpgrade(false, true));
            Assert.False(File.Exists(obsolete));
            Assert.True(File.Exists(Applied));
        }

        [Fact]
        public void FileWhoseMd5DiffersIsRefused()
        {
            // Changed after the manifest was written, so the served bytes no longer match the
            // listed MD5.
            File.AppendAllText(Path.Combine(_served, "files", "UpgradeNotes.txt"), "tampered");
            var upgrade = new AppUpgrade();
            Assert.False(upgrade.DownloadUpgrade());
            // Once the download is refused, there is nothing to apply, even with both flags true.
            Assert.False(upgrade.ApplyUpgrade(true, true));
            Assert.False(File.Exists(Applied));
        }

        [Fact]
        public void ForcedUpgradeInstallsAnApplicationThatIsNotThere()
        {
            Directory.Delete(Path.Combine(NimbusStartup.InstallDir, "application"), true);
            // Start reads AppEnvironment and AppUpgrade from the statics, so both are set before
            // it runs.
            NimbusStartup.AppEnvironment = new AppEnvironment();
            NimbusStartup.AppUpgrade = new AppUpgrade();
            Launcher().Start(forceUpgrade: true);
            Assert.True(File.Exists(Applied));
            Assert.True(NimbusStartup.ServicesReady);
        }

        [Fact]
        public void LauncherWaitsUntilReadyAndStopsWhenItsServicesEnd()
        {
            // No application to start: the launcher service fails once it tries
            Directory.Delete(Path.Combine(NimbusStartup.InstallDir, "application"), true);
            // Replaces the whole configuration, which drops the manifest URL, and sets only the
            // two frequencies the background services read.
            NimbusStartup.config = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string> { { "Frequencies:LaunchNimbus", "10" }, { "Frequencies:ServiceReady", "1" } }).Build();
            NimbusStartup.AppUpgrade = new AppUpgrade();
            NimbusStartup.ServicesReady = false;
            // Both flags are static and shared with other tests, so they are reset before the
            // services start.
            NimbusStartup.StopRequested = false;
            Launcher().ConfigureBackgroundServices();

            // Past the first launch, nothing is started while the services are not ready
            Thread.Sleep(12500);
            Assert.False(NimbusStartup.StopRequested);
            NimbusStartup.ServicesReady = true;
            // Polls for up to 100 × 100 ms = 10 s for the services to request a stop once they are
            // ready.
            for (var i = 0; i < 100 && !NimbusStartup.StopRequested; i++) Thread.Sleep(100);
            Assert.True(NimbusStartup.StopRequested);
        }

        /// <summary>
        /// The launcher over the statics set above, without the console set-up of its constructor.
        /// </summary>
        private static NimbusStartup Launcher() => (NimbusStartup)RuntimeHelpers.GetUninitializedObject(typeof(NimbusStartup));

        /// <summary>
        /// Copies files and then recurses into each subfolder. File.Copy would throw on an existing
        /// target, and the GUID-named target is always new.
        /// </summary>
        private static void CopyFolder(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (var file in Directory.GetFiles(from)) File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
            foreach (var folder in Directory.GetDirectories(from)) CopyFolder(folder, Path.Combine(to, Path.GetFileName(folder)));
        }

        public void Dispose()
        {
            // Stops what AppLauncher started, then kills the HTTP server, before deleting the
            // served folder and the install folder inside it.
            NimbusStartup.AppLauncher.StopNimbus();
            _server.Kill();
            Directory.Delete(_served, true);
        }
    }
}
