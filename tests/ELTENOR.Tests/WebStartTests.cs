/*
 * Starts the program in memory on fresh databases and checks what startup itself writes. Each test
 * builds its database, starts and disposes a host through TestEnvironment.StartWeb, and then reads
 * the settings, profiles or audit rows left behind.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.AspNetCore.TestHost;
using Serilog;
using Xunit;

namespace ELTENOR.Tests
{
    public class WebStartTests
    {
        [Fact]
        public void FirstStartOnAnEmptyDatabaseRecordsTheHostAndHidesTheUnnamedProfile()
        {
            // The database is not seeded, so startup itself must create the settings and the
            // profile read below.
            var connectionString = TestEnvironment.NewDatabase();
            using (var host = TestEnvironment.StartWeb(connectionString))
            {
                // The test client talks to the in-memory server, and the swagger document must
                // list the file send endpoint.
                var swagger = host.GetTestClient().GetStringAsync("/swagger/v1/swagger.json").Result;
                Assert.Contains("/api/v1/file/send", swagger);
            }

            using var context = TestEnvironment.Context();
            Func<string, string> setting = key => context.Settings.Single(m => m.Key == key).Value;
            // The port comes from the default Url argument that StartWeb passes.
            Assert.Equal("5099", setting("RunningServerPort"));
            Assert.All(new[] { "Hostname", "OperatingSystem", "ProcessorType", "AppVersion" }, m => Assert.NotEmpty(setting(m)));
            // Startup creates exactly one own profile, named Unknown and kept out of the public
            // address book.
            var profile = context.Profiles.Single(m => m.IsMyProfile);
            Assert.Equal("Unknown", profile.LegalName);
            Assert.True(profile.HideInPublicAddressBook);
        }

        [Fact]
        public void PostInstallFileIsAppliedAndDeletedOnlyWhenComplete()
        {
            var connectionString = TestEnvironment.SeededDatabase();
            var postInstall = Path.Combine(AppContext.BaseDirectory, "PostInstall.ini");
            var profileKeys = new[] { "ProfileLegalName=Legal Ltd", "ProfileTradingName=Trading", "ProfileOfficePhone=1", "ProfileOfficeEmail=office@example.test", "ProfileEndpointName=Main", "ContactFirstName=Ann", "ContactLastName=Smith", "ContactEmail=ann@example.test", "ContactPhone=2" };

            // All nine profile keys plus two settings, so the file is applied and then removed.
            File.WriteAllLines(postInstall, new[] { "Environment=Staging", "CentralServerId=central" }.Concat(profileKeys));
            TestEnvironment.StartWeb(connectionString).Dispose();
            Assert.False(File.Exists(postInstall));
            using (var context = TestEnvironment.Context())
            {
                Assert.Equal("Staging", context.Settings.Single(m => m.Key == "Environment").Value);
                var profile = context.Profiles.Single(m => m.IsMyProfile);
                Assert.Equal(new[] { "Legal Ltd", "Trading", "Ann", "ann@example.test" }, new[] { profile.LegalName, profile.TradingName, profile.MainContactFirstName, profile.MainContactEmailAddress });
            }

            // Take(8) drops ContactPhone and CentralServerId is missing, so the Environment
            // setting is still applied but the file is kept.
            File.WriteAllLines(postInstall, new[] { "Environment=Development" }.Concat(profileKeys.Take(8)));
            try
            {
                TestEnvironment.StartWeb(connectionString).Dispose();
                Assert.True(File.Exists(postInstall));
                using var context = TestEnvironment.Context();
                Assert.Equal("Development", context.Settings.Single(m => m.Key == "Environment").Value);
            }
            finally
            {
                // The file sits in the shared base directory, so it is removed even when an
                // assertion fails, which keeps it out of later starts.
                File.Delete(postInstall);
            }
        }

        [Fact]
        public void LoggedErrorBecomesAnAuditLogRowWhenDatabaseLoggingIsOn()
        {
            // Only Error is listed, so the warning below must not reach the table.
            var connectionString = TestEnvironment.SeededDatabase(new Dictionary<string, string> { { "EnableDatabaseLogging", "true" }, { "DatabaseLoggingLevels", "Error" } });
            using (TestEnvironment.StartWeb(connectionString))
            {
                // Logged while the host runs. The string argument appears in quotes because
                // Serilog renders string values that way.
                Log.Error("Audit this {0}", "failure");
                Log.Warning("Not this warning");
            }

            using var context = TestEnvironment.Context();
            var error = context.AuditLogTypes.Single(m => m.Value == "ERROR").Id;
            // The rows are read after the host is disposed and matched by the id of the ERROR
            // type.
            Assert.Contains(context.AuditLogs, m => m.AuditLogTypeId == error && m.Message.StartsWith("Audit this \"failure\""));
            Assert.DoesNotContain(context.AuditLogs, m => m.Message.Contains("Not this warning"));
        }
    }
}
