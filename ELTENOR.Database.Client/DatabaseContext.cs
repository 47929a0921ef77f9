/*
 * Defines the application's Entity Framework context, with one DbSet per stored entity and
 * subclasses for PostgreSQL and SQL Server. Static fields carry the connection string, logging
 * flag and encryption keys, so every instance in the process shares them. While the model is
 * built, each string property marked [Sensitive] gets a converter that encrypts on write and
 * decrypts on read. LoadDatabaseEncryption creates the schema and loads or creates the database
 * key. Seed then adds any missing default rows. The nested factory picks the engine from the
 * connection string.
 */
using ELTENOR.Database.Client.Attributes;
using ELTENOR.Database.Client.Entities;
using ELTENOR.Database.Client.Extensions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Microsoft.Extensions.Configuration;
using Serilog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;

namespace ELTENOR.Database.Client
{
    /// <summary>
    /// The application's database. The statics are set from configuration before the first context
    /// is made; [Sensitive] properties are stored encrypted with the application, database and
    /// column keys.
    /// </summary>
    public class DatabaseContext : DbContext
    {
        /// <summary>
        /// These statics are shared by every context in the process; the factory falls back to
        /// ConnectionString, and LoadDatabaseEncryption assigns DbEncryptionKey.
        /// </summary>
        public static bool EnableDebugLogging;
        public static string ConnectionString;
        public static string AppEncryptionKey;
        public static string DbEncryptionKey;
        public static string PredictableIvString;
        public static string PredictableSaltString;

        /// <summary>
        /// The setting that keeps this database's own encryption key.
        /// </summary>
        private const string DatabaseEncryptionKeySetting = "DatabaseEncryptionKey";

        /// <summary>
        /// Takes base DbContextOptions so that both engine subclasses can pass their own typed
        /// options through.
        /// </summary>
        public DatabaseContext(DbContextOptions options) : base(options)
        {
        }

        public DbSet<Alias> Aliases { get; set; }
        public DbSet<AtlasDelayedCall> AtlasDelayedCalls { get; set; }
        public DbSet<AuditLog> AuditLogs { get; set; }
        public DbSet<AuditLogType> AuditLogTypes { get; set; }
        public DbSet<BlacklistedIP> BlacklistedIPs { get; set; }
        public DbSet<Endpoint> Endpoints { get; set; }
        public DbSet<Form> Forms { get; set; }
        public DbSet<Industry> Industries { get; set; }
        public DbSet<Key> Keys { get; set; }
        public DbSet<LiteAccount> LiteAccounts { get; set; }
        public DbSet<LiteAccountForm> LiteAccountForms { get; set; }
        public DbSet<Profile> Profiles { get; set; }
        public DbSet<QueuedMessage> QueuedMessages { get; set; }
        public DbSet<Rule> Rules { get; set; }
        public DbSet<RuleExecution> RuleExecutions { get; set; }
        public DbSet<Session> Sessions { get; set; }
        public DbSet<Setting> Settings { get; set; }
        public DbSet<Status> Statuses { get; set; }
        public DbSet<TransactedMessage> TransactedMessages { get; set; }
        public DbSet<TransactedMessageAttempt> TransactedMessageAttempts { get; set; }
        public DbSet<TransactedMessageMetadata> TransactedMessageMetadatas { get; set; }
        public DbSet<TransactedMessagePart> TransactedMessageParts { get; set; }
        public DbSet<User> Users { get; set; }

        /// <summary>
        /// Only adds logging; the provider and connection come from the options given to the
        /// constructor.
        /// </summary>
        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            if (EnableDebugLogging)
            {
                // Sends each EF message to Serilog at Debug level; sensitive data logging also
                // puts parameter values in those messages.
                optionsBuilder.LogTo(m => Log.Debug(m)).EnableSensitiveDataLogging();
            }
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // The base model is built first, so the entity types below are already known when
            // converters are added.
            base.OnModelCreating(modelBuilder);

            // Store every [Sensitive] string encrypted with its column key and predictable flag
            foreach (var entityType in modelBuilder.Model.GetEntityTypes())
            {
                // Reflection returns the public properties of each entity's CLR type; only
                // properties declared as string are considered.
                foreach (var property in entityType.ClrType.GetProperties().Where(m => m.PropertyType == typeof(string)))
                {
                    var sensitive = property.GetCustomAttribute<SensitiveAttribute>();
                    // Properties without the attribute keep their default mapping and are stored
                    // as plain text.
                    if (sensitive == null) continue;
                    // Copied into locals, so each converter lambda keeps the key and flag of its
                    // own property.
                    string columnKey = sensitive.EncryptionKey;
                    bool predictable = sensitive.UsePredictableKey;
                    // The predictable flag is passed only when writing; reading passes just the
                    // column key to Decrypt.
                    modelBuilder.Entity(entityType.ClrType).Property(property.Name).HasConversion(
                        new ValueConverter<string, string>(v => v.Encrypt(columnKey, predictable), v => v.Decrypt(columnKey)));
                }
            }
        }

        /// <summary>
        /// Creates the schema on the first start, then loads this database's key, making and
        /// keeping it once per database.
        /// </summary>
        public void LoadDatabaseEncryption()
        {
            // Creates the database and its tables from the model if the database does not exist;
            // an existing database is left as it is.
            Database.EnsureCreated();

            // SingleOrDefault returns null when there is no row and throws when two rows share the
            // key.
            var keySetting = Settings.SingleOrDefault(m => m.Key == DatabaseEncryptionKeySetting);
            // Runs only the first time: 32 random bytes are stored as base64, which gives a
            // 44-character value.
            if (keySetting == null)
            {
                Log.Information("Creating the database encryption key");
                keySetting = new Setting
                {
                    Key = DatabaseEncryptionKeySetting,
                    Value = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)),
                    ShowInUI = false
                };
                Settings.Add(keySetting);
                // Saved right away, so every later context reads the same key and does not create
                // a new one.
                SaveChanges();
            }
            // Assigned to a static field, so the key applies to every context in the process from
            // now on.
            DbEncryptionKey = keySetting.Value;
        }

        /// <summary>
        /// Adds every setting, status, audit log type and the local profile that are not there yet,
        /// so seeding twice adds nothing.
        /// </summary>
        public void Seed()
        {
            // Every default directory is placed under a "data" folder inside the application's
            // base directory.
            string dataDirectory = Path.Combine(AppContext.BaseDirectory, "data");
            var settings = new Dictionary<string, string>
            {
                { "AboutPageContent", "" },
                { "AllowedIPAddresses", "" },
                { "ApiKey", "" },
                { "AppVersion", "" },
                { "CentralServerId", "atlas" },
                { "DatabaseLoggingLevels", "Error,Fatal" },
                { "EnableDatabaseLogging", "false" },
                { "EnableDebugLog", "false" },
                { "EnablePrivateNetwork", "false" },
                { "EnableReverseProxyAuthentication", "false" },
                { "EnableRulesEngine", "true" },
                { "EnableSentry", "false" },
                { "EndpointId", Guid.NewGuid().ToString().ToLower() },
                { "Environment", "Production" },
                { "FileDropDirectory", Path.Combine(dataDirectory, "drop") },
                { "FilePickupDirectory", Path.Combine(dataDirectory, "pickup") },
                { "FormEditorSessionExpiryMins", "120" },
                { "Hostname", "" },
                { "LiteAccountMessage", "" },
                { "LiteAccountTransferLimit", "1024" },
                { "LocalIP", "" },
                { "OperatingSystem", "" },
                { "PrivateNetworkDomain", "" },
                { "ProcessorType", "" },
                { "RunningServerPort", "0" },
                { "SentryDsn", "" },
                { "ServiceTokenClientId", "" },
                { "ServiceTokenSecret", "" },
                { "SessionExpiryMins", "15" },
                { "SharedServiceTokenClientId", "" },
                { "SharedServiceTokenSecret", "" },
                { "SuperliteDownloadPath", "" },
                { "UpgradeInformationUrl", "" },
                { "WanIP", "" },
                { "WorkingDirectory", Path.Combine(dataDirectory, "working") }
            };
            // The stored keys are read once; settings that already exist keep their values, even
            // ones a user changed.
            var existingSettings = Settings.Select(m => m.Key).ToList();
            foreach (var setting in settings.Where(m => !existingSettings.Contains(m.Key)))
            {
                // Keys that contain "Secret", such as ServiceTokenSecret, are hidden in the UI and
                // cannot be edited there.
                Settings.Add(new Setting
                {
                    Key = setting.Key,
                    Value = setting.Value,
                    DefaultValue = setting.Value,
                    CanResetToDefault = true,
                    ShowInUI = !setting.Key.Contains("Secret"),
                    AllowEditInUI = !setting.Key.Contains("Secret")
                });
            }

            // Only missing status values are added; for example, a database that holds only
            // COMPLETED gains SENDING, RECEIVING and FAILED.
            var existingStatuses = Statuses.Select(m => m.Value).ToList();
            foreach (var status in new[] { "SENDING", "RECEIVING", "COMPLETED", "FAILED" }.Where(m => !existingStatuses.Contains(m)))
            {
                Statuses.Add(new Status { Value = status });
            }

            var existingTypes = AuditLogTypes.Select(m => m.Value).ToList();
            // The audit log type rows mirror the names of the AuditLogType.TYPES enum, so each new
            // enum name becomes a row on the next seed.
            foreach (var type in Enum.GetNames(typeof(AuditLogType.TYPES)).Where(m => !existingTypes.Contains(m)))
            {
                AuditLogTypes.Add(new AuditLogType { Value = type });
            }
            // This save has to come before the profile below, because Settings.Single queries the
            // database and would not see an EndpointId setting that was only staged.
            SaveChanges();

            // The local profile is identified by the EndpointId setting
            if (!Profiles.Any(m => m.IsMyProfile))
            {
                // EndpointId is a new lowercase GUID only when the setting is first created; later
                // seeds reuse the stored value.
                Profiles.Add(new Profile
                {
                    IsMyProfile = true,
                    ProfileIdentifier = Settings.Single(m => m.Key == "EndpointId").Value
                });
                SaveChanges();
            }
        }

        /// <summary>
        /// Makes the context of the engine the connection string names: "Host=" PostgreSQL,
        /// "Server=" SQL Server.
        /// </summary>
        public class DataContextFactory : IDesignTimeDbContextFactory<DatabaseContext>
        {
            /// <summary>
            /// Read once in the constructor; every context the factory creates uses this string.
            /// </summary>
            private readonly string _connectionString;

            public DataContextFactory(IConfiguration configuration)
            {
                // A null configuration, which is how TransferHelper calls it, falls back to the
                // static ConnectionString.
                _connectionString = configuration?.GetConnectionString("DefaultConnection") ?? ConnectionString;
            }

            public DatabaseContext CreateDbContext(string[] args)
            {
                // Both checks ignore case, and Host= is tested first, so a string that contains
                // both names picks PostgreSQL.
                if (_connectionString.Contains("Host=", StringComparison.OrdinalIgnoreCase))
                {
                    return new DatabaseContextPostgres(new DbContextOptionsBuilder<DatabaseContextPostgres>().UseNpgsql(_connectionString).Options);
                }
                if (_connectionString.Contains("Server=", StringComparison.OrdinalIgnoreCase))
                {
                    return new DatabaseContextMssql(new DbContextOptionsBuilder<DatabaseContextMssql>().UseSqlServer(_connectionString).Options);
                }
                // Thrown when the string has neither Host= nor Server=; a null string fails
                // earlier, at Contains.
                throw new Exception("Unknown database engine. Ensure connection string contains Host for Postgres or Server for Microsoft SQL Server");
            }
        }
    }

    /// <summary>
    /// The context on PostgreSQL.
    /// </summary>
    public class DatabaseContextPostgres : DatabaseContext
    {
        /// <summary>
        /// The static constructor runs before the first PostgreSQL context is created, so the
        /// switch is set before Npgsql reads any timestamp.
        /// </summary>
        static DatabaseContextPostgres()
        {
            // The entities hold both UTC and unspecified times, as they did before Npgsql 6
            AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
        }

        public DatabaseContextPostgres(DbContextOptions<DatabaseContextPostgres> options) : base(options)
        {
        }
    }

    /// <summary>
    /// The context on SQL Server, which its migrations name.
    /// </summary>
    public class DatabaseContextMssql : DatabaseContext
    {
        public DatabaseContextMssql(DbContextOptions<DatabaseContextMssql> options) : base(options)
        {
        }
    }

    /// <summary>
    /// One received part of a transacted message.
    /// </summary>
    public class TransactedMessagePart
    {
        /// <summary>
        /// The key of the part row.
        /// </summary>
        public int Id { get; set; }
        /// <summary>
        /// The number of the part within its message.
        /// </summary>
        public int PartNumber { get; set; }
        /// <summary>
        /// The id of the transacted message the part belongs to.
        /// </summary>
        public int TransactedMessageId { get; set; }
    }
}
