/*
 * Declares storage for transfers and their attempts, parts and key/value metadata. Messages can be
 * looked up by id, by file hash, by temporary file name, by direction, recipient and sender, by
 * status, or by a time window.
 */
using ELTENOR.Database.Client;
using ELTENOR.Database.Client.Entities;
using System;
using System.Collections.Generic;

namespace ELTENOR.DAL.Client.Interface
{
    /// <summary>
    /// Transfers, their attempts, parts and metadata.
    /// </summary>
    public interface ITransactedMessageRepository
    {
        IEnumerable<TransactedMessage> Get();
        IEnumerable<TransactedMessage> Search(string value);
        void Add(TransactedMessage transactedMessage);
        TransactedMessage Get(int transactedMessageId);
        /// <summary>
        /// completedAt is nullable, so the match can take the completion time into account or leave
        /// it out.
        /// </summary>
        TransactedMessage Get(string fileHash, string direction, DateTime? completedAt);
        TransactedMessage Get(string tempFileName, string direction);
        TransactedMessage Get(string tempFileName, string direction, string recipient);
        TransactedMessage GetByFileHash(string fileHash, string direction);
        TransactedMessage GetByFileHash(string fileHash, string direction, string recipient);
        TransactedMessage GetInProgressByFileHash(string fileHash, string direction, string recipient, string sender);
        /// <summary>
        /// Takes the file hash and the one transfer id that keeps its state.
        /// </summary>
        void SetOtherTransfersToFailedStatus(string fileHash, int transferIdToKeepActive);
        void AddTransferAttempt(TransactedMessageAttempt transactedMessageAttempt);
        TransactedMessageAttempt GetCurrentTransferAttempt(int transactedMessageId);
        /// <summary>
        /// Callers that give no reason get "No Reason Specified".
        /// </summary>
        void CancelOutstandingAttempts(int transactedMessageId, string reason = "No Reason Specified");
        void AddTransactedMessagePart(TransactedMessagePart transactedMessagePart);
        int GetTransactedMessagePartCount(int transactedMessageId);
        IEnumerable<TransactedMessageAttempt> GetTransactedMessageAttempts(int transactedMessageId);
        IEnumerable<TransactedMessage> GetTransactedMessagesInPeriod(DateTime start, DateTime end);
        /// <summary>
        /// transactedMessageId defaults to null, so metadata can be stored without a message;
        /// MapMetaData takes a required id for the same identifier type, identifier and recipient.
        /// </summary>
        void StoreMetaData(string identifierType, string identifier, string key, string value, string recipientIdentifier, int? transactedMessageId = null);
        void MapMetaData(string identifierType, string identifier, int transactedMessageId, string recipientIdentifier);
        IEnumerable<TransactedMessage> ByStatusId(int statusId);
    }
}
