/*
 * Runs the background services' single passes against the host that TestEnvironment starts on a
 * seeded database, with the private network enabled and shared service-token credentials set. Each
 * test commits its setup through Store, which opens and completes its own unit of work so the data
 * is in the database before a pass reads it. The test then calls one service's pass method
 * directly, instead of waiting for the host's schedule. It checks the outcome in a fresh database
 * context and in the JSON state that StandIn.State() returns. Dispose stops the host before
 * deleting the temporary folder tree that the services work in.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using ELTENOR.Client.Services;
using ELTENOR.Database.Client.Entities;
using ELTENOR.Services;
using ELTENOR.Shared.Models;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json;
using Xunit;

namespace ELTENOR.Tests
{
    /// <summary>
    /// Each background service's pass, on the services the host registers with the private
    /// network on, against the stand-in central server.
    /// </summary>
    public class BackgroundServiceTests : IDisposable
    {
        /// <summary>
        /// Each test instance gets its own folder tree under the temp path, named with a GUID, so
        /// parallel or repeated runs never share pickup or drop folders.
        /// </summary>
        private readonly string _folders = Path.Combine(Path.GetTempPath(), "eltenor-services-" + Guid.NewGuid().ToString("N"));
        private readonly IHost _host;

        public BackgroundServiceTests()
        {
            var settings = TestEnvironment.FolderSettings(_folders);
            settings["EnablePrivateNetwork"] = "true";
            settings["SharedServiceTokenClientId"] = "shared-client-id";
            settings["SharedServiceTokenSecret"] = "shared-client-secret";
            // Walks up from the test output folder until a parent contains "stubs". If no parent
            // has one, GetDirectoryName eventually returns null and Path.Combine throws, so the
            // constructor fails.
            var stubs = AppContext.BaseDirectory;
            while (!Directory.Exists(Path.Combine(stubs, "stubs"))) stubs = Path.GetDirectoryName(stubs);
            // The executable path under stubs/cloudflared is passed as the CloudflaredPath
            // command-line argument, which overrides that key in the host's configuration.
            _host = TestEnvironment.StartWeb(TestEnvironment.SeededDatabase(settings), "--CloudflaredPath=" + Path.Combine(stubs, "stubs", "cloudflared", "cloudflared"));
        }

        /// <summary>
        /// Resolves the running instance from the host's registered hosted services, so the test
        /// drives the same object the host schedules; First throws InvalidOperationException when
        /// no hosted service of type T is registered.
        /// </summary>
        private T Service<T>() => _host.Services.GetServices<IHostedService>().OfType<T>().First();

        private static void Store(Action<ELTENOR.DAL.Client.Interface.IUnitOfWork> change)
        {
            using var unitOfWork = TestEnvironment.UnitOfWork();
            change(unitOfWork);
            unitOfWork.Complete();
        }

        /// <summary>
        /// Lowercase hex MD5 of the UTF-8 bytes, matching the keys the published lite-account map
        /// is checked with; for example "abc" gives "900150983cd24fb0d6963f7d28e17f72", because
        /// ToHexString yields uppercase and ToLower folds it.
        /// </summary>
        private static string MD5(string value) => Convert.ToHexString(System.Security.Cryptography.MD5.HashData(System.Text.Encoding.UTF8.GetBytes(value))).ToLower();

        [Fact]
        public void LiteAccountsArePublishedAndMarkedAndPendingDeletesRemoved()
        {
            // Random six-character prefixes keep the map keys from colliding with entries that
            // other runs leave in StandIn's state.
            var kept = "kept" + Guid.NewGuid().ToString("N").Substring(0, 6) + "@example.test";
            var deleted = "gone" + Guid.NewGuid().ToString("N").Substring(0, 6) + "@example.test";
            Store(u => { u.LiteAccountRepository.Add(kept, 5, null); u.LiteAccountRepository.Add(deleted, 5, null); });
            // The soft delete runs in a second unit of work so it acts on an account row that is
            // already committed.
            Store(u => u.LiteAccountRepository.SoftDelete(deleted));

            Service<LiteAccountPublishService>().Publish();

            using var context = TestEnvironment.Context();
            // Single requires exactly one lite-account row after the pass, so the soft-deleted
            // account must be gone and the kept one marked as published.
            Assert.True(context.LiteAccounts.Single().Published);
            // State is keyed first by "liteAccounts" and then by the local endpoint; a missing key
            // reads as null from the JSON indexer, which is what the deleted address is expected
            // to give.
            var published = StandIn.State()["liteAccounts"][TestEnvironment.LocalEndpoint];
            Assert.NotNull(published[MD5(kept)]);
            Assert.Null(published[MD5(deleted)]);
        }

        [Fact]
        public void DelayedCallIsReplayedAndDeleted()
        {
            var hash = Guid.NewGuid().ToString("N");
            // The stored call holds only its name and the JSON of the model, so Replay has to
            // deserialize CallData by CallName to rebuild the request.
            Store(u => u.AtlasDelayedCallRepository.Add(new AtlasDelayedCall { CreatedDate = DateTime.UtcNow, CallName = "EndTransfer", CallData = JsonConvert.SerializeObject(new AtlasEndTransferModel { FileHash = hash, Successful = true }) }));

            Service<AtlasDelayedCallService>().Replay();

            // The replayed call must show up among the recorded transfers with the same FileHash
            // and the "transfer/end" report.
            Assert.Contains(StandIn.State()["transfers"], m => (string)m["FileHash"] == hash && (string)m["Report"] == "transfer/end");
            using var context = TestEnvironment.Context();
            // A delayed call that replays successfully is removed, so none are left.
            Assert.Empty(context.AtlasDelayedCalls);
        }

        [Fact]
        public void UpdatedProfileIsChangedInTheAddressBook()
        {
            Store(u => u.ProfileRepository.Create(new Profile { ProfileIdentifier = TestEnvironment.PartnerEndpoint, LegalName = "Old Name" }));
            // The published profile differs from the stored one, so Update must overwrite the
            // address-book copy.
            StandIn.PublishProfile(TestEnvironment.PartnerEndpoint, "New Name");

            Service<ProfileUpdateService>().Update();

            using var context = TestEnvironment.Context();
            var profile = context.Profiles.Single(m => m.ProfileIdentifier == TestEnvironment.PartnerEndpoint);
            // Both names are expected to come from the published profile, including the trading
            // name the stored profile never had.
            Assert.Equal(new[] { "New Name", "New Name Trading" }, new[] { profile.LegalName, profile.TradingName });
        }

        [Fact]
        public void RefusedServiceTokenIsReplaced()
        {
            // Both credentials are set to a value that the validation endpoint refuses, which
            // forces Validate to obtain new ones.
            Store(u => { u.SettingRepository.UpdateSetting("ServiceTokenClientId", "revoked"); u.SettingRepository.UpdateSetting("ServiceTokenSecret", "revoked"); });

            Service<ValidateTokensService>().Validate();

            using var context = TestEnvironment.Context();
            var clientId = context.Settings.Single(m => m.Key == "ServiceTokenClientId").Value;
            Assert.NotEqual("revoked", clientId);
            // Validates the replacement independently: the stored id and secret are sent as
            // CF-Access headers, and a success status is required. Result blocks until the
            // response arrives.
            var check = new HttpRequestMessage(HttpMethod.Get, StandIn.Url("atlas", "Token/Validate/"));
            check.Headers.Add("CF-Access-Client-Id", clientId);
            check.Headers.Add("CF-Access-Client-Secret", context.Settings.Single(m => m.Key == "ServiceTokenSecret").Value);
            Assert.True(new HttpClient().SendAsync(check).Result.IsSuccessStatusCode);
        }

        [Fact]
        public void HealthCheckSendsFiguresComputedFromTheDatabaseAndFolders()
        {
            // Seeds one partner profile, one lite account and one outbound message, each of which
            // feeds one of the reported figures.
            Store(u =>
            {
                u.ProfileRepository.Create(new Profile { ProfileIdentifier = TestEnvironment.PartnerEndpoint, LegalName = "Partner" });
                u.LiteAccountRepository.Add("health@example.test", 5, null);
                u.TransactedMessageRepository.Add(new TransactedMessage { Direction = "OUTBOUND", StartedAt = DateTime.UtcNow.AddMinutes(-1), StatusId = 1 });
            });
            // The first pass creates the profile folders, so pickup/Partner exists for the file
            // written next.
            Service<FolderManagementService>().ManageFolders();
            File.WriteAllText(Path.Combine(_folders, "pickup", "Partner", "waiting.txt"), "waiting");
            // A drop folder whose name matches no profile, expected to be counted in
            // OrphanFolderCount.
            Directory.CreateDirectory(Path.Combine(_folders, "drop", "Nobody"));

            Service<FolderManagementService>().ManageFolders();
            Service<HealthCheckPublishService>().Publish();

            var health = StandIn.State()["healthchecks"][TestEnvironment.LocalEndpoint];
            // Expected figures in order: InboundFiles 0, OutboundFiles 1, OfflineFiles 1,
            // LiteAccountCount 1, OrphanFolderCount 1.
            Assert.Equal(new[] { 0, 1, 1, 1, 1 }, new[] { "InboundFiles", "OutboundFiles", "OfflineFiles", "LiteAccountCount", "OrphanFolderCount" }.Select(m => (int)health[m]).ToArray());
            Assert.Equal(TestEnvironment.PartnerEndpoint, (string)health["AddressBook"].Single());
            Assert.Equal(Environment.MachineName, (string)health["Hostname"]);
        }

        [Fact]
        public void FailsafeFailsTransfersLeftInProgressPastTheLimit()
        {
            Store(u =>
            {
                // Two SENDING transfers, one started two days ago and one started now, so the
                // limit falls between them.
                u.TransactedMessageRepository.Add(new TransactedMessage { Direction = "OUTBOUND", StartedAt = DateTime.UtcNow.AddDays(-2), StatusId = u.StatusRepository.Get("SENDING").Id });
                u.TransactedMessageRepository.Add(new TransactedMessage { Direction = "OUTBOUND", StartedAt = DateTime.UtcNow, StatusId = u.StatusRepository.Get("SENDING").Id });
            });

            Service<FailsafeService>().FailStaleTransfers();

            using var context = TestEnvironment.Context();
            var failed = context.Statuses.Single(m => m.Value == "FAILED").Id;
            // Ordered oldest first, so only the two-day-old transfer must be FAILED with
            // CompletedAt set; the recent one is left unchanged.
            Assert.Equal(new[] { true, false }, context.TransactedMessages.OrderBy(m => m.StartedAt).Select(m => m.StatusId == failed && m.CompletedAt != null).ToArray());
        }

        public void Dispose()
        {
            // The host is stopped before the folders are deleted, so no service is still using
            // them during the recursive delete.
            _host.StopAsync().Wait();
            _host.Dispose();
            Directory.Delete(_folders, true);
        }
    }
}
