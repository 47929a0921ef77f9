using System;
using System.Collections.Generic;
using System.Linq;
using ELTENOR.DAL.Client.Interface;
using ELTENOR.DAL.Client.Interface.Concrete;
using ELTENOR.Database.Client;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.Hosting;
using Xunit;

// Startup and the data layer keep their configuration in statics: one test at a time
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ELTENOR.Tests
{
    /// <summary>
    /// A database of each test's own on the PostgreSQL that .ci/run starts, and the web host over
    /// it, started as Program starts it.
    /// </summary>
    public static class TestEnvironment
    {
        public static string Server => Environment.GetEnvironmentVariable("ELTENOR_TEST_PG") ?? "Host=127.0.0.1;Port=55432;Username=postgres";

        /// <summary>
        /// The stand-in private network's domain (stubs/PrivateNetwork), and identifiers it maps.
        /// </summary>
        public static string Domain => Environment.GetEnvironmentVariable("ELTENOR_TEST_DOMAIN") ?? "nimbus.test:5443";
        public const string LocalEndpoint = "33333333-3333-4333-8333-333333333333";
        public const string PartnerEndpoint = "11111111-1111-4111-8111-111111111111";
        public const string BrokerEndpoint = "22222222-2222-4222-8222-222222222222";

        public static string NewDatabase()
        {
            // Each test has its own database: the pools of earlier ones are let go
            Npgsql.NpgsqlConnection.ClearAllPools();
            var connectionString = Server + ";Database=eltenor_test_" + Guid.NewGuid().ToString("N");
            DatabaseContext.ConnectionString = connectionString;
            DatabaseContext.AppEncryptionKey = "test-application-key";
            DatabaseContext.PredictableIvString = "AAECAwQFBgcICQoLDA0ODw==";
            return connectionString;
        }

        /// <summary>
        /// A new seeded database, its settings changed as given.
        /// </summary>
        public static string SeededDatabase(Dictionary<string, string> settings = null)
        {
            var connectionString = NewDatabase();
            using var context = Context();
            context.LoadDatabaseEncryption();
            context.Seed();
            foreach (var setting in settings ?? new Dictionary<string, string>())
            {
                context.Settings.Single(m => m.Key == setting.Key).Value = setting.Value;
            }
            context.SaveChanges();
            return connectionString;
        }

        public static Dictionary<string, string> NetworkSettings() => new Dictionary<string, string>
        {
            { "PrivateNetworkDomain", Domain },
            { "EndpointId", LocalEndpoint }
        };

        /// <summary>
        /// The network settings, with the pickup and drop folders under the given folder.
        /// </summary>
        public static Dictionary<string, string> FolderSettings(string folders)
        {
            var settings = NetworkSettings();
            settings["FilePickupDirectory"] = System.IO.Path.Combine(folders, "pickup");
            settings["FileDropDirectory"] = System.IO.Path.Combine(folders, "drop");
            settings["WorkingDirectory"] = System.IO.Path.Combine(folders, "working");
            return settings;
        }

        public static DatabaseContext Context() => new DatabaseContext.DataContextFactory(null).CreateDbContext(null);

        public static UnitOfWork UnitOfWork() => new UnitOfWork(Context(), null);

        public static IHost StartWeb(string connectionString, params string[] arguments) => StartWeb(connectionString, false, arguments);

        /// <summary>
        /// The web host over the database, in memory or, with kestrel, listening on its Url.
        /// </summary>
        public static IHost StartWeb(string connectionString, bool kestrel, params string[] arguments)
        {
            var args = new[]
            {
                "--ConnectionStrings:DefaultConnection=" + connectionString,
                "--Security:ApplicationEncryptionKey=test-application-key",
                "--Url=http://127.0.0.1:5099",
                "--Logging:LogDirectory=" + System.IO.Path.Combine(AppContext.BaseDirectory, "logs")
            }.Concat(new[] { "FilePickup", "FolderManagement", "ProfilePublish", "LiteAccountPublish", "FormPublish", "HealthCheckPublish", "HealthStatus", "AtlasDelayedCall", "ProfileUpdate", "LoopbackConnectionCheck", "ValidateTokens", "Cloudflare", "Failsafe" }
                .Select(m => "--Frequencies:" + m + "=3600")).Concat(arguments).ToArray();
            var builder = Program.CreateHostBuilder(args);
            var host = (kestrel ? builder : builder.ConfigureWebHost(w => w.UseTestServer())).Build();
            host.Start();
            return host;
        }
    }
}
