/*
 * Account identified by an email address and PIN, both Sensitive, with creation and expiry times,
 * a transfer limit and the last transfer date.
 */
using System;

namespace ELTENOR.Database.Client.Entities
{
    public class LiteAccount
    {
        public int Id { get; set; }
        [Attributes.Sensitive()]
        public string EmailAddress { get; set; }
        [Attributes.Sensitive()]
        public string Pin { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime ExpiresAt { get; set; }
        public int TransferLimit { get; set; }
        public DateTime? LastTransferDate { get; set; }
        /// <summary>
        /// Published and PendingDelete are independent flags, so both can be set at once.
        /// </summary>
        public bool Published { get; set; }
        public bool PendingDelete { get; set; }
        [Attributes.Sensitive()]
        public string? Message { get; set; }
    }
}
