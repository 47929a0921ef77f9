/*
 * Starts the web host and logs a failure that escapes it. Configuration is read from
 * appsettings.json, then environment variables, then command-line arguments, with later sources
 * overriding earlier ones. The Serilog file-and-console logger, Startup's log folder and port, and
 * the WAN IP lookup address are set from it as static values before the host builder is made. Any
 * exception from building or running the host is logged as fatal and rethrown, and the logger is
 * flushed on every exit.
 */
using System;
using System.IO;
using ELTENOR.Helpers;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Serilog;
using Serilog.Events;

namespace ELTENOR
{
    public class Program
    {
        public static void Main(string[] args)
        {
            try
            {
                CreateHostBuilder(args).Build().Run();
            }
            catch (Exception ex)
            {
                Log.Fatal(ex, "Nimbus stopped unexpectedly");
                // Rethrowing keeps the process ending as a failure once the fatal entry is
                // written.
                throw;
            }
            finally
            {
                // Flushes buffered events, including a fatal one just written, before the process
                // ends.
                Log.CloseAndFlush();
            }
        }

        /// <summary>
        /// Serilog and the listening port are set up from configuration before the host, so
        /// Startup finds both in place.
        /// </summary>
        public static IHostBuilder CreateHostBuilder(string[] args)
        {
            // appsettings.json is required, so a missing file throws here, before Log.Logger is
            // replaced below; Main's fatal entry then goes to Serilog's default silent logger.
            var configuration = new ConfigurationBuilder()
                .SetBasePath(AppContext.BaseDirectory)
                .AddJsonFile("appsettings.json", optional: false)
                .AddEnvironmentVariables()
                .AddCommandLine(args)
                .Build();

            // Logging: file in the configured log directory, and console
            var logDirectory = configuration.GetValue<string>("Logging:LogDirectory");
            // A missing or empty setting falls back to a logs folder beside the application.
            Startup.LogDirectory = string.IsNullOrEmpty(logDirectory) ? Path.Combine(AppContext.BaseDirectory, "logs") : logDirectory;
            var level = configuration.GetValue<bool>("EnableDebugLogging") ? LogEventLevel.Debug : LogEventLevel.Information;
            // Debug level only when EnableDebugLogging is true. The file rolls over at 50,000,000
            // bytes, and at most 31 log files are kept.
            Log.Logger = new LoggerConfiguration()
                .MinimumLevel.Is(level)
                .WriteTo.File(Path.Combine(Startup.LogDirectory, "NimbusLog.txt"), outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}", fileSizeLimitBytes: 50000000, rollOnFileSizeLimit: true, retainedFileCountLimit: 31)
                .WriteTo.Console(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
                .CreateLogger();

            // The port Startup records as RunningServerPort
            var url = configuration.GetValue<string>("Url");
            Startup.LocalServerPort = new Uri(url).Port;
            NetworkHelper.WanIPLookupUrl = configuration.GetValue<string>("WanIPLookupUrl");
            Log.Information("Nimbus starting on > {0} <", url);

            // The content root is the application folder rather than the working directory,
            // matching the base path the configuration was read from above.
            return Host.CreateDefaultBuilder(args)
                .UseContentRoot(AppContext.BaseDirectory)
                .ConfigureWebHostDefaults(webBuilder => webBuilder.UseStartup<Startup>().UseUrls(url));
        }
    }
}
