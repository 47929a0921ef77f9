/*
 * Each pass scans the pickup directory's subfolders and resolves each folder name to a recipient.
 * It checks once per folder that the destination is online, then moves every file into a working
 * subfolder of its own before sending it. SendFile records a TransactedMessage with an attempt and
 * audit entries and runs the OutboundStart rules. It then reports start and end to the central
 * server through Report around the TransferHelper send, stores COMPLETED or FAILED, and runs the
 * OutboundEnd rules after a success. Folders of profiles flagged RemoveOnSendComplete are deleted
 * together with the profile once they are empty.
 */
using System;
using System.IO;
using System.Linq;
using ELTENOR.DAL.Client.Interface;
using ELTENOR.Database.Client.Entities;
using ELTENOR.RulesEngine;
using ELTENOR.Services;
using ELTENOR.Shared.Helpers;
using ELTENOR.Shared.Models;
using ELTENOR.Shared.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Serilog;

namespace ELTENOR.Client.Services
{
    /// <summary>
    /// Sends each file in a pickup folder to the endpoint of the profile the folder is named after,
    /// or to the central server for a lite account's folder.
    /// </summary>
    public class FilePickupService : IntervalBackgroundService
    {
        public FilePickupService(IServiceScopeFactory scopeFactory, IConfiguration configuration)
            : base(scopeFactory, configuration, "FilePickup", 10, true)
        {
        }

        protected override void Pass()
        {
            PickupFiles();
        }

        public void PickupFiles()
        {
            using var scope = ScopeFactory.CreateScope();
            var unitOfWork = scope.ServiceProvider.GetRequiredService<IUnitOfWork>();
            var pickupDirectory = unitOfWork.SettingRepository.GetSetting("FilePickupDirectory").Value;
            // A missing pickup directory ends the pass quietly; FolderManagementService creates
            // that directory on its own passes.
            if (!Directory.Exists(pickupDirectory)) return;
            var workingDirectory = unitOfWork.SettingRepository.GetSetting("WorkingDirectory").Value;

            foreach (var folder in Directory.GetDirectories(pickupDirectory))
            {
                var name = Path.GetFileName(folder);
                var files = Directory.GetFiles(folder);
                LiteAccount liteAccount = null;
                string recipient;
                // A name containing @ is taken as a lite account's email address, and any other
                // name as a profile name; a folder with no matching record is skipped with its
                // files left in place.
                if (name.Contains('@'))
                {
                    liteAccount = unitOfWork.LiteAccountRepository.Get(name);
                    if (liteAccount == null) continue;
                    recipient = liteAccount.EmailAddress;
                }
                else
                {
                    recipient = unitOfWork.ProfileRepository.GetProfileIdentifierFromProfileName(name, false);
                    if (recipient == null) continue;
                }

                if (files.Any())
                {
                    // Lite accounts collect their files from the central server
                    var endpoint = liteAccount != null ? unitOfWork.SettingRepository.GetSetting("CentralServerId").Value : recipient;
                    // One helper and one online check serve every file in the folder. When the
                    // endpoint is offline, all the files stay where they are, and the continue
                    // also skips the profile removal step below.
                    var transfer = new TransferHelper(endpoint);
                    if (!transfer.IsEndpointOnline())
                    {
                        Log.Information("Endpoint > {0} < is offline - {1} files wait for the next pass", endpoint, files.Length);
                        continue;
                    }
                    foreach (var file in files)
                    {
                        // In flight a file lives in the working directory, so one that fails is not taken again
                        var workingFile = Path.Combine(workingDirectory, Guid.NewGuid().ToString("N"), Path.GetFileName(file));
                        // The fresh GUID subfolder keeps files of the same name from different
                        // folders apart. SendFile deletes that whole subfolder on success, and a
                        // file that fails stays inside it.
                        Directory.CreateDirectory(Path.GetDirectoryName(workingFile));
                        File.Move(file, workingFile);
                        SendFile(scope.ServiceProvider, unitOfWork, transfer, workingFile, recipient, liteAccount);
                    }
                }

                // A profile made only for a send goes once its folder is empty
                var profile = liteAccount == null ? unitOfWork.ProfileRepository.GetProfileByIdentifier(recipient) : null;
                // Only profile folders qualify, and the folder is listed again because files were
                // moved out above. Example: a folder whose three files were all moved this pass is
                // now empty, so the profile and the folder are removed whatever each send's
                // result; an empty folder of a flagged profile is removed at once.
                if (profile != null && profile.RemoveOnSendComplete && !Directory.GetFiles(folder).Any())
                {
                    Log.Information("Removing profile > {0} < after its sends completed", recipient);
                    unitOfWork.ProfileRepository.Remove(profile.Id);
                    unitOfWork.Complete();
                    Directory.Delete(folder, true);
                }
            }
        }

        /// <summary>
        /// Runs one outbound transfer for a file that is already in its working folder; error stays
        /// null through every step unless a rule aborts or the endpoint refuses the file.
        /// </summary>
        private void SendFile(IServiceProvider serviceProvider, IUnitOfWork unitOfWork, TransferHelper transfer, string file, string recipient, LiteAccount liteAccount)
        {
            var sender = unitOfWork.SettingRepository.GetSetting("EndpointId").Value;
            var fileHash = EncryptionHelper.GetSha256Hash(file);
            Log.Information("Sending > {0} < to > {1} <", file, recipient);

            var message = new TransactedMessage
            {
                Sender = sender,
                Receiver = recipient,
                FileName = Path.GetFileName(file),
                FileType = Path.GetExtension(file),
                FileSize = new FileInfo(file).Length,
                FileHash = fileHash,
                Direction = "OUTBOUND",
                StartedAt = DateTime.UtcNow,
                StatusId = unitOfWork.StatusRepository.Get("SENDING").Id,
                LiteAccountTransfer = liteAccount != null,
                LiteAccountId = liteAccount?.Id
            };
            unitOfWork.TransactedMessageRepository.Add(message);
            // Saving here gives the message its Id, which the metadata link, the attempt, the
            // audit log and both rule runs below all use.
            unitOfWork.Complete();

            // Link the metadata the API stored before the message existed
            unitOfWork.TransactedMessageRepository.MapMetaData("FILEHASH", fileHash, message.Id, recipient);
            var attempt = new TransactedMessageAttempt { TransactedMessageId = message.Id, StatusId = message.StatusId, StartedAt = DateTime.UtcNow };
            unitOfWork.TransactedMessageRepository.AddTransferAttempt(attempt);
            unitOfWork.AuditLogRepository.AddTransferAuditLog(message.FileType, sender, fileHash, "TransactedMessage", message.Id);
            unitOfWork.Complete();

            string error = null;
            // A null batch id skips the abort check. If any execution in the batch has
            // AbortTransfer set, the file is not sent and the central server is not told of it.
            var batchId = new Run(unitOfWork, false, message.Id, "OutboundStart", file, fileHash, sender, recipient, null).RunAllRules();
            if (batchId != null && unitOfWork.RuleRepository.GetRuleExecutions(batchId).Any(m => m.AbortTransfer))
            {
                error = "Transfer aborted by a rule";
            }
            else
            {
                var atlasClient = serviceProvider.GetAtlasClient(unitOfWork);
                // The start is reported before the file goes out and the end after it, whatever
                // the send's result; Report keeps either call for later when it fails.
                Report(unitOfWork, nameof(atlasClient.BeginTransfer), new AtlasBeginTransferModel { Sender = sender, Receiver = recipient, FileName = message.FileName, FileSize = message.FileSize, FileHash = fileHash, StartedAt = message.StartedAt }, m => atlasClient.BeginTransfer(m));
                // The lite account's email goes with the file only on lite account sends and is
                // null otherwise.
                if (transfer.SendFile(file, fileHash, sender, liteAccount?.EmailAddress))
                {
                    Directory.Delete(Path.GetDirectoryName(file), true);
                }
                else
                {
                    error = "The endpoint did not accept the file";
                }
                Report(unitOfWork, nameof(atlasClient.EndTransfer), new AtlasEndTransferModel { Sender = sender, Receiver = recipient, FileHash = fileHash, Successful = error == null, CompletedAt = DateTime.UtcNow }, m => atlasClient.EndTransfer(m));
            }

            // The message and its attempt get the same final status and completion time, and the
            // attempt also keeps the error text.
            message.StatusId = unitOfWork.StatusRepository.Get(error == null ? "COMPLETED" : "FAILED").Id;
            message.CompletedAt = DateTime.UtcNow;
            attempt.StatusId = message.StatusId;
            attempt.CompletedAt = message.CompletedAt;
            attempt.ErrorMessage = error;
            unitOfWork.AuditLogRepository.AddEndTransferAuditLog(fileHash, error == null, "TransactedMessage", message.Id);
            unitOfWork.Complete();
            if (error == null)
            {
                // The OutboundEnd rules run only after a successful send.
                new Run(unitOfWork, false, message.Id, "OutboundEnd", file, fileHash, sender, recipient, null).RunAllRules();
                Log.Information("Sent > {0} < to > {1} <", file, recipient);
            }
            else
            {
                Log.Warning("Sending > {0} < to > {1} < failed: {2}", file, recipient, error);
            }
        }

        /// <summary>
        /// Reports to the central server; a report that fails is kept for AtlasDelayedCallService.
        /// </summary>
        private static void Report<T>(IUnitOfWork unitOfWork, string callName, T model, Func<T, bool> call)
        {
            bool reported;
            try
            {
                // Both a false result and an exception count as unreported; the model is then
                // stored as JSON under the name passed in, such as BeginTransfer from nameof.
                reported = call(model);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Unable to report {0} to Atlas", callName);
                reported = false;
            }
            if (!reported)
            {
                unitOfWork.AtlasDelayedCallRepository.Add(new AtlasDelayedCall { CreatedDate = DateTime.UtcNow, CallName = callName, CallData = JsonConvert.SerializeObject(model) });
                unitOfWork.Complete();
            }
        }
    }
}
