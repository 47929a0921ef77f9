/*
 * Persists message transfers and their attempts, parts and metadata through a shared
 * DatabaseContext. Add, update and cancel methods only change tracked entities, so the caller must
 * save the context afterwards; SetOtherTransfersToFailedStatus is the one method that saves on its
 * own. Statuses are resolved by their text (SENDING, RECEIVING, FAILED) through the Statuses
 * table. Metadata can be stored before its message exists and attached to it later by MapMetaData.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Microsoft.EntityFrameworkCore;
using ELTENOR.Database.Client;
using ELTENOR.Database.Client.Entities;
using Serilog;

namespace ELTENOR.DAL.Client.Interface.Concrete
{
    public class TransactedMessageRepository : ITransactedMessageRepository
    {
        private DatabaseContext dbContext;

        public TransactedMessageRepository(DatabaseContext dbContext)
        {
            this.dbContext = dbContext;
        }
        
        public IEnumerable<TransactedMessage> Get()
        {
            // AsNoTracking means edits to these entities are not picked up by a later save.
            return dbContext.TransactedMessages.AsNoTracking();
        }

        public IEnumerable<TransactedMessage> Search(string value)
        {
            // Matches the search text as a substring of sender, receiver, file hash or direction,
            // and materializes the results.
            return dbContext.TransactedMessages.Where(m => m.Sender.Contains(value) || m.Receiver.Contains(value) || m.FileHash.Contains(value) || m.Direction.Contains(value)).ToList();
        }

        public void Add(TransactedMessage transactedMessage)
        {
            dbContext.TransactedMessages.Add(transactedMessage);
        }

        public TransactedMessage Get(int transactedMessageId)
        {
            return dbContext.TransactedMessages.Single(m => m.Id == transactedMessageId);
        }

        public TransactedMessage Get(string fileHash, string direction, DateTime? completedAt)
        {
            // SingleOrDefault gives null when nothing matches and throws when two records share
            // hash, direction and completion time.
            return dbContext.TransactedMessages.SingleOrDefault(m => m.FileHash == fileHash && m.Direction == direction && m.CompletedAt == completedAt);
        }

        public TransactedMessage Get(string tempFileName, string direction)
        {
            return dbContext.TransactedMessages.SingleOrDefault(m => m.TempFileName == tempFileName && m.Direction == direction);
        }

        public TransactedMessage GetByFileHash(string fileHash, string direction)
        {
            return dbContext.TransactedMessages.SingleOrDefault(m => m.FileHash == fileHash && m.Direction == direction);
        }

        public TransactedMessage GetByFileHash(string fileHash, string direction, string recipient)
        {
            return dbContext.TransactedMessages.SingleOrDefault(m => m.FileHash == fileHash && m.Direction == direction && m.Receiver == recipient);
        }

        public TransactedMessage GetInProgressByFileHash(string fileHash, string direction, string recipient, string sender)
        {
            var statuses = new[] { "SENDING", "RECEIVING" };
            
            // Left as a query, so it becomes a subquery inside the filters below rather than
            // running on its own.
            var statusFilter = dbContext.Statuses.Where(m => statuses.Contains(m.Value)).Select(m => m.Id);

            // With a sender, both sender and receiver must match exactly.
            if (!string.IsNullOrEmpty(sender))
            {
                return dbContext.TransactedMessages.Where(m =>
                        m.FileHash == fileHash &&
                        m.Direction == direction &&
                        (m.Sender.Equals(sender) && m.Receiver.Equals(recipient)) &&
                        statusFilter.Contains(m.StatusId))
                    .OrderByDescending(_ => _.StartedAt)
                    .Take(1)
                    .SingleOrDefault();
            }

            // Without a sender, recipient may match either the receiver or the sender. In both
            // branches, ordering by StartedAt descending and taking one returns the newest
            // qualifying transfer, so SingleOrDefault does not throw on duplicates.
            return dbContext.TransactedMessages.Where(m =>
                    m.FileHash == fileHash &&
                    m.Direction == direction &&
                    (m.Receiver == recipient || m.Sender == recipient) && statusFilter.Contains(m.StatusId))
                .OrderByDescending(_ => _.StartedAt)
                .Take(1)
                .SingleOrDefault();
        }

        public void SetOtherTransfersToFailedStatus(string fileHash, int transferIdToKeepActive)
        {
            // Selects every still-open transfer with the same file hash except the one to keep.
            // For example, with open ids 5, 7 and 9 and 7 kept, 5 and 9 are marked failed.
            var transactedMessages = dbContext.TransactedMessages.Where(_ => _.FileHash == fileHash && _.Id != transferIdToKeepActive && _.CompletedAt == null);

            // Any runs its own query and the loop below queries again. Returning early also skips
            // the FAILED lookup.
            if (!transactedMessages.Any())
            {
                return;
            }

            // Single throws if no FAILED status row exists.
            var statusId = dbContext.Statuses.Single(m => m.Value == "FAILED").Id;
            
            foreach (var transactedMessage in transactedMessages)
            {
                Log.Information("Setting transacted message id {0} to failed due to duplicate record. Keeping transaction with id {1} active.", transactedMessage.Id, transferIdToKeepActive);
                
                transactedMessage.CompletedAt = DateTime.UtcNow;
                transactedMessage.StatusId = statusId;
            }

            // Unlike the other methods, this saves at once, which also writes any other changes
            // pending on the shared context.
            dbContext.SaveChanges();
        }

        public TransactedMessage Get(string tempFileName, string direction, string recipient)
        {
            return dbContext.TransactedMessages.SingleOrDefault(m => m.TempFileName == tempFileName && m.Direction == direction && m.Receiver == recipient);
        }

        public void AddTransferAttempt(TransactedMessageAttempt transactedMessageAttempt)
        {
            dbContext.TransactedMessageAttempts.Add(transactedMessageAttempt);
        }

        public TransactedMessageAttempt GetCurrentTransferAttempt(int transactedMessageId)
        {
            // More than one open attempt for a message makes SingleOrDefault throw.
            // CancelOutstandingAttempts closes every open attempt.
            return dbContext.TransactedMessageAttempts.SingleOrDefault(m => m.TransactedMessageId == transactedMessageId && m.CompletedAt == null);
        }

        public void CancelOutstandingAttempts(int transactedMessageId, string reason = "No Reason Specified")
        {
            // The FAILED id is looked up, and must exist, even when there are no open attempts.
            var statusId = dbContext.Statuses.Single(m => m.Value == "FAILED").Id;
            
            // Each open attempt is stamped complete at the current UTC time with the reason and
            // FAILED status. This is not saved here.
            foreach (var attempt in dbContext.TransactedMessageAttempts.Where(m => m.TransactedMessageId == transactedMessageId && m.CompletedAt == null))
            {
                attempt.CompletedAt = DateTime.UtcNow;
                attempt.ErrorMessage = reason;
                attempt.StatusId = statusId;
            }
        }

        public void AddTransactedMessagePart(TransactedMessagePart transactedMessagePart)
        {
            dbContext.TransactedMessageParts.Add(transactedMessagePart);
        }

        public int GetTransactedMessagePartCount(int transactedMessageId)
        {
            return dbContext.TransactedMessageParts.Where(m => m.TransactedMessageId == transactedMessageId).Count();
        }

        public IEnumerable<TransactedMessageAttempt> GetTransactedMessageAttempts(int transactedMessageId)
        {
            return dbContext.TransactedMessageAttempts.Where(m => m.TransactedMessageId == transactedMessageId);
        }

        public IEnumerable<TransactedMessage> GetTransactedMessagesInPeriod(DateTime start, DateTime end)
        {
            // Both bounds are inclusive, and the results are untracked.
            return dbContext.TransactedMessages.Where(m => m.StartedAt >= start && m.StartedAt <= end).AsNoTracking();
        }

        public void StoreMetaData(string identifierType, string identifier, string key, string value, string recipientIdentifier, int? transactedMessageId = null)
        {
            // transactedMessageId may be null, so the row can wait for MapMetaData to attach it.
            // The recipient is lowercased and must not be null.
            dbContext.TransactedMessageMetadatas.Add(new TransactedMessageMetadata
            {
                Identifier = identifier,
                IdentifierType = identifierType,
                TransactedMessageId = transactedMessageId,
                Key = key,
                Value = value,
                RecipientIdentifier = recipientIdentifier.ToLower()
            });
        }

        public void MapMetaData(string identifierType, string identifier, int transactedMessageId, string recipientIdentifier)
        {
            // AsEnumerable loads all metadata rows and filters them in memory. It matches
            // unattached rows whose recipient, identifier type and identifier equal the arguments,
            // ignoring case.
            foreach (var metadata in dbContext.TransactedMessageMetadatas.AsEnumerable().Where(m =>
                m.TransactedMessageId == null &&
                m.RecipientIdentifier != null && 
                m.IdentifierType != null &&
                m.Identifier != null &&
                m.RecipientIdentifier.Equals(recipientIdentifier, StringComparison.OrdinalIgnoreCase) &&
                m.IdentifierType.Equals(identifierType, StringComparison.OrdinalIgnoreCase) &&
                m.Identifier.Equals(identifier, StringComparison.OrdinalIgnoreCase)))
            {
                // The link is only staged here; the caller's save writes it.
                metadata.TransactedMessageId = transactedMessageId;
            }
        }


        public IEnumerable<TransactedMessage> ByStatusId(int statusId)
        {
            return dbContext.TransactedMessages.Where(x => x.StatusId == statusId).ToList();
        }
    }
}
