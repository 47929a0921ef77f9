/*
 * One file transfer between a sender and a receiver, with file name, type, size, hash, chunk
 * count, direction, optional key id, status and timing.
 */
using System;

namespace ELTENOR.Database.Client.Entities
{
    public class TransactedMessage
    {
        public int Id { get; set; }
        public string Sender { get; set; }
        public string Receiver { get; set; }
        public string TempFileName { get; set; }
        public string FileType { get; set; }
        public long FileSize { get; set; }
        public int TotalChunks { get; set; }
        public string Direction { get; set; }
        public int? KeyId { get; set; }
        public string FileHash { get; set; }
        public DateTime StartedAt { get; set; }
        public DateTime? CompletedAt { get; set; }
        public int StatusId { get; set; }
        public string FileName { get; set; }
        /// <summary>
        /// LiteAccountTransfer is a flag beside the nullable LiteAccountId; Password is the only
        /// Sensitive member here.
        /// </summary>
        public bool LiteAccountTransfer { get; set; }
        public int? LiteAccountId { get; set; }
        [Attributes.Sensitive()]
        public string Password { get; set; }
    }
}
