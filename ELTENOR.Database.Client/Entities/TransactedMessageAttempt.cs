/*
 * One attempt at a transacted message, with its status id, start and optional completion time, and
 * a Sensitive error message.
 */
using System;

namespace ELTENOR.Database.Client.Entities
{
    public class TransactedMessageAttempt
    {
        public int Id { get; set; }
        public int TransactedMessageId { get; set; }
        public int StatusId { get; set; }
        [Attributes.Sensitive()]
        public string ErrorMessage { get; set; }
        public DateTime StartedAt { get; set; }
        public DateTime? CompletedAt { get; set; }
    }
}
