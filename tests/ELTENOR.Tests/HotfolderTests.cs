/*
 * Runs the file-pickup pass against a host started by TestEnvironment with a per-instance folder
 * tree. WaitingFile stores a profile and runs ManageFolders so the profile's pickup folder exists.
 * It then drops a uniquely named file there and stores that file's metadata. PickupFiles is then
 * called directly, and the tests check the received records in StandIn's state and the message
 * rows and statuses in the database. Dispose stops the host before removing the folders.
 */
using System;
using System.IO;
using System.Linq;
using ELTENOR.Client.Services;
using ELTENOR.Database.Client.Entities;
using ELTENOR.Shared.Helpers;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Xunit;

namespace ELTENOR.Tests
{
    /// <summary>
    /// FilePickupService and FolderManagementService as Startup registers them, sending to the
    /// stand-in endpoints.
    /// </summary>
    public class HotfolderTests : IDisposable
    {
        /// <summary>
        /// A separate folder tree per test instance, so the pickup and working folders start empty.
        /// </summary>
        private readonly string _folders = Path.Combine(Path.GetTempPath(), "eltenor-hotfolder-" + Guid.NewGuid().ToString("N"));
        private readonly IHost _host;

        public HotfolderTests()
        {
            var settings = TestEnvironment.FolderSettings(_folders);
            _host = TestEnvironment.StartWeb(TestEnvironment.SeededDatabase(settings));
        }

        /// <summary>
        /// Single throws if the host registers no instance of T or more than one.
        /// </summary>
        private T Service<T>() => _host.Services.GetServices<IHostedService>().OfType<T>().Single();

        /// <summary>
        /// A profile in the address book with a file waiting in its folder, its metadata stored
        /// beforehand as the API stores it.
        /// </summary>
        private string WaitingFile(string identifier, string name)
        {
            using (var unitOfWork = TestEnvironment.UnitOfWork())
            {
                unitOfWork.ProfileRepository.Create(new Profile { ProfileIdentifier = identifier, LegalName = name });
                unitOfWork.Complete();
            }
            // Run after the profile is committed so the pickup folder named after the profile
            // exists before the file is written into it.
            Service<FolderManagementService>().ManageFolders();
            var file = Path.Combine(_folders, "pickup", name, Guid.NewGuid().ToString("N") + ".txt");
            // The content includes the full path, so each waiting file has different bytes.
            File.WriteAllText(file, "hotfolder content " + file);
            using (var unitOfWork = TestEnvironment.UnitOfWork())
            {
                // Metadata is stored under the hash that EncryptionHelper.GetSha256Hash returns
                // for the file's path, with the profile identifier as the last argument.
                unitOfWork.TransactedMessageRepository.StoreMetaData("FILEHASH", EncryptionHelper.GetSha256Hash(file), "ORIGIN", "TEST", identifier);
                unitOfWork.Complete();
            }
            return file;
        }

        /// <summary>
        /// Resolves a message's StatusId to the status Value, such as "COMPLETED" or "FAILED".
        /// </summary>
        private static string Status(ELTENOR.Database.Client.DatabaseContext context, TransactedMessage message) => context.Statuses.Single(m => m.Id == message.StatusId).Value;

        [Fact]
        public void FileInAProfileFolderReachesTheEndpointWithItsMessageCompleted()
        {
            var file = WaitingFile(TestEnvironment.PartnerEndpoint, "Hotfolder Partner");
            // The bytes are read before the pass, because the file is expected to be gone
            // afterwards.
            var content = File.ReadAllBytes(file);
            Service<FilePickupService>().PickupFiles();

            Assert.False(File.Exists(file));
            // No leftovers in any subfolder of "working" once the transfer completes.
            Assert.Empty(Directory.GetFiles(Path.Combine(_folders, "working"), "*", SearchOption.AllDirectories));
            // The received entry is matched by file name; its content is Base64 and must decode to
            // the original bytes.
            var received = StandIn.State()["received"][TestEnvironment.PartnerEndpoint].Single(m => (string)m["fileName"] == Path.GetFileName(file));
            Assert.Equal(content, Convert.FromBase64String((string)received["content"]));
            Assert.Equal(TestEnvironment.LocalEndpoint, (string)received["sender"]);

            using var context = TestEnvironment.Context();
            var message = context.TransactedMessages.Single();
            Assert.Equal("COMPLETED", Status(context, message));
            // Sender, receiver, direction and size must match; the size is compared as a long.
            Assert.Equal(new object[] { TestEnvironment.LocalEndpoint, TestEnvironment.PartnerEndpoint, "OUTBOUND", (long)content.Length }, new object[] { message.Sender, message.Receiver, message.Direction, message.FileSize });
            Assert.NotNull(message.CompletedAt);
            // The metadata stored before the pickup must now be linked to the message that was
            // created.
            Assert.Equal(message.Id, context.TransactedMessageMetadatas.Single().TransactedMessageId);
            Assert.Equal(message.StatusId, context.TransactedMessageAttempts.Single().StatusId);
            // Two audit entries are expected under the message's FileHash, compared through the
            // LogIdentifer property.
            Assert.Equal(2, context.AuditLogs.Count(m => m.LogIdentifer == message.FileHash));
        }

        [Fact]
        public void FileStoppedByARuleIsUnsentAndFailedOnceOverSeveralPasses()
        {
            using (var unitOfWork = TestEnvironment.UnitOfWork())
            {
                // An enabled rule that runs at outbound start and returns AbortTransfer for every
                // file.
                unitOfWork.RuleRepository.Add(new Rule
                {
                    RuleName = "Stop everything", Using = "", GlobalVariables = "", TestCode = "", Enabled = true, RunOnOutboundStart = true,
                    RuleCode = "public RuleReturn EntryPoint(string runTime, string filePath, string fileHash, string sender, string recipient, string alias) { return new RuleReturn { Success = true, AbortTransfer = true }; }"
                });
                unitOfWork.Complete();
            }
            var file = WaitingFile(TestEnvironment.PartnerEndpoint, "Hotfolder Partner");
            // Three passes check that an aborted file is not picked up and failed again.
            for (var pass = 0; pass < 3; pass++) Service<FilePickupService>().PickupFiles();

            Assert.False(File.Exists(file));
            // When nothing was ever received for the partner, the state has no entry, so an empty
            // array stands in for the DoesNotContain check.
            Assert.DoesNotContain(StandIn.State()["received"][TestEnvironment.PartnerEndpoint] ?? new Newtonsoft.Json.Linq.JArray(), m => (string)m["fileName"] == Path.GetFileName(file));
            using var context = TestEnvironment.Context();
            // Single shows that the three passes produced exactly one message, and it is FAILED.
            Assert.Equal("FAILED", Status(context, context.TransactedMessages.Single()));
        }

        [Fact]
        public void FileForAnOfflineEndpointStaysForTheNextPass()
        {
            // A fresh GUID as the identifier is expected to be unreachable, so the pass leaves the
            // file and creates no message.
            var file = WaitingFile(Guid.NewGuid().ToString(), "Offline Partner");
            Service<FilePickupService>().PickupFiles();

            Assert.True(File.Exists(file));
            using var context = TestEnvironment.Context();
            Assert.Empty(context.TransactedMessages);
        }

        public void Dispose()
        {
            _host.StopAsync().Wait();
            _host.Dispose();
            Directory.Delete(_folders, true);
        }
    }
}
