/*
 * Queued message for a profile, with an optional payload id, a retry count, a queue time and
 * Sensitive file type, file hash and error text.
 */
using System;

namespace ELTENOR.Database.Client.Entities
{
    public class QueuedMessage
    {
        public int Id { get; set; }
        public int? PayloadId { get; set; }
        public int ProfileId { get; set; }
        public int RetryCount { get; set; }
        [Attributes.Sensitive()]
        public string FileType { get; set; }
        [Attributes.Sensitive()]
        public string FileHash { get; set; }
        public DateTime QueuedAt { get; set; }
        [Attributes.Sensitive()]
        public string ErrorMessage { get; set; }
        public bool PreventTransfer { get; set; }
        /// <summary>
        /// Nullable, so a message can carry no retry time; PreventTransfer above is a separate
        /// flag.
        /// </summary>
        public DateTime? RetryAfter { get; set; }
    }
}
