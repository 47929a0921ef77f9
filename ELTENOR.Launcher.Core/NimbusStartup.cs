/*
 * Starts the launcher and keeps it supervised. The constructor loads appsettings.json, builds the
 * environment, logger, launcher and upgrader objects, starts a background host with the download,
 * apply and launcher services, and hooks SIGINT and SIGTERM to Stop. Start then checks for the
 * installed application, may run an upgrade check, download and apply, autostarts the application
 * and sets ServicesReady. The hosted services read this class's static fields, so the launcher
 * service polls until ServicesReady is true and stops the application once StopRequested is set.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using System.Reflection;
using Serilog;
using Serilog.Events;
using System.Runtime;
using ELTENOR.Launcher.Core.Services;

namespace ELTENOR.Launcher.Core
{
    public class NimbusStartup
    {
        /// <summary>
        /// Shared with the hosted services, which read their settings from it rather than from the
        /// host's own configuration.
        /// </summary>
        public static IConfigurationRoot config;
        public static string InstallDir;
        public static bool ServicesReady { get; set; }
        public static bool StopRequested { get; set; }
        public static bool EnableAutoUpgrade { get; set; }
        public static AppEnvironment AppEnvironment { get; set; }
        public static AppLauncher AppLauncher { get; set; }
        public static AppUpgrade AppUpgrade { get; set; }

        /// <summary>
        /// Ctrl+C and SIGTERM, which also end the host's services, stop the application as the
        /// service's stop does; the console launchers then end.
        /// </summary>
        private readonly PosixSignalRegistration[] stopSignals;

        public NimbusStartup() 
        { 
            Console.WriteLine("Nimbus is being initialized, please wait..");
            InstallDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            ServicesReady = false;
            // Order matters: the logger reads its settings from config and calls AppEnvironment's
            // OS checks, so both must exist before InitalizeLogger.
            LoadConfigurationFile();
            AppEnvironment = new AppEnvironment();
            InitalizeLogger();
            AppLauncher = new AppLauncher();
            AppUpgrade = new AppUpgrade();
            // Runs before the host is built, so the cache is cleared before any hosted service
            // starts.
            AppUpgrade.DestroyCache();
            // RunConsoleAsync is not awaited, so the host keeps running in the background while
            // the constructor returns and Start can be called; when it ends, the launcher stops.
            ConfigureBackgroundServices();
            // The handler does not set context.Cancel, so the default handling of the signal still
            // goes ahead after Stop. The registrations are held in a field for the lifetime of
            // this instance.
            stopSignals = new[] { PosixSignal.SIGINT, PosixSignal.SIGTERM }.Select(signal => PosixSignalRegistration.Create(signal, context => Stop())).ToArray();
            // Stays false until Start sets it from forceUpgrade or the EnableAutoUpgrade setting.
            EnableAutoUpgrade = false;
            Console.WriteLine("Nimbus has completed pre-flight checks and will start shortly.");
        }
        
        public void LoadConfigurationFile()
        {
            // AppContext.BaseDirectory usually ends with a separator, and GetParent of "C:\app\"
            // gives "C:\app", the same folder. A missing appsettings.json throws, and
            // reloadOnChange lets later GetValue calls in Start and the services see edits.
            config = new ConfigurationBuilder()
                .SetBasePath(Directory.GetParent(AppContext.BaseDirectory).FullName)
                .AddJsonFile("appsettings.json", optional: false, reloadOnChange: true)
                .Build();
        }

        public void ConfigureBackgroundServices()
        {
            Log.Information("Background Services Initialising");
            new HostBuilder()
                .ConfigureAppConfiguration((hostingContext, config) =>
                {
                    config.AddEnvironmentVariables();
                })
                // The host's own messages, a failed service's among them, go to this log
                .ConfigureLogging(logging => logging.AddSerilog())
                .ConfigureServices((hostContext, services) =>    
                {
                    services.AddOptions();
                    services.AddSingleton<IHostedService, UpgradeDownloadService>();
                    services.AddSingleton<IHostedService, UpgradeApplyService>();
                    services.AddSingleton<IHostedService, NimbusLauncherService>();
                })
                .RunConsoleAsync()
                .ContinueWith(host =>
                {
                    // Ended by a signal or a failed service: the launcher and its application stop
                    if (host.IsFaulted)
                    {
                        Log.Fatal(host.Exception, "Background services failed");
                    }
                    Stop();
                });
            Log.Information("Background Services Initialised");
        }

        public void InitalizeLogger()
        {
            // A missing or empty directory falls back below; a missing EnableDebugLogging reads as
            // false.
            var logDir = config.GetValue<string>("Logging:LogDirectory"); // From appsettings.json
            var debugLogging = config.GetValue<bool>("Logging:EnableDebugLogging"); // From appsettings.json
            string logFile = "NimbusServiceLog.txt";
            if (String.IsNullOrEmpty(logDir))
            {
                // Any of the three checks being true selects /var/log; otherwise logs go next to
                // the launcher's own assembly.
                if(AppEnvironment.IsMacOS() || AppEnvironment.IsLinux() || AppEnvironment.IsARM())
                {
                    logDir = "/var/log";
                }
                else
                {
                    logDir = InstallDir;
                }
            }
            Console.WriteLine("Service logs will be written to: {0}", Path.Combine(logDir, logFile));
            if(debugLogging)
            {
                // Each log file is capped at 50,000,000 bytes, then rolls over, and 31 files are
                // kept, so at most about 1.55 GB is used on disk.
                Log.Logger = new LoggerConfiguration()
                    .MinimumLevel.Verbose()
                    .WriteTo.File(Path.Combine(logDir, logFile), outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}", fileSizeLimitBytes: 50000000, rollOnFileSizeLimit: true, retainedFileCountLimit: 31)
                    .WriteTo.Console(restrictedToMinimumLevel: LogEventLevel.Verbose, outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
                    .CreateLogger();
                Log.Warning("DEBUG LOGGING IS ENABLED! This should not be enabled during normal usage.");
            }
            else
            {
                // Normal mode writes Information and above to the file, but only Error and above
                // to the console.
                Log.Logger = new LoggerConfiguration()
                    .MinimumLevel.Information()
                    .WriteTo.File(Path.Combine(logDir, logFile), outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}", fileSizeLimitBytes: 50000000, rollOnFileSizeLimit: true, retainedFileCountLimit: 31)
                    .WriteTo.Console(restrictedToMinimumLevel: LogEventLevel.Error, outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
                    .CreateLogger();
            }
            Log.Information("Logger Initialised");
        }

        /// <summary>
        /// Can run more than once, from a signal and again when the host ends. Setting
        /// StopRequested makes each later tick of the launcher service call StopNimbus instead of
        /// AutostartNimbus.
        /// </summary>
        public void Stop()
        {
            Log.Information("Stop requested");
            StopRequested = true;
            AppLauncher.StopNimbus();
        }

        public void Start(bool forceUpgrade = false)
        {
            Log.Information("Detected Operating System: {0}", AppEnvironment.OperatingSystem);
            string pathToNimbusApplication = Path.Combine(InstallDir, "application", "ELTENOR.dll");
            // A forced upgrade proceeds even without the application file, and installs it.
            if (File.Exists(pathToNimbusApplication) || forceUpgrade)
            {
                // forceUpgrade overrides both settings. For example, EnableAutoUpgrade true and
                // UpgradeOnLaunch false, unforced, skip the startup check and go straight to
                // AutostartNimbus.
                EnableAutoUpgrade = forceUpgrade || config.GetValue<bool>("EnableAutoUpgrade");
                bool upgradeOnStartup = forceUpgrade || config.GetValue<bool>("UpgradeOnLaunch");

                if (forceUpgrade)
                {
                    
                    AppUpgrade.DestroyCache();
                }
                if (!EnableAutoUpgrade)
                {
                    Log.Warning("Auto upgrade is disabled - this is not reccomended.");
                }

                if (!upgradeOnStartup)
                {
                    Log.Information("Upgrade on startup is not enabled");
                }

                if (EnableAutoUpgrade && upgradeOnStartup)
                {
                    Log.Information("Running startup upgrade check");
                    // No version is read when a forced upgrade installs the application anew
                    AssemblyName currentAppVersion = File.Exists(pathToNimbusApplication) ? AssemblyName.GetAssemblyName(pathToNimbusApplication) : null;
                    // When forced, the check short-circuits, so the version of a possibly missing
                    // file is never read. Otherwise the file existed, so currentAppVersion is set.
                    if (forceUpgrade || AppUpgrade.IsUpgradeAvaliable(currentAppVersion.Version.ToString()))
                    {
                        if(AppUpgrade.DownloadUpgrade())
                        {
                            // allowDowngrade lets the downloaded build replace a newer installed
                            // one. A failed download or apply is only logged, and the existing
                            // application is still started below.
                            if (AppUpgrade.ApplyUpgrade(allowDowngrade: true, removeUpgradeFile: true))
                            {
                                Log.Information("Upgrade applied successfully");
                            }
                            else
                            {
                                Log.Error("Upgrade failed to apply");
                            }
                            
                        }
                        else
                        {
                            Log.Error("Upgrade failed to download");
                        }
                    }
                    else
                    {
                        // Only reached without forceUpgrade, so the application file existed and
                        // its version was read.
                        Log.Information("No upgrade avaliable, you are on the latest version {0}", currentAppVersion.Version.ToString());
                    }
                    Log.Information("Initial Upgrade Check Complete. Starting Nimbus.");
                }
                else
                {
                    Log.Information("Starting Nimbus");
                }
                AppLauncher.AutostartNimbus();
                // Set only after the first autostart, so the launcher service's periodic launching
                // begins after the startup upgrade has finished.
                ServicesReady = true;
            }
            else
            {
                Log.Error("Unrecognised Nimbus Installation. Process will not continue.");
            }
        }
    }
}
